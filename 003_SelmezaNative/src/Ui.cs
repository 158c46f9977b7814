using System;
using System.Collections.Generic;
using Godot;

namespace Selmeza.Native;

/// <summary>Weights on the kit's variable face, for <see cref="Ui.Face"/>.</summary>
public static class FontWeight
{
    public const int Medium = 500, SemiBold = 600, Bold = 700;
}

/// <summary>Letter spacing in pixels, for <see cref="Ui.Face"/>.</summary>
public static class Tracking
{
    public const int Wide = 2;
}

/// <summary>The interface kit: colours, type faces, style boxes, glyphs and the small controls
/// built from them. Every corner is cut (chamfered) rather than rounded, except on pills.</summary>
public static class Ui
{
    /// <summary>The looks a button can take.</summary>
    public enum Tone { Primary, Secondary, Danger, Icon, Plate, Row }

    // ---- Colours, on the board's tokens: ink, gold and muted teal on dark teal plates. ----
    public static readonly Color Ink = BoardView.Ink;
    public static readonly Color Muted = BoardView.Muted;
    public static readonly Color Dim = new("6f8792");
    public static readonly Color Gold = BoardView.Gold;
    public static readonly Color GoldHi = new("f2d7a0");
    // Ink on a gold fill.
    public static readonly Color GoldInk = new("1c1608");
    public static readonly Color DisabledInk = new("5b6a70");
    public static readonly Color Positive = new("65d8ad");
    public static readonly Color Negative = new("f18f77");
    // Hairline borders and rules.
    public static readonly Color Line = new("eee5d224");
    public static readonly Color Plate = new("0b1c24eb");
    public static readonly Color Plate2 = new("132a33f2");
    public static readonly Color PlateSolid = new("0b1c24");
    // The sunken ground of a text field.
    public static readonly Color Surface = new("07141b");

    // ---- Type: one variable face, Saira, taken from the system, with the default face as its
    // fallback when Saira is not installed. ----
    public static readonly SystemFont Saira = new() { FontNames = new[] { "Saira", "Sans-Serif" } };

    static readonly Dictionary<(int, int, int, int), Font> Faces = new();
    static readonly Dictionary<(Font, int), Font> Tracked = new();
    static readonly Dictionary<(Font, int, float), Font> Tightened = new();

    /// <summary>Saira at a weight (100-900), a width in percent (50-125), and letter and word
    /// spacing in pixels. Faces are made once and shared.</summary>
    public static Font Face(int weight = 400, int width = 100, int letters = 0, int spaces = 0)
    {
        if (!Faces.TryGetValue((weight, width, letters, spaces), out var face))
            Faces[(weight, width, letters, spaces)] = face = new FontVariation
            {
                BaseFont = Saira,
                VariationOpentype = new Godot.Collections.Dictionary { ["wght"] = weight, ["wdth"] = width },
                SpacingGlyph = letters,
                SpacingSpace = spaces,
            };
        return face;
    }

    public static Font Body => Face();
    public static Font Heading => Face(FontWeight.Bold, 100, 1);
    // Small upper-case labels and section heads.
    public static Font Caps => Face(FontWeight.SemiBold, 85, Tracking.Wide);

    /// <summary>A font whose lines are <paramref name="height"/> times the size apart.</summary>
    public static Font Tight(Font font, int size, float height)
    {
        if (!Tightened.TryGetValue((font, size, height), out var tight))
        {
            var extra = Mathf.RoundToInt(size * height - font.GetHeight(size));
            Tightened[(font, size, height)] = tight = new FontVariation { BaseFont = font, SpacingTop = extra / 2, SpacingBottom = extra - extra / 2 };
        }
        return tight;
    }

    /// <summary>A one-line label in a parent: a size, a face (the theme's when null), a colour
    /// (the theme's when null) and extra letter spacing in pixels.</summary>
    public static Label Text(Node parent, string text, int size, Font font = null, Color? color = null, float tracking = 0)
    {
        var label = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        var letters = Mathf.RoundToInt(tracking);
        if (letters != 0)
        {
            font ??= Body;
            if (!Tracked.TryGetValue((font, letters), out var tracked))
                Tracked[(font, letters)] = tracked = new FontVariation { BaseFont = font, SpacingGlyph = letters };
            font = tracked;
        }
        if (font != null) label.AddThemeFontOverride("font", font);
        label.AddThemeFontSizeOverride("font_size", size);
        if (color is { } ink) label.AddThemeColorOverride("font_color", ink);
        parent.AddChild(label);
        return label;
    }

