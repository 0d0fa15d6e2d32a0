using System;
using System.Linq;
using System.Reflection;
using Celeste.Mod;
using Xunit;

namespace Zallerix.Tests;

public class LoadTests : Game
{
    // Every On.Celeste hook and Everest level event of the stand-in exists because src/ subscribes to it.
    static bool[] Subscribed() => typeof(Everest).Assembly.GetTypes()
        .Where(type => type.Namespace == "On.Celeste" || type == typeof(Everest.Events.Level))
        .SelectMany(type => type.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
        .Where(field => typeof(Delegate).IsAssignableFrom(field.FieldType))
        .Select(field => field.GetValue(null) != null).ToArray();

    [Fact]
    public void LoadRegistersEveryHookAndEventAndUnloadRemovesThem()
    {
        Assert.Equal(27, Subscribed().Length);
        Assert.All(Subscribed(), Assert.True);

        // A hooked stand-in path runs the mod's code: loading a room of sides/7 turns the grapple on.
        Load("Tordemex/sides/7", Room("a-00"));
        Assert.True(Celeste.Mod.Zallerix.Hook.Enabled());

        Everest.Unregister(Main);
        Assert.All(Subscribed(), Assert.False);
    }
}
