// Stand-in for the game's player: plain movement (run, gravity, jump, dash, swim) through a state
// machine, with the hooked methods running through their On.Celeste.Player hooks.
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public enum Facings { Left = -1, Right = 1 }

public class Player : Actor
{
    public enum IntroTypes { Respawn }

    public const int StNormal = 0, StDash = 2, StSwim = 3, StDreamDash = 9, StDummy = 11, StAttract = 22;
    public const float MaxRun = 90f, DashSpeed = 240f;
    const float MaxFall = 160f, Gravity = 900f, RunAccel = 1000f, JumpSpeed = -105f, DashTime = 0.15f;
    public static readonly Color NormalHairColor = new(172, 50, 50), UsedHairColor = new(68, 174, 246);

    public readonly StateMachine StateMachine;
    public readonly PlayerSprite Sprite;
    public readonly PlayerHair Hair;
    public readonly Leader Leader;
    public Holdable Holding;
    public Vector2 Speed, DashDir, beforeDashSpeed, lastAim;
    public Facings Facing = Facings.Right;
    public int moveX, Dashes = 1, wallSlideDir, climbTriggerDir;
    public bool onGround, Dead, Ducking, demoDashed, calledDashEvents, dashStartedOnGround, fastJump, AutoJump, JustRespawned = true;
    public float maxFall = MaxFall, varJumpSpeed, varJumpTimer, jumpGraceTimer, dashAttackTimer, dashCooldownTimer,
        dashRefillCooldownTimer, dashTrailTimer, gliderBoostTimer, wallSlideTimer, AutoJumpTimer, Stamina = 110f;

    public Player(Vector2 position) : base(position)
    {
        Collider = new Hitbox(8f, 11f, -4f, -11f);
        Add(StateMachine = new StateMachine(StAttract + 1));
        StateMachine.SetCallbacks(StNormal, NormalUpdate, null, NormalBegin);
        StateMachine.SetCallbacks(StDash, DashUpdate, DashCoroutine, DashBegin);
        StateMachine.SetCallbacks(StSwim, SwimUpdate);
        StateMachine.SetCallbacks(StDummy, DummyUpdate);
        Add(Sprite = new PlayerSprite(PlayerSpriteMode.Madeline));
        Add(Hair = new PlayerHair(Sprite));
        Add(Leader = new Leader());
    }

    public bool CanDash => Input.Dash.Pressed && Dashes > 0 && dashCooldownTimer <= 0f;

    // The stand-in keeps one hitbox, so standing up always fits.
    public bool CanUnDuck => true;

    public override void Added(Scene scene) => On.Celeste.Player.Run_Added(static (self, scene) => self.AddedBody(scene))(this, scene);

    void AddedBody(Scene scene) => base.Added(scene);

    public override void Update()
    {
        moveX = Input.MoveX;
        lastAim = moveX == 0 && Input.MoveY == 0 ? Vector2.UnitX * (int)Facing : Vector2.Normalize(new Vector2(moveX, Input.MoveY));
        varJumpTimer -= Engine.DeltaTime;
        jumpGraceTimer -= Engine.DeltaTime;
        dashAttackTimer -= Engine.DeltaTime;
        dashCooldownTimer -= Engine.DeltaTime;
        dashRefillCooldownTimer -= Engine.DeltaTime;
        // The ground is checked before the state's update, so a player standing still gets no gravity.
        onGround = Speed.Y >= 0f && (CollideCheck<Solid>(Position + Vector2.UnitY) || CollideFirstOutside<JumpThru>(Position + Vector2.UnitY) != null);
        if (onGround)
        {
            jumpGraceTimer = 0.1f;
            if (dashRefillCooldownTimer <= 0f)
                RefillDash();
        }
        base.Update();
        MoveH(Speed.X * Engine.DeltaTime, _ => Speed.X = 0f);
        MoveV(Speed.Y * Engine.DeltaTime, _ => Speed.Y = 0f);
        UpdateSprite();
    }

    public void NormalBegin() => On.Celeste.Player.Run_NormalBegin(static self => self.maxFall = MaxFall)(this);

