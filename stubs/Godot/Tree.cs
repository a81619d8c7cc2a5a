// Stand-in for the Godot engine API (objects, node tree, scene tree, canvas items), written from the client's calls; not Godot's code.
#nullable disable
using System.Collections.Concurrent;
using System.Reflection;

namespace Godot;

public class GodotObject
{
    public class MethodName
    {
        public static readonly StringName EmitSignal = "emit_signal";
    }

    internal bool Freed;

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

    public virtual void _Notification(int what) { }

    public Error EmitSignal(StringName signal, params Variant[] args) =>
        Raise(signal.ToString(), args) ? Error.Ok : Error.Failed;

    /// <summary>Raises the C# event behind a signal name; false when this class has no such signal.</summary>
    internal virtual bool Raise(string signal, Variant[] args) => false;

    /// <summary>Runs at the end of the frame; the only method called this way is emit_signal.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Current.Defer(() =>
        {
            if (!IsInstanceValid(this)) return;
            // Any other method name is only reported here, where Godot would call that method at
            // the end of the frame.
            if (method.ToString() == "emit_signal" && args.Length > 0)
                EmitSignal(args[0].AsString(), args[1..]);
            else
                SceneTree.Report($"CallDeferred: no method '{method}' in the stand-in.");
        });
        return default;
    }
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted { }

public class Node : GodotObject
{
    public enum InternalMode { Disabled = 0 }

    public const long NotificationDragEnd = 22;

    internal Node Parent;
    internal readonly List<Node> Children = new();
    internal SceneTree Tree;
    internal bool Processing = true;
    bool _readied, _queued;

    public event Action TreeExiting;
    public event Action TreeExited;

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _ExitTree() { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node.Parent != null || node.Freed)
        {
            SceneTree.Report($"AddChild: {node.GetType().Name} already has a parent or was freed.");
            return;
        }
        node.Parent = this;
        Children.Add(node);
        if (Tree == null) return;
        node.Enter(Tree);
        node.Ready();
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        Children.Remove(childNode);
        // A negative index counts from the end as in Godot, but an index out of range is clamped
        // here, where Godot prints an error and leaves the child in place.
        Children.Insert(Math.Clamp(toIndex < 0 ? Children.Count + 1 + toIndex : toIndex, 0, Children.Count), childNode);
    }

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(Children);
    public int GetChildCount(bool includeInternal = false) => Children.Count;
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class =>
        (T)(object)Children[idx < 0 ? Children.Count + idx : idx];

    /// <summary>As under the engine, a member of a freed object throws.</summary>
    public bool IsInsideTree() => Freed ? throw new ObjectDisposedException(GetType().Name) : Tree != null;
    public SceneTree GetTree() => Tree;
    public Viewport GetViewport() => Tree?.Root;
    public void SetProcess(bool enable) => Processing = enable;
    public Tween CreateTween() => new(this);

    /// <summary>Frees the node and its children at the end of the frame.</summary>
    public void QueueFree()
    {
        if (_queued || Freed) return;
        _queued = true;
        SceneTree.Current.FreeLater(this);
    }

    internal void Enter(SceneTree tree)
    {
        Tree = tree;
        if (this is CanvasItem item) item.Dirty = true;
        foreach (var child in Children.ToArray()) child.Enter(tree);
    }

    /// <summary>Children first, each node once.</summary>
    internal void Ready()
    {
        foreach (var child in Children.ToArray())
            if (child.Tree != null) child.Ready();
        if (_readied || Tree == null) return;
        _readied = true;
        SceneTree.Safe(_Ready);
    }

    /// <summary>TreeExiting, the children leaving, _ExitTree, then TreeExited.</summary>
    internal void Exit()
    {
        SceneTree.Safe(() => TreeExiting?.Invoke());
        foreach (var child in Enumerable.Reverse(Children.ToArray()))
            if (child.Tree != null) child.Exit();
        SceneTree.Safe(_ExitTree);
        Tree.Root.Forget(this);
        Tree = null;
        SceneTree.Safe(() => TreeExited?.Invoke());
    }

    internal void Free()
    {
        if (Freed) return;
        if (Tree != null) Exit();
        Parent?.Children.Remove(this);
        Parent = null;
        MarkFreed();
    }

    void MarkFreed()
    {
        Freed = true;
        foreach (var child in Children) child.MarkFreed();
    }

    internal bool IsUnder(Node ancestor)
    {
        for (var n = this; n != null; n = n.Parent)
            if (n == ancestor) return true;
        return false;
    }

    /// <summary>This node and all below it, in tree order.</summary>
    internal List<Node> All()
    {
        var list = new List<Node>();
        void Walk(Node n) { list.Add(n); foreach (var c in n.Children) Walk(c); }
        Walk(this);
        return list;
    }
}

