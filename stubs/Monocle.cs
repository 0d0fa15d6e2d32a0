// Stand-in for Monocle, the engine the game is built on: only what the mod and this stand-in call.
// Scenes, entities, components, collisions, coroutines and input work; drawing draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Engine
{
    public static float DeltaTime = 1f / 60f;
    public static float TimeRate = 1f;
    public static float FreezeTimer;
    public static int FrameCounter;
    public static Pooler Pooler = new();
}

public class Pooler
{
    /// <summary>
    /// Always builds a new instance here. Monocle's Pooler hands back an earlier instance of a
    /// pooled type when one is free.
    /// </summary>
    public T Create<T>() where T : Entity, new() => new T();
}

[AttributeUsage(AttributeTargets.Class)]
public class TrackedAttribute(bool inherited = false) : Attribute
{
    public bool Inherited = inherited;
}

public class BitTag(int value)
{
    public readonly int Value = value;

    public static implicit operator int(BitTag tag) => tag.Value;
}

public class Scene
{
    public readonly List<Entity> Entities = new();
    readonly List<Entity> toAdd = new(), toRemove = new();
    public readonly Tracker Tracker;
    public float TimeActive;
    public event Action OnEndOfFrame;

    public Scene() => Tracker = new Tracker(this);

    /// <summary>Adds and removals take effect between frames, in UpdateLists.</summary>
    public void Add(Entity entity)
    {
        if (!toAdd.Contains(entity))
            toAdd.Add(entity);
    }

    public void Remove(Entity entity)
    {
        if (!toRemove.Contains(entity))
            toRemove.Add(entity);
    }

    public void UpdateLists()
    {
        while (toAdd.Count + toRemove.Count > 0)
        {
            Entity[] removing = toRemove.ToArray(), adding = toAdd.ToArray();
            toRemove.Clear();
            toAdd.Clear();
            foreach (Entity entity in removing)
                if (Entities.Remove(entity))
                    entity.Removed(this);
            foreach (Entity entity in adding)
                if (!Entities.Contains(entity))
                {
                    Entities.Add(entity);
                    entity.Added(this);
                }
        }
    }

    public virtual void Update()
    {
        UpdateLists();
        TimeActive += Engine.DeltaTime;
        Engine.FrameCounter++;
        foreach (Entity entity in Entities.ToArray())
            if (entity.Active)
                entity.Update();
        Action endOfFrame = OnEndOfFrame;
        OnEndOfFrame = null;
        endOfFrame?.Invoke();
        UpdateLists();
    }

    public bool OnInterval(float interval) => (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);

    /// <summary>
    /// Does nothing here. Monocle gives the entity an actual depth that breaks ties among entities
    /// sharing the same Depth.
    /// </summary>
    public void SetActualDepth(Entity entity) { }
}

/// <summary>Finds the scene's entities by type, subclasses included.</summary>
public class Tracker(Scene scene)
{
    /// <summary>
    /// Any entity type can be looked up here by scanning every entity. Monocle's Tracker serves
    /// only types marked Tracked and throws for any other type.
    /// </summary>
    public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Builds a new list on each call. Monocle returns the tracker's own list for the type, and
    /// includes subclasses only when the type is tracked with inherited set.
    /// </summary>
    public List<Entity> GetEntities<T>() where T : Entity => scene.Entities.Where(entity => entity is T).ToList();
}

public class Entity
{
    public Vector2 Position;
    public Scene Scene;
    public readonly ComponentList Components = new();
    public bool Active = true, Visible = true, Collidable = true;
    public int Depth, Tag;
    Collider collider;

    public Entity() { }

    public Entity(Vector2 position) => Position = position;

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public Collider Collider
    {
        get => collider;
        set
        {
            collider = value;
            if (value != null)
                value.Entity = this;
        }
    }
    public float Left => collider?.AbsoluteLeft ?? X;
    public float Right => collider?.AbsoluteRight ?? X;
    public float Top => collider?.AbsoluteTop ?? Y;
    public float Bottom => collider?.AbsoluteBottom ?? Y;
    public Vector2 Center => new((Left + Right) / 2f, (Top + Bottom) / 2f);

    public virtual void Added(Scene scene) => Scene = scene;
    public virtual void Removed(Scene scene) => Scene = null;
    public virtual void Update() => Components.Update();
    public virtual void Render() => Components.Render();

