// Stand-in for the game's own classes that the mod reaches: the level and its session, input,
// audio, save data, and the entities and platforms the mod's code reads. Plain bodies; drawing,
// particles and rumble do nothing, and audio plays nothing but prints each event it is asked for.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste
{
    public class Celeste
    {
        public static void Freeze(float time) => Engine.FreezeTimer = Math.Max(Engine.FreezeTimer, time);
    }

    public static class Tags
    {
        public static readonly BitTag HUD = new(1), TransitionUpdate = new(2);
    }

    public struct AreaKey(string sid)
    {
        public string SID = sid;
    }

    public record struct EntityID(string Level, int ID);

    public class MapData(AreaKey area)
    {
        public AreaKey Area = area;
        public List<LevelData> Levels = new();

        public LevelData Get(string name) => Levels.Find(level => level.Name == name);
    }

    /// <summary>A room: its bounds, the spawn, its tiles (rows of characters, '0' for air) and entities.</summary>
    public class LevelData
    {
        public string Name, Solids = "";
        public Rectangle Bounds;
        public Vector2 Spawn;
        public List<EntityData> Entities = new();
    }

    public class EntityData
    {
        public string Name;
        public Vector2 Position;
        public LevelData Level;
        public Dictionary<string, object> Values = new();

        public string String(string key, string defaultValue = null) => Values.TryGetValue(key, out object value) ? value.ToString() : defaultValue;

        public float Float(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out object value) ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : defaultValue;
    }

    public class Session(MapData mapData, string level)
    {
        public MapData MapData = mapData;
        public AreaKey Area = mapData.Area;
        public string Level = level;
        public HashSet<EntityID> DoNotLoad = new();
        readonly HashSet<string> flags = new();

        public LevelData LevelData => MapData.Get(Level);

        public void SetFlag(string flag) => flags.Add(flag);

        public bool GetFlag(string flag) => flags.Contains(flag);
    }

    public class Level : Scene
    {
        public Session Session;
        public bool Paused, Transitioning, InCutscene, InSpace;
        public Vector2 Wind;
        public DisplacementRenderer Displacement = new();
        public BackdropRenderer Background = new();

        /// <summary>A level session starts: every registered module gets a new session object.</summary>
        public Level(Session session)
        {
            Session = session;
            foreach (EverestModule module in Everest.Modules)
                if (module.SessionType != null)
                    module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
        }

        public Rectangle Bounds => Session.LevelData.Bounds;

        /// <summary>Adds the room's tiles, the timer, the player at the spawn and the room's custom entities.</summary>
        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false)
        {
            LevelData data = Session.LevelData;
            string[] rows = data.Solids.Split('\n');
            char[,] tiles = new char[Bounds.Width / 8, Bounds.Height / 8];
            for (int x = 0; x < tiles.GetLength(0); x++)
                for (int y = 0; y < tiles.GetLength(1); y++)
                    tiles[x, y] = y < rows.Length && x < rows[y].Length ? rows[y][x] : '0';
            Add(new SolidTiles(new Vector2(Bounds.X, Bounds.Y), tiles));
            Add(new SpeedrunTimerDisplay());
            Add(new Player(data.Spawn));
            foreach (EntityData entity in data.Entities)
            {
                entity.Level = data;
                if (Everest.EntityLoaders.TryGetValue(entity.Name, out Func<EntityData, Vector2, Entity> loader))
                    Add(loader(entity, new Vector2(Bounds.X, Bounds.Y)));
            }
            Everest.Events.Level.LoadLevel(this, playerIntro, isFromLoader);
        }

        /// <summary>Starts the room again: everything in it is removed and loaded afresh.</summary>
        public void Reload()
        {
            foreach (Entity entity in Entities)
                Remove(entity);
            LoadLevel(Player.IntroTypes.Respawn);
        }

        public bool IsInBounds(Vector2 position, float pad) =>
            position.X >= Bounds.Left - pad && position.X <= Bounds.Right + pad && position.Y >= Bounds.Top - pad && position.Y <= Bounds.Bottom + pad;

        public void Pause(int startIndex = 0, bool minimal = false, bool quickReset = false) =>
            On.Celeste.Level.Run_Pause(static (self, startIndex, minimal, quickReset) => self.PauseBody(minimal))(this, startIndex, minimal, quickReset);

        void PauseBody(bool minimal)
        {
            Paused = true;
            TextMenu menu = new TextMenu()
                .Add(new TextMenu.Button("Resume").Pressed(Unpause))
                .Add(new TextMenu.Button("Retry"))
                .Add(new TextMenu.Button("Save & Quit"));
            Everest.Events.Level.CreatePauseMenuButtons(this, menu, minimal);
            Add(menu);
        }

        public void Unpause()
        {
            Paused = false;
            foreach (Entity menu in Tracker.GetEntities<TextMenu>())
                menu.RemoveSelf();
        }

        /// <summary>
        /// Does nothing in this stub, unlike Celeste, where Shake starts a screen shake lasting the
        /// given time.
        /// </summary>
        public void Shake(float time = 0.3f) { }

        /// <summary>One frame: input is read, then the entities update unless frozen or paused.</summary>
        public override void Update()
        {
            Input.Update();
            if (Engine.FreezeTimer > 0f)
                Engine.FreezeTimer -= Engine.DeltaTime;
            else if (Paused)
                UpdateLists();
            else
                base.Update();
        }

        /// <summary>The world pass renders what isn't tagged HUD, then the HUD pass what is.</summary>
        public void Render()
        {
            foreach (Entity entity in Entities.Where(entity => (entity.Tag & Tags.HUD) == 0).ToList())
                if (entity.Visible)
                    entity.Render();
            foreach (Entity entity in Entities.Where(entity => (entity.Tag & Tags.HUD) != 0).ToList())
                if (entity.Visible)
                    entity.Render();
        }
    }

    public static class Input
    {
        public static readonly VirtualButton Jump = new(), Dash = new(), Grab = new(), MenuConfirm = new();
        public static readonly VirtualIntegerAxis MoveX = new(), MoveY = new();

        public static bool GrabCheck => Grab.Check;

        public static void Update()
        {
            Jump.Update();
            Dash.Update();
            Grab.Update();
            MenuConfirm.Update();
        }

        /// <summary>
        /// Ignores both arguments in this stub, unlike Celeste, which rumbles the gamepad when
        /// rumble is enabled in the settings.
        /// </summary>
        public static void Rumble(RumbleStrength strength, RumbleLength length) { }
    }

    public enum RumbleStrength { Light, Medium, Strong }
    public enum RumbleLength { Medium, Long }

    public static class Audio
    {
        public static EventInstance CurrentMusicEventInstance = new(null), CurrentAmbienceEventInstance = new(null);

        public static EventInstance Play(string path, Vector2? position = null)
        {
            Console.WriteLine("audio: " + path);
            return new EventInstance(path);
        }

        public static void SetMusic(string path) => CurrentMusicEventInstance = Play(path);

        public static void SetMusicParam(string path, float value) => SetParameter(CurrentMusicEventInstance, path, value);

        public static void SetParameter(EventInstance instance, string param, float value) => instance?.setParameterValue(param, value);
    }

    public class Settings
    {
        public static Settings Instance = new();
        public SpeedrunType SpeedrunClock;
    }

    public enum SpeedrunType { Off, Chapter, File }

    public struct Assists
    {
        public bool Invincible;
    }

    public class SaveData
    {
        public static SaveData Instance;
        public int FileSlot;
        public Assists Assists;

        /// <summary>Opens a save file: every registered module reads its save data for that slot.</summary>
        public static void Start(int slot)
        {
            Instance = new SaveData { FileSlot = slot };
            foreach (EverestModule module in Everest.Modules)
                module.LoadSaveData(slot);
        }
    }

    public class Language
    {
        public PixelFont Font = new();
        public float FontFaceSize = 64f;
        public Dictionary<string, string> Dialog = new();
    }

    public static class Dialog
    {
        public static Dictionary<string, Language> Languages = new() { ["english"] = new Language() };

        public static bool Has(string name) => Languages["english"].Dialog.ContainsKey(name);
    }

    public static class GFX
    {
        public static Atlas Portraits = new();
    }

    public static class HiresRenderer
    {
        /// <summary>
        /// Both are empty in this stub, unlike Celeste, where they begin and end the sprite batch
        /// used for high-resolution drawing.
        /// </summary>
        public static void BeginRender(BlendState blend = null) { }
        public static void EndRender() { }
    }

    public class DisplacementRenderer
    {
        /// <summary>
        /// Adds no burst and returns nothing in this stub, unlike Celeste, where AddBurst creates a
        /// displacement burst and returns it.
        /// </summary>
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha) { }
    }

    public class Backdrop;

    public class FinalBossStarfield : Backdrop
    {
        public float Alpha = 1f;
    }

    public class BackdropRenderer
    {
        public List<Backdrop> Backdrops = new();

        public T Get<T>() where T : Backdrop => Backdrops.OfType<T>().FirstOrDefault();
    }

    public static class SlashFx
    {
        /// <summary>
        /// Empty in this stub, unlike Celeste, where SlashFx.Burst adds a slash effect entity to
        /// the scene and returns it.
        /// </summary>
        public static void Burst(Vector2 position, float direction) { }
    }

    public static class Dust
    {
        /// <summary>
        /// Emits no particles in this stub, unlike Celeste, where Dust.Burst emits dust particles
        /// of the given type.
        /// </summary>
        public static void Burst(Vector2 position, float direction, int count, ParticleType particleType) { }
    }

    public static class ParticleTypes
    {
        public static ParticleType Dust = new();
    }

    public static class TrailManager
    {
        /// <summary>
        /// Records nothing in this stub, unlike Celeste, where TrailManager.Add takes a fading
        /// snapshot of the sprite and hair.
        /// </summary>
        public static void Add(Vector2 position, Sprite sprite, PlayerHair hair, Vector2 scale, Color color, int depth) { }
    }

    public class DeathEffect : Component
    {
        /// <summary>
        /// The color and offset are ignored and the component draws nothing, unlike Celeste's
        /// DeathEffect, which renders the death burst in that color.
        /// </summary>
        public DeathEffect(Color color, Vector2? offset = null) : base(true, true) { }
    }

    public class BloomPoint(float alpha) : Component(false, true)
    {
        public float Alpha = alpha;
    }

    public class TileGrid() : Component(false, true)
    {
        public float Alpha = 1f;
    }

    /// <summary>Calls its action every frame the player overlaps its entity.</summary>
    public class PlayerCollider(Action<Player> onCollide) : Component(true, false)
    {
        public Action<Player> OnCollide = onCollide;

        /// <summary>
        /// Checks from the component's own update, and only against the first tracked player,
        /// unlike Celeste, where the player's update tests every PlayerCollider in the scene.
        /// </summary>
        public override void Update()
        {
            if (Entity.Scene?.Tracker.GetEntity<Player>() is Player player && player.CollideCheck(Entity))
                OnCollide(player);
        }
    }

    public class TextMenu : Entity
    {
        public List<Item> Items = new();

        public TextMenu() => Tag = Tags.HUD;

        public TextMenu Add(Item item)
        {
            Items.Add(item);
            return this;
        }

        public TextMenu Insert(int index, Item item)
        {
            Items.Insert(index, item);
            return this;
        }

        public abstract class Item
        {
            public Action OnPressed;

            public Item Pressed(Action onPressed)
            {
                OnPressed = onPressed;
                return this;
            }
        }

        public class Button(string label) : Item
        {
            public string Label = label;
        }
    }

    public class MiniTextbox(string dialogId) : Entity
    {
        public string DialogId = dialogId;
    }

    public class ConfettiRenderer(Vector2 position) : Entity(position);

    public class LevelUpEffect(Vector2 position) : Entity(position);

    public class SpeedrunTimerDisplay : Entity
    {
        public static float numberWidth = 32f, spacerWidth = 16f;
        public MTexture bg = new();

        public SpeedrunTimerDisplay() => Tag = Tags.HUD;

        public override void Render() => On.Celeste.SpeedrunTimerDisplay.Run_Render(static self => self.RenderBody())(this);

        void RenderBody() => base.Render();
    }

    public delegate void Collision(CollisionData data);

    public struct CollisionData
    {
        public Vector2 Direction;
        public Platform Hit;
    }

    /// <summary>
    /// Moves pixel by pixel through its movement counter and stops at the first collidable Solid,
    /// or JumpThru when moving down onto one.
    /// </summary>
    public class Actor(Vector2 position) : Entity(position)
    {
        public Vector2 movementCounter, LiftSpeed;
        public bool TreatNaive;

        public Vector2 ExactPosition => Position + movementCounter;

        public virtual bool IsRiding(Solid solid) => CollideCheck(solid, Position + Vector2.UnitY);

        public virtual bool IsRiding(JumpThru jumpThru) => !CollideCheck(jumpThru) && CollideCheck(jumpThru, Position + Vector2.UnitY);

        public bool MoveH(float moveH, Collision onCollide = null) => Move(ref movementCounter.X, moveH, Vector2.UnitX, onCollide);

        public bool MoveV(float moveV, Collision onCollide = null) => Move(ref movementCounter.Y, moveV, Vector2.UnitY, onCollide);

        bool Move(ref float counter, float amount, Vector2 axis, Collision onCollide)
        {
            counter += amount;
            int move = (int)Math.Round(counter);
            counter -= move;
            for (int sign = Math.Sign(move); move != 0; move -= sign)
            {
                Vector2 step = axis * sign;
                Platform hit = CollideFirst<Solid>(Position + step);
                if (hit == null && step.Y > 0f)
                    hit = CollideFirstOutside<JumpThru>(Position + step);
                if (hit != null)
                {
                    counter = 0f;
                    onCollide?.Invoke(new CollisionData { Hit = hit, Direction = step });
                    return true;
                }
                Position += step;
            }
            return false;
        }

        public void NaiveMove(Vector2 amount)
        {
            movementCounter += amount;
            Vector2 move = new((float)Math.Round(movementCounter.X), (float)Math.Round(movementCounter.Y));
            Position += move;
            movementCounter -= move;
        }
    }

    public class Platform(Vector2 position) : Entity(position)
    {
        public Vector2 LiftSpeed;
    }

    public class Solid : Platform
    {
        /// <summary>
        /// The safe argument is ignored here, unlike Celeste's Solid, which stores it in its Safe
        /// field.
        /// </summary>
        public Solid(Vector2 position, float width, float height, bool safe = false) : base(position) => Collider = new Hitbox(width, height);

        /// <summary>
        /// Counts a player as climbing whenever grab is held and the player touches the solid on
        /// its facing side, unlike Celeste, which also requires the player to be in the climb
        /// state.
        /// </summary>
        public Player GetPlayerClimbing() => On.Celeste.Solid.Run_GetPlayerClimbing(static self => self.GetPlayerClimbingBody())(this);

        // A player holding grab against this solid, facing it.
        Player GetPlayerClimbingBody() => Input.GrabCheck
            ? (Player)Scene.Tracker.GetEntities<Player>().Find(player => player.CollideCheck(this, player.Position + Vector2.UnitX * (int)((Player)player).Facing))
            : null;
    }

    public class JumpThru : Platform
    {
        public JumpThru(Vector2 position, int width) : base(position) => Collider = new Hitbox(width, 5f);

        public Player GetPlayerRider() => (Player)Scene.Tracker.GetEntities<Player>().Find(player => ((Player)player).IsRiding(this));
    }

    /// <summary>The room's tiles; a tile other than '0' is solid.</summary>
    public class SolidTiles : Solid
    {
        public Grid Grid;
        public char[,] tileTypes;

        public SolidTiles(Vector2 position, char[,] tileTypes) : base(position, 0f, 0f)
        {
            this.tileTypes = tileTypes;
            bool[,] solid = new bool[tileTypes.GetLength(0), tileTypes.GetLength(1)];
            for (int x = 0; x < solid.GetLength(0); x++)
                for (int y = 0; y < solid.GetLength(1); y++)
                    solid[x, y] = tileTypes[x, y] != '0';
            Collider = Grid = new Grid(8f, 8f, solid);
        }
    }

    public class FloatySpaceBlock(Vector2 position, float width, float height, char tileType) : Solid(position, width, height)
    {
        public char tileType = tileType;
    }

    public class CrumbleWallOnRumble(Vector2 position, float width, float height, char tileType) : Solid(position, width, height)
    {
        public char tileType = tileType;
    }

    public class ExitBlock(Vector2 position, float width, float height, char tileType) : Solid(position, width, height)
    {
        public char tileType = tileType;
    }

    public class DashBlock(Vector2 position, float width, float height, char tileType) : Solid(position, width, height)
    {
        public char tileType = tileType;
    }

    public class FallingBlock(Vector2 position, float width, float height, char tileType) : Solid(position, width, height)
    {
        public char TileType = tileType;
        public TileGrid highlight;
    }

    public class FinalBossMovingBlock(Vector2 position, float width, float height) : Solid(position, width, height)
    {
        public TileGrid highlight = new();
    }

    public class IntroCrusher(Vector2 position, float width, float height) : Solid(position, width, height);

    public class StarJumpBlock(Vector2 position, float width, float height) : Solid(position, width, height);

    public class MovingPlatform(Vector2 position, int width) : JumpThru(position, width);

    public class SinkingPlatform(Vector2 position, int width) : JumpThru(position, width);

    /// <summary>A cloud springs a player standing on it up at 200.</summary>
    public class Cloud(Vector2 position) : JumpThru(position, 32)
    {
        public override void Update() => On.Celeste.Cloud.Run_Update(static self => self.UpdateBody())(this);

        void UpdateBody()
        {
            base.Update();
            if (GetPlayerRider() is Player player && player.Speed.Y >= 0f)
                player.Speed.Y = -200f;
        }
    }

    public class BounceBlock(Vector2 position, float width, float height) : Solid(position, width, height)
    {
        public Player WindUpPlayerCheck() => On.Celeste.BounceBlock.Run_WindUpPlayerCheck(static self => self.CollideFirst<Player>(self.Position - Vector2.UnitY))(this);
    }

    public class ClimbBlocker : Entity
    {
        public ClimbBlocker(Vector2 position, float width, float height) : base(position) => Collider = new Hitbox(width, height);

        /// <summary>Whether a climb blocker overlaps the entity.</summary>
        public static bool Check(Scene scene, Entity entity) =>
            On.Celeste.ClimbBlocker.Run_Check_Scene_Entity(static (scene, entity) => scene.Tracker.GetEntities<ClimbBlocker>().Exists(entity.CollideCheck))(scene, entity);
    }

    public class Water : Entity
    {
        public Surface TopSurface = new();

        public Water(Vector2 position, float width, float height) : base(position) => Collider = new Hitbox(width, height);

        public class Surface
        {
            public void DoRipple(Vector2 position, float multiplier) { }
        }
    }

    public class FakeWall : Entity
    {
        public EntityID eid;
        public bool fade;

        public FakeWall(EntityID eid, Vector2 position, float width, float height) : base(position)
        {
            this.eid = eid;
            Collider = new Hitbox(width, height);
        }
    }

    public class HeartGem : Entity
    {
        public bool collected;

        public HeartGem(Vector2 position) : base(position) => Collider = new Hitbox(16f, 16f, -8f, -8f);

        /// <summary>
        /// Only marks the gem collected and removes it in this stub, unlike Celeste, where
        /// collecting a heart also runs its collect sequence.
        /// </summary>
        public void Collect(Player player)
        {
            collected = true;
            RemoveSelf();
        }
    }

    public class CrystalStaticSpinner(Vector2 position) : Entity(position)
    {
        public void Destroy(bool boss = false) => RemoveSelf();
    }

    /// <summary>A berry whose sprite loops 36 frames; the stock berry glints on the last one.</summary>
    public class Strawberry : Entity
    {
        public bool Golden;
        public Sprite sprite;
        public Tween lightTween;
        public Follower Follower;

        public Strawberry(Vector2 position, bool golden) : base(position)
        {
            Golden = golden;
            Add(sprite = new Sprite(36, 0.05f));
            sprite.OnFrameChange = OnAnimate;
            Add(lightTween = new Tween(0.4f));
            Add(Follower = new Follower());
        }

        public void OnAnimate(string id) => On.Celeste.Strawberry.Run_OnAnimate(static (self, id) => self.OnAnimateBody())(this, id);

        void OnAnimateBody()
        {
            if (sprite.CurrentAnimationFrame != 35)
                return;
            lightTween.Start();
            SceneAs<Level>().Displacement.AddBurst(Position, 0.6f, 4f, 28f, 0.2f);
        }
    }

    public class SummitCheckpoint : Entity
    {
        public Vector2 respawn;
        public bool Activated;

        public SummitCheckpoint(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            respawn = data.Level.Spawn;
            Collider = new Hitbox(16f, 32f, -8f, -32f);
        }
    }

    /// <summary>
    /// Starts attacking once in a level with a player, and again after each hit, which moves it on
    /// to its next node; the stock attack fires a beam every 1.5 s.
    /// </summary>
    public class FinalBoss : Entity
    {
        public Level level;
        public int patternIndex, nodeIndex;
        public Vector2[] nodes;
        public Sprite Sprite;
        public Coroutine attackCoroutine;
        bool attacking;

        public FinalBoss(Vector2 position, Vector2[] nodes, int patternIndex) : base(position)
        {
            this.nodes = [position, .. nodes];
            this.patternIndex = patternIndex;
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(Sprite = new Sprite());
            Add(attackCoroutine = new Coroutine(false));
            Add(new PlayerCollider(OnPlayer));
        }

        public Vector2 BeamOrigin => Center;

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = SceneAs<Level>();
        }

        public override void Update()
        {
            base.Update();
            if (!attacking && level.Tracker.GetEntity<Player>() != null)
            {
                attacking = true;
                StartAttacking();
            }
        }

        public void StartAttacking() => On.Celeste.FinalBoss.Run_StartAttacking(static self => self.attackCoroutine.Replace(self.Attack()))(this);

        IEnumerator Attack()
        {
            while (true)
            {
                yield return 1.5f;
                if (level.Tracker.GetEntity<Player>() is Player player)
                    level.Add(Engine.Pooler.Create<FinalBossBeam>().Init(this, player));
            }
        }

        public void OnPlayer(Player player) => On.Celeste.FinalBoss.Run_OnPlayer(static (self, player) => self.OnPlayerBody())(this, player);

        void OnPlayerBody()
        {
            Position = nodes[++nodeIndex];
            if (nodeIndex < nodes.Length - 1)
                StartAttacking();
            else
            {
                // The last node ends the fight.
                Collidable = false;
                attackCoroutine.Cancel();
            }
        }
    }

    /// <summary>Charges, follows, then is active, each for its timer, and is gone when all are spent.</summary>
    public class FinalBossBeam : Entity
    {
        public FinalBoss boss;
        public float chargeTimer, followTimer, activeTimer, angle, beamAlpha;

        public FinalBossBeam Init(FinalBoss boss, Player player)
        {
            this.boss = boss;
            chargeTimer = 1.4f;
            followTimer = 0.9f;
            activeTimer = 0.12f;
            angle = Calc.Angle(boss.BeamOrigin, player.Center);
            return this;
        }

        public override void Update() => On.Celeste.FinalBossBeam.Run_Update(static self => self.UpdateBody())(this);

        void UpdateBody()
        {
            base.Update();
            if (chargeTimer > 0f)
                chargeTimer -= Engine.DeltaTime;
            else if (followTimer > 0f)
                followTimer -= Engine.DeltaTime;
            else if ((activeTimer -= Engine.DeltaTime) <= 0f)
                RemoveSelf();
        }
    }

    public class ReflectionTentacles : Entity
    {
        public List<Vector2> Nodes;
        public int Index;
        public Vector2 outwards;
        public float fearDistance;

        public ReflectionTentacles(List<Vector2> nodes, Vector2 outwards, float fearDistance) : base(nodes[0])
        {
            Nodes = nodes;
            this.outwards = outwards;
            this.fearDistance = fearDistance;
        }

        public void Retreat()
        {
            if (Index < Nodes.Count - 1)
                Position = Nodes[++Index];
        }

        public override void Update() => On.Celeste.ReflectionTentacles.Run_Update(static self => self.UpdateBody())(this);

        void UpdateBody() => base.Update();
    }

    public class NPC06_Badeline_Crying : Entity
    {
        public bool started;
        public Sprite Sprite, white;
        public BloomPoint bloom;

        public NPC06_Badeline_Crying(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Add(Sprite = new Sprite());
            Add(white = new Sprite { Color = Color.White * 0f });
            Add(bloom = new BloomPoint(1f));
        }

        public Level Level => SceneAs<Level>();

        public IEnumerator TurnWhite(float duration)
        {
            float alpha = 0f;
            while (alpha < 1f)
            {
                white.Color = Color.White * (alpha = Calc.Approach(alpha, 1f, Engine.DeltaTime / duration));
                yield return null;
            }
        }
    }
}

namespace FMOD.Studio
{
    /// <summary>A playing event: it keeps the parameters set on it and counts its time in frames.</summary>
    public class EventInstance(string path)
    {
        public readonly string Path = path;
        public readonly Dictionary<string, float> Parameters = new();
        readonly int startFrame = Engine.FrameCounter;

        /// <summary>
        /// Returns nothing and derives milliseconds from the frames counted since the instance was
        /// made, unlike FMOD, whose getTimelinePosition returns a RESULT and reads the event's
        /// playback position.
        /// </summary>
        public void getTimelinePosition(out int position) => position = (int)((Engine.FrameCounter - startFrame) * Engine.DeltaTime * 1000f);

        /// <summary>
        /// Only stores the value and returns nothing, unlike FMOD, where setParameterValue returns
        /// a RESULT and changes the playing event.
        /// </summary>
        public void setParameterValue(string name, float value) => Parameters[name] = value;
    }
}
