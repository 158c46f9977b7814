// Stand-in for the Godot engine (GodotSharp 4.4): themes, style boxes, fonts (fixed width per character), TextServer enums.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class TextServer : GodotObject
{
	public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
	public enum Direction { Auto, Ltr, Rtl, Inherited }
	[Flags] public enum JustificationFlag : long { None = 0, Kerning = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, SkipLastLine = 16, SkipLastLineWithVisibleChars = 32, DoNotSkipSingleLine = 64 }
	public enum Orientation { Horizontal, Vertical }
	public enum OverrunBehavior { NoTrimming, TrimChar, TrimWord, TrimEllipsis, TrimWordEllipsis }
}

public partial class Theme : Resource
{
	readonly Dictionary<(string Kind, string Name, string Type), object> _items = new();
	readonly Dictionary<string, string> _variations = new();
	public Font DefaultFont { get; set; }
	public int DefaultFontSize { get; set; } = -1;
	public float DefaultBaseScale { get; set; }
	internal bool TryGet(string kind, string name, string type, out object value)
	{
		for (var t = type; t != null; t = _variations.GetValueOrDefault(t))
			if (_items.TryGetValue((kind, name, t), out value)) return true;
		value = null;
		return false;
	}
	public void SetColor(StringName name, StringName themeType, Color color) => _items[("color", name, themeType)] = color;
	public void SetConstant(StringName name, StringName themeType, int constant) => _items[("constant", name, themeType)] = constant;
	public void SetFont(StringName name, StringName themeType, Font font) => _items[("font", name, themeType)] = font;
	public void SetFontSize(StringName name, StringName themeType, int fontSize) => _items[("font_size", name, themeType)] = fontSize;
	public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[("stylebox", name, themeType)] = texture;
	public void SetIcon(StringName name, StringName themeType, Texture2D texture) => _items[("icon", name, themeType)] = texture;
	public void SetTypeVariation(StringName themeType, StringName baseType) => _variations[themeType] = baseType;
	public Color GetColor(StringName name, StringName themeType) => TryGet("color", name, themeType, out var v) ? (Color)v : default;
	public int GetConstant(StringName name, StringName themeType) => TryGet("constant", name, themeType, out var v) ? (int)v : 0;
	public Font GetFont(StringName name, StringName themeType) => TryGet("font", name, themeType, out var v) ? (Font)v : DefaultFont ?? ThemeDB.FallbackFont;
	public int GetFontSize(StringName name, StringName themeType) => TryGet("font_size", name, themeType, out var v) ? (int)v : DefaultFontSize;
	public StyleBox GetStylebox(StringName name, StringName themeType) => TryGet("stylebox", name, themeType, out var v) ? (StyleBox)v : null;
	public bool HasColor(StringName name, StringName themeType) => TryGet("color", name, themeType, out _);
	public bool HasConstant(StringName name, StringName themeType) => TryGet("constant", name, themeType, out _);
	public bool HasStylebox(StringName name, StringName themeType) => TryGet("stylebox", name, themeType, out _);
}

public static class ThemeDB
{
	static Font _fallback;
	public static Font FallbackFont { get => _fallback ??= new SystemFont(); set => _fallback = value; }
	public static int FallbackFontSize { get; set; } = 16;
	public static float FallbackBaseScale { get; set; } = 1;
	/// <summary>The project's theme (gui/theme/custom), none here.</summary>
	internal static Theme ProjectTheme;
	public static Theme GetProjectTheme() => ProjectTheme;
	/// <summary>
	/// Creating the default theme here also stores it as the project theme, so GetProjectTheme
	/// returns it afterwards; in Godot the two themes are separate.
	/// </summary>
	public static Theme GetDefaultTheme() => ProjectTheme ??= new Theme();
}