public class MainLoop : GodotObject { }

/// <summary>The one tree of the process: frames, timers, tweens, deferred calls, frees and input routing.</summary>
public class SceneTree : MainLoop
{
    internal static SceneTree Current;
    /// <summary>Seconds of frames run; Time.GetTicksMsec reads it.</summary>
    internal static double Clock;

    internal readonly Viewport Root;
    internal bool Quitting;
    internal int ExitCode;
    internal readonly List<string> Errors = new();
    internal readonly List<Tween> Tweens = new();
    readonly List<SceneTreeTimer> _timers = new();
    readonly Queue<Action> _deferred = new();
    readonly List<Node> _free = new();
    readonly LoopContext _context = new();

    internal SceneTree(Vector2 windowSize)
    {
        Current = this;
        Root = new Viewport { Size = windowSize };
        Root.Enter(this);
        Root.Ready();
        SynchronizationContext.SetSynchronizationContext(_context);
    }

    /// <summary>
    /// The three flags are ignored, and every timer counts down by the delta of each Step. In
    /// Godot, processAlways false stops the timer while the tree is paused, processInPhysics ticks
    /// it in physics frames, and ignoreTimeScale counts real time.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false,
        bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(timer);
        return timer;
    }

    public void Quit(int exitCode = 0)
    {
        Quitting = true;
        ExitCode = exitCode;
    }

    internal void Defer(Action action) => _deferred.Enqueue(action);
    internal void FreeLater(Node node) => _free.Add(node);

    /// <summary>One frame: awaits resumed, timers, tweens, _Process, then the end of the frame.</summary>
    internal void Step(double delta)
    {
        Clock += delta;
        _context.Pump();
        foreach (var timer in _timers.ToArray())
            if ((timer.TimeLeft -= delta) <= 0)
            {
                _timers.Remove(timer);
                Safe(timer.Fire);
            }
        foreach (var tween in Tweens.ToArray())
            if (!tween.Step(delta)) Tweens.Remove(tween);
        foreach (var node in Root.All())
            if (node.Tree == this && node.Processing) Safe(() => node._Process(delta));
        EndFrame();
    }

    /// <summary>Deferred calls and resumed awaits, redraws, then frees.</summary>
    internal void EndFrame()
    {
        for (var i = 0; i < 100 && (_deferred.Count > 0 || _context.Pending); i++)
        {
            while (_deferred.TryDequeue(out var action)) Safe(action);
            _context.Pump();
        }
        foreach (var item in Root.All().OfType<CanvasItem>())
            if (item.Dirty && item.Tree == this && item.IsVisibleInTree())
            {
                item.Dirty = false;
                Safe(item._Draw);
            }
        while (_free.Count > 0)
        {
            var nodes = _free.ToArray();
            _free.Clear();
            foreach (var node in nodes) node.Free();
        }
    }

    /// <summary>_Input, the focused control, shortcuts, then _UnhandledInput, until one marks it handled.</summary>
    internal void PushInput(InputEvent e)
    {
        Input.Track(e);
        var vp = Root;
        vp.Handled = false;
        var nodes = Root.All();
        nodes.Reverse();
        foreach (var node in nodes)
        {
            if (vp.Handled) return;
            if (node.Tree == this) Safe(() => node._Input(e));
        }
        if (vp.Handled || e is InputEventKey key && KeyToGui(key, nodes)) return;
        foreach (var node in nodes)
        {
            if (vp.Handled) return;
            if (node.Tree == this) Safe(() => node._UnhandledInput(e));
        }
    }

    /// <summary>The focused control, Tab to the next one, then the shortcuts of visible buttons.</summary>
    bool KeyToGui(InputEventKey key, List<Node> nodes)
    {
        var vp = Root;
        if (vp.Focus is { } focus)
        {
            focus.Gui(key);
            if (vp.Handled) return true;
            if (key.Pressed && key.PhysicalKeycode == Key.Tab)
            {
                vp.FocusNext();
                return true;
            }
        }
        if (!key.Pressed || key.Echo) return false;
        vp.Handled = nodes.OfType<BaseButton>().Any(b => b.Tree == this && b.TryShortcut(key));
        return vp.Handled;
    }

    /// <summary>Every exception out of client code is printed and the frame goes on, as under the engine.</summary>
    internal static void Safe(Action action)
    {
        try { action(); }
        catch (Exception e) { Report(e.ToString()); }
    }

    internal static void Report(string error)
    {
        Console.Error.WriteLine("ERROR: " + error);
        Current?.Errors.Add(error);
    }

    /// <summary>Continuations of awaits in client code, run on the tree's loop.</summary>
    sealed class LoopContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback, object)> _posts = new();

        public bool Pending => !_posts.IsEmpty;
        public override void Post(SendOrPostCallback d, object state) => _posts.Enqueue((d, state));
        public override void Send(SendOrPostCallback d, object state) => d(state);

        public void Pump()
        {
            for (var n = _posts.Count; n > 0 && _posts.TryDequeue(out var post); n--)
                Safe(() => post.Item1(post.Item2));
        }
    }
}

