// Plain stand-in for the parts of the Space Engineers mod API that the plugin calls
// (the game can't be had here). World.cs plays the game behind these interfaces.
using System;
using System.Collections.Generic;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRageMath;

namespace Sandbox.ModAPI {
    public static class MyAPIGateway {
        public static IMySession Session;
        public static IMyEntities Entities;
        public static IMyPlayerCollection Players;
    }

    public interface IMySession {
        IMyDamageSystem DamageSystem { get; }
        IMyFactionCollection Factions { get; }
    }

    public delegate void BeforeDamageApplied(object target, ref MyDamageInformation info);

    public interface IMyDamageSystem {
        void RegisterBeforeDamageHandler(int priority, BeforeDamageApplied handler);
    }

    public interface IMyEntities {
        void GetEntities(HashSet<IMyEntity> entities, Func<IMyEntity, bool> collect = null);
    }
}

namespace VRage.ModAPI {
    public interface IMyEntity {
        long EntityId { get; }
        string Name { get; }
        Vector3D GetPosition();
    }
}

namespace VRage.Game {
    public enum MyCubeSize { Large, Small }

    /// <summary>
    /// Empty here; the game's MyFactionMember carries the player id and leader and founder flags.
    /// </summary>
    public struct MyFactionMember { }
}

namespace VRage.Game.Components {
    public class MyPhysicsComponentBase { }
}

namespace VRage.Game.ModAPI {
    public enum MyUpdateTiersGridPresence { Normal, Tier1 }

    /// <summary>
    /// The game's MyDamageInformation also carries a damage type and an attacker id, and its
    /// constructor takes them; this stub holds only the deformation flag and the amount.
    /// </summary>
    public struct MyDamageInformation {
        public bool IsDeformation;
        public float Amount;

        public MyDamageInformation(bool is_deformation, float amount) {
            IsDeformation = is_deformation;
            Amount = amount;
        }
    }

    public interface IMyCubeGrid : IMyEntity {
        Components.MyPhysicsComponentBase Physics { get; }
        MyUpdateTiersGridPresence GridPresenceTier { get; }
        List<long> BigOwners { get; }
        List<long> SmallOwners { get; }
        MyCubeSize GridSizeEnum { get; }
        bool IsStatic { get; }
        Vector3D LinearVelocity { get; }
    }

    public interface IMySlimBlock {
        IMyCubeGrid CubeGrid { get; }
    }

    public interface IMyCubeBlock {
        IMyCubeGrid CubeGrid { get; }
    }

    public interface IMyPlayer {
        ulong SteamUserId { get; }
        Vector3D GetPosition();
    }

    public interface IMyPlayerCollection {
        void GetPlayers(List<IMyPlayer> players);
        ulong TryGetSteamId(long identity_id);
    }

    public interface IMyFaction {
        Dictionary<long, MyFactionMember> Members { get; }
    }

    public interface IMyFactionCollection {
        IMyFaction TryGetPlayerFaction(long player_id);
    }
}

namespace VRageMath {
    public struct Vector3D {
        public double X;
        public double Y;
        public double Z;

        public Vector3D(double x, double y, double z) {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3D operator -(Vector3D a, Vector3D b) {
            return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public double Length() {
            return Math.Sqrt(X * X + Y * Y + Z * Z);
        }
    }
}

namespace System.Collections.Generic {
    public static class ListExtensions {
        public static void AddList<T>(this List<T> list, List<T> items) {
            list.AddRange(items);
        }
    }
}
