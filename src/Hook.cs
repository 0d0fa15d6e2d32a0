/*
 * Adds a grappling hook to the player: one tracked Hook entity per player, created on demand by
 * GetHook, plus a custom player state StHooked that is registered when a player is added. Grab
 * input in the normal, dash and swim states fires the hook through handleHook. The entity flies
 * out, and on touching a surface whose tile is a key of tileToColor it attaches in StFixed and
 * switches the player into StHooked; otherwise it retracts. While the player is hooked,
 * HookedUpdate runs swing, climb and dash physics under the rope constraint, and HookedEnd banks
 * leftover speed in SpeedReserve and SpeedFloor for OnNormalUpdate to spend. The other On hooks
 * make platforms, bounces and clouds treat a hooked player as riding, or keep the player in that
 * state.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections.Generic;

namespace Celeste.Mod.Zallerix {
    [Tracked(false)]
    public partial class Hook : Actor {

        /// <summary>
        /// Id of the custom player state. It is 0 until OnAdded registers it with AddState, and it
        /// is registered again whenever a player's state machine is too short to contain it.
        /// </summary>
        public static int StHooked;

        /// <summary>
        /// Hook entity states. StDefault sits retracted at the player's hand, StFlying travels
        /// outward and StFixed is attached. StWayBack retracts but still collides, so it can
        /// reattach. StWayBackOff retracts straight through terrain.
        /// </summary>
        public const int StDefault = 0;
        public const int StFlying = 1;
        public const int StFixed = 2;
        public const int StWayBack = 3;
        public const int StWayBackOff = 4;

        // The spot where the hook is emanating from
        public static Vector2 Offset = new Vector2(0, -7);

        /// <summary>
        /// Drawing colours used by Render. The rope alternates ropeLight and ropeDark segments, the
        /// hook head uses hookLight and hookDark, and extraJumpColor marks an available air jump.
        /// </summary>
        public static Color ropeLight = new Color(0x99, 0x66, 0x66);
        public static Color ropeDark = new Color(0x66, 0x33, 0x33);
        public static Color hookLight = new Color(0xCC, 0xCC, 0xCC);
        public static Color hookDark = new Color(0x66, 0x66, 0x66);
        public static Color extraJumpColor = new Color(0xBF, 0x40, 0x40);
        /// <summary>
        /// Holds one of the St constants above, not a player state id.
        /// </summary>
        public int State;
        public Player Player;

        // cause being able to hook on platforms is complicated enough
        // and also carrying the player is effort
        public Platform Platform;

        // momentum
        public Vector2 Speed;

        // to be used when the grappling hook must extend in a chosen direction
        // as opposed to extending diagonally between player and end point
        public Vector2 Direction;

        // you shouldn't be able to reverse your own speed spontaneously
        public Vector2 SpeedFloor;
        /// <summary>
        /// Horizontal speed banked by HookedEnd. OnNormalUpdate draws on it to cancel part of any
        /// slowdown, and it is cleared once move input or player speed points the other way.
        /// </summary>
        public float SpeedReserve;
        /// <summary>
        /// Climb speed toward the hook; zero means the player is swinging. HookedUpdate only ever
        /// raises it, and OnCollision resets it to zero on the next attachment.
        /// </summary>
        public float PullSpeed;
        /// <summary>
        /// Seconds that grab has been held, accumulated by handleHook. It is set to 1 after a shot,
        /// or on leaving the hooked state with grab still held. That puts it past the 0.1 firing
        /// window until grab is released.
        /// </summary>
        public float GrabTimer;

        // after being grabbed we must remember the line segment
        public float Length;

        // Celeste's strange air-jump-after-hook
        public bool AirJumpOK;

        /// <summary>
        /// Swim target speeds, indexed by how many whole pixels the player's bottom sits below the
        /// water surface. HookedUpdate uses them only when there is no vertical input and the depth
        /// is within the table's 19 entries.
        /// </summary>
        public static readonly int[] waterYSpeeds = new int[] {
            60, 60, 60, 60, 60, 60, 55, 44,
            30, 0, -30, -44, -55, -60, -60, -60,
            -60, -60, -60
        };
        /// <summary>
        /// Update callback of the StHooked player state; it returns the next player state each
        /// frame. It first releases the player on overstretch and starts dashes itself. It then
        /// either climbs straight toward the hook when pulling on a taut rope, or applies gravity,
        /// water, ground, jump and rope-circle rules. Finally it tracks SpeedFloor and chooses
        /// between staying hooked, a faux dash or normal.
        /// </summary>
        private static Func<Player, int> HookedUpdate = (player) => {
            var hook = GetHook(player);
            // Vector from the hook to the player's hand, using exact subpixel position. Its length
            // compared with hook.Length gives the slack, which is negative when the rope is
            // stretched.
            Vector2 delta = player.Position - hook.Position + Offset + player.movementCounter;
            float extra = hook.Length - delta.Length();
            // Releases only if the rope is over 4 px too long and this frame's speed along the
            // rope does not bring it back within that margin. Example: extra -5 with 2 px of
            // inward motion gives -3, so the hook holds.
            if (extra < -4f && extra - Vector2.Dot(delta.SafeNormalize(), player.Speed * Engine.DeltaTime) < -4f) return Player.StNormal;
            // A dash pressed while hooked is started here by hand, with a purely horizontal
            // DashDir, so the player never leaves StHooked. From then on, dashCooldownTimer marks
            // the dash as active.
            if (player.CanDash) {
                player.StartDash();
                player.calledDashEvents = false;
                player.dashStartedOnGround = false;
                player.dashAttackTimer = 0.3f;
                player.dashCooldownTimer = 0.2f;
                player.dashRefillCooldownTimer = 0.1f;
                player.dashTrailTimer = 0f;
                player.gliderBoostTimer = 0.55f;
                player.Ducking = player.Ducking
                    ? player.onGround || !player.CanUnDuck
                    : player.demoDashed || (int)Input.MoveY == 1;
                player.DashDir = new Vector2(player.moveX != 0 ? player.moveX : (int)player.Facing, 0.0f);
                if (Engine.TimeRate > 0.25)
                    Celeste.Freeze(0.05f);
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
                SlashFx.Burst(player.Center, player.DashDir.Angle());
                player.CallDashEvents();
            }
            // True while dashCooldownTimer runs, for example during the 0.2 s set just above.
            bool dashing = player.dashCooldownTimer > 0f;

            if (player.onGround && !dashing) {
                if ((int)Input.MoveY > 0 && !player.Ducking) player.Ducking = true;
                else if ((int)Input.MoveY <= 0 && player.Ducking && player.CanUnDuck) player.Ducking = false;
            }

            Vector2 lastSpeed = player.Speed;
            // In space levels, ground running and airborne gravity are scaled to 60%.
            float mult = player.SceneAs<Level>().InSpace ? 0.6f : 1f;

            // Holding up starts a climb. Once PullSpeed is nonzero, the climb continues every
            // frame whatever the input.
            if ((int)Input.MoveY < 0 || hook.PullSpeed != 0) {
                // Climb speed scales down on short ropes. Length 8 gives 220 × 0.5 = 110 per
                // second without a dash, and any length from 16 up gets the full 220 (330 while
                // dashing). Max keeps PullSpeed from dropping during the climb.
                float pullClimbSpeed = (dashing ? 330f : 220f) * Math.Min(hook.Length / 16f, 1f);
                hook.PullSpeed = Math.Max(hook.PullSpeed, pullClimbSpeed);
                float climbThisFrame = hook.PullSpeed * Engine.DeltaTime;
                // When the rope is stretched (negative Slack), the reel-in is reduced by up to
                // half a frame's climb. Example: 220/s at 60 fps climbs 3.67 px, and Slack -1 cuts
                // that to 2.67.
                hook.Length -= climbThisFrame + Calc.Clamp(hook.Slack, -climbThisFrame / 2f, 0f);
            }
            // While climbing, a taut rope replaces all swing physics: the player is flown straight
            // at the hook, aiming 3.5 px out from the surface along Direction.
            if (hook.PullSpeed != 0 && hook.Slack < 0) {
                Vector2 newDirection = (hook.Center - 3.5f * hook.Direction - hook.End).SafeNormalize();
                player.Speed = newDirection * hook.PullSpeed;
                // Leaving through StNormal runs HookedEnd, which sends the hook back in
                // StWayBackOff.
                if (hook.Length < 8f) return Player.StNormal;
            } else {
                // Swing gravity is 720 down plus 480 sideways per unit of move input. The X part
                // then becomes either dash drive, or a pull toward the input minus the current X
                // speed.
                Vector2 gravity = new Vector2(480f * player.moveX, 720f);
                // Offset from the hand to the point where the rope would hang along the
                // input-tilted gravity. It is used below to ease a slow player onto that rest
                // point.
                Vector2 longShot = hook.Position + gravity.SafeNormalize(hook.Length) - hook.End;
                if (dashing) gravity.X += 480f * ((player.moveX == 0) ? (int)player.Facing : player.moveX);
                else gravity.X -= player.Speed.X;
                // Gravity is weaker near the top of an arc above the hook, while vertical speed is
                // under 105.
                if (hook.End.Y < hook.Position.Y && Math.Abs(player.Speed.Y) < 105f) gravity.Y = 480f;

                // Calibrated for the classic 6A map C-16
                var water = player.CollideFirst<Water>();
                if (water != null) {
                    // Whole pixels the player's bottom is below the water's top. Jumping out is
                    // allowed only within 12 px of the surface.
                    int into = (int)(player.Bottom - water.Top);
                    if (Input.Jump.Pressed && into < 12) {
                        player.Jump(true, true);
                        water.TopSurface.DoRipple(player.Position, 1f);
                    }
                    if (player.Ducking && player.CanUnDuck && !dashing) {
                        player.Ducking = false;
                    }
                    player.RefillDash();
                    player.RefillStamina();
                    float swimSpeed = 60f * (float)Input.MoveY;
                    // Only with no vertical input does the target speed come from waterYSpeeds by
                    // depth. Deeper than the table, the target stays 0.
                    if (swimSpeed == 0f && into < waterYSpeeds.Length) {
                        swimSpeed = waterYSpeeds[into];
                    }
                    player.Speed.X = Calc.Approach(player.Speed.X, 0f, 60f * Engine.DeltaTime);
                    player.Speed.Y = Calc.Approach(player.Speed.Y, swimSpeed, 600f * Engine.DeltaTime);
                    gravity.Y = 0f;
                }

                if (player.onGround) {
                    if (player.Ducking && player.Holding != null) {
                        player.Drop();
                    }
                    if (dashing) {
                        if (player.Speed.X * player.DashDir.X < 240f) {
                            player.Speed.X = Calc.Approach(player.Speed.X, 240f * player.DashDir.X, 2400f * Engine.DeltaTime);
                        }
                    } else {
                        float shouldSpeedX = player.Ducking ? 0f : Player.MaxRun * mult;
                        // Speed above the target in the input direction decays at 300/s; otherwise
                        // speed approaches the target at 900/s. Ducking targets zero.
                        float accel = ((player.Speed.X * player.moveX) > shouldSpeedX) ? 300f : 900f;
                        player.Speed.X = Calc.Approach(player.Speed.X, shouldSpeedX * player.moveX, accel * Engine.DeltaTime);
                    }
                } else {
                    player.Speed += gravity * mult * Engine.DeltaTime;
                }

                // Jump options in order of priority: a grounded or grace-time jump, wall jumps off
                // either side, holding a variable jump's speed cap, and otherwise cancelling the
                // variable jump.
                if (Input.Jump.Pressed && player.jumpGraceTimer > 0f) {
                    player.Jump(true, true);
                } else if (Input.Jump.Pressed && player.CanUnDuck && player.WallJumpCheck(1)) {
                    player.WallJump(-1);
                } else if (Input.Jump.Pressed && player.CanUnDuck && player.WallJumpCheck(-1)) {
                    player.WallJump(1);
                } else if (Input.Jump.Check && player.varJumpTimer > 0f) {
                    player.Speed.Y = Math.Min(player.Speed.Y, player.varJumpSpeed);
                }
                else {
                    player.varJumpTimer = 0f;
                }

                player.fastJump = true; // for simplicity

                // if we're going to extend past the end of our range
                if ((delta + (player.Speed * Engine.DeltaTime)).Length() > hook.Length) {
                    // This block runs only when this frame's speed would carry the hand past the
                    // rope length; speed is rewritten so that the next position lands on the
                    // circle of radius Length. Off the ground or moving fast, only the component
                    // across the rope survives. Example: with Length 40 and 120 px/s across the
                    // rope at 60 fps, the angle advances 2/40 = 0.05 rad.
                    bool lower = lastSpeed.Length() < 90f;
                    // if our speed is low and we're on the ground then we only move sideways
                    if (lower && player.onGround) {
                        // Grounded and slow: keep the current height and slide horizontally onto
                        // the circle. Example: Length 20 and delta (-18, 12) give x = 16, so the
                        // player moves 2 px toward the hook this frame.
                        float x = (float)Math.Sqrt(hook.Length * hook.Length - delta.Y * delta.Y);
                        player.Speed = new Vector2((x * Math.Sign(delta.X) - delta.X) / Engine.DeltaTime, 0);
                    } else {
                        // we will move in 3 steps:

                        // 1. Calculate direction
                        // cross product as a dot product between speed and orthogonal vector to face
                        float orthoSpeed = Vector2.Dot(player.Speed, Calc.Perpendicular(delta).SafeNormalize());
                        // perpendicular normalized by length to speed arround raius
                        float newAngle = Calc.Angle(delta) + orthoSpeed * Engine.DeltaTime / hook.Length;

                        // 2. new exact position
                        // convert angle back to vector
                        // the vector starts at the end
                        // use length for convenience

                        // 3. get distance from new position to old position
                        player.Speed = (Calc.AngleToVector(newAngle, hook.Length) - delta) / Engine.DeltaTime;
                    }
                    // attempted fix for the bug where a player can hold the hook downwards and jump out
                    if (lower && longShot.Length() < 8f && Vector2.Dot(player.Speed, longShot) < 0.001f)
                        player.Speed = Calc.Approach(player.Speed, longShot / Engine.DeltaTime, 120f * Engine.DeltaTime);
                    // With the hand above the hook (delta.Y < 0), any remaining variable jump is
                    // cancelled.
                    if (delta.Y < 0f) {
                        player.varJumpTimer = 0f;
                    }
                }

                // also our speed must come to be parallel to the direction we wall jump
                if (lastSpeed.X == 0 && player.CollideCheck<Solid>(player.Position + Vector2.UnitX * Math.Sign(player.Speed.X))) {
                    // Applies only when the player had no X speed last frame and a solid sits one
                    // pixel ahead in the new X direction. It records the wall side, holds the
                    // player against the wall (1 px per frame while dashing) and lets vertical
                    // speed fade at 60/s.
                    player.wallSlideDir = Math.Sign(player.Speed.X);
                    player.Speed.X = dashing ? Math.Sign(player.Speed.X) / Engine.DeltaTime : 0;
                    player.Speed.Y = Calc.Approach(player.Speed.Y, 0, 60f * Engine.DeltaTime);
                }

                // Same check vertically: starting from rest against a floor or ceiling, vertical
                // speed is zeroed and horizontal speed is slowly bled off.
                if (lastSpeed.Y == 0 && player.CollideCheck<Solid>(player.Position + Vector2.UnitY * Math.Sign(player.Speed.Y))) {
                    player.Speed = new Vector2(Calc.Approach(player.Speed.X, 0, 60f * Engine.DeltaTime), 0);
                }
            }

            // SpeedFloor only falls while hooked. Each component keeps the smallest absolute speed
            // seen and drops to 0 when that component changes sign, so HookedEnd credits only
            // speed gained above this floor.
            hook.SpeedFloor = Vector2.Min(hook.SpeedFloor, player.Speed.Abs());
            if (player.Speed.X * lastSpeed.X < 0) hook.SpeedFloor.X = 0;
            if (player.Speed.Y * lastSpeed.Y < 0) hook.SpeedFloor.Y = 0;

            // While the hooked dash's cooldown runs, the trail and dash direction are updated
            // here, and releasing grab turns the dash into a faux dash.
            if (dashing) {
                if (!player.onGround) player.DashDir = player.Speed.SafeNormalize();
                player.dashTrailTimer -= Engine.DeltaTime;
                if (player.dashTrailTimer <= 0f) {
                    player.dashTrailTimer = 0.08f;
                    player.CreateTrail();
                }
                if (!Input.GrabCheck) {
                    // Celeste seems to do this
                    if (player.Speed.Length() < 240) player.Speed = player.DashDir * 240f;
                    // The state field is written directly, before HookedEnd and the StDash return,
                    // so that return is no change and fires no begin or end callbacks.
                    // FakeDashCoroutine later moves the player on to StNormal.
                    player.StateMachine.state = Player.StDash;
                    HookedEnd(player);
                    player.Add(new Coroutine(FakeDashCoroutine(player), true));
                    return Player.StDash;
                }
            }
            // Releasing grab leaves through StNormal, whose transition runs HookedEnd.
            if (!Input.GrabCheck)
                return Player.StNormal;
            return Hook.StHooked;

        };

        /// <summary>
        /// The player's hand, which is the rope's far end: exact player position plus Offset.
        /// </summary>
        public Vector2 End {
            get { return Player.ExactPosition + Hook.Offset; }
        }

        /// <summary>
        /// Unused rope length. Positive means the rope hangs loose; negative means the hand is
        /// beyond Length.
        /// </summary>
        public float Slack {
            get { return this.Length - (ExactPosition - End).Length(); }
        }

        /// <summary>
        /// Tile characters the hook may attach to, each with the colour of the dust shown on
        /// attaching. OnCollision attaches only to keys of this table; ' ' is what GetTile returns
        /// for platform types it does not list, so those platforms attach too.
        /// </summary>
        public static Dictionary<char, Color> tileToColor = new Dictionary<char, Color>() {
                { '1', new Color(0xCC, 0x66, 0x33) },
                { '9', new Color(0x99, 0x33, 0x00) },
                { 'd', new Color(0x33, 0x66, 0x99) },
                { 'h', new Color(0x66, 0xFF, 0x66) },
                { 'k', new Color(0xCC, 0x66, 0x99) },
                { 'l', new Color(0xCC, 0x66, 0x33) },
                { 'm', new Color(0x33, 0x66, 0xCC) },
                { ' ', new Color(0x99, 0x99, 0x99) },
        };


        #region Manipulators

        /// <summary>
        /// Installs every On hook. Unload removes the same list, so any hook added here must also
        /// be removed there.
        /// </summary>
        public static void Load() {
            On.Celeste.ClimbBlocker.Check_Scene_Entity += OnClimbCheck;
            On.Celeste.BounceBlock.WindUpPlayerCheck += OnCoreBlockCheck;
            On.Celeste.Cloud.Update += OnCloudUpdate;

            On.Celeste.Solid.GetPlayerClimbing += OnGetPlayerClimbing;
            On.Celeste.Player.IsRiding_Solid += OnIsRidingSolid;
            On.Celeste.Player.IsRiding_JumpThru += OnIsRidingJumpThru;
            On.Celeste.Player.Added += OnAdded;
            On.Celeste.Player.NormalBegin += OnNormalBegin;
            On.Celeste.Player.NormalUpdate += OnNormalUpdate;
            On.Celeste.Player.DashUpdate += OnDashUpdate;
            On.Celeste.Player.SwimUpdate += OnSwimUpdate;
            On.Celeste.Player.UpdateSprite += OnUpdateSprite;
            On.Celeste.Player.Bounce += OnBounce;
            On.Celeste.Player.SuperBounce += OnSuperBounce;
            On.Celeste.Player.SideBounce += OnSideBounce;
            On.Celeste.Player.Rebound += OnRebound;
            On.Celeste.Player.ReflectBounce += OnReflectBounce;
        }

        public static void Unload() {
            On.Celeste.ClimbBlocker.Check_Scene_Entity -= OnClimbCheck;
            On.Celeste.BounceBlock.WindUpPlayerCheck -= OnCoreBlockCheck;
            On.Celeste.Cloud.Update -= OnCloudUpdate;

            On.Celeste.Solid.GetPlayerClimbing -= OnGetPlayerClimbing;
            On.Celeste.Player.IsRiding_Solid -= OnIsRidingSolid;
            On.Celeste.Player.IsRiding_JumpThru -= OnIsRidingJumpThru;
            On.Celeste.Player.Added -= OnAdded;
            On.Celeste.Player.NormalBegin -= OnNormalBegin;
            On.Celeste.Player.NormalUpdate -= OnNormalUpdate;
            On.Celeste.Player.DashUpdate -= OnDashUpdate;
            On.Celeste.Player.SwimUpdate -= OnSwimUpdate;
            On.Celeste.Player.UpdateSprite -= OnUpdateSprite;
            On.Celeste.Player.Bounce -= OnBounce;
            On.Celeste.Player.SuperBounce -= OnSuperBounce;
            On.Celeste.Player.SideBounce -= OnSideBounce;
            On.Celeste.Player.Rebound -= OnRebound;
            On.Celeste.Player.ReflectBounce -= OnReflectBounce;
        }

        /// <summary>
        /// The grapple is on if either the session or the global settings allow it.
        /// </summary>
        public static bool Enabled() {
            // this really is just so that golden berry logic doesn't break everything
            return Main.Session.EnableGrapple || Main.Settings.EnableGrapple;
        }

        /// <summary>
        /// Finds this player's hook among the tracked Hook entities, or creates and adds one if
        /// none exists, so it always returns a hook.
        /// </summary>
        public static Hook GetHook(Player player) {
            foreach (Hook hook in player.Scene.Tracker.GetEntities<Hook>()) {
                if (hook.Player == player) return hook;
            }
            Hook newHook = new Hook(player);
            player.Scene.Add(newHook);
            return newHook;
        }

        /// <summary>
        /// While the grapple is enabled, climb blockers block whenever the first tracked player is
        /// not wall sliding or jump was pressed; otherwise vanilla decides. With no player present,
        /// only the jump press counts.
        /// </summary>
        private static bool OnClimbCheck(On.Celeste.ClimbBlocker.orig_Check_Scene_Entity orig, Scene scene, Entity entity) {
            if (Enabled()) {
                if (scene.Tracker.GetEntity<Player>()?.wallSlideDir == 0 || Input.Jump.Pressed)
                    return true;
            }
            return orig(scene, entity);
        }

        /// <summary>
        /// Lets a hooked player wind up a bounce block. The vanilla result is checked first; a
        /// player found through GetPlayerClimbing, which OnGetPlayerClimbing extends to hooking
        /// players, counts only in StHooked.
        /// </summary>
        private static Player OnCoreBlockCheck(On.Celeste.BounceBlock.orig_WindUpPlayerCheck orig, BounceBlock block) {
            Player player = orig(block);
            if (player != null || !Enabled()) return player;
            player = block.GetPlayerClimbing();
            if (player?.StateMachine.State != Hook.StHooked) return null;
            return player;
        }

        /// <summary>
        /// A cloud carrying a hooked player sees that player with zero vertical speed during its
        /// update. If the update leaves Speed.Y at exactly -200, the player drops to StNormal
        /// keeping that speed; otherwise the saved speed is restored.
        /// </summary>
        private static void OnCloudUpdate(On.Celeste.Cloud.orig_Update orig, Cloud cloud) {
            Player player = GetPlayerHooking(cloud);
            if (player == null) {
                orig(cloud);
                return;
            }
            float vspeed = player.Speed.Y;
            player.Speed.Y = 0f;
            orig(cloud);
            if (player.Speed.Y == -200f) {
                player.StateMachine.State = Player.StNormal;
                return;
            }
            player.Speed.Y = vspeed;
        }

        /// <summary>
        /// Decides whether a hooked player rides the platform their hook is on, which lets the
        /// platform carry them.
        /// </summary>
        private static bool IsHooking(Player player, Platform platform) {
            if (player.StateMachine.State != StHooked) return false;
            Hook hook = Hook.GetHook(player);
            if (hook.Platform != platform) return false;
            if (platform is FloatySpaceBlock || platform is StarJumpBlock || platform is MovingPlatform || platform is SinkingPlatform) {

                // if you're not grappling above the block you can grapple under it!
                if (hook.End.Y > hook.Position.Y && hook.Slack < 1f) {
                    // Counts only while airborne and hanging below the hook with less than 1 px of
                    // slack.
                    return !player.onGround;
                }
                else {
                    return false;
                }

            } else if (platform is Cloud || platform is BounceBlock) {
                // Clouds and bounce blocks always count.
                return true;
            }
            // Other platforms carry the player while climbing, or while the platform is not
            // moving.
            return hook.PullSpeed != 0 || platform.LiftSpeed == Vector2.Zero;
        }

        /// <summary>
        /// Returns the first tracked player in StHooked whose hook is on this platform, or null.
        /// </summary>
        private static Player GetPlayerHooking(Platform platform) {
            foreach (Player player in platform.Scene.Tracker.GetEntities<Player>()) {
                if (player.StateMachine.State == Hook.StHooked && Hook.GetHook(player).Platform == platform) {
                    return player;
                }
            }
            return null;
        }

        private static Player OnGetPlayerClimbing(On.Celeste.Solid.orig_GetPlayerClimbing orig, Solid block) {
            return orig(block) ?? GetPlayerHooking(block);
        }

        private static bool OnIsRidingSolid(On.Celeste.Player.orig_IsRiding_Solid orig, Player player, Solid platform) {
            return IsHooking(player, platform) || orig(player, platform);
        }

        private static bool OnIsRidingJumpThru(On.Celeste.Player.orig_IsRiding_JumpThru orig, Player player, JumpThru platform) {
            return IsHooking(player, platform) || orig(player, platform);
        }

        /// <summary>
        /// True only while the player is hooked and swinging (PullSpeed 0).
        /// </summary>
        private static bool ShouldLock(Player player) {
            if (player.StateMachine.State != Hook.StHooked)
                return false;
            return GetHook(player).PullSpeed == 0;
        }

        /// <summary>
        /// Each bounce runs with the state machine locked when ShouldLock holds, so the bounce's
        /// speed applies but its state change is ignored and the player stays hooked. The previous
        /// lock value is restored afterwards rather than cleared.
        /// </summary>
        private static void OnBounce(On.Celeste.Player.orig_Bounce orig, Player player, float fromY) {
            bool wasLocked = player.StateMachine.Locked;
            player.StateMachine.Locked |= ShouldLock(player);
            orig(player, fromY);
            player.StateMachine.Locked = wasLocked;
        }

        private static void OnSuperBounce(On.Celeste.Player.orig_SuperBounce orig, Player player, float fromY) {
            bool wasLocked = player.StateMachine.Locked;
            player.StateMachine.Locked |= ShouldLock(player);
            orig(player, fromY);
            player.StateMachine.Locked = wasLocked;
        }

        private static bool OnSideBounce(On.Celeste.Player.orig_SideBounce orig, Player player, int dir, float fromX, float fromY) {
            bool wasLocked = player.StateMachine.Locked;
            player.StateMachine.Locked |= ShouldLock(player);
            bool bounced = orig(player, dir, fromX, fromY);
            player.StateMachine.Locked = wasLocked;
            return bounced;
        }

        private static void OnRebound(On.Celeste.Player.orig_Rebound orig, Player player, int dir) {
            bool wasLocked = player.StateMachine.Locked;
            player.StateMachine.Locked |= ShouldLock(player);
            orig(player, dir);
            player.StateMachine.Locked = wasLocked;
        }

        private static void OnReflectBounce(On.Celeste.Player.orig_ReflectBounce orig, Player player, Vector2 dir) {
            bool wasLocked = player.StateMachine.Locked;
            player.StateMachine.Locked |= ShouldLock(player);
            orig(player, dir);
            player.StateMachine.Locked = wasLocked;
        }

        /// <summary>
        /// Ends a faux dash. It waits until the dash cooldown is within one frame of running out,
        /// leaves a trail, then returns to StNormal unless something else has already changed the
        /// state.
        /// </summary>
        private static System.Collections.IEnumerator FakeDashCoroutine(Player player) {
            while (player.dashCooldownTimer > Engine.DeltaTime) yield return null;
            player.CreateTrail();
            if (player.StateMachine.State == Player.StDash)
                player.StateMachine.State = Player.StNormal;
        }

        /// <summary>
        /// End callback of StHooked, also called directly for the faux dash. It turns exit speed
        /// above SpeedFloor into banked horizontal speed, a fall cap and jump state, then adds
        /// platform lift speed and sends the hook back.
        /// </summary>
        private static void HookedEnd(Player player) {
            var hook = GetHook(player);
            // Entering a dream dash while swinging keeps the hook attached. Update pulls the
            // player back meanwhile, and OnNormalBegin returns to StHooked afterwards.
            if (player.StateMachine.State == Player.StDreamDash && hook.PullSpeed == 0)
                return;
            // X speed gained above the floor replaces SpeedReserve when it is larger in the same
            // direction, or when the reserve points the other way or is zero. Change 50 over a
            // reserve of 30 gives 50; over 80 it keeps 80; over -20 it gives 50. A zero change
            // keeps the reserve.
            float change = Calc.Approach(player.Speed.X, 0, hook.SpeedFloor.X);
            // you do not know why this is neccessary but you can lose speed otherwise so that's that
            if (change * (change - hook.SpeedReserve) > 0f)
                hook.SpeedReserve = change;
            // Vertical gain above the floor raises maxFall when positive. When it is upward past
            // 40 it sets auto jump, and past 45 a short variable jump: vchange -135 gives
            // (135-45)/2700 ≈ 0.033 s, capped at 0.06.
            float vchange = Calc.Approach(player.Speed.Y, 0, hook.SpeedFloor.Y);
            player.wallSlideTimer = 1.2f;
            player.maxFall = Math.Max(player.maxFall, vchange);
            player.AutoJump = vchange < -40f;
            player.AutoJumpTimer = 0f;
            if (vchange < -45) {
                player.varJumpTimer = Math.Max(player.varJumpTimer, Math.Min(((-vchange) - 45f) / 2700f, 0.06f)); // mostly worthless
                player.varJumpSpeed = player.Speed.Y;
            }
            // Platform momentum is added last, after the floor calculations have used the raw
            // speed.
            player.Speed = player.Speed + player.LiftSpeed;
            hook.State = Hook.StWayBackOff;
            hook.AirJumpOK = !player.onGround;
            hook.Platform = null;
            hook.TreatNaive = false;
            // If grab is still held on leaving, an immediate re-shot is blocked, because
            // handleHook fires only while GrabTimer is between 0 and 0.1.
            hook.GrabTimer = Input.GrabCheck ? 1 : 0;
        }
        #endregion

        /// <summary>
        /// Fires the hook on a fresh grab press from any state that calls this. GrabTimer grows
        /// while grab is held and resets on release, so a shot happens only within the first 0.1 s
        /// of a press. It never fires while already flying or while swimming underwater.
        /// </summary>
        private static void handleHook(Player player, Hook hook) {
            hook.GrabTimer = Input.GrabCheck ? hook.GrabTimer + Engine.DeltaTime : 0f;
            if (hook.GrabTimer > 0f && hook.GrabTimer < 0.1f
                && hook.State != Hook.StFlying && !player.SwimUnderwaterCheck()) {
                hook.GrabTimer = 1;
                Audio.Play("event:/Tordemex/hookshoot", hook.Position);
                hook.State = Hook.StFlying;
                hook.Position = player.Position + Offset;
                // The launch direction is always diagonally up and forward, adding 360 per axis to
                // the player's velocity: facing right at rest gives (360, -360).
                hook.Direction = new Vector2((int)player.Facing, -1);
                Vector2 dashSpeed = player.Speed;
                // While DashDir is still zero in a dash, the dash velocity is computed from
                // lastAim. The pre-dash X speed is kept if it is faster in the same direction, and
                // axes blocked by an adjacent solid are dropped.
                if (player.StateMachine.State == Player.StDash && player.DashDir == Vector2.Zero) {
                    dashSpeed = player.CorrectDashPrecision(player.lastAim) * Player.DashSpeed;
                    if (player.beforeDashSpeed.X * dashSpeed.X > dashSpeed.X * dashSpeed.X) {
                        dashSpeed.X = player.beforeDashSpeed.X;
                    }
                    if (player.CollideCheck<Solid>(player.Position + Vector2.UnitX * Math.Sign(dashSpeed.X))) {
                        dashSpeed.X = 0;
                    }
                    if (player.CollideCheck<Solid>(player.Position + Vector2.UnitY * Math.Sign(dashSpeed.Y))) {
                        dashSpeed.Y = 0;
                    }
                }
                // Wind adds a tenth of its value; a missing Level counts as no wind.
                dashSpeed += (player.SceneAs<Level>()?.Wind ?? Vector2.Zero) * 0.1f;
                hook.Speed = dashSpeed + 360f * hook.Direction;
            }
        }

        #region Player state hooking

        /// <summary>
        /// Registers StHooked with HookedUpdate as its update and HookedEnd as its end callback. A
        /// new player whose state machine lacks that index gets the state added again.
        /// </summary>
        private static void OnAdded(On.Celeste.Player.orig_Added orig, Player player, Scene scene) {
            orig(player, scene);
            if ( StHooked == 0 || StHooked >= player.StateMachine.updates.Length)
                StHooked = player.StateMachine.AddState<Player>("Hooked", HookedUpdate, null, null, HookedEnd);
        }

        private static void OnNormalBegin(On.Celeste.Player.orig_NormalBegin orig, Player player) {
            if (!Enabled()) {
                orig(player);
                return;
            }
            // Returning from a dream dash with the hook still attached goes straight back to
            // StHooked.
            if (player.StateMachine.PreviousState == Player.StDreamDash) {
                if (GetHook(player).State == Hook.StFixed) {
                    player.StateMachine.State = StHooked;
                    return;
                }
            }
            // Vanilla begin is skipped after the hooked state, which leaves values set by
            // HookedEnd, such as maxFall, as they are.
            if (player.StateMachine.PreviousState != StHooked) 
                orig(player);
        }

        /// <summary>
        /// Runs vanilla normal update, then hook firing, one stored air jump, and spending of
        /// SpeedReserve.
        /// </summary>
        private static int OnNormalUpdate(On.Celeste.Player.orig_NormalUpdate orig, Player player) {
            if (!Enabled()) return orig(player);

            float lastSpeed = player.Speed.X;
            int state = orig(player);
            player.climbTriggerDir = 0;
            Hook hook = GetHook(player);
            handleHook(player, hook);

            // The air jump granted by leaving the hook mid-air is used at most once, and only
            // while varJumpTimer is under 0.2.
            if (Input.Jump.Pressed && hook.AirJumpOK && player.varJumpTimer < 0.2f) {
                hook.AirJumpOK = false;
                player.Jump();
            }

            //momentum

            if ((float)Input.MoveX * hook.SpeedReserve <= 0f) hook.SpeedReserve = 0f;
            // When speed dropped this frame and the reserve is at least last frame's speed, two
            // thirds of the loss is given back and one third is taken from the reserve. Example:
            // 100 falling to 90 with reserve 150 ends at about 96.7, with reserve 146.7.
            if (Math.Abs(lastSpeed) <= Math.Abs(hook.SpeedReserve) && Math.Abs(player.Speed.X) < Math.Abs(lastSpeed)) {
                float send = (lastSpeed - player.Speed.X) / 3f;
                player.Speed.X += 2f * send;
                hook.SpeedReserve -= send;
            }

            return state;
        }

        /// <summary>
        /// Adds hook firing to dashes. On a near-horizontal dash with room to stand, the stored air
        /// jump is spent as a super jump.
        /// </summary>
        private static int OnDashUpdate(On.Celeste.Player.orig_DashUpdate orig, Player player) {
            if (!Enabled()) return orig(player);

            int state = orig(player);
            Hook hook = GetHook(player);
            handleHook(player, hook);

            if (Input.Jump.Pressed && hook.AirJumpOK && player.varJumpTimer < 0.2f
                && Math.Abs(player.DashDir.Y) < 0.1f && player.CanUnDuck) {
                hook.AirJumpOK = false;
                player.SuperJump();
                return Player.StNormal;
            }

            return state;
        }

        /// <summary>
        /// Swimming may fire the hook, but handleHook itself rejects shots while underwater.
        /// </summary>
        private static int OnSwimUpdate(On.Celeste.Player.orig_SwimUpdate orig, Player player) {
            if (Enabled())
                handleHook(player, GetHook(player));
            return orig(player);
        }

        private static void OnUpdateSprite(On.Celeste.Player.orig_UpdateSprite orig, Player player) {
            // HookedUpdate never turns the player, so while hooked it faces the way it moves.
            if (Enabled() && player.StateMachine.State == StHooked && player.Speed.X != 0f)
                player.Facing = (Facings)Math.Sign(player.Speed.X);
            orig(player);
        }

        #endregion

        /// <summary>
        /// Spawns at the player with a 1×1 hitbox at depth -13000; TransitionUpdate keeps it
        /// updating during room transitions.
        /// </summary>
        public Hook(Player player) : base(player.Position) {
            this.Player = player;
            this.Depth = -13000;
            this.Collider = new Hitbox(1f, 1f, 0f, 0f);
            this.Tag = Tags.TransitionUpdate;
        }

        /// <summary>
        /// Riding its attached Platform lets moving solids and jump-throughs carry the hook along
        /// with them.
        /// </summary>
        public override bool IsRiding(Solid platform) {
            return this.Platform == platform;
        }

        public override bool IsRiding(JumpThru platform) {
            return this.Platform == platform;
        }

        /// <summary>
        /// Moves in four quarter steps, horizontal before vertical, and stops after the first step
        /// that collides, so OnCollision sees the first contact point.
        /// </summary>
        public void MoveSmooth(Vector2 move, Collision onCollide) {
            for (int precision = 0; precision < 4 && !(this.MoveH(move.X * 0.25f, OnCollision) || this.MoveV(move.Y * 0.25f, OnCollision)); precision++) { }
        }

        /// <summary>
        /// Drops a hooked player to StNormal, whose end callback HookedEnd sets the hook's state;
        /// nextState then overrides it.
        /// </summary>
        public void EndGrapple(int nextState) {
            if (this.Player.StateMachine.State == StHooked)
                this.Player.StateMachine.State = Player.StNormal;
            State = nextState;
        }

        public override void Update() {
            base.Update();

            // this is only relevant when you inexplicably hold yout grapple button past death
            AirJumpOK = AirJumpOK && !Player.onGround && !Player.Dead;

            // keep these in tandem
            if (this.SpeedReserve * Player.Speed.X < 0) this.SpeedReserve = 0;

            // Where the hook would be after this frame: unattached hooks are shifted by the
            // player's velocity, while attached ones stay put.
            Vector2 position = this.ExactPosition + (State == Hook.StFixed ? Vector2.Zero : Player.Speed * Engine.DeltaTime);

            //if player is too far away, end hook
            if (State != Hook.StDefault && Length - (position - End).Length() < -16f) {
                // Snaps straight to StDefault instead of retracting.
                EndGrapple(Hook.StDefault);
            }

            // Checks that apply only to active hooks, that is flying, attached or retracting with
            // collision.
            if (State != Hook.StDefault && State != Hook.StWayBackOff) {
                Level level = SceneAs<Level>();
                if (level.Transitioning || level.InCutscene || Player.Dead
                    || Player.StateMachine.State == Player.StAttract || !Input.GrabCheck) {
                    EndGrapple(Hook.StWayBackOff);
                }
                else {
                    FakeWall fakeWall = base.CollideFirst<FakeWall>();
                    if (fakeWall != null && !fakeWall.fade) {
                        // Adding the wall's id to DoNotLoad keeps the wall gone for the rest of
                        // the session.
                        level.Session.DoNotLoad.Add(fakeWall.eid);
                        fakeWall.fade = true;
                        Audio.Play("event:/game/general/secret_revealed", fakeWall.Center);
                    }
                    HeartGem heartGem = base.CollideFirst<HeartGem>();
                    if (heartGem != null && !heartGem.collected) {
                        heartGem.Collect(Player);
                    }
                }
            }

            // A retracted hook stays at the hand with zero length.
            if (State == StDefault) {
                this.Position = this.End;
                this.Length = 0;
                return;
            }

            if (State == Hook.StFlying) {
                // Past 90 px of reach the hook starts retracting. Length is the current distance
                // here, so reach is re-measured every frame.
                if (this.Length > 90f) {
                    this.State = Hook.StWayBack;
                }
                else {
                    MoveSmooth(Speed * Engine.DeltaTime, OnCollision);
                }
                this.Length = (Position - End).Length();
                return;
            }

            if (State == Hook.StFixed) {
                // A platform that stops being collidable drops the player to StNormal, and
                // HookedEnd then sends the hook back.
                if (!Platform.Collidable) {
                    Player.StateMachine.State = Player.StNormal;
                }
                // During a dream dash the player is not in StHooked, so the rope is enforced here.
                // The hand is moved back toward the hook by however far it is past Length (Slack
                // -3 pulls 3 px), and that move is added to speed as a per-second velocity.
                if (Player.StateMachine.State == Player.StDreamDash) {
                    Vector2 pullBack = Calc.SafeNormalize(Position - End, Math.Max(-Slack, 0f));
                    Player.Speed += pullBack / Engine.DeltaTime;
                    Player.NaiveMove(pullBack);
                }

            } else {

                if (State == Hook.StWayBack || State == Hook.StWayBackOff) {

                    // Retracts at 480 px/s, which is 8 px per frame at 60 fps. The hook then moves
                    // from its predicted position toward the hand by however far the shrunken
                    // Length is exceeded.
                    Length -= 480f * Engine.DeltaTime;
                    Vector2 follow = Calc.Approach(position, End, Math.Max(-Slack, 0f)) - ExactPosition;
                    // StWayBack keeps colliding and may reattach through OnCollision, while
                    // StWayBackOff passes through terrain.
                    if (State == Hook.StWayBack) {
                        MoveSmooth(follow, OnCollision);
                    } else {
                        NaiveMove(follow);
                    }
                    // Retraction finishes only on reaching the hand exactly. Approach lands there
                    // once the excess is at least the remaining distance.
                    if (ExactPosition == End) State = StDefault;
                }
            }

        }

        /// <summary>
        /// For tile grids, reads the tile character from 8 px cells relative to the grid's
        /// position, giving the null character outside the grid. Other block types give their own
        /// tile type or a fixed character, and anything unlisted gives ' '.
        /// </summary>
        public char GetTile(Platform platform, Vector2 position) {
            if (platform is SolidTiles solidTiles) {
                int x = (int)(position.X - solidTiles.X) / 8;
                int y = (int)(position.Y - solidTiles.Y) / 8;
                if (x >= 0 && y >= 0 && x < solidTiles.Grid.CellsX && y < solidTiles.Grid.CellsY)
                    return solidTiles.tileTypes[x, y];
                return '\0';
            }
            if (platform is FloatySpaceBlock floaty) return floaty.tileType;
            if (platform is CrumbleWallOnRumble crumble) return crumble.tileType;
            if (platform is ExitBlock block) return block.tileType;
            if (platform is DashBlock dash) return dash.tileType;
            // Highlighted blocks, with alpha over 0.5, report 'G' instead of their tile type.
            if (platform is FallingBlock fall) {
                return ((fall.highlight?.Alpha ?? 0f) > 0.5f) ? 'G' : fall.TileType;
            }
            if (platform is FinalBossMovingBlock boss) {
                return boss.highlight.Alpha > 0.5f ? 'G' : 'g';
            }
            if (platform is IntroCrusher) return '3';
            return ' ';
        }

        /// <summary>
        /// Called by MoveSmooth on contact. It stops the hook and records the platform, then either
        /// attaches or retracts.
        /// </summary>
        public void OnCollision(CollisionData data) {
            this.Speed = Vector2.Zero;
            this.Platform = data.Hit;
            this.TreatNaive = true;
            // there's probably a better vanilla way to check if you're off-screen
            if (!SceneAs<Level>().IsInBounds(Position + Vector2.UnitY, 7f)) {
                State = StWayBackOff;
                return;
            }
            // The tile sampled is one pixel into the surface, along the hit direction.
            char tile = GetTile(data.Hit, Position + data.Direction);
            // With GrappleAnything on, unknown tiles are mapped to a key of tileToColor, so every
            // in-bounds surface attaches.
            if (Main.Settings.GrappleAnything && !tileToColor.ContainsKey(tile)) tile = '9';
            Color attachColor = hookDark;
            if (tileToColor.ContainsKey(tile)) {
                State = Hook.StFixed;
                // Rope length is fixed at the distance at the moment of contact.
                this.Length = (Position - End).Length();
                PullSpeed = 0;
                Direction = data.Direction;
                // A hit while a dash's direction is still zero restores the pre-dash speed.
                if (Player.StateMachine.State == Player.StDash && Player.DashDir == Vector2.Zero) {
                    Player.Speed = Player.beforeDashSpeed;
                }
                // Dream dashes are not interrupted: Update enforces the rope meanwhile, and
                // OnNormalBegin enters StHooked afterwards.
                if (Player.StateMachine.State != Player.StDreamDash) {
                    Player.StateMachine.State = Hook.StHooked;
                }
                // Baseline speed for HookedEnd: current speed minus the banked X speed and, when
                // falling, minus maxFall, taken as absolute values. Example: speed (200, 100),
                // reserve 150 and maxFall 160 give (50, 60).
                Vector2 floorChange = new Vector2(SpeedReserve, Player.Speed.Y >= 0f ? Player.maxFall : 0f);
                SpeedFloor = (Player.Speed - floorChange).Abs();
                attachColor = tileToColor[tile];
                Audio.Play("event:/Tordemex/hooklanded", Position);
            } else {
                State = Hook.StWayBackOff;
                Audio.Play("event:/Tordemex/non_grap_tile", Position);
            }
            Dust.Burst(Position, (-Direction).Angle(), 8, new ParticleType(ParticleTypes.Dust) {
                Color = attachColor,
                Color2 = Color.White,
                ColorMode = ParticleType.ColorModes.Choose
            });
        }

        /// <summary>
        /// Returns a copy of the curve shifted by d.
        /// </summary>
        public SimpleCurve AddCurve(SimpleCurve curve, Vector2 d) {
            return new SimpleCurve(curve.Begin + d, curve.End + d, curve.Control + d);
        }

        /// <summary>
        /// Draws the air-jump marker 21 px above the player, then the rope and hook head unless the
        /// hook is retracted.
        /// </summary>
        public override void Render() {
            if (AirJumpOK && State != Hook.StFixed) {
                Draw.Circle(Player.Position - 21f * Vector2.UnitY, 2f, Color.Black, 2);
                Draw.Circle(Player.Position - 21f * Vector2.UnitY, 1f, extraJumpColor, 2);
            }

            if (State == Hook.StDefault) return;

            // Draws the rope as a quadratic curve whose control point sags below the midpoint by
            // Slack + 3 px, never above it. A taut rope therefore still sags 3 px until it is
            // stretched by 3 px.
            SimpleCurve outline = new SimpleCurve(this.Position, End, (this.Position + End) / 2 + Vector2.UnitY * Math.Max(Slack + 3, 0));
            // Shadow copy, drawn one pixel down and to the right.
            AddCurve(outline, Vector2.One).Render(Color.Black, (int)(Length / 2));
            Vector2 lastPoint = this.Position;
            // Draws coloured segments every 2 px of rope length, and i % 6 == 2 makes every third
            // one light. Example: Length 10 gives segments ending at 2, 4, 6, 8 and 10, with 2 and
            // 8 light.
            for (int i = 2; i <= Length; i += 2) {
                Vector2 point = outline.GetPoint(i / Length);
                Draw.Line(lastPoint, point, (i % 6 == 2) ? ropeLight : ropeDark);
                lastPoint = point;
            }
            bool isFixed = State == Hook.StFixed;
            // Barb offsets. When attached, Direction is the hit direction, so for (0, 1) the barbs
            // are (1, -1) and (-1, -1), pointing back from the tip. In flight they are Direction's
            // X part flipped, and straight down.
            Vector2 crossDirA = isFixed ? new Vector2(Direction.Y - Direction.X, Direction.X - Direction.Y) : new Vector2(-Direction.X, 0);
            Vector2 crossDirB = isFixed ? new Vector2(-Direction.Y - Direction.X, -Direction.X - Direction.Y) : Vector2.UnitY;
            // Attached hooks are drawn one pixel further along Direction.
            Vector2 position = Position + (isFixed ? Direction : Vector2.Zero);
            Draw.Point(position, hookDark);
            Draw.Point(position + Direction, hookLight);
            Draw.Point(position + Direction + crossDirA, hookLight);
            Draw.Point(position + Direction + crossDirB, hookLight);

            Draw.Point(position + 2f * Direction, Color.Black);
            Draw.Point(position + 2f * Direction + crossDirA, Color.Black);
            Draw.Point(position + 2f * Direction + 2f * crossDirA, Color.Black);
            Draw.Point(position + 2f * Direction + crossDirB, Color.Black);
            Draw.Point(position + 2f * Direction + 2f * crossDirB, Color.Black);
        }
    }
}