    public void Add(Component component)
    {
        // Unlike Monocle, the component is added right away even while the entity's components are
        // updating; Monocle's component list queues adds made during its update and applies them
        // afterwards. Here a component added mid-update is still skipped that frame, because
        // ComponentList.Update walks a copy.
        Components.Add(component);
        component.Added(this);
    }

    public void Remove(Component component)
    {
        Components.Remove(component);
        component.Removed(this);
    }

    public void RemoveSelf() => Scene?.Remove(this);

    public T SceneAs<T>() where T : Scene => Scene as T;

    public bool CollideCheck(Entity other) =>
        other != this && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);

    public bool CollideCheck(Entity other, Vector2 at) => At(at, () => CollideCheck(other));

    public T CollideFirst<T>() where T : Entity => (T)Scene?.Tracker.GetEntities<T>().Find(CollideCheck);

    public T CollideFirst<T>(Vector2 at) where T : Entity => At(at, CollideFirst<T>);

    public bool CollideCheck<T>() where T : Entity => CollideFirst<T>() != null;

    public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideFirst<T>(at) != null;

    /// <summary>The first T that overlaps at the given position but not where this entity is now.</summary>
    public T CollideFirstOutside<T>(Vector2 at) where T : Entity =>
        (T)Scene?.Tracker.GetEntities<T>().Find(entity => !CollideCheck(entity) && CollideCheck(entity, at));

    TResult At<TResult>(Vector2 at, Func<TResult> check)
    {
        Vector2 was = Position;
        Position = at;
        try { return check(); }
        finally { Position = was; }
    }
}

public class Component(bool active, bool visible)
{
    public Entity Entity;
    public bool Active = active, Visible = visible;

    public virtual void Added(Entity entity) => Entity = entity;
    public virtual void Removed(Entity entity) => Entity = null;
    public virtual void Update() { }
    public virtual void Render() { }

    public void RemoveSelf() => Entity?.Remove(this);
}

public class ComponentList : List<Component>
{
    public void Update()
    {
        foreach (Component component in ToArray())
            if (component.Active && component.Entity != null)
                component.Update();
    }

    public void Render()
    {
        foreach (Component component in ToArray())
            if (component.Visible)
                component.Render();
    }
}

public abstract class Collider
{
    public Entity Entity;
    public Vector2 Position;
    public float Width, Height;

    public float AbsoluteLeft => Entity.X + Position.X;
    public float AbsoluteTop => Entity.Y + Position.Y;
    public float AbsoluteRight => AbsoluteLeft + Width;
    public float AbsoluteBottom => AbsoluteTop + Height;

    public virtual bool Collide(Collider other) => other is Grid grid
        ? grid.Collide(this)
        : AbsoluteLeft < other.AbsoluteRight && other.AbsoluteLeft < AbsoluteRight
            && AbsoluteTop < other.AbsoluteBottom && other.AbsoluteTop < AbsoluteBottom;
}

public class Hitbox : Collider
{
    public Hitbox(float width, float height, float x = 0f, float y = 0f)
    {
        Width = width;
        Height = height;
        Position = new Vector2(x, y);
    }
}

/// <summary>A box of cells; a cell whose Data is true is solid.</summary>
public class Grid : Collider
{
    public readonly bool[,] Data;
    public readonly float CellWidth, CellHeight;
    public int CellsX => Data.GetLength(0);
    public int CellsY => Data.GetLength(1);

    public Grid(float cellWidth, float cellHeight, bool[,] data)
    {
        Data = data;
        CellWidth = cellWidth;
        CellHeight = cellHeight;
        Width = CellsX * cellWidth;
        Height = CellsY * cellHeight;
    }

    public override bool Collide(Collider other)
    {
        if (other is Grid)
            return false;
        int left = Math.Max(0, (int)Math.Floor((other.AbsoluteLeft - AbsoluteLeft) / CellWidth));
        int top = Math.Max(0, (int)Math.Floor((other.AbsoluteTop - AbsoluteTop) / CellHeight));
        int right = Math.Min(CellsX, (int)Math.Ceiling((other.AbsoluteRight - AbsoluteLeft) / CellWidth));
        int bottom = Math.Min(CellsY, (int)Math.Ceiling((other.AbsoluteBottom - AbsoluteTop) / CellHeight));
        for (int x = left; x < right; x++)
            for (int y = top; y < bottom; y++)
                if (Data[x, y])
                    return true;
        return false;
    }
}

public static class Calc
{
    public static float Approach(float val, float target, float maxMove) =>
        val <= target ? Math.Min(val + maxMove, target) : Math.Max(val - maxMove, target);

