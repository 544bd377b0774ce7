// Stand-in for the engine's C# API (namespace Godot): plain value types, objects, nodes,
// signals and callables, doing only what the mod calls. Not the engine.
using System.Runtime.CompilerServices;

namespace Godot;

public struct Vector2
{
	public float X, Y;
	public Vector2(float x, float y) { X = x; Y = y; }
	public static readonly Vector2 Zero = new(0f, 0f);
	public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
	public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
	public override string ToString() => $"({X}, {Y})";
}

public struct Rect2
{
	public Vector2 Position, Size;
	public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
	public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
	public Vector2 End => Position + Size;
}

public struct Color
{
	public float R, G, B, A;
	public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
	public Color(Color c, float a) : this(c.R, c.G, c.B, a) { }
}

public static class GD
{
	public static void Print(string what) => Console.WriteLine(what);
	public static void PrintErr(string what) => Console.Error.WriteLine(what);
	// No resources here: every load gives a blank placeholder of the asked type.
	public static T Load<T>(string path) where T : Resource, new() => new T { ResourcePath = path };
}

public class GodotObject
{
	readonly Dictionary<string, List<Callable>> _signals = new();
	internal bool Freed;

	public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.Freed;

	/// <summary>
	/// The same callable can be connected twice here and then runs twice per emit. Godot refuses a
	/// second identical connection with an error.
	/// </summary>
	public void Connect(string signal, Callable callable)
	{
		if (!_signals.TryGetValue(signal, out var list)) _signals[signal] = list = new();
		list.Add(callable);
	}

	public void EmitSignal(string signal, params object[] args)
	{
		if (Freed || !_signals.TryGetValue(signal, out var list)) return;
		foreach (var callable in list.ToList()) callable.Call(args);
	}
}

public class RefCounted : GodotObject { }

public class Resource : RefCounted
{
	public string ResourcePath { get; set; } = "";
}

public readonly struct Callable
{
	readonly Delegate _target;
	Callable(Delegate target) { _target = target; }
	public static Callable From(Action action) => new(action);
	public static Callable From<T>(Action<T> action) => new(action);
	public void Call(params object[] args) => _target.DynamicInvoke(_target.Method.GetParameters().Length == 0 ? null : args);
	// Runs on the next frame that the host advances.
	public void CallDeferred() => HostLoop.Defer(this);
}

public class Node : GodotObject
{
	readonly List<Node> _children = new();
	Node _parent;
	public string Name { get; set; } = "";

	public void AddChild(Node node)
	{
		// A node that already has a parent is silently moved here. Godot's AddChild fails with an
		// error until the node has been removed from its old parent.
		node._parent?._children.Remove(node);
		node._parent = this;
		_children.Add(node);
		if (IsInsideTree()) node.EnterTree();
	}

	void EnterTree()
	{
		foreach (var child in _children.ToList()) child.EnterTree();
		if (this is Timer timer) HostLoop.Track(timer);
		// This stub runs _Ready on every entry into the tree, unlike Godot, which calls it only on
		// a node's first entry unless a new ready is requested.
		_Ready();
	}

	public List<Node> GetChildren() => _children.ToList();
	public Node GetParent() => _parent;
	public bool IsInsideTree() => ReferenceEquals(this, HostLoop.Root) || (_parent != null && _parent.IsInsideTree());
	public Viewport GetViewport() => IsInsideTree() ? HostLoop.Root : null;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public virtual void _Ready() { }

	// Freed at the end of the frame, with everything under it.
	public void QueueFree() => HostLoop.QueueFree(this);

	public void Free()
	{
		foreach (var child in _children.ToList()) child.Free();
		_parent?._children.Remove(this);
		_parent = null;
		Freed = true;
	}
}

public class Viewport : Node
{
	// A fixed 1920x1080 screen.
	public Rect2 GetVisibleRect() => new(0, 0, 1920, 1080);
}

public class Timer : Node
{
	public static class SignalName { public const string Timeout = "timeout"; }
	public double WaitTime { get; set; } = 1.0;
	public bool Autostart { get; set; }
	internal double Elapsed;
}

public class CanvasLayer : Node
{
	public int Layer { get; set; } = 1;
	public bool Visible { get; set; } = true;
}

public enum Key { None, Escape, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
public enum MouseButton { None, Left, Right, Middle }

public static class Input
{
	internal static readonly HashSet<Key> Pressed = new();
	public static bool IsPhysicalKeyPressed(Key key) => Pressed.Contains(key);
}

public class InputEvent : Resource { }
public class InputEventMouse : InputEvent { public Vector2 GlobalPosition { get; set; } }
public class InputEventMouseButton : InputEventMouse
{
	public MouseButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }
}
public class InputEventMouseMotion : InputEventMouse { }

public static class DisplayServer
{
	static string _clipboard = "";
	public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
	public static string ClipboardGet() => _clipboard;
}
