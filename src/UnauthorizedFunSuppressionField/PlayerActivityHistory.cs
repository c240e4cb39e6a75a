/*
 * Stores each player's last login, last logout and last location, keyed by steam id, in a JSON
 * file inside a storage directory. The constructor loads the file at once. Save writes a temporary
 * file and then swaps it into place. A static lock serializes file access across all instances.
 * When a load fails, the in-memory records are reset to empty instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VRageMath;
using Newtonsoft.Json;
using NLog;


namespace UnauthorizedFunSuppressionField {
    public class PlayerActivityRecord {
        private ulong _steamId64; // not a serialized field
        public DateTimeOffset LastLogin { get; set; }
        public DateTimeOffset? LastLogout { get; set; }
        public Vector3D? LastLocation { get; set; }
        public ulong SteamId64 {
            get => _steamId64;
            set {
                _steamId64 = value;
            }
        }
        public PlayerActivityRecord(
            ulong steam_id,
            DateTimeOffset? login = null,
            DateTimeOffset? logout = null,
            Vector3D? logout_loc = null
        ) {
            _steamId64 = steam_id;
            // A record built without a login time is stamped with the current UTC time.
            LastLogin = login ?? DateTimeOffset.UtcNow;
            LastLogout = logout;
            LastLocation = logout_loc;
        }
        public PlayerActivityRecord() {
        }
    }
    public class PlayerActivityHistory {
        private static readonly string _StateSaveFile = "UFSFLoginRecords.json";
        /// <summary>
        /// Static, so every history instance in the process shares one lock around the file.
        /// </summary>
        private static readonly object _FileLock = new object();
        private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

        private readonly string _StoragePath;

        public Dictionary<ulong, PlayerActivityRecord> Records { get; set; }
            = new Dictionary<ulong, PlayerActivityRecord>();
        public PlayerActivityHistory(string storage_path) {
            _StoragePath = storage_path;
            Load();
        }
        private string SavePath() {
            return Path.Combine(_StoragePath, _StateSaveFile);
        }
        public void Save() {
            lock (_FileLock) {
                string dest_file = SavePath();
                try {
                    Directory.CreateDirectory(_StoragePath);
                    string json = JsonConvert.SerializeObject(Records, Formatting.Indented
                    );
                    // The JSON is written to a temporary file first and then swapped in, so an
                    // interrupted write does not leave a truncated save file at the destination
                    // path.
                    var tmp_file = dest_file + ".tmp";
                    File.WriteAllText(tmp_file, json);
                    if (File.Exists(dest_file)) {
                        // Passing null as the backup name means no backup copy of the previous
                        // file is kept.
                        File.Replace(
                           tmp_file,
                           dest_file,
                           null
                        );
                    }
                    else {
                        File.Move(tmp_file, dest_file);
                    }
                    Log.Debug("Saved Player Activity History Ok!");
                }
                catch (Exception ex) {
                    Log.Error(ex, "Failed to save player activity history to " + dest_file);
                }
            }
        }

        public void Load() {
            lock (_FileLock) {
                string dest_file = SavePath();
                try {
                    Directory.CreateDirectory(_StoragePath);
                    // On first run an empty JSON object is written, so later loads find a valid
                    // file.
                    if (!File.Exists(dest_file)) {
                        Records = new Dictionary<ulong, PlayerActivityRecord>();
                        File.WriteAllText(dest_file, "{}");
                        return;
                    }
                    string json = File.ReadAllText(dest_file);
                    if (string.IsNullOrWhiteSpace(json)) {
                        Records = new Dictionary<ulong, PlayerActivityRecord>();
                        return;
                    }
                    // A file that deserializes to null still produces an empty dictionary, so
                    // Records is never left null by this method.
                    this.Records = JsonConvert.DeserializeObject<
                        Dictionary<ulong, PlayerActivityRecord>
                    >(json) ?? new Dictionary<ulong, PlayerActivityRecord>();
                    Log.Info("Loaded player activity records ok");

                }
                catch (Exception ex) {
                    Log.Error(ex, "Failed to load player activity history from " + dest_file);
                    // After a failed load the records are empty, so the online and inactivity
                    // rules find no history for any owner and do not pass for them.
                    Records = new Dictionary<ulong, PlayerActivityRecord>();
                }
            }
        }
    }
}