/// <summary>Fonts measure every character at the same width: 0.6 of the font size, lines 1.4 high.</summary>
public partial class Font : Resource
{
	public Font[] Fallbacks { get; set; } = Array.Empty<Font>();
	internal virtual int Spacing(int which) => 0;
	public float GetHeight(int fontSize = 16) => MathF.Round(fontSize * 1.4f) + Spacing(0) + Spacing(1);
	public float GetAscent(int fontSize = 16) => MathF.Round(fontSize * 1.1f);
	public float GetDescent(int fontSize = 16) => GetHeight(fontSize) - GetAscent(fontSize);
	/// <summary>
	/// Justification, direction and orientation are ignored here, and width matters only with Fill
	/// alignment.
	/// </summary>
	public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kerning | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
	{
		text ??= "";
		var w = MathF.Round(text.Length * fontSize * 0.6f) + text.Length * Spacing(2) + text.Count(c => c == ' ') * Spacing(3);
		return new(width > 0 && alignment == HorizontalAlignment.Fill ? width : w, GetHeight(fontSize));
	}
	/// <summary>
	/// Text is split only at newlines and never wrapped, so alignment, width and maxLines have no
	/// effect here, where Godot wraps to the width.
	/// </summary>
	public Vector2 GetMultilineStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int maxLines = -1)
	{
		var lines = (text ?? "").Split('\n');
		return new(lines.Max(l => GetStringSize(l, fontSize: fontSize).X), lines.Length * GetHeight(fontSize));
	}
}
public partial class FontFile : Font { }
public partial class SystemFont : Font
{
	public string[] FontNames { get; set; } = Array.Empty<string>();
	public int FontWeight { get; set; } = 400;
	public bool FontItalic { get; set; }
	public bool Antialiasing { get; set; } = true;
	public float Oversampling { get; set; }
}
public partial class FontVariation : Font
{
	public Font BaseFont { get; set; }
	public float VariationEmbolden { get; set; }
	public Collections.Dictionary VariationOpentype { get; set; } = new();
	public int SpacingGlyph { get; set; }
	public int SpacingSpace { get; set; }
	public int SpacingTop { get; set; }
	public int SpacingBottom { get; set; }
	internal override int Spacing(int which) => (which switch { 0 => SpacingTop, 1 => SpacingBottom, 2 => SpacingGlyph, _ => SpacingSpace }) + (BaseFont?.Spacing(which) ?? 0);
}

public partial class StyleBox : Resource
{
	public float ContentMarginLeft { get; set; } = -1;
	public float ContentMarginTop { get; set; } = -1;
	public float ContentMarginRight { get; set; } = -1;
	public float ContentMarginBottom { get; set; } = -1;
	public void SetContentMarginAll(float offset) => ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
	internal virtual float DefaultMargin(int side) => 0;
	public float GetMargin(Side margin)
	{
		var v = margin switch { Side.Left => ContentMarginLeft, Side.Top => ContentMarginTop, Side.Right => ContentMarginRight, _ => ContentMarginBottom };
		return v >= 0 ? v : DefaultMargin((int)margin);
	}
	public Vector2 GetMinimumSize() => new(GetMargin(Side.Left) + GetMargin(Side.Right), GetMargin(Side.Top) + GetMargin(Side.Bottom));
}
public enum Side { Left, Top, Right, Bottom }
public partial class StyleBoxEmpty : StyleBox { }
public partial class StyleBoxFlat : StyleBox
{
	public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
	public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
	public bool DrawCenter { get; set; } = true;
	public bool AntiAliasing { get; set; } = true;
	public int BorderWidthLeft { get; set; }
	public int BorderWidthTop { get; set; }
	public int BorderWidthRight { get; set; }
	public int BorderWidthBottom { get; set; }
	public int CornerRadiusTopLeft { get; set; }
	public int CornerRadiusTopRight { get; set; }
	public int CornerRadiusBottomRight { get; set; }
	public int CornerRadiusBottomLeft { get; set; }
	public int CornerDetail { get; set; } = 8;
	public float ExpandMarginLeft { get; set; }
	public float ExpandMarginTop { get; set; }
	public float ExpandMarginRight { get; set; }
	public float ExpandMarginBottom { get; set; }
	public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
	public int ShadowSize { get; set; }
	public Vector2 ShadowOffset { get; set; }
	public Vector2 Skew { get; set; }
	public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;
	public void SetCornerRadiusAll(int radius) => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
	public void SetExpandMarginAll(float size) => ExpandMarginLeft = ExpandMarginTop = ExpandMarginRight = ExpandMarginBottom = size;
	internal override float DefaultMargin(int side) => side switch { 0 => BorderWidthLeft, 1 => BorderWidthTop, 2 => BorderWidthRight, _ => BorderWidthBottom };
}
public partial class StyleBoxTexture : StyleBox
{
	public Texture2D Texture { get; set; }
	public float TextureMarginLeft { get; set; }
	public float TextureMarginTop { get; set; }
	public float TextureMarginRight { get; set; }
	public float TextureMarginBottom { get; set; }
	public Color ModulateColor { get; set; } = Colors.White;
}
public partial class StyleBoxLine : StyleBox
{
	public Color Color { get; set; }
	public int Thickness { get; set; } = 1;
	public bool Vertical { get; set; }
}
