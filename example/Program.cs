// Plays Torch's part: loads the plugin on an instance folder, runs a session with a few
// grids and players, and prints what damage each grid takes.
using System;
using NLog;
using NLog.Config;
using Torch.Server;
using UnauthorizedFunSuppressionField;
using VRage.Game;
using VRage.Game.ModAPI;
using VRageMath;

public static class Program {
    public static int Main(string[] args) {
        // Exactly one argument, the instance folder, is accepted; anything else prints usage and
        // exits with code 2.
        if (args.Length != 1) {
            Console.Error.WriteLine("usage: mono Example.exe INSTANCE_FOLDER");
            return 2;
        }
        SimpleConfigurator.ConfigureForConsoleLogging(LogLevel.Info);
        var server = new TorchServer(args[0]);
        // The plugin must be loaded before Start. Its Init subscribes to SessionStateChanged, and
        // only the Loaded event raised by Start attaches its damage hook and its join and leave
        // handlers.
        server.LoadPlugin(AppDomain.CurrentDomain.BaseDirectory);
        World world = server.Start();
        var alice = new Player { IdentityId = 1, SteamUserId = 76561190000000001 };
        var bob = new Player { IdentityId = 2, SteamUserId = 76561190000000002, Position = new Vector3D(100, 0, 0) };
        var carol = new Player { IdentityId = 3, SteamUserId = 76561190000000003 };
        world.Identities.Add(carol); // known to the game, never seen by the plugin
        world.Grids.Add(new Grid { Name = "Alice's station", BigOwners = { 1 }, SmallOwners = { 1 }, IsStatic = true });
        world.Grids.Add(new Grid { Name = "Bob's freighter", BigOwners = { 2 }, SmallOwners = { 2 },
            LinearVelocity = new Vector3D(20, 0, 0) });
        world.Grids.Add(new Grid { Name = "Carol's fighter", BigOwners = { 3 }, SmallOwners = { 3 },
            GridSizeEnum = MyCubeSize.Small });
        server.Join(alice);
        server.Join(bob);
        // Leave raises PlayerLeft while Bob is still marked Online, so the plugin can still find
        // him in GetPlayers and record his position of (100, 0, 0).
        server.Leave(bob);
        // UpdateTicks ticks take the plugin's counter from 0 to its threshold once, so every grid
        // is evaluated before damage is dealt.
        server.Tick(UnauthorizedFunSuppressionFieldPlugin.Instance.Config.UpdateTicks);
        foreach (Grid grid in world.Grids) {
            MyDamageInformation info = world.Damage(grid, new MyDamageInformation(true, 100f));
            Console.WriteLine($"{grid.Name}: damage asked 100, left {info.Amount}");
        }
        server.Stop();
        return 0;
    }
}