public class SceneTreeTimer : RefCounted
{
    internal double TimeLeft;

    public event Action Timeout;

    internal void Fire() => Timeout?.Invoke();
}

/// <summary>The window: its size, the focused control, the current camera and the handled flag.</summary>
public class Viewport : Node
{
    internal Vector2 Size;
    internal bool Handled;
    internal Control Focus;
    internal Camera2D Camera;

    public void SetInputAsHandled() => Handled = true;

    public Transform2D GetCanvasTransform()
    {
        // Only Zoom and the summed Position count here. Godot also applies the camera's offset,
        // limits and position smoothing, so PositionSmoothingEnabled changes nothing in this stub.
        if (Camera is not { } c || !c.IsInsideTree()) return Transform2D.Identity;
        var at = c.Global();
        return new Transform2D(new Vector2(c.Zoom.X, 0), new Vector2(0, c.Zoom.Y),
            Size / 2f - new Vector2(at.X * c.Zoom.X, at.Y * c.Zoom.Y));
    }

    public ViewportTexture GetTexture() => new(this);

    internal void SetFocus(Control control)
    {
        if (Focus == control) return;
        var old = Focus;
        Focus = control;
        if (old != null) SceneTree.Safe(old.LostFocus);
    }

    /// <summary>Tab: the next visible control that takes focus, in tree order.</summary>
    internal void FocusNext()
    {
        var all = All().OfType<Control>().Where(c => c == Focus || c.TakesFocus()).ToList();
        if (all.Count > 0) SetFocus(all[(all.IndexOf(Focus) + 1) % all.Count]);
        Handled = true;
    }

    /// <summary>A node hidden or leaving the tree takes the focus with it.</summary>
    internal void Forget(Node node)
    {
        if (Focus != null && Focus.IsUnder(node)) SetFocus(null);
        if (Camera == node) Camera = null;
    }
}

public class Tweener : RefCounted { }

/// <summary>Sets a property, or a field of one ("modulate:a"), from its value at start to the final one.</summary>
public class PropertyTweener : Tweener
{
    readonly GodotObject _target;
    readonly string[] _path;
    readonly Variant _final;
    readonly double _duration;
    double _delay, _time;
    object _from;

    internal PropertyTweener(GodotObject target, string path, Variant final, double duration)
    {
        _target = target;
        _path = path.Split(':');
        _final = final;
        _duration = duration;
    }

    public PropertyTweener SetDelay(double delay)
    {
        _delay = delay;
        return this;
    }

    /// <summary>True when done.</summary>
    internal bool Step(double delta)
    {
        if (!GodotObject.IsInstanceValid(_target)) return true;
        _time += delta;
        if (_time < _delay) return false;
        _from ??= Value;
        var weight = _duration <= 0 ? 1 : Math.Min(1, (_time - _delay) / _duration);
        // Godot interpolates floats, vectors, colors and more along the tween's easing. Here only
        // a float property going to a float Variant, which is stored as double, moves, and it
        // moves linearly. Any other type keeps its start value until the end, then jumps to the
        // final one.
        Value = weight < 1 && _from is float from && _final.Value is double to
            ? from + (float)((to - from) * weight)
            : weight < 1 ? _from : _final.Value;
        return weight >= 1;
    }

