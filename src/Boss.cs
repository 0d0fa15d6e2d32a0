/*
 * Hooks the final boss, its beams and the reflection tentacles, with each hook acting only when
 * the session SID is Tordemex/sides/6. Load attaches every hook and Unload detaches the same ones,
 * so they are meant to be called in pairs. On that map, one attack pattern becomes a music-timed
 * beam loop, hits change the music, beams fade in with a firing sound, and tentacles retreat early
 * from the player.
 */
using Monocle;

namespace Celeste.Mod.Zallerix;

public class Boss
{
  public static void Load()
  {
    On.Celeste.FinalBoss.StartAttacking += OnStartAttacking;
    On.Celeste.FinalBoss.OnPlayer += OnBossHit;
    On.Celeste.FinalBossBeam.Update += OnBeamUpdate;
    On.Celeste.ReflectionTentacles.Update += OnTentacleUpdate;
  }

  public static void Unload()
  {
    On.Celeste.FinalBoss.StartAttacking -= OnStartAttacking;
    On.Celeste.FinalBoss.OnPlayer -= OnBossHit;
    On.Celeste.FinalBossBeam.Update -= OnBeamUpdate;
    On.Celeste.ReflectionTentacles.Update -= OnTentacleUpdate;
  }

  private static System.Collections.IEnumerator BeamSequence(FinalBoss boss)
  {
    boss.Scene.SetActualDepth(boss);
    boss.Sprite.Play("attack2Begin");
    Audio.CurrentMusicEventInstance.getTimelinePosition(out var pos);
    // The first wait aligns to the music timeline: the position in milliseconds becomes seconds,
    // is taken modulo the 0.8888889 second period, and gets a 0.22 second lead.
    float time = (5999.6f - pos / 1000.0f) % 0.8888889f;
    yield return time + 0.22f;
    while (true)
    {
      yield return null;
      // These lines carry the leftover fraction of a frame between cycles; when it exceeds one
      // frame, an extra frame is waited before the next beam.
      time %= Engine.DeltaTime;
      time += 0.8888889f % Engine.DeltaTime;
      if (time > Engine.DeltaTime)
        yield return null;
      boss.Sprite.Play("attack2Lock");
      Player player = boss.level.Tracker.GetEntity<Player>();
      if (player != null)
      {
        FinalBossBeam beam = Engine.Pooler.Create<FinalBossBeam>().Init(boss, player);
        // The short charge, follow and active timers make the pooled beam fire quickly, aimed at
        // where the player is now.
        beam.chargeTimer = 0.9f;
        beam.followTimer = 0.45f;
        beam.activeTimer = 0.05f;
        beam.angle = Calc.Angle(boss.BeamOrigin, player.Center);
        boss.level.Add(beam);
      }
      yield return 0.85f;
    }
  }

  private static void OnStartAttacking(On.Celeste.FinalBoss.orig_StartAttacking orig, FinalBoss boss)
  {
    if (boss.level.Session.Area.GetSID() == "Tordemex/sides/6" && boss.patternIndex == 2)
    {
      boss.attackCoroutine.Replace(BeamSequence(boss));
      return;
    }
    orig(boss);
  }

  private static void OnBossHit(On.Celeste.FinalBoss.orig_OnPlayer orig, FinalBoss boss, Player player)
  {
    orig(boss, player);
    if (boss.level.Session.Area.GetSID() != "Tordemex/sides/6")
      return;
    // Before the last node, a hit only sets boss_pitch; after it, only room c-04 gets the spinner
    // burst and the music change.
    if (boss.nodeIndex < boss.nodes.Length - 1)
    {
      Audio.SetMusicParam("boss_pitch", 1.0f);
    }
    else
    {
      if (boss.level.Session.Level == "c-04")
      {
        Alarm.Set(boss, 0.25f, () =>
        {
          Audio.Play("event:/game/06_reflection/boss_spikes_burst");
          foreach (CrystalStaticSpinner spinner in boss.level.Tracker.GetEntities<CrystalStaticSpinner>())
            spinner.Destroy(true);
        }, Alarm.AlarmMode.Oneshot);
        Audio.SetParameter(Audio.CurrentAmbienceEventInstance, "postboss", 1.0f);
        Audio.SetMusic("event:/Tordemex/FantasticDrift");
      }
    }
  }

  public static void OnBeamUpdate(On.Celeste.FinalBossBeam.orig_Update orig, FinalBossBeam beam)
  {
    // Charging is read before orig so the sound plays once, on the frame the charge timer crosses
    // zero.
    var chargingUp = beam.chargeTimer > 0;
    orig(beam);
    if (beam.SceneAs<Level>().Session.Area.GetSID() != "Tordemex/sides/6")
      return;
    beam.beamAlpha = Calc.Approach(beam.beamAlpha, 1f, 2f * Engine.DeltaTime);
    if (chargingUp && beam.chargeTimer <= 0)
    {
      Audio.Play("event:/Tordemex/laser_fire", beam.boss.Position);
    }
  }
  private static void OnTentacleUpdate(On.Celeste.ReflectionTentacles.orig_Update orig, ReflectionTentacles tentacles)
  {
    var level = tentacles.SceneAs<Level>();
    if (level.Session.Area.GetSID() == "Tordemex/sides/6")
    {
      var boss = level.Tracker.GetEntity<FinalBoss>();
      var player = level.Tracker.GetEntity<Player>();
      // Example: 8 tentacle nodes at index 2 leave 6 ahead, which passes against a 5-node boss
      // still at its first node.
      if (boss != null && player != null && boss.nodeIndex == 0 && tentacles.Nodes.Count - tentacles.Index > boss.nodes.Length)
      {
        var node = tentacles.Nodes[tentacles.Index];
        // The player's center is projected onto a long ray pointing outward from the current node;
        // a projection closer than fearDistance makes the tentacles retreat before orig runs.
        var collide = Calc.ClosestPointOnLine(node, node + tentacles.outwards * 10000.0f, player.Center);
        if ((node - collide).Length() < tentacles.fearDistance)
        {
          tentacles.Retreat();
        }
      }
    }
    orig(tentacles);
  }
}
