/*
 * Checks the boss changes tied to the sides/6 map: beams timed to the music in attack pattern 2,
 * the stock attack elsewhere, music changes on hits, the spinner clear in c-04, a single fire
 * sound per beam, the tentacle retreat and the golden berry's light. Each boss test places the
 * boss by hand through LoadBoss with the boss music playing, then uses Beams to watch beams appear
 * frame by frame.
 */
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Zallerix.Tests;

public class BossTests : Game
{
    /// <summary>
    /// The boss starts at (200, 150) with two nodes to its right; UpdateLists adds it at once, so
    /// it is tracked and updated from the test's first frame.
    /// </summary>
    FinalBoss LoadBoss(string sid, int patternIndex, string room = "c-04")
    {
        Load(sid, Room(room));
        Audio.SetMusic("event:/music/boss");
        FinalBoss boss = new(new Vector2(200f, 150f), [new(250f, 150f), new(290f, 150f)], patternIndex);
        Level.Add(boss);
        Level.UpdateLists();
        return boss;
    }

    /// <summary>Each new beam, with the frame from the music's start on which it appeared and its timers then.</summary>
    List<(int Frame, FinalBossBeam Beam, (float, float, float) Timers)> Beams(int frames)
    {
        // A beam is recorded only on the first frame it is seen, compared by reference, so a beam
        // alive for many frames counts once; frames count from 1 at the start of this call.
        List<(int, FinalBossBeam, (float, float, float))> beams = new();
        for (int frame = 1; frame <= frames; frame++)
        {
            Frames(1);
            foreach (FinalBossBeam beam in Level.Tracker.GetEntities<FinalBossBeam>())
                if (!beams.Any(seen => seen.Item2 == beam))
                    beams.Add((frame, beam, (beam.chargeTimer, beam.followTimer, beam.activeTimer)));
        }
        return beams;
    }

    [Fact]
    public void Pattern2OfSides6FiresBeamsOnTheMusicsBeat()
    {
        FinalBoss boss = LoadBoss("Tordemex/sides/6", 2);
        var beams = Beams(600);
        // The attack begins on the boss's second frame, 33 ms into the music: the first beam waits out
        // the rest of that beat plus 0.22 s, then one comes every 0.8888889 s (53 1/3 frames).
        float first = 2 + ((5999.6f - 0.033f) % 0.8888889f + 0.22f) * 60f;
        Assert.InRange(beams[0].Frame, first, first + 2f);
        for (int k = 1; k < beams.Count; k++)
            Assert.InRange(beams[k].Frame - beams[0].Frame, k * 160 / 3 - 1, k * 160 / 3 + 1);
        Assert.Equal(11, beams.Count);
        Assert.All(beams, seen =>
        {
            Assert.Equal((0.9f, 0.45f, 0.05f), seen.Timers);
            Assert.Equal(Calc.Angle(boss.BeamOrigin, Player.Center), seen.Beam.angle);
        });
    }

    [Fact]
    public void OtherPatternsAndMapsKeepTheStockAttack()
    {
        // Both the map and the pattern index must match for the beat-locked attack: the wrong
        // pattern on sides/6 and pattern 2 on another map both keep the stock timing.
        foreach ((string sid, int pattern) in new[] { ("Tordemex/sides/6", 0), ("Other/map", 2) })
        {
            LoadBoss(sid, pattern);
            // One beam every 1.5 s from the boss's second frame, charging for 1.4 s.
            var beams = Beams(200);
            Assert.Equal(new[] { 93, 184 }, beams.Select(seen => seen.Frame));
            Assert.Equal(1.4f, beams[0].Timers.Item1);
        }
    }

