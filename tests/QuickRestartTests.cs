/*
 * Checks the quick restart, where a quick reset from pause or a death reloads the room instead of
 * the stock behaviour. The setting and whether the room has a timer flag decide when it applies,
 * and a golden berry or the invincibility assist keeps the stock pause and death. The pause menu's
 * hint button is tested as well.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.Zallerix;
using Microsoft.Xna.Framework;
using Xunit;

namespace Zallerix.Tests;

public class QuickRestartTests : Game
{
    /// <summary>
    /// A room with a timer flag at x 100 and an empty author ghost, which makes it count as timed.
    /// </summary>
    static LevelData TimedRoom() => Room("a-00", '0', Entity("Zallerix/TimerFlag", 100f, ("authorGhost", "")));

    [Fact]
    public void AQuickResetReloadsTheRoomPerTheSetting()
    {
        foreach (QuickRestartModes mode in new[] { QuickRestartModes.Off, QuickRestartModes.TimedRoomsOnly, QuickRestartModes.On })
            foreach (bool timed in new[] { false, true })
            {
                Main.Settings.EnableQuickRestart = mode;
                Load("Maps/a", timed ? TimedRoom() : Room("a-00"));
                Player player = Player;
                // The last argument asks for a quick reset. A restart shows as the old player dead
                // and replaced; otherwise the level is just paused.
                Level.Pause(0, false, true);
                Level.UpdateLists();
                bool restarts = mode == QuickRestartModes.On || (mode == QuickRestartModes.TimedRoomsOnly && timed);
                Assert.Equal(!restarts, Level.Paused);
                Assert.Equal(restarts, player.Dead && Player != player);
            }
    }

    [Fact]
    public void ADeathReloadsTheRoomAtTheEndOfTheFrameWithItsLookAndSoundOnly()
    {
        Load("Maps/a", TimedRoom());
        Input.MoveX.Value = 1;
        Frames(20);
        Player player = Player;
        Assert.NotEqual(0, Level.Tracker.GetEntity<TimerFlag>().time);

        // Die returns no dead body. The old player stays tracked for the rest of this frame and is
        // replaced at the spawn on the next, with the timer back at 0.
        Assert.Null(player.Die(Vector2.UnitX));
        Assert.Contains("predeath", Output.ToString());
        Assert.Same(player, Player);
        Frames(1);
        Assert.NotSame(player, Player);
        Assert.Equal(new Vector2(40f, 168f), Player.Position);
        Assert.Equal(0, Level.Tracker.GetEntity<TimerFlag>().time);
        Assert.Empty(Level.Tracker.GetEntities<PlayerDeadBody>());
    }

    [Fact]
    public void AGoldenBerryOrTheInvincibilityAssistKeepsTheStockPauseAndDeath()
    {
        Main.Settings.EnableQuickRestart = QuickRestartModes.On;
        Load("Maps/a", Room("a-00"));
        Player player = Player;
        SaveData.Instance.Assists.Invincible = true;
        Assert.Null(player.Die(Vector2.UnitX));
        Frames(1);
        Assert.Same(player, Player);
        Assert.False(player.Dead);
        SaveData.Instance.Assists.Invincible = false;

        Strawberry golden = new(Player.Position, true);
        Level.Add(golden);
        Player.Leader.Followers.Add(golden.Follower);
        Frames(1);
        Level.Pause(0, false, true);
        Assert.True(Level.Paused);
        Assert.IsType<PlayerDeadBody>(player.Die(Vector2.UnitX));
        // Output gathers both deaths of this test, so neither the assist death nor the golden
        // death played the quick-restart sound.
        Assert.DoesNotContain("predeath", Output.ToString());
    }

    [Fact]
    public void TheHintButtonShowsTheRoomsHintWhenItsDialogExists()
    {
        // Here map a/b and room c-04 give the key a_b_hint_c_04; c-05 has no such entry, so it
        // gets no button.
        Dialog.Languages["english"].Dialog["a_b_hint_c_04"] = "Hold grab.";
        Load("a/b", Room("c-04"));
        Level.Pause();
        Frames(1);
        TextMenu.Button hint = Assert.IsType<TextMenu.Button>(Level.Tracker.GetEntity<TextMenu>().Items[3]);
        Assert.Equal("Hint", hint.Label);
        hint.OnPressed();
        Assert.False(Level.Paused);
        Frames(1);
        Assert.Equal("a_b_hint_c_04", Level.Tracker.GetEntity<MiniTextbox>().DialogId);

        Load("a/b", Room("c-05"));
        Level.Pause();
        Frames(1);
        Assert.DoesNotContain(Level.Tracker.GetEntity<TextMenu>().Items, item => item is TextMenu.Button { Label: "Hint" });
    }
}
