// The example does Everest's and the game's part and no more: it registers the mod, opens a save
// file, starts a level of map Tordemex/sides/7 with the player in a room under a ceiling, runs
// frames with the player's input, and prints what the mod did.
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Zallerix;
using Microsoft.Xna.Framework;

Everest.SavePath = Path.Combine(Path.GetTempPath(), "zallerix-example");
Main main = new();
Everest.Register(main);
SaveData.Start(0);

// 40 by 23 tiles: a ceiling of '1' tiles down to y 112 and a floor from y 168.
string[] rows = Enumerable.Range(0, 23).Select(y => new string(y < 14 || y > 20 ? '1' : '0', 40)).ToArray();
MapData map = new(new AreaKey("Tordemex/sides/7"));
map.Levels.Add(new LevelData { Name = "a-00", Bounds = new Rectangle(0, 0, 320, 184), Spawn = new Vector2(40, 168), Solids = string.Join('\n', rows) });
Level level = new(new Session(map, "a-00"));
level.LoadLevel(Player.IntroTypes.Respawn, true);
level.Update();
Console.WriteLine($"Room a-00 of Tordemex/sides/7 loaded: grapple enabled = {Hook.Enabled()}");

Player player = level.Tracker.GetEntity<Player>();
string[] hookStates = ["at rest", "flying", "fixed", "coming back", "coming back"];
void Run(int frames, string what)
{
    for (int frame = 0; frame < frames; frame++)
        level.Update();
    Hook hook = level.Tracker.GetEntity<Hook>();
    Console.WriteLine($"{what}: player at {player.Position}" + (player.StateMachine.State == Hook.StHooked ? " (hooked)" : "")
        + $", hook {hookStates[hook.State]} at {hook.Position}, rope {hook.Length:0.0} px");
}

Input.Grab.Check = true;
Run(8, "Grab held");
Input.MoveY.Value = -1;
Run(10, "Up held");
Input.MoveY.Value = 0;
Input.Grab.Check = false;
Run(1, "Grab released");
Run(20, "Later");

Everest.Unregister(main);