    public static Vector2 Approach(Vector2 val, Vector2 target, float maxMove) =>
        (target - val).Length() <= maxMove ? target : val + (target - val).SafeNormalize(maxMove);

    public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);

    public static float Angle(this Vector2 vector) => (float)Math.Atan2(vector.Y, vector.X);

    public static float Angle(Vector2 from, Vector2 to) => (to - from).Angle();

    public static Vector2 AngleToVector(float angle, float length) => new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * length;

    public static Vector2 Perpendicular(this Vector2 vector) => new(-vector.Y, vector.X);

    public static Vector2 SafeNormalize(this Vector2 vector) => vector.SafeNormalize(1f);

    public static Vector2 SafeNormalize(this Vector2 vector, float length) =>
        vector == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vector) * length;

    public static Vector2 Abs(this Vector2 vector) => new(Math.Abs(vector.X), Math.Abs(vector.Y));

    public static Vector2 ClosestPointOnLine(Vector2 lineA, Vector2 lineB, Vector2 closestTo)
    {
        Vector2 line = lineB - lineA;
        float t = Clamp(Vector2.Dot(closestTo - lineA, line) / line.LengthSquared(), 0f, 1f);
        return lineA + line * t;
    }
}

public static class Ease
{
    public static float CubeOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);
}

/// <summary>
/// Runs an enumerator one step a frame: null waits a frame, a float waits that many seconds (going
/// on in the frame they run out) and an enumerator runs to its end before the one that returned it
/// goes on.
/// </summary>
public class Coroutine : Component
{
    readonly Stack<IEnumerator> enumerators = new();
    float waitTimer;
    public bool RemoveOnComplete;

    public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false)
    {
        RemoveOnComplete = removeOnComplete;
        enumerators.Push(functionCall);
    }

    public Coroutine(bool removeOnComplete = true) : base(false, false) => RemoveOnComplete = removeOnComplete;

    public void Replace(IEnumerator functionCall)
    {
        Cancel();
        Active = true;
        enumerators.Push(functionCall);
    }

    public void Cancel()
    {
        Active = false;
        waitTimer = 0f;
        enumerators.Clear();
    }

    public override void Update()
    {
        if (waitTimer > 0f && (waitTimer -= Engine.DeltaTime) > 0f)
            return;
        IEnumerator now = enumerators.Peek();
        if (now.MoveNext())
        {
            if (now.Current is float seconds)
                waitTimer = seconds;
            else if (now.Current is IEnumerator next)
                enumerators.Push(next);
        }
        else
        {
            enumerators.Pop();
            if (enumerators.Count > 0)
                return;
            Active = false;
            if (RemoveOnComplete)
                RemoveSelf();
        }
    }
}

public class Alarm : Component
{
    public enum AlarmMode { Oneshot }

    public Action OnComplete;
    public float TimeLeft;

    Alarm(float duration, Action onComplete) : base(true, false)
    {
        TimeLeft = duration;
        OnComplete = onComplete;
    }

    /// <summary>
    /// The mode argument is ignored, so every alarm fires once and removes itself. Monocle's Alarm
    /// also has Persist and Looping modes.
    /// </summary>
    public static Alarm Set(Entity entity, float duration, Action onComplete, AlarmMode alarmMode = AlarmMode.Oneshot)
    {
        Alarm alarm = new(duration, onComplete);
        entity.Add(alarm);
        return alarm;
    }

    public override void Update()
    {
        if ((TimeLeft -= Engine.DeltaTime) > 0f)
            return;
        RemoveSelf();
        OnComplete?.Invoke();
    }
}

public class Tween(float duration) : Component(false, false)
{
    public float Duration = duration, TimeLeft;

    public void Start()
    {
        TimeLeft = Duration;
        Active = true;
    }

    /// <summary>
    /// Only counts down here: there is no easing, no update or completion callback and no removal.
    /// Monocle's Tween has all of these.
    /// </summary>
    public override void Update() => Active = (TimeLeft -= Engine.DeltaTime) > 0f;
}

/// <summary>
/// An animation of Frames frames, each shown for Delay seconds, looping; OnFrameChange is called
/// with the animation's name each time the frame changes.
/// </summary>
public class Sprite(int frames = 1, float delay = 0.1f) : Component(true, true)
{
    public Vector2 Scale = Vector2.One;
    public Color Color = Color.White;
    public string CurrentAnimationID = "";
    public int CurrentAnimationFrame;
    public Action<string> OnFrameChange;
    float timer;