    /// <summary>A small upper-case caption above or beside a heading.</summary>
    public static Label Eyebrow(Node parent, string text, Color? color = null)
    {
        var label = Text(parent, text, 11, Caps, color ?? Muted);
        label.Uppercase = true;
        return label;
    }

    // ---- Style boxes ----

    static void Pad(StyleBox style, int horizontal, int vertical)
    {
        style.ContentMarginLeft = style.ContentMarginRight = horizontal;
        style.ContentMarginTop = style.ContentMarginBottom = vertical;
    }

    /// <summary>A plain fill with rounded corners and even padding.</summary>
    public static StyleBoxFlat Flat(Color color, int radius = 4, int padding = 0)
    {
        var style = new StyleBoxFlat { BgColor = color, CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius };
        Pad(style, padding, padding);
        return style;
    }

    /// <summary>A fill with its corners cut by <paramref name="radius"/>, horizontal and vertical
    /// padding, and a hairline border when asked.</summary>
    public static StyleBoxFlat Chamfer(Color color, int radius = 5, int padding = 0, int vertical = 0, bool border = false)
    {
        var style = Flat(color, radius);
        style.CornerDetail = 1;
        Pad(style, padding, vertical);
        if (border)
        {
            style.SetBorderWidthAll(1);
            style.BorderColor = Line;
        }
        return style;
    }

    public static StyleBoxFlat Chamfer(Color color, int cut, int padX, int padY) => Chamfer(color, cut, padX, vertical: padY);

    /// <summary>An outline of the given width, cut at the corners, over a fill (none by default).</summary>
    public static StyleBoxFlat Ring(Color color, int width, int radius = 0, Color? fill = null)
    {
        var style = Chamfer(fill ?? Colors.Transparent, radius);
        style.SetBorderWidthAll(width);
        style.BorderColor = color;
        return style;
    }

    static StyleBoxFlat Bordered(Color fill, Color border, int width, int radius, int padding)
    {
        var style = Chamfer(fill, radius, padding, padding);
        style.SetBorderWidthAll(width);
        style.BorderColor = border;
        return style;
    }

    // Fill at rest, fill on hover or press, border (none when transparent) and ink of each tone.
    static (Color Fill, Color Hover, Color Border, Color Ink) Colours(Tone tone) => tone switch
    {
        Tone.Primary => (Gold, GoldHi, Colors.Transparent, GoldInk),
        Tone.Secondary => (Plate2, new Color("1d3a45f2"), Line, Ink),
        Tone.Danger => (new Color("3b1b17f2"), new Color("56261ef2"), Negative, Negative),
        Tone.Plate => (Plate, Plate2, Line, Ink),
        Tone.Icon => (Colors.Transparent, new Color("eee5d214"), Colors.Transparent, Ink),
        _ => (Colors.Transparent, new Color("eee5d20a"), Colors.Transparent, Ink),
    };

    // The style boxes of a button in a tone, by theme item name.
    static IEnumerable<(string Name, StyleBox Box)> ToneBoxes(Tone tone, int cut, int horizontal, int vertical)
    {
        var (fill, hover, border, _) = Colours(tone);
        StyleBoxFlat Box(Color color)
        {
            var box = Chamfer(color, cut, horizontal, vertical);
            if (border.A > 0)
            {
                box.SetBorderWidthAll(1);
                box.BorderColor = border;
            }
            return box;
        }
        var normal = Box(fill);
        yield return ("normal", normal);
        yield return ("disabled", normal);
        yield return ("hover", Box(hover));
        yield return ("pressed", Box(hover));
        yield return ("hover_pressed", Box(hover));
        yield return ("focus", Ring(GoldHi with { A = 0.6f }, 1, cut));
    }