    object Value
    {
        get
        {
            var value = Property.GetValue(_target);
            return _path.Length > 1 ? Field(value).GetValue(value) : value;
        }
        set
        {
            if (_path.Length == 1)
            {
                Property.SetValue(_target, Convert.ChangeType(value, Property.PropertyType));
                return;
            }
            var box = Property.GetValue(_target);
            Field(box).SetValue(box, Convert.ChangeType(value, Field(box).FieldType));
            Property.SetValue(_target, box);
        }
    }

    PropertyInfo Property => _target.GetType().GetProperty(_path[0].Replace("_", ""),
        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

    FieldInfo Field(object value) => value.GetType().GetField(_path[1],
        BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
}

public class Tween : RefCounted
{
    readonly Node _owner;
    readonly List<PropertyTweener> _steps = new();

    internal Tween(Node owner)
    {
        _owner = owner;
        SceneTree.Current.Tweens.Add(this);
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var step = new PropertyTweener(@object, property.ToString(), finalVal, duration);
        _steps.Add(step);
        return step;
    }

    /// <summary>The steps one after the other; false once all are done or the owner is gone.</summary>
    internal bool Step(double delta)
    {
        if (!IsInstanceValid(_owner)) return false;
        while (_steps.Count > 0 && _steps[0].Step(delta))
        {
            _steps.RemoveAt(0);
            delta = 0;
        }
        return _steps.Count > 0;
    }
}

public class CanvasItem : Node
{
    public enum TextureFilterEnum
    {
        Nearest = 1,
        Linear = 2,
        LinearWithMipmaps = 4,
    }

    bool _visible = true;
    internal bool Dirty;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Dirty = true;
            if (!value) Tree?.Root.Forget(this);
        }
    }

    public Color Modulate { get; set; } = Colors.White;
    public int ZIndex { get; set; }
    public Material Material { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public bool ShowBehindParent { get; set; }

    public virtual void _Draw() { }

    public void QueueRedraw() => Dirty = true;

    public Rect2 GetViewportRect() => new(Vector2.Zero, SceneTree.Current.Root.Size);

    /// <summary>Identity under a CanvasLayer, else the camera's.</summary>
    public Transform2D GetCanvasTransform()
    {
        for (var n = Parent; n != null; n = n.Parent)
            if (n is CanvasLayer) return Transform2D.Identity;
        return SceneTree.Current.Root.GetCanvasTransform();
    }

    /// <summary>Visible along the chain of canvas items above it.</summary>
    internal bool IsVisibleInTree()
    {
        for (Node n = this; n is CanvasItem item; n = n.Parent)
            if (!item.Visible) return false;
        return true;
    }

    // There is no renderer: every draw call does nothing.
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1,
        bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color,
        float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }
    public void DrawSetTransformMatrix(Transform2D xform) { }
    public void DrawTexture(Texture2D texture, Vector2 position, Color? modulate = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null,
        bool transpose = false, bool clipUV = true) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, Color? modulate = null) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text,
        HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, int size = 1,
        Color? modulate = null) { }
    public void DrawMultilineString(Font font, Vector2 pos, string text,
        HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, int maxLines = -1,
        Color? modulate = null) { }
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }

    public Vector2 GlobalPosition
    {
        set => Position = value - (Parent is Node2D parent ? parent.Global() : Vector2.Zero);
    }

    /// <summary>
    /// Adds up the Position of each Node2D parent. Node2D has no rotation or scale in this stub,
    /// while Godot composes the full transforms of the parents.
    /// </summary>
    internal Vector2 Global()
    {
        var at = Position;
        for (var n = Parent; n is Node2D node; n = n.Parent) at += node.Position;
        return at;
    }
}

public class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;
    public bool PositionSmoothingEnabled { get; set; }

    public void MakeCurrent() => SceneTree.Current.Root.Camera = this;
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public class AudioStreamPlayer : Node
{
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1;
    public StringName Bus { get; set; } = "Master";

    /// <summary>
    /// Plays nothing here, unlike Godot, which starts the stream.
    /// </summary>
    public void Play(float fromPosition = 0) { }
}

public class AudioStreamPlayer2D : Node2D
{
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1;
    public StringName Bus { get; set; } = "Master";
    public float Attenuation { get; set; } = 1;
    public float MaxDistance { get; set; } = 2000;
    public float PanningStrength { get; set; } = 1;

    /// <summary>
    /// Plays nothing here either, unlike Godot.
    /// </summary>
    public void Play(float fromPosition = 0) { }
}