    /// <summary>
    /// Any id is accepted here, with Frames and Delay shared by every animation. Monocle's Sprite
    /// reads each animation's frames and delay from its definitions and throws on an id it does not
    /// know.
    /// </summary>
    public void Play(string id)
    {
        if (id == CurrentAnimationID)
            return;
        CurrentAnimationID = id;
        CurrentAnimationFrame = 0;
        timer = 0f;
    }

    public override void Update()
    {
        if (frames < 2 || (timer += Engine.DeltaTime) < delay)
            return;
        timer -= delay;
        CurrentAnimationFrame = (CurrentAnimationFrame + 1) % frames;
        OnFrameChange?.Invoke(CurrentAnimationID);
    }
}

public class MTexture
{
    public void Draw(Vector2 position) { }
    public void Draw(Vector2 position, Vector2 origin, Color color, float scale) { }
    public void DrawCentered(Vector2 position, Color color, float scale) { }
}

public class Atlas
{
    public MTexture this[string id] => new();
}

public class PixelFont
{
    public PixelFontSize Get(float size) => new(size);
    public void DrawOutline(float baseSize, string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) { }
}

public class PixelFontSize(float size)
{
    /// <summary>
    /// Width is a fixed half of the size per character. Monocle measures the text from the font's
    /// glyph widths.
    /// </summary>
    public Vector2 Measure(string text) => new(text.Length * size / 2f, size);
    public void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) { }
}

public static class Draw
{
    public static void Circle(Vector2 position, float radius, Color color, int resolution) { }
    public static void Line(Vector2 start, Vector2 end, Color color) { }
    public static void Point(Vector2 at, Color color) { }
    public static void Rect(float x, float y, float width, float height, Color color) { }
}

public struct SimpleCurve(Vector2 begin, Vector2 end, Vector2 control)
{
    public Vector2 Begin = begin, End = end, Control = control;

    public readonly Vector2 GetPoint(float percent) =>
        (1 - percent) * (1 - percent) * Begin + 2 * (1 - percent) * percent * Control + percent * percent * End;

    public readonly void Render(Color color, int resolution) { }
}

public class ParticleType
{
    public enum ColorModes { Static, Choose }

    public Color Color, Color2;
    public ColorModes ColorMode;

    public ParticleType() { }

    public ParticleType(ParticleType copy)
    {
        Color = copy.Color;
        Color2 = copy.Color2;
        ColorMode = copy.ColorMode;
    }
}

/// <summary>The host sets Check; Pressed is true on the frame Check goes from false to true.</summary>
public class VirtualButton
{
    bool last;
    public bool Check;
    public bool Pressed { get; private set; }

    public void Update()
    {
        // Pressed lasts exactly one frame here. Monocle's VirtualButton can stay pressed for its
        // BufferTime after the press, until the buffer is consumed.
        Pressed = Check && !last;
        last = Check;
    }
}

public class VirtualIntegerAxis
{
    public int Value;

    public static implicit operator int(VirtualIntegerAxis axis) => axis.Value;
}

/// <summary>
/// One slot per state: an update that returns the next state, and an optional coroutine, begin
/// and end. Changing the state sets it, then runs the old state's end and the new one's begin.
/// </summary>
public class StateMachine(int size) : Component(true, false)
{
    public Func<int>[] updates = new Func<int>[size];
    internal Func<IEnumerator>[] coroutines = new Func<IEnumerator>[size];
    internal Action[] begins = new Action[size], ends = new Action[size];
    readonly Coroutine currentCoroutine = new(false);
    public int state;
    public bool Locked;
    public int PreviousState { get; private set; }

    public int State
    {
        get => state;
        set
        {
            if (Locked || state == value)
                return;
            PreviousState = state;
            state = value;
            ends[PreviousState]?.Invoke();
            begins[state]?.Invoke();
            if (coroutines[state] != null)
                currentCoroutine.Replace(coroutines[state]());
            else
                currentCoroutine.Cancel();
        }
    }

    public void SetCallbacks(int state, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null)
    {
        updates[state] = onUpdate;
        coroutines[state] = coroutine;
        begins[state] = begin;
        ends[state] = end;
    }

    public override void Update()
    {
        if (updates[state] != null)
            State = updates[state]();
        if (currentCoroutine.Active)
            currentCoroutine.Update();
    }
}