    static readonly string[] InkNames = { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color", "font_hover_pressed_color", "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color", "icon_hover_pressed_color" };

    /// <summary>Dresses a button in a tone: corners cut by <paramref name="padding"/>, and
    /// horizontal and vertical padding.</summary>
    public static T Style<T>(T control, Tone tone, int padding = 5, int horizontal = 12, int vertical = 4) where T : Button
    {
        foreach (var (name, box) in ToneBoxes(tone, padding, horizontal, vertical))
            control.AddThemeStyleboxOverride(name, box);
        var ink = Colours(tone).Ink;
        foreach (var name in InkNames)
            control.AddThemeColorOverride(name, ink);
        control.AddThemeColorOverride("font_disabled_color", DisabledInk);
        control.AddThemeColorOverride("icon_disabled_color", DisabledInk);
        return control;
    }

    /// <summary>A tone with corners cut by <paramref name="pad"/> and <paramref name="font"/>
    /// pixels beside the text.</summary>
    public static T Style<T>(T control, Tone tone, int pad, int font) where T : Button => Style(control, tone, padding: pad, horizontal: font);

    // ---- Glyphs: the SVG icon set under Assets/UI/Glyphs, or any SVG by its res:// path. ----

    public static Texture2D Glyph(string name) => GD.Load<Texture2D>(name.StartsWith("res://") ? name : "res://Assets/UI/Glyphs/" + name + ".svg");

    /// <summary>A glyph of the given size and colour in a parent; it ignores the mouse.</summary>
    public static TextureRect GlyphRect(Node parent, string glyph, int size, Color color)
    {
        var rect = new TextureRect
        {
            Texture = Glyph(glyph),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(size, size),
            Modulate = color,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        parent.AddChild(rect);
        return rect;
    }

    /// <summary>A square button of <paramref name="size"/> showing a glyph of
    /// <paramref name="glyphSize"/>, described by its tooltip.</summary>
    public static Button GlyphButton(Node parent, string glyph, string description, Action action, Tone tone, int size, int glyphSize)
    {
        var button = Style(new Button
        {
            Icon = Glyph(glyph),
            ExpandIcon = true,
            IconAlignment = HorizontalAlignment.Center,
            VerticalIconAlignment = VerticalAlignment.Center,
            TooltipText = description,
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
        }, tone, 5, 0, 0);
        button.AddThemeConstantOverride("icon_max_width", glyphSize);
        button.AddThemeConstantOverride("h_separation", 0);
        button.Pressed += action;
        parent.AddChild(button);
        return button;
    }

    /// <summary>Shows a button as switched on or off, without raising its signals.</summary>
    public static void Pressed(Button button, bool on)
    {
        button.ToggleMode = true;
        button.SetPressedNoSignal(on);
    }

    /// <summary>Keeps a button's icon in its own colours in every state.</summary>
    public static void Untinted(Button button)
    {
        foreach (var name in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color", "icon_focus_color", "icon_hover_pressed_color", "icon_disabled_color" })
            button.AddThemeColorOverride(name, Colors.White);
    }

    /// <summary>The interface theme: the kit's body face, ink on text, toned buttons and sunken
    /// fields.</summary>
    public static Theme BuildTheme()
    {
        var theme = new Theme { DefaultFont = Body, DefaultFontSize = 14 };
        foreach (var type in new[] { "Label", "Button", "OptionButton", "CheckBox", "CheckButton", "LineEdit", "TextEdit" })
            theme.SetColor("font_color", type, Ink);
        theme.SetColor("default_color", "RichTextLabel", Ink);
        foreach (var type in new[] { "Button", "OptionButton" })
        {
            foreach (var (name, box) in ToneBoxes(Tone.Secondary, 5, 12, 6))
                theme.SetStylebox(name, type, box);
            theme.SetColor("font_hover_color", type, Ink);
            theme.SetColor("font_pressed_color", type, Ink);
            theme.SetColor("font_focus_color", type, Ink);
            theme.SetColor("font_disabled_color", type, DisabledInk);
        }
        foreach (var type in new[] { "LineEdit", "TextEdit" })
        {
            theme.SetStylebox("normal", type, Bordered(Surface, Line, 1, 4, 10));
            theme.SetStylebox("focus", type, Bordered(Surface, GoldHi, 1, 4, 10));
            theme.SetStylebox("read_only", type, Bordered(Surface, Line, 1, 4, 10));
            theme.SetColor("font_placeholder_color", type, Muted);
        }
        theme.SetStylebox("panel", "TooltipPanel", Chamfer(PlateSolid, 5, 10, 6, true));
        theme.SetColor("font_color", "TooltipLabel", Ink);
        return theme;
    }
}
