// Stand-in for Godot's user interface classes: controls that hold their state and layout order.
using System;

namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public static class TextServer
{
    public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis }
}

public class CanvasLayer : Node
{
    public int Layer { get; set; } = 1;
}

public class Control : Node
{
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    [Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum LayoutPreset { TopLeft = 0, FullRect = 15 }

    public bool Visible { get; set; } = true;
    public MouseFilterEnum MouseFilter { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public StringName ThemeTypeVariation { get; set; } = "";
    public float AnchorLeft { get; set; }
    public float AnchorRight { get; set; }
    public float OffsetTop { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public LayoutPreset Preset { get; private set; }

    public event Action MouseEntered;

    // The pointer comes over the control.
    public void Hover() => MouseEntered?.Invoke();

    /// <summary>
    /// These empty bodies drop every theme override, whereas Godot applies each one to how the
    /// control draws.
    /// </summary>
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    /// <summary>
    /// Godot also moves the anchors and offsets to the preset; here only Preset changes, and
    /// AnchorLeft, AnchorRight and OffsetTop keep their values.
    /// </summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset) => Preset = preset;
}

public class Label : Control
{
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}

public class Container : Control { }

public class BoxContainer : Container
{
    public enum AlignmentMode { Begin, Center, End }

    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }
}

public class MarginContainer : Container { }

public class PanelContainer : Container { }

public class ProgressBar : Control
{
    public double Value { get; set; }
}

public class TextureRect : Control
{
    public enum ExpandModeEnum { KeepSize, IgnoreSize }
    public enum StretchModeEnum { Scale, KeepAspectCentered }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}