    [Fact]
    public void HitsRaiseThePitchAndTheLastInC04ClearsTheSpinners()
    {
        foreach (string room in new[] { "c-04", "c-05" })
        {
            FinalBoss boss = LoadBoss("Tordemex/sides/6", 0, room);
            CrystalStaticSpinner[] spinners = [new(new Vector2(20f, 120f)), new(new Vector2(300f, 120f))];
            foreach (CrystalStaticSpinner spinner in spinners)
                Level.Add(spinner);
            // Putting the player 5 px below the boss's position touches it, which counts as a hit
            // and moves the boss on to its next node.
            Player.Position = boss.Position + new Vector2(0f, 5f);
            Frames(1);
            Assert.Equal(1, boss.nodeIndex);
            Assert.Equal(1f, Audio.CurrentMusicEventInstance.Parameters["boss_pitch"]);

            Player.Position = boss.Position + new Vector2(0f, 5f);
            Frames(1);
            Assert.Equal(2, boss.nodeIndex);
            Assert.Equal(room == "c-04" ? "event:/Tordemex/FantasticDrift" : "event:/music/boss", Audio.CurrentMusicEventInstance.Path);
            // After the second hit, 14 more frames still leave both spinners. Two more frames
            // clear them in c-04 only, while c-05 keeps them.
            Frames(14);
            Assert.Equal(2, Level.Tracker.GetEntities<CrystalStaticSpinner>().Count);
            Frames(2);
            Assert.Equal(room == "c-04" ? 0 : 2, Level.Tracker.GetEntities<CrystalStaticSpinner>().Count);
        }
    }

    [Fact]
    public void ABeamPlaysTheFireSoundOnceWhenItsChargeEnds()
    {
        int Fired() => Output.ToString().Split('\n').Count(line => line.Contains("laser_fire"));
        LoadBoss("Tordemex/sides/6", 0);
        FinalBossBeam beam = Beams(93)[0].Beam;
        // Waits for whichever comes first, so the check below shows the sound fires on the same
        // frame the charge timer runs out, not before it.
        FramesUntil(() => beam.chargeTimer <= 0f || Fired() > 0, 120);
        Assert.True(beam.chargeTimer <= 0f && Fired() == 1);
        Frames(30);
        Assert.Equal(1, Fired());
    }

    [Fact]
    public void ATentacleRetreatsFromThePlayerOnItsRayOnlyBeforeTheFirstHit()
    {
        ReflectionTentacles Tentacles()
        {
            ReflectionTentacles tentacles = new([new(0f, 160f), new(0f, 120f), new(0f, 80f), new(0f, 40f), new(0f, 0f)], Vector2.UnitX, 60f);
            Level.Add(tentacles);
            return tentacles;
        }
        FinalBoss boss = LoadBoss("Tordemex/sides/6", 0);
        ReflectionTentacles before = Tentacles();
        Frames(5);
        // It retreats while more of its nodes are left than the boss has.
        Assert.Equal(2, before.Index);

        Player.Position = boss.Position + new Vector2(0f, 5f);
        Frames(1);
        // The player goes back to the spawn before the second set is made, so both sets of
        // tentacles meet the player in the same place.
        Player.Position = new Vector2(40f, 168f);
        ReflectionTentacles after = Tentacles();
        Frames(5);
        Assert.Equal(0, after.Index);
    }

    [Fact]
    public void TheGoldenBerryOfSides6LightsOnFrame30Only()
    {
        List<int> LightFrames(bool golden)
        {
            Load("Tordemex/sides/6", Room("a-00"));
            Strawberry berry = new(new Vector2(100f, 100f), golden);
            Level.Add(berry);
            List<int> lit = new();
            for (int frame = 0; frame < 108; frame++)
            {
                // A rise in the tween's time left means the light restarted on this frame; the
                // sprite frame showing then is recorded.
                float before = berry.lightTween.TimeLeft;
                Frames(1);
                if (berry.lightTween.TimeLeft > before)
                    lit.Add(berry.sprite.CurrentAnimationFrame);
            }
            return lit;
        }
        Assert.Equal(new[] { 30 }, LightFrames(true));
        Assert.Equal(new[] { 35 }, LightFrames(false));
    }
}
