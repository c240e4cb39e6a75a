// Plain stand-in for a Space Engineers world and a Torch server (neither can be had here):
// grids, blocks, players and factions, a damage system that runs the registered handlers,
// and a server that loads a plugin from its manifest, runs sessions and ticks the plugin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Sandbox.ModAPI;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Session;
using VRage.Game;
using VRage.Game.Components;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;

namespace Torch.Server {
    public class Grid : IMyCubeGrid {
        private static long _nextId = 1;
        public long EntityId { get; } = _nextId++;
        public string Name { get; set; }
        public Vector3D Position { get; set; }
        public MyPhysicsComponentBase Physics { get; set; } = new MyPhysicsComponentBase();
        public MyUpdateTiersGridPresence GridPresenceTier { get; set; }
        public List<long> BigOwners { get; set; } = new List<long>();
        public List<long> SmallOwners { get; set; } = new List<long>();
        public MyCubeSize GridSizeEnum { get; set; }
        public bool IsStatic { get; set; }
        public Vector3D LinearVelocity { get; set; }
        public Vector3D GetPosition() => Position;
    }

    public class SlimBlock : IMySlimBlock {
        public IMyCubeGrid CubeGrid { get; set; }
    }

    public class CubeBlock : IMyCubeBlock {
        public IMyCubeGrid CubeGrid { get; set; }
    }

    public class Player : IMyPlayer, IPlayer {
        public long IdentityId { get; set; }
        public ulong SteamUserId { get; set; }
        public Vector3D Position { get; set; }
        public bool Online { get; set; }
        ulong IPlayer.SteamId => SteamUserId;
        public Vector3D GetPosition() => Position;
    }

    public class Faction : IMyFaction {
        public Dictionary<long, MyFactionMember> Members { get; } = new Dictionary<long, MyFactionMember>();
    }

    // One session's world, and the session, entity, player, faction and damage services over it.
    public class World : IMySession, IMyDamageSystem, IMyEntities, IMyPlayerCollection, IMyFactionCollection {
        private readonly List<KeyValuePair<int, BeforeDamageApplied>> _handlers = new List<KeyValuePair<int, BeforeDamageApplied>>();
        public List<Grid> Grids { get; } = new List<Grid>();
        public List<Player> Identities { get; } = new List<Player>();
        public List<Faction> FactionList { get; } = new List<Faction>();
        public IMyDamageSystem DamageSystem => this;
        public IMyFactionCollection Factions => this;

        public void RegisterBeforeDamageHandler(int priority, BeforeDamageApplied handler) {
            _handlers.Add(new KeyValuePair<int, BeforeDamageApplied>(priority, handler));
        }

        // Runs the handlers, lowest priority first, and returns the damage they leave.
        public MyDamageInformation Damage(object target, MyDamageInformation info) {
            foreach (var handler in _handlers.OrderBy(h => h.Key))
                handler.Value(target, ref info);
            return info;
        }

        /// <summary>
        /// Only the grids in Grids are returned here. The game's GetEntities hands out every
        /// top-level entity, characters and floating objects included, so the filter matters more
        /// there.
        /// </summary>
        public void GetEntities(HashSet<IMyEntity> entities, Func<IMyEntity, bool> collect = null) {
            foreach (var grid in Grids.Where(g => collect == null || collect(g)))
                entities.Add(grid);
        }

        public void GetPlayers(List<IMyPlayer> players) {
            players.AddRange(Identities.Where(p => p.Online));
        }

        public ulong TryGetSteamId(long identity_id) {
            return Identities.FirstOrDefault(p => p.IdentityId == identity_id)?.SteamUserId ?? 0;
        }

        public IMyFaction TryGetPlayerFaction(long player_id) {
            return FactionList.FirstOrDefault(f => f.Members.ContainsKey(player_id));
        }
    }

    public class TorchServer : ITorchBase, IDependencyManager, ITorchSessionManager, ITorchSession, IMultiplayerManagerBase {
        private readonly List<TorchPluginBase> _plugins = new List<TorchPluginBase>();
        public string InstancePath { get; }
        public World World { get; private set; }
        public IDependencyManager Managers => this;
        public event TorchSessionStateChangedDel SessionStateChanged;
        public event Action<IPlayer> PlayerJoined;
        public event Action<IPlayer> PlayerLeft;

        public TorchServer(string instance_path) {
            InstancePath = Path.GetFullPath(instance_path);
            Directory.CreateDirectory(InstancePath);
        }

        public T GetManager<T>() where T : class => this as T;

        // As Torch does: read the plugin's manifest.xml, create its plugin class, hand it the instance folder.
        public TorchPluginBase LoadPlugin(string plugin_folder) {
            PluginManifest manifest;
            using (var stream = File.OpenRead(Path.Combine(plugin_folder, "manifest.xml")))
                manifest = (PluginManifest)new XmlSerializer(typeof(PluginManifest)).Deserialize(stream);
            Type type = Assembly.Load(manifest.Name).GetTypes()
                .First(t => typeof(TorchPluginBase).IsAssignableFrom(t) && !t.IsAbstract);
            var plugin = (TorchPluginBase)Activator.CreateInstance(type);
            plugin.StoragePath = InstancePath;
            plugin.Init(this);
            _plugins.Add(plugin);
            return plugin;
        }

        public World Start() {
            World = new World();
            SessionStateChanged?.Invoke(this, TorchSessionState.Loading);
            MyAPIGateway.Session = World;
            MyAPIGateway.Entities = World;
            MyAPIGateway.Players = World;
            SessionStateChanged?.Invoke(this, TorchSessionState.Loaded);
            return World;
        }

        public void Stop() {
            SessionStateChanged?.Invoke(this, TorchSessionState.Unloading);
            MyAPIGateway.Session = null;
            MyAPIGateway.Entities = null;
            MyAPIGateway.Players = null;
            PlayerJoined = null;
            PlayerLeft = null;
            SessionStateChanged?.Invoke(this, TorchSessionState.Unloaded);
        }

        public void Tick(int count = 1) {
            for (int i = 0; i < count; i++)
                foreach (var plugin in _plugins)
                    plugin.Update();
        }

        public void Join(Player player) {
            if (!World.Identities.Contains(player))
                World.Identities.Add(player);
            player.Online = true;
            PlayerJoined?.Invoke(player);
        }

        public void Leave(Player player) {
            PlayerLeft?.Invoke(player);
            player.Online = false;
        }
    }
}
