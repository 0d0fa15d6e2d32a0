using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Zallerix;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zallerix.Tests;

/// <summary>
/// Does the host's part for a test: Everest registers Main and a save file is open; a test loads a
/// room and runs it frame by frame with the input it sets. Audio prints what it plays into Output.
/// </summary>
public abstract class Game : IDisposable
{
    protected readonly Main Main = new();
    protected readonly StringWriter Output = new();
    readonly TextWriter console = Console.Out;
    protected Level Level;

    protected Game()
    {
        Everest.SavePath = Directory.CreateTempSubdirectory().FullName;
        Engine.FreezeTimer = 0f;
        foreach (VirtualButton button in new[] { Input.Jump, Input.Dash, Input.Grab, Input.MenuConfirm })
        {
            button.Check = false;
            button.Update();
        }
        Input.MoveX.Value = Input.MoveY.Value = 0;
        Console.SetOut(Output);
        Everest.Register(Main);
        SaveData.Start(0);
    }

    public void Dispose()
    {
        Everest.Unregister(Main);
        Console.SetOut(console);
    }

    /// <summary>A 320 by 184 room with a floor from y 168 and the spawn on it at x 40; ceiling is the tile above y 112.</summary>
    protected static LevelData Room(string name, char ceiling = '0', params EntityData[] entities) => new()
    {
        Name = name,
        Bounds = new Rectangle(0, 0, 320, 184),
        Spawn = new Vector2(40f, 168f),
        Solids = string.Join('\n', Enumerable.Range(0, 23).Select(y => new string(y > 20 ? '1' : y < 14 ? ceiling : '0', 40))),
        Entities = entities.ToList(),
    };

    protected static EntityData Entity(string name, float x, params (string Key, object Value)[] values) => new()
    {
        Name = name,
        Position = new Vector2(x, 168f),
        Values = values.ToDictionary(value => value.Key, value => value.Value),
    };

    protected void Load(string sid, LevelData room)
    {
        MapData map = new(new AreaKey(sid));
        map.Levels.Add(room);
        Level = new Level(new Session(map, room.Name));
        Level.LoadLevel(Player.IntroTypes.Respawn, true);
        Level.UpdateLists();
    }

    protected Player Player => Level.Tracker.GetEntity<Player>();

    protected void Frames(int count)
    {
        for (int frame = 0; frame < count; frame++)
            Level.Update();
    }

    /// <summary>Runs frames until the condition holds, at most the given count; returns the frames run.</summary>
    protected int FramesUntil(Func<bool> condition, int most = 600)
    {
        int frames = 0;
        while (!condition() && frames++ < most)
            Level.Update();
        Assert.True(condition(), $"not reached in {most} frames");
        return frames;
    }
}