    public int NormalUpdate() => On.Celeste.Player.Run_NormalUpdate(static self => self.NormalUpdateBody())(this);

    int NormalUpdateBody()
    {
        if (moveX != 0)
            Facing = (Facings)moveX;
        Speed.X = Calc.Approach(Speed.X, MaxRun * moveX, RunAccel * Engine.DeltaTime);
        maxFall = Calc.Approach(maxFall, MaxFall, 300f * Engine.DeltaTime);
        if (!onGround)
            Speed.Y = Calc.Approach(Speed.Y, maxFall, Gravity * Engine.DeltaTime);
        if (varJumpTimer > 0f)
        {
            if (Input.Jump.Check)
                Speed.Y = Math.Min(Speed.Y, varJumpSpeed);
            else
                varJumpTimer = 0f;
        }
        if (Input.Jump.Pressed && jumpGraceTimer > 0f)
            Jump();
        if (CanDash)
            return StartDash();
        return CollideCheck<Water>() ? StSwim : StNormal;
    }

    public int StartDash()
    {
        Dashes--;
        beforeDashSpeed = Speed;
        return StDash;
    }

    void DashBegin()
    {
        dashCooldownTimer = 0.2f;
        dashAttackTimer = 0.3f;
        DashDir = Speed = Vector2.Zero;
    }

    // No gravity while dashing: the speed the dash set holds until the dash ends.
    public int DashUpdate() => On.Celeste.Player.Run_DashUpdate(static self => StDash)(this);

    /// <summary>The direction is taken a frame after the dash starts, then the dash lasts DashTime.</summary>
    IEnumerator DashCoroutine()
    {
        yield return null;
        Speed = (DashDir = CorrectDashPrecision(lastAim)) * DashSpeed;
        yield return DashTime;
        StateMachine.State = StNormal;
    }

    /// <summary>
    /// Returns the direction unchanged. The game's version snaps a direction whose X or Y component
    /// is nearly zero onto the axis.
    /// </summary>
    public Vector2 CorrectDashPrecision(Vector2 dir) => dir;

    public int SwimUpdate() => On.Celeste.Player.Run_SwimUpdate(static self => self.SwimUpdateBody())(this);

    int SwimUpdateBody()
    {
        if (!CollideCheck<Water>())
            return StNormal;
        Speed = Calc.Approach(Speed, new Vector2(moveX, Input.MoveY) * 60f, 600f * Engine.DeltaTime);
        return StSwim;
    }

    public bool SwimUnderwaterCheck() => CollideCheck<Water>(Position - Vector2.UnitY * 8f);

    /// <summary>Held in place by a cutscene: the player slows to a stop and falls to the ground.</summary>
    int DummyUpdate()
    {
        Speed.X = Calc.Approach(Speed.X, 0f, RunAccel * Engine.DeltaTime);
        if (!onGround)
            Speed.Y = Calc.Approach(Speed.Y, maxFall, Gravity * Engine.DeltaTime);
        return StDummy;
    }

    public void UpdateSprite() => On.Celeste.Player.Run_UpdateSprite(static self => self.UpdateSpriteBody())(this);

    void UpdateSpriteBody()
    {
        Sprite.Play(!onGround ? (Speed.Y < 0f ? "jumpFast" : "fallFast") : Speed.X != 0f ? "runFast" : "idle");
        Hair.Color = Dashes > 0 ? NormalHairColor : UsedHairColor;
    }

    public void Jump(bool particles = true, bool playSfx = true)
    {
        jumpGraceTimer = 0f;
        varJumpTimer = 0.2f;
        AutoJump = false;
        Speed.X += 40f * moveX;
        Speed.Y = varJumpSpeed = JumpSpeed;
    }

    public void SuperJump()
    {
        Jump();
        Speed.X = 260f * (int)Facing;
    }

    public bool WallJumpCheck(int dir) => CollideCheck<Solid>(Position + Vector2.UnitX * dir * 3f);

