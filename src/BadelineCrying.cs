/*
 * Runs a scripted scene once the player's X passes a point 32 units left of this Badeline. The
 * player is frozen, the starfield fades out and two full-screen hug pictures fade in, each waiting
 * for a confirm press. A glow then brightens, Badeline turns white and fades, and the scene sets
 * the badeline_connection flag, enables grappling and releases the player. Render draws the world
 * sprite and the HUD picture on alternate passes.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System.Collections;

namespace Celeste.Mod.Zallerix;

[CustomEntity("Zallerix/BadelineCrying")]
public class BadelineCrying : NPC06_Badeline_Crying
{
  private MTexture picture;
  private float pictureFade;
  private float pictureGlow;

  public BadelineCrying(EntityData data, Vector2 offset)
    : base(data, offset)
  {
  }

  public override void Update()
  {
    // Components are updated directly so the cutscene coroutine keeps running; the trigger test
    // below stops once started is set.
    Components.Update();
    if (started)
      return;
    Level level = SceneAs<Level>();
    Player player = level.Tracker.GetEntity<Player>();
    // Example: with Badeline at X 200, the scene starts once the player's X exceeds 168.
    this.started = player != null && player.X > this.X - 32f;
    if (this.started)
      this.Add(new Coroutine(Cutscene(level, player)));
  }

  private IEnumerator Cutscene(Level level, Player player)
  {
    // The dummy state with the machine locked holds the player still for the whole cutscene.
    player.StateMachine.State = Player.StDummy;
    player.StateMachine.Locked = true;
    player.Facing = Facings.Right;
    yield return CalmDown();
    this.picture = GFX.Portraits["hug1"];
    Audio.Play("event:/game/06_reflection/hug_image_1");
    yield return PictureFade(1f);
    while (!Input.MenuConfirm.Pressed)
      yield return null;
    Audio.Play("event:/game/06_reflection/hug_image_2");
    yield return PictureFade(0f, 0.5f);
    this.picture = GFX.Portraits["hug2"];
    yield return PictureFade(1f);
    while (!Input.MenuConfirm.Pressed)
      yield return null;
    Audio.Play("event:/game/06_reflection/hug_image_3");
    // The glow rises by frame time until it reaches 1, about one second, and Render scales the
    // light overlays by it.
    while ((this.pictureGlow += Engine.DeltaTime) < 1.0)
      yield return null;
    yield return PictureFade(0f, 0.5f);
    Audio.SetParameter(Audio.CurrentMusicEventInstance, "levelup", 1f);
    this.Add(new Coroutine(Disappear()));
    level.Add(new LevelUpEffect(player.Position));
    Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
    level.Session.SetFlag("badeline_connection");
    Main.Session.EnableGrapple = true;
    player.StateMachine.Locked = false;
    player.StateMachine.State = Player.StNormal;
  }

  private IEnumerator CalmDown()
  {
    Audio.SetParameter(Audio.CurrentAmbienceEventInstance, "postboss", 0f);
    Input.Rumble(RumbleStrength.Strong, RumbleLength.Long);
    FinalBossStarfield starfield = this.Level.Background.Get<FinalBossStarfield>();
    this.Sprite.Play("scaredTransition");
    while (starfield != null && starfield.Alpha > 0f)
    {
      starfield.Alpha -= Engine.DeltaTime * 0.4f;
      yield return null;
    }
  }

  private IEnumerator Disappear()
  {
    yield return this.TurnWhite(1f);
    float alpha = 1f;
    while (alpha > 0f)
    {
      alpha -= Engine.DeltaTime;
      this.white.Color = Color.White * alpha;
      this.bloom.Alpha = alpha;
      yield return null;
    }
  }

  private IEnumerator PictureFade(float to, float duration = 1f)
  {
    // Approach moves pictureFade by DeltaTime/duration per frame, so a duration of 0.5 halves the
    // fade time; the loop ends on the frame the value lands exactly on the target.
    while ((this.pictureFade = Calc.Approach(this.pictureFade, to, Engine.DeltaTime / duration)) != to)
      yield return null;
  }

  public override void Render()
  {
    if (this.Tag == 0)
    {
      base.Render();
    }
    else if (this.picture != null && this.pictureFade > 0f)
    {
      Vector2 position = new Vector2(960f, 540f);
      // The picture starts 2.5 percent larger at fade 0 and settles to scale 1 at full fade.
      float fade = Ease.CubeOut(this.pictureFade);
      float scale = 1f + (1f - fade) * 0.025f;
      this.picture.DrawCentered(position, Color.White * fade, scale);
      if (this.pictureGlow > 0f)
      {
        GFX.Portraits["hug-light2a"].DrawCentered(position, Color.White * fade * this.pictureGlow, scale);
        GFX.Portraits["hug-light2b"].DrawCentered(position, Color.White * fade * this.pictureGlow, scale);
        GFX.Portraits["hug-light2c"].DrawCentered(position, Color.White * fade * this.pictureGlow, scale);
        // The lights are drawn once normally, then the batch restarts with additive blending to
        // draw them again, and finally restarts with default settings for the rest of the HUD.
        HiresRenderer.EndRender();
        HiresRenderer.BeginRender(BlendState.Additive);
        GFX.Portraits["hug-light2a"].DrawCentered(position, Color.White * fade * this.pictureGlow, scale);
        GFX.Portraits["hug-light2b"].DrawCentered(position, Color.White * fade * this.pictureGlow, scale);
        GFX.Portraits["hug-light2c"].DrawCentered(position, Color.White * fade * this.pictureGlow, scale);
        HiresRenderer.EndRender();
        HiresRenderer.BeginRender();
      }
    }
    // The tag flips after every render, so when Tag starts at 0 the entity alternates between a
    // world pass and a HUD pass; this relies on Tag holding no other bits.
    this.Tag ^= Tags.HUD;
  }
}
