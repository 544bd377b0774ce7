// Stand-in for the engine's main loop and renderer, driven by the host: the root viewport,
// deferred calls, timers, queued frees and key state advance one frame per call, and a text dump
// of the visible Labels and Buttons stands where the renderer would draw.
using System.Text;

namespace Godot;

public static class HostLoop
{
	public const double FrameTime = 1.0 / 60.0;
	public static readonly Viewport Root = new() { Name = "root" };

	static readonly List<Callable> _deferred = new();
	static readonly List<Timer> _timers = new();
	static readonly List<Node> _toFree = new();

	internal static void Defer(Callable callable) => _deferred.Add(callable);
	internal static void Track(Timer timer) { if (!_timers.Contains(timer)) _timers.Add(timer); }
	internal static void QueueFree(Node node) { if (!_toFree.Contains(node)) _toFree.Add(node); }

	public static void PressKey(Key key) => Input.Pressed.Add(key);
	public static void ReleaseKey(Key key) => Input.Pressed.Remove(key);

	// One frame: the calls deferred before it, then every running timer, then the queued frees.
	public static void Frame()
	{
		var calls = _deferred.ToList();
		_deferred.Clear();
		foreach (var call in calls) call.Call();

		_timers.RemoveAll(t => !GodotObject.IsInstanceValid(t));
		foreach (var timer in _timers.ToList())
		{
			if (!timer.Autostart || !timer.IsInsideTree()) continue;
			timer.Elapsed += FrameTime;
			while (timer.Elapsed >= timer.WaitTime && GodotObject.IsInstanceValid(timer))
			{
				timer.Elapsed -= timer.WaitTime;
				timer.EmitSignal(Timer.SignalName.Timeout);
			}
		}

		var free = _toFree.ToList();
		_toFree.Clear();
		foreach (var node in free) if (GodotObject.IsInstanceValid(node)) node.Free();
	}

	public static void Frames(int count)
	{
		for (int i = 0; i < count; i++) Frame();
	}

	// The visible Labels and Buttons under a node in tree order, a line each; a row's (HBox or
	// flow container's) texts share one line. Buttons show as [text], dimmed controls with a ~.
	public static string Dump(Node node)
	{
		var sb = new StringBuilder();
		Walk(node, sb, null, false);
		return sb.ToString();
	}

	static void Walk(Node node, StringBuilder sb, List<string> row, bool dimmed)
	{
		if (!GodotObject.IsInstanceValid(node)) return;
		if (node is CanvasItem item && !item.Visible) return;
		if (node is CanvasLayer layer && !layer.Visible) return;
		dimmed |= node is CanvasItem ci && ci.Modulate.A < 1f;
		string text = node switch
		{
			Label label => label.Text,
			Button button => "[" + button.Text + "]",
			_ => null,
		};
		if (!string.IsNullOrEmpty(text))
		{
			if (dimmed) text = "~" + text;
			if (row != null) row.Add(text); else sb.AppendLine(text);
		}
		if (node is not (HBoxContainer or HFlowContainer))
		{
			foreach (var child in node.GetChildren()) Walk(child, sb, row, dimmed);
			return;
		}
		var items = new List<string>();
		foreach (var child in node.GetChildren()) Walk(child, sb, items, dimmed);
		if (items.Count == 0) return;
		// A row inside a row (pips, orbs) draws its items close together.
		if (row != null) row.Add(string.Join("", items));
		else sb.AppendLine(string.Join("  ", items));
	}
}