    public void WallJump(int dir)
    {
        Jump();
        Speed.X = 130f * dir;
        Facing = (Facings)dir;
    }

    /// <summary>
    /// Always sets one dash and returns nothing. The game's RefillDash returns a bool and refills
    /// to the player's maximum dashes only when the player has fewer than that.
    /// </summary>
    public void RefillDash() => Dashes = 1;

    public void RefillStamina() => Stamina = 110f;

    public void Drop() => Holding = null;

    public void CallDashEvents() => calledDashEvents = true;

    public void CreateTrail() => TrailManager.Add(Position, Sprite, Hair, Sprite.Scale, Hair.Color, Depth + 1);

    public override bool IsRiding(Solid solid) => On.Celeste.Player.Run_IsRiding_Solid(static (self, solid) => self.IsRidingSolid(solid))(this, solid);

    bool IsRidingSolid(Solid solid) => base.IsRiding(solid);

    public override bool IsRiding(JumpThru jumpThru) => On.Celeste.Player.Run_IsRiding_JumpThru(static (self, jumpThru) => self.IsRidingJumpThru(jumpThru))(this, jumpThru);

    bool IsRidingJumpThru(JumpThru jumpThru) => base.IsRiding(jumpThru);

    /// <summary>Every bounce puts the player back in the normal state with a new speed.</summary>
    void Launch(Vector2 speed)
    {
        StateMachine.State = StNormal;
        Speed = speed;
    }

    public void Bounce(float fromY) => On.Celeste.Player.Run_Bounce(static (self, fromY) => self.Launch(new Vector2(self.Speed.X, -140f)))(this, fromY);

    public void SuperBounce(float fromY) => On.Celeste.Player.Run_SuperBounce(static (self, fromY) => self.Launch(new Vector2(0f, -185f)))(this, fromY);

    public bool SideBounce(int dir, float fromX, float fromY) => On.Celeste.Player.Run_SideBounce(static (self, dir, fromX, fromY) =>
    {
        self.Launch(new Vector2(240f * dir, -140f));
        return true;
    })(this, dir, fromX, fromY);

    public void Rebound(int direction = 0) => On.Celeste.Player.Run_Rebound(static (self, direction) => self.Launch(new Vector2(120f * direction, -120f)))(this, direction);

    public void ReflectBounce(Vector2 direction) => On.Celeste.Player.Run_ReflectBounce(static (self, direction) => self.Launch(direction * 220f))(this, direction);

    /// <summary>
    /// The direction and registerInStats arguments reach the hooks but not the body. In the game,
    /// Die hands the direction to the dead body and counts the death in the stats when
    /// registerInStats is set.
    /// </summary>
    public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerInStats = true) =>
        On.Celeste.Player.Run_Die(static (self, direction, evenIfInvincible, registerInStats) => self.DieBody(evenIfInvincible))(this, direction, evenIfInvincible, registerInStats);

    PlayerDeadBody DieBody(bool evenIfInvincible)
    {
        if (Dead || (!evenIfInvincible && SaveData.Instance.Assists.Invincible))
            return null;
        Dead = true;
        PlayerDeadBody body = new(this);
        Scene.Add(body);
        RemoveSelf();
        return body;
    }
}

public class PlayerDeadBody(Player player) : Entity(player.Position);

public enum PlayerSpriteMode { Madeline, Playback }

public class PlayerSprite : Sprite
{
    /// <summary>
    /// The mode is ignored here. The game's PlayerSprite uses it to pick which sprite definition to
    /// load.
    /// </summary>
    public PlayerSprite(PlayerSpriteMode mode) { }
}

public class PlayerHair(PlayerSprite sprite) : Component(true, true)
{
    public PlayerSprite Sprite = sprite;
    public Color Color = Player.NormalHairColor;

    // Settles the hair's segments behind the sprite; the stand-in draws no hair.
    public void AfterUpdate() { }
}

public class Leader() : Component(true, false)
{
    public readonly System.Collections.Generic.List<Follower> Followers = new();
}

public class Follower() : Component(true, false);

public class Holdable() : Component(true, false);
