/*
 * Drives the crying-Badeline cutscene from start to finish. The player walks right until the
 * entity starts it, then is held in a locked state while the starfield fades. Three pictures
 * follow, each needing one confirm, and the player is then let go with the grapple turned on.
 * Pictures are counted from the sound names the audio prints into Output.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.Zallerix;
using Xunit;

namespace Zallerix.Tests;

public class BadelineCryingTests : Game
{
    /// <summary>
    /// Holds confirm for one frame and lets go, so each call is a fresh press rather than a held
    /// button.
    /// </summary>
    void Confirm()
    {
        Input.MenuConfirm.Check = true;
        Frames(1);
        Input.MenuConfirm.Check = false;
    }

    [Fact]
    public void TheCutsceneHoldsThePlayerShowsTheHugAndUnlocksTheGrapple()
    {
        Load("Maps/a", Room("a-00", '0', Entity("Zallerix/BadelineCrying", 120f)));
        FinalBossStarfield starfield = new();
        Level.Background.Backdrops.Add(starfield);
        BadelineCrying badeline = Level.Tracker.GetEntity<BadelineCrying>();
        Frames(10);
        Assert.False(badeline.started);

        Input.MoveX.Value = 1;
        FramesUntil(() => badeline.started, 120);
        Assert.True(Player.X > badeline.X - 32f);
        Input.MoveX.Value = 0;
        Frames(1);
        Assert.Equal(11, Player.StateMachine.State);
        Assert.True(Player.StateMachine.Locked);

        int Pictures() => Output.ToString().Split('\n').Count(line => line.Contains("hug_image_"));
        FramesUntil(() => starfield.Alpha <= 0f, 160);
        // Each picture stays until confirm is pressed; the third sound starts the glow.
        Frames(300);
        Assert.Equal(1, Pictures());
        Confirm();
        Frames(300);
        Assert.Equal(2, Pictures());
        Confirm();
        Assert.Equal(3, Pictures());
        FramesUntil(() =>
        {
            // FramesUntil calls the condition before each update, so every frame here is drawn
            // once before the session flag is read.
            Level.Render();
            return Level.Session.GetFlag("badeline_connection");
        }, 120);
        Assert.True(Hook.Enabled());
        Assert.NotNull(Level.Tracker.GetEntity<LevelUpEffect>());
        Assert.Equal(Player.StNormal, Player.StateMachine.State);
        Assert.False(Player.StateMachine.Locked);
        Input.MoveX.Value = 1;
        Frames(10);
        Assert.True(Player.Speed.X > 0f);
    }
}
