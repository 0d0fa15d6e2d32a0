/*
 * A summit-checkpoint entity that times a room from the player's first move until they touch the
 * flag. Each timed frame, it records the player into a Ghost and plays back the author's or the
 * personal-best recording. On finish it refines the time, and a new best is saved with its
 * recording and any newly earned medals are announced. Static hooks replace the speedrun timer
 * with room times and can turn pausing with a quick reset or dying into an immediate room reload.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;

namespace Celeste.Mod.Zallerix;

[CustomEntity("Zallerix/TimerFlag"), Tracked]
public class TimerFlag : SummitCheckpoint
{
    public int time;
    public bool locked;
    public bool started;
    public bool done;
    public Ghost ghost;

    public static void Load()
    {
        On.Celeste.SpeedrunTimerDisplay.Render  += OnRenderTimer;
        On.Celeste.Level.Pause += OnPause;
        On.Celeste.Player.Die += OnDeath;
    }
    
    public static void Unload()
    {
        On.Celeste.SpeedrunTimerDisplay.Render  -= OnRenderTimer;
        On.Celeste.Level.Pause -= OnPause;
        On.Celeste.Player.Die -= OnDeath;
    }

    public static bool CanQuickRestart(Player player)
    {
        // Off always refuses; TimedRoomsOnly needs a TimerFlag in the level; On falls through to
        // the golden check.
        switch (Main.Settings.EnableQuickRestart)
        {
            case QuickRestartModes.Off:
                return false;

            case QuickRestartModes.TimedRoomsOnly:
                if (player.SceneAs<Level>().Tracker.GetEntity<TimerFlag>() is null)
                    return false;
                break;
        }

        // Any golden strawberry among the player's followers blocks a quick restart.
        foreach (Follower follower in player.Leader.Followers)
            if ((follower.Entity as Strawberry)?.Golden ?? false)
                return false;
        
        return true;
    }
    
    public static void QuickRestart(Level level, Player player)
    {
        if (player is not null)
        {
            // The player is marked dead and removed before the reload.
            player.Dead = true;
            level.Remove(player);
        }
        level.Reload();
    }

    public static void OnPause(On.Celeste.Level.orig_Pause orig, Level level, int startIndex, bool minimal, bool quickReset)
    {
        // A quick-reset pause reloads the room instead of opening the menu, but only when a player
        // exists and quick restart is allowed.
        if (level.Tracker.GetEntity<Player>() is Player player && CanQuickRestart(player) && quickReset)
        {
            QuickRestart(level, player);
            return;
        }

        orig(level, startIndex, minimal, quickReset);
    }

    public static PlayerDeadBody OnDeath(On.Celeste.Player.orig_Die orig, Player player, Vector2 direction, bool evenIfInvincible, bool registerInStats)
    {
        // With the invincibility assist on, or when quick restart is not allowed, death goes
        // through the normal path.
        if (!CanQuickRestart(player) || SaveData.Instance.Assists.Invincible)
            return orig(player, direction, evenIfInvincible, registerInStats);
        
        Level level = player.SceneAs<Level>();
        // A player already marked dead gets nothing more, so repeated death calls in one frame do
        // not stack effects.
        if (player.Dead)
            return null;
        player.Dead = true;

        // Plays the usual death feedback (effect, burst, shake, rumble, sound) without creating a
        // dead body.
        Entity deadEntity = new(player.Position - Vector2.UnitY * 5f);
        deadEntity.Add(new DeathEffect(player.Hair.Color, player.Center - player.Position));
        level.Add(deadEntity);
        level.Displacement.AddBurst(deadEntity.Position, 0.3f, 0f, 80f, 1f);
        level.Shake();
        Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
        Audio.Play("event:/char/madeline/predeath", deadEntity.Position);
        
        // The reload waits until the frame ends and skips the normal respawn sequence.
        level.OnEndOfFrame += () => QuickRestart(level, player);

        return null;
    }

    /// <summary>
    /// Times in ms, ordered bronze, silver, gold, author; unlockedMedal is -1 while no popup is
    /// shown.
    /// </summary>
    public int[] medalTimes = new int[4];
    public int unlockedMedal = -1;
    public float unlockLerp;
    public TimerFlag(EntityData data, Vector2 offset) : base(data, offset)
    {
        Add(new PlayerCollider(OnPlayer));
        ghost = new Ghost();
        if (Main.Settings.GhostMode == GhostModes.Author)
            ghost.Replay = Convert.FromBase64String(data.String("authorGhost"));
        // Seconds are converted to rounded milliseconds: 12.3456 s gives 12345.6 + 0.5, truncated
        // to 12346.
        medalTimes[0] = (int) (data.Float("bronzeTime") * 1000 + 0.5);
        medalTimes[1] = (int) (data.Float("silverTime") * 1000 + 0.5);
        medalTimes[2] = (int) (data.Float("goldTime") * 1000 + 0.5);
        medalTimes[3] = (int) (data.Float("authorTime") * 1000 + 0.5);
        Depth = -1;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        // The ghost and its recording baseline both start at the respawn point, so the first
        // recorded difference is measured from there.
        ghost.lastPosition = ghost.Position = respawn;

        if (Main.Settings.GhostMode == GhostModes.PB)
        {
            Session session = ((Level) scene).Session;
            // Same key format as OnPlayer uses when saving, so the stored best ghost is found
            // again.
            string sid = session.Area.GetSID() + "!" + session.Level;
            ghost.Replay = Convert.FromBase64String(Main.SaveData.PBGhosts.GetValueOrDefault(sid, ""));
        }

        scene.Add(ghost);
    }

    public override void Update()
    {
        Components.Update();

        Player player = SceneAs<Level>().Tracker.GetEntity<Player>();
        if (player is null || player.Dead)
            return;

        // Moving away from the respawn before the run starts locks the flag, and that attempt
        // never counts.
        if (!started && player.Position != respawn)
            locked = true;
        
        if (locked)
            return;

        // A run starts on any nonzero speed, a dash or a grab press.
        if (!started
            && (player.Speed != Vector2.Zero
            || player.StateMachine.State == Player.StDash
            || Input.Grab.Pressed))
        {
            started = true;
            player.JustRespawned = false;
            ghost.Visible = ghost.Replay.Length != 0;
        }
        if (started && !done)
        {
            // Each timed frame adds 17 ms, while the recording and the replay each advance one
            // frame.
            time += 17;
            ghost.RecordFrame(player);
            ghost.PlayFrame();
        }
    }

    public override void Render()
    {
        // Each call flips the HUD tag, so successive render passes alternate between the world
        // sprite and the HUD popup.
        if (Tag == 0)
            base.Render();
        else if (unlockedMedal >= 0) {
            // For example, gold (index 2) reads "Gold medal obtained!!!".
            string text = medalNames[unlockedMedal] + " medal obtained" + new string('!', unlockedMedal + 1);
            float size = Dialog.Languages["english"].FontFaceSize;
            PixelFontSize pixelSize = Dialog.Languages["english"].Font.Get(size);

            // The text shrinks from scale 5 at unlockLerp 0 (2 at 0.5) and stays at 1 once
            // unlockLerp is above 0.85.
            float scale = 1f + 4f * (unlockLerp <= 0.85 ? (1f - unlockLerp) * (1f - unlockLerp) : 0f);

            pixelSize.DrawOutline(text, new Vector2(1920 / 2, 480), new Vector2(0.5f, 1f), Vector2.One * scale, medalColors[unlockedMedal], 2f, Color.Black);
        }

        Tag ^= (int) Tags.HUD;
    }

    void OnPlayer(Player player)
    {
        // Setting done first means a run finishes only once, and a locked attempt never finishes.
        if (done || locked)
            return;
        done = true;

        // The final frame is refined to the millisecond: the player is stepped back along its
        // speed in 17 parts, and one ms is taken off for each step that still overlaps the flag;
        // then it is put back where it was.
        // Backing out after one step gives 16 ms.
        Vector2 moveBy = -player.Speed * Engine.DeltaTime / 17f;
        Vector2 position = player.Position, remainder = player.movementCounter;
        time += 17;
        for (int i = 1; i <= 17; i++)
        {
            player.MoveV(moveBy.Y);
            player.MoveH(moveBy.X);
            if (!CollideCheck(player))
                break;
            time--;
        }
        player.Position = position;
        player.movementCounter = remainder;

        Level level = SceneAs<Level>();
        string sid = level.Session.Area.GetSID() + "!" + level.Session.Level;
        // A missing PB counts as 99999 ms, so any faster first finish is saved.
        int oldPB = Main.SaveData.PBs.GetValueOrDefault(sid, 99999);
        if (time < oldPB)
        {
            Main.SaveData.PBs[sid] = time;
            Main.SaveData.PBGhosts[sid] = Convert.ToBase64String(ghost.Recording.ToArray());
            // The save data is written immediately, not at the next save.
            Main.Instance.WriteSaveData(SaveData.Instance.FileSlot, Main.Instance.SerializeSaveData(SaveData.Instance.FileSlot));
            
            Add(new Coroutine(MedalCoroutine(oldPB)));
        }

        Activated = true;
        level.Displacement.AddBurst(Position, 0.5f, 4f, 24f, 0.5f);
        level.Add(new ConfettiRenderer(Position));

        Audio.Play("event:/game/07_summit/checkpoint_confetti", Position);
    }

    public IEnumerator MedalCoroutine(int oldPB)
    {
        for (int medal = 0; medal < 4; medal++)
        {
            // A medal is announced only if this time crosses it. For example, with times
            // 60000/45000/30000/25000, an old PB of 50000 and a new time of 28000, silver and then
            // gold pop up in turn.
            if (oldPB > medalTimes[medal] && time <= medalTimes[medal])
            {
                Audio.Play("event:/game/07_summit/gem_unlock_" + "1356"[medal]);
                unlockedMedal = medal;

                unlockLerp = 0;
                while (unlockLerp != 1)
                {
                    yield return null;
                    unlockLerp = Calc.Approach(unlockLerp, 1, Engine.DeltaTime);
                }

                // Each popup grows over one second, holds for one more second, then clears.
                yield return 1f;
                unlockedMedal = -1;
            }
        }
        yield return null;
    }

    public static Color[] medalColors = {new(205, 127, 50), Color.Silver, Color.Gold, new(15, 127, 57)};
    public static string[] medalNames = {"Bronze", "Silver", "Gold", "Author"};

    public static void DrawTime(float y, string prefix, double ms, Color color, float scale)
    {
        PixelFont pixelFont = Dialog.Languages["english"].Font;
        float size = Dialog.Languages["english"].FontFaceSize;
        float orig_scale = scale;
        
        float x = 32f;
        TimeSpan timeSpan = TimeSpan.FromMilliseconds(ms);
        // Times under a minute use ss.fff; otherwise mm:ss.fff, so 75432 ms shows as "01:15.432".
        string str = timeSpan.ToString((timeSpan.TotalMinutes < 1.0) ? "ss\\.fff" : "mm\\:ss\\.fff");
        pixelFont.DrawOutline(size, prefix, new(x, y), new(0f, 1f), Vector2.One * scale, color, 2f, Color.Black);
        x += pixelFont.Get(size).Measure(prefix).X * scale;
        for (int i = 0; i < str.Length; i++)
        {
            char c = str[i];
            // From the dot on, characters are raised and drawn at 70% size, which makes the
            // milliseconds smaller.
            if (c == '.')
            {
                y -= 5f * scale;
                scale = orig_scale * 0.7f;
            }
                
            // Fixed widths per digit and per separator keep the digits from shifting as the time
            // changes.
            float charWidth = (((c != ':' && c != '.') ? SpeedrunTimerDisplay.numberWidth : SpeedrunTimerDisplay.spacerWidth) + 4f) * scale;
            pixelFont.DrawOutline(size, c.ToString(), new(x + charWidth / 2f, y), new(0.5f, 1f), Vector2.One * scale, color, 2f, Color.Black);
            x += charWidth;
        }
    }

    static void OnRenderTimer(On.Celeste.SpeedrunTimerDisplay.orig_Render orig, SpeedrunTimerDisplay timer)
    {
        Level level = timer.SceneAs<Level>();

        // The vanilla timer is drawn if there is no flag, or if the run hasn't started, the time
        // is zero and the speedrun clock is not Off.
        if (level.Tracker.GetEntity<TimerFlag>() is not TimerFlag checkpoint || (!checkpoint.started && checkpoint.time == 0 && Settings.Instance.SpeedrunClock != SpeedrunType.Off))
        {
            orig(timer);
            return;
        }

        int height = 38;
        int medal = 0;

        timer.bg.Draw(new Vector2(32f, timer.Y));
        DrawTime(timer.Y + 44, "", checkpoint.time, Color.White, 1f);

        string sid = level.Session.Area.GetSID() + "!" + level.Session.Level;
        if (Main.SaveData.PBs.ContainsKey(sid))
        {
            int pb = Main.SaveData.PBs[sid]; 
            timer.bg.Draw(new Vector2(32f, timer.Y + height), Vector2.Zero, Color.White, 0.6f);
            DrawTime(timer.Y + height + 29, "PB: ", pb, Color.White * 0.6f, 0.6f);
            height += 23;

            // Skips every medal the PB already meets. A PB of 28000 against the example times
            // passes bronze, silver and gold and shows author, while a PB meeting all four shows
            // no medal row.
            while (medal < 4 && pb <= checkpoint.medalTimes[medal])
                medal++;
        }
        if (medal < 4)
        {
            timer.bg.Draw(new Vector2(32f, timer.Y + height), Vector2.Zero, Color.White, 0.7f);
            DrawTime(timer.Y + height + 32, medalNames[medal] + ": ", checkpoint.medalTimes[medal], medalColors[medal], 0.6f);
            height += 27;
        }
    
        // Fills the left strip to the height of all rows drawn.
        Draw.Rect(0, timer.Y, 32, height, Color.Black);
    }
}
