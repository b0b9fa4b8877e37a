/*
 * Weather moods and on-screen weather announcements. WeatherMoodWorker reads the survivor's
 * weather status from EffectsDriver.TryMood and applies its mild or severe effect when its aspect
 * shows. Toast.Show only queues text; Toast.Tick must be called repeatedly to hide an expired
 * message and show the next.
 */
using System.Collections.Generic;
using Ascent;
using Ascent.Entities;
using Ascent.Engine;
using Ascent.Maps;
using RenriMex.NativeKit;
using Godot;

namespace AshWeather;

/// <summary>A mood that applies while the survivor's weather status shows its aspect, using the
/// severe effect for the strongest cold or heat where one is given.</summary>
public class WeatherMoodWorker : MoodConditionWorker
{
    /// <summary>
    /// Recognised aspects are Cold, Heat, Wet, Ash, Fire and Snug; any other value never applies.
    /// </summary>
    private string aspect;
    private MoodEffectDec mild;
    private MoodEffectDec severe;

    public override bool ShouldApplyTo(Human survivor, out MoodEffectDec moodEffect)
    {
        moodEffect = null;
        if (!Tunables.Moods || !EffectsDriver.On || survivor == null) return false;
        if (!base.ShouldApplyTo(survivor, out _)) return false;
        if (!EffectsDriver.TryMood(survivor, out var status)) return false;

        bool wanted = aspect switch
        {
            "Cold" => status.Cold != 0,
            "Heat" => status.Heat != 0,
            "Wet"  => status.Soaked, "Ash" => status.Ash,
            "Fire" => status.ByFire, "Snug" => status.Snug,
            _ => false,
        };
        if (!wanted) return false;
        // Cold or Heat at level 2 takes the severe effect when one is set: Cold 2 with severe set
        // gives severe, Cold 1 gives mild, and Cold 2 without severe gives mild.
        moodEffect = aspect switch
        {
            "Cold" => status.Cold == 2 && severe != null ? severe : mild,
            "Heat" => status.Heat == 2 && severe != null ? severe : mild,
            _ => mild,
        };
        // A null mild effect means nothing applies, even when the aspect shows.
        return moodEffect != null;
    }
}

// Weather announcements shown one at a time in a single top-centre label, each for six seconds.
internal static class Toast
{
    static CanvasLayer _layer;
    static Label _label;
    static readonly Queue<string> Pending = new();
    static ulong _until;

    public static void Show(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        Pending.Enqueue(text);
    }

    public static void Tick()
    {
        ulong now = Godot.Time.GetTicksMsec();
        if (GodotObject.IsInstanceValid(_label) && _label.Visible && now >= _until) _label.Visible = false;
        // A queued message waits while one is visible, so at most one shows at a time.
        if (Pending.Count == 0 || (GodotObject.IsInstanceValid(_label) && _label.Visible)) return;
        if (!Ensure()) return;
        _label.Text = Pending.Dequeue();
        _label.Visible = true;
        _until = now + 6000;
    }

    static bool Ensure()
    {
        // A label freed by the engine fails IsInstanceValid and gets rebuilt with a new layer.
        if (_label != null && GodotObject.IsInstanceValid(_label)) return true;
        var root = GameRoot.MainNode;
        if (root == null) return false;
        _layer = new CanvasLayer { Layer = 100 };
        _label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AnchorLeft = 0f, AnchorRight = 1f, OffsetTop = 64f,
            MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false,
        };
        _label.AddThemeColorOverride("font_color", new Color(0.92f, 0.90f, 0.86f));
        _label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        _label.AddThemeConstantOverride("outline_size", 6);
        _label.AddThemeFontSizeOverride("font_size", 22);
        _layer.AddChild(_label);
        // The layer is attached deferred, but Tick sets the text and visibility at once, so the
        // message appears once the layer joins the tree.
        root.CallDeferred(Node.MethodName.AddChild, _layer);
        return true;
    }
}
