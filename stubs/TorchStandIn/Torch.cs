// Plain stand-in for the parts of Torch that the plugin calls (Torch can't be had here).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Session;

namespace Torch {
    public class ViewModel : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string property_name = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
        }

        protected void SetValue<T>(ref T field, T value, [CallerMemberName] string property_name = "") {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(property_name);
        }
    }

    // Loads a config from its XML file, or writes a new one there when missing.
    public sealed class Persistent<T> where T : new() {
        private readonly string _path;
        public T Data { get; }

        /// <summary>
        /// Torch's Persistent subscribes to the data's PropertyChanged and saves after changes.
        /// This stub writes the file only when Load creates a missing one or when Save is called.
        /// </summary>
        private Persistent(string path, T data) {
            _path = path;
            Data = data;
        }

        public static Persistent<T> Load(string path) {
            if (!File.Exists(path)) {
                var created = new Persistent<T>(path, new T());
                created.Save();
                return created;
            }
            using (var stream = File.OpenRead(path))
                return new Persistent<T>(path, (T)new XmlSerializer(typeof(T)).Deserialize(stream));
        }

        public void Save() {
            using (var stream = File.Create(_path))
                new XmlSerializer(typeof(T)).Serialize(stream, Data);
        }
    }

    public class PluginManifest {
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public string Version { get; set; }
    }

    public abstract class TorchPluginBase {
        public ITorchBase Torch { get; private set; }
        public string StoragePath { get; internal set; }

        public virtual void Init(ITorchBase torch) {
            Torch = torch;
        }

        public virtual void Update() { }
    }
}

namespace Torch.Views {
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DisplayAttribute : Attribute {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}

namespace Torch.API {
    public interface ITorchBase {
        IDependencyManager Managers { get; }
    }

    public interface IPlayer {
        ulong SteamId { get; }
    }
}

namespace Torch.API.Managers {
    public interface IDependencyManager {
        T GetManager<T>() where T : class;
    }

    public interface IMultiplayerManagerBase {
        event Action<IPlayer> PlayerJoined;
        event Action<IPlayer> PlayerLeft;
    }
}

namespace Torch.API.Session {
    public enum TorchSessionState { Loading, Loaded, Unloading, Unloaded }

    public delegate void TorchSessionStateChangedDel(ITorchSession session, TorchSessionState new_state);

    public interface ITorchSession {
        IDependencyManager Managers { get; }
    }

    public interface ITorchSessionManager {
        event TorchSessionStateChangedDel SessionStateChanged;
    }
}
