// Stand-in for the engine's UI controls, themes and resources: properties are plain fields,
// theme overrides are kept in dictionaries, and nothing is drawn.
namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public static class TextServer
{
	public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
}

public class Font : Resource { }
public class Texture2D : Resource { }
public class StyleBox : Resource { }

public class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; }
	public Color BorderColor { get; set; }
	public int BorderWidthLeft { get; set; }
	public int BorderWidthTop { get; set; }
	public int BorderWidthRight { get; set; }
	public int BorderWidthBottom { get; set; }
	public int CornerRadiusTopLeft { get; set; }
	public int CornerRadiusTopRight { get; set; }
	public int CornerRadiusBottomLeft { get; set; }
	public int CornerRadiusBottomRight { get; set; }
	public float ContentMarginLeft { get; set; }
	public float ContentMarginTop { get; set; }
	public float ContentMarginRight { get; set; }
	public float ContentMarginBottom { get; set; }

	public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
	public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomLeft = CornerRadiusBottomRight = radius;
	public void SetContentMarginAll(float offset) => ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
}

public class Theme : Resource
{
	public readonly Dictionary<(string, string), object> Items = new();
	public void SetStylebox(string name, string themeType, StyleBox texture) => Items[(name, themeType)] = texture;
	public void SetColor(string name, string themeType, Color color) => Items[(name, themeType)] = color;
}

public class CanvasItem : Node
{
	public bool Visible { get; set; } = true;
	public Color Modulate { get; set; } = new(1f, 1f, 1f, 1f);
}

public class Control : CanvasItem
{
	public static class SignalName
	{
		public const string GuiInput = "gui_input";
		public const string MouseEntered = "mouse_entered";
		public const string MouseExited = "mouse_exited";
	}

	public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }
	public enum MouseFilterEnum { Stop, Pass, Ignore }
	public enum GrowDirection { Begin, End, Both }
	public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help }
	public enum FocusModeEnum { None, Click, All }
	[Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

	/// <summary>
	/// One dictionary keyed by name alone holds every kind of override, so a color and a constant
	/// with the same name replace each other. Godot keeps fonts, font sizes, colors, constants and
	/// styleboxes in separate maps.
	/// </summary>
	public readonly Dictionary<string, object> ThemeOverrides = new();
	public LayoutPreset AnchorsPreset { get; private set; }
	public float AnchorLeft { get; set; }
	public float AnchorTop { get; set; }
	public float AnchorRight { get; set; }
	public float AnchorBottom { get; set; }
	public float OffsetLeft { get; set; }
	public float OffsetTop { get; set; }
	public float OffsetRight { get; set; }
	public float OffsetBottom { get; set; }
	public GrowDirection GrowHorizontal { get; set; }
	public GrowDirection GrowVertical { get; set; }
	public Vector2 CustomMinimumSize { get; set; }
	public MouseFilterEnum MouseFilter { get; set; }
	public CursorShape MouseDefaultCursorShape { get; set; }
	public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
	public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
	public FocusModeEnum FocusMode { get; set; }
	public Theme Theme { get; set; }

	/// <summary>
	/// This stub only records the preset. Godot's SetAnchorsPreset also moves the four anchors,
	/// while here AnchorLeft to AnchorBottom keep their old values.
	/// </summary>
	public void SetAnchorsPreset(LayoutPreset preset) => AnchorsPreset = preset;
	public void AddThemeFontOverride(string name, Font font) => ThemeOverrides[name] = font;
	public void AddThemeFontSizeOverride(string name, int fontSize) => ThemeOverrides[name] = fontSize;
	public void AddThemeColorOverride(string name, Color color) => ThemeOverrides[name] = color;
	public void AddThemeConstantOverride(string name, int constant) => ThemeOverrides[name] = constant;
	public void AddThemeStyleboxOverride(string name, StyleBox stylebox) => ThemeOverrides[name] = stylebox;

	// Its offsets added to those of the controls above it; its size is its minimum size.
	public Rect2 GetGlobalRect()
	{
		// Anchors, scale and container layout are ignored here, unlike Godot, whose global rect
		// comes from the control's laid-out position and actual size.
		var position = new Vector2(OffsetLeft, OffsetTop);
		for (var node = GetParent(); node != null; node = node.GetParent())
			if (node is Control control) position += new Vector2(control.OffsetLeft, control.OffsetTop);
		return new Rect2(position, CustomMinimumSize);
	}
}

public class Container : Control { }
public class BoxContainer : Container { }
public class VBoxContainer : BoxContainer { }
public class HBoxContainer : BoxContainer { }
public class FlowContainer : Container { }
public class HFlowContainer : FlowContainer { }
public class PanelContainer : Container { }
public class MarginContainer : Container { }
public class Separator : Control { }
public class HSeparator : Separator { }

public class Label : Control
{
	public string Text { get; set; } = "";
	public HorizontalAlignment HorizontalAlignment { get; set; }
	public VerticalAlignment VerticalAlignment { get; set; }
	public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public class BaseButton : Control { }

public class Button : BaseButton
{
	public new static class SignalName { public const string Pressed = "pressed"; }
	public string Text { get; set; } = "";
}

public class Range : Control
{
	public double MinValue { get; set; }
	public double MaxValue { get; set; } = 100;
	/// <summary>
	/// Value is not clamped to MinValue and MaxValue in this stub, unlike Godot's Range, which
	/// clamps it when it is set.
	/// </summary>
	public double Value { get; set; }
}

public class ProgressBar : Range
{
	public bool ShowPercentage { get; set; } = true;
}

public class TextureRect : Control
{
	public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
	public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
	public Texture2D Texture { get; set; }
	public ExpandModeEnum ExpandMode { get; set; }
	public StretchModeEnum StretchMode { get; set; }
}
