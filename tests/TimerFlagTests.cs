/*
 * Covers the timer flag: when its clock starts, how the finish time is measured, and saving the
 * best time and ghost per map and room. It also covers medal announcements, frame-by-frame ghost
 * replay, and which ghost is shown. A run walks right from the spawn to the flag at x 100. Restart
 * reloads the room in place, so saved data carries from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod.Zallerix;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Zallerix.Tests;

public class TimerFlagTests : Game
{
    /// <summary>
    /// Best times are keyed by the map id and room name joined with '!'.
    /// </summary>
    const string Sid = "Maps/timed!a-00";
    TimerFlag Flag => Level.Tracker.GetEntity<TimerFlag>();

    static EntityData FlagData(string authorGhost = "") => Entity("Zallerix/TimerFlag", 100f, ("bronzeTime", 10f), ("silverTime", 5f),
        ("goldTime", 2f), ("authorTime", 0.5f), ("authorGhost", authorGhost));

    void LoadTimedRoom(string authorGhost = "") => Load("Maps/timed", Room("a-00", '0', FlagData(authorGhost)));

    void Restart()
    {
        Level.Reload();
        Level.UpdateLists();
    }

    /// <summary>Walks right to the flag, after a still start of the given frames begun by grab; returns the frames run.</summary>
    int Run(int stillFrames = 0)
    {
        // Holding grab starts the clock while the player stands still, so stillFrames adds that
        // many frames without moving. With 0 nothing is pressed.
        Input.Grab.Check = stillFrames > 0;
        Frames(stillFrames);
        Input.MoveX.Value = 1;
        int frames = stillFrames + FramesUntil(() => Flag.done, 120);
        Input.MoveX.Value = 0;
        Input.Grab.Check = false;
        return frames;
    }

    [Fact]
    public void ARunFromTheRespawnEndsOnTheFlagAndAFasterOneIsSavedAsThePB()
    {
        LoadTimedRoom();
        int frames = Run();
        int time = Flag.time;
        // Every frame of the run counts 17 ms; the last is refined, taking off the steps back that still touch the flag.
        Assert.InRange(time, 17 * (frames - 1), 17 * frames - 1);
        Assert.Equal(time, Main.SaveData.PBs[Sid]);
        string ghost = Convert.ToBase64String(Flag.ghost.Recording.ToArray());
        Assert.Equal(ghost, Main.SaveData.PBGhosts[Sid]);

        // Starting the save again reloads it, so the best time and ghost must survive beyond the
        // flag itself.
        SaveData.Start(0);
        Assert.Equal(time, Main.SaveData.PBs[Sid]);
        Assert.Equal(ghost, Main.SaveData.PBGhosts[Sid]);

        Restart();
        Run(30);
        Assert.True(Flag.time > time);
        Assert.Equal(time, Main.SaveData.PBs[Sid]);

        Restart();
        Frames(1);
        // Starting 8 px right of the respawn, the run never counts: the flag locks, never finishes
        // and keeps its time at 0.
        Player.X += 8f;
        Input.MoveX.Value = 1;
        Frames(60);
        Assert.True(Flag.locked && !Flag.done && Flag.time == 0);
    }

    [Fact]
    public void TheClockStartsOnTheFirstMoveDashOrGrabPressAndNotBefore()
    {
        LoadTimedRoom();
        foreach (VirtualButton button in new[] { null, Input.Dash, Input.Grab })
        {
            Frames(20);
            Assert.False(Flag.started || Flag.time != 0);
            if (button is null)
                Input.MoveX.Value = 1;
            else
                button.Check = true;
            Frames(1);
            // The clock counts the pressing frame itself, so it reads 17 ms after just one frame.
            Assert.True(Flag.started && Flag.time == 17);
            Input.MoveX.Value = 0;
            // For the move case there is no button, and the null-conditional assignment skips the
            // release.
            button?.Check = false;
            Restart();
        }
    }

    [Fact]
    public void AFirstPBUnderAMedalTimeAnnouncesEachMedalCrossedOnce()
    {
        // Takes the last character of each gem_unlock_ sound line, so each announcement reads as
        // one digit.
        string[] Unlocks() => Output.ToString().Split('\n').Where(line => line.Contains("gem_unlock_")).Select(line => line.Trim()[^1..]).ToArray();
        LoadTimedRoom();
        Run(30);
        List<int> shown = new();
        for (int frame = 0; frame < 400; frame++)
        {
            Frames(1);
            Level.Render();
            if (Flag.unlockedMedal >= 0 && !shown.Contains(Flag.unlockedMedal))
                shown.Add(Flag.unlockedMedal);
        }
        Assert.Equal(new[] { "1", "3", "5" }, Unlocks());
        Assert.Equal(new[] { 0, 1, 2 }, shown);

        Restart();
        int pb = Main.SaveData.PBs[Sid];
        Run();
        Frames(400);
        Assert.True(Main.SaveData.PBs[Sid] < pb);
        // The faster best crosses no new medal, so nothing new is announced and the count stays at
        // three.
        Assert.Equal(3, Unlocks().Length);
    }

    [Fact]
    public void AReplayGivesBackEveryRecordedFrame()
    {
        (Vector2 Position, Color Hair, string Animation, Facings Facing, Vector2 Scale)[] frames =
        [
            (new(1f, 0f), Player.NormalHairColor, "idle", Facings.Right, Vector2.One),
            (new(3f, -1f), new(68, 174, 246), "idle", Facings.Right, Vector2.One),
            (new(9f, -12f), Color.White, "jumpFast", Facings.Left, new(1f, 1.5f)),
            (new(12f, -12f), new(1, 2, 3), "fallFast", Facings.Left, new(1f, 1.5f)),
        ];
        Ghost recorder = new();
        Player player = new(Vector2.Zero);
        foreach (var frame in frames)
        {
            player.Position = frame.Position;
            player.Hair.Color = frame.Hair;
            player.Sprite.Play(frame.Animation);
            player.Facing = frame.Facing;
            player.Sprite.Scale = frame.Scale;
            recorder.RecordFrame(player);
        }

        Ghost ghost = new() { Replay = recorder.Recording.ToArray() };
        // One more playback than recorded frames checks that the replay holds its last frame once
        // it runs out.
        foreach (var frame in frames.Append(frames[^1]))
        {
            ghost.PlayFrame();
            Assert.Equal(frame.Position, ghost.Position);
            Assert.Equal(frame.Hair, ghost.Hair.Color);
            Assert.Equal(frame.Animation, ghost.Sprite.CurrentAnimationID);
            // The facing is folded into the x scale: Left is -1, so the jump frame recorded at (1,
            // 1.5) plays back at (-1, 1.5).
            Assert.Equal(frame.Scale * new Vector2((int)frame.Facing, 1f), ghost.Sprite.Scale);
        }
    }

    [Fact]
    public void TheGhostReplaysThePBGhostTheAuthorGhostOrNone()
    {
        LoadTimedRoom();
        Run();
        string pbGhost = Main.SaveData.PBGhosts[Sid];
        foreach ((GhostModes mode, string authorGhost) in new[] { (GhostModes.PB, ""), (GhostModes.Author, pbGhost), (GhostModes.None, pbGhost) })
        {
            Main.Settings.GhostMode = mode;
            if (mode == GhostModes.Author)
                Main.SaveData.PBGhosts.Clear();
            LoadTimedRoom(authorGhost);
            Input.MoveX.Value = 1;
            FramesUntil(() =>
            {
                if (Flag.started && !Flag.done)
                {
                    Assert.Equal(mode != GhostModes.None, Flag.ghost.Visible);
                    // The ghost replays the same walk from the same spawn, so it stays exactly on
                    // the player.
                    Assert.True(mode == GhostModes.None || Flag.ghost.Position == Player.Position);
                }
                return Flag.done;
            }, 120);
        }
    }
}
