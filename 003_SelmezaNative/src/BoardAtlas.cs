/*
 * Builds one shared RGBA8 atlas the first time Regions is read, combining loaded art with shapes
 * rasterised from short SVG strings at fixed pixel sizes. Build loads each art key, appends the
 * generated digits and shapes, places every image on a row-wrapping grid, then blits, edge-fixes
 * and mipmaps the sheet once. Each returned AtlasTexture points at that single ImageTexture with
 * its own sub-rect. Digit keeps a second lazy array of the ten digit regions, drawn from Regions.
 */
using Selmeza.Core;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selmeza.Native;

/// <summary>
/// Packs the board's tile, town and ship art together with the generated
/// digit, badge, shield, ready, hex, disc and ring textures into one shared
/// atlas texture.
/// </summary>
public static class BoardAtlas
{
    /// <summary>Atlas sub-rects by texture name.</summary>
    public static IReadOnlyDictionary<string, AtlasTexture> Regions => _regions ??= Build();
    private static Dictionary<string, AtlasTexture> _regions;

    /// <summary>Cached atlas regions for the digits 0 to 9.</summary>
    static AtlasTexture[] _digits;
    /// <summary>
    /// The array is indexed directly, so a digit outside 0 to 9 throws IndexOutOfRangeException.
    /// </summary>
    public static AtlasTexture Digit(int digit) => (_digits ??= Enumerable.Range(0, 10)
        .Select(d => Regions[$"digit-{d}"]).ToArray())[digit];

    /// <summary>Seven-segment digits: the segments lit for each digit, and each segment's end points.</summary>
    static readonly int[][] DigitSegments = new[]
    {
        new[] { 0, 1, 2, 4, 5, 6 }, new[] { 2, 5 }, new[] { 0, 2, 3, 4, 6 }, new[] { 0, 2, 3, 5, 6 }, new[] { 1, 2, 3, 5 },
        new[] { 0, 1, 3, 5, 6 }, new[] { 0, 1, 3, 4, 5, 6 }, new[] { 0, 2, 5 }, new[] { 0, 1, 2, 3, 4, 5, 6 }, new[] { 0, 1, 2, 3, 5, 6 },
    };
    /// <summary>
    /// Each Vector4 is a line from (X, Y) to (Z, W) on a 6 by 12 grid: segment 0 top, 3 middle, 6
    /// bottom, 1 and 4 the left uprights, 2 and 5 the right ones.
    /// </summary>
    static readonly Vector4[] DigitLines = { new(1, 0, 5, 0), new(0, 1, 0, 5), new(6, 1, 6, 5), new(1, 6, 5, 6), new(0, 7, 0, 11), new(6, 7, 6, 11), new(1, 12, 5, 12) };

    static Dictionary<string, AtlasTexture> Build()
    {
        var images = new List<(string Key, Image Img)>();
        var keys = new List<string> { "tower", "forest", "camp", "bandit", "grave", "cargo", "refuge", "bunny", "zombie", "ladder-zombie", "ion-storm", "gold-mine", "haunted-town", "dread-knight" };
        // Sixteen towns with four ships each add 80 keys to the 14 named ones, 94 art images in
        // all.
        for (var i = 0; i < 16; i++) { keys.Add($"town-{i}"); for (var c = 1; c <= 4; c++) keys.Add($"ship-{i}-{c}"); }
        foreach (var key in keys)
        {
            var img = GD.Load<Texture2D>($"res://Assets/Art/{key}.svg")?.GetImage();
            // A blank 144 by 160 image stands in for failed or empty loads, so every key still
            // gets a region.
            if (img is null || img.IsEmpty()) { img = Image.CreateEmpty(144, 160, false, Image.Format.Rgba8); }
            // Convert needs uncompressed data, and BlitRect needs the source in the sheet's RGBA8
            // format.
            if (img.IsCompressed()) { img.Decompress(); }
            img.Convert(Image.Format.Rgba8);
            images.Add((key, img));
        }

        for (var d = 0; d < 10; d++)
        {
            // Digit 7 lights segments 0, 2 and 5, giving "M1 0L5 0M6 1L6 5M6 7L6 11".
            var paths = string.Concat(DigitSegments[d].Select(s => $"M{DigitLines[s].X} {DigitLines[s].Y}L{DigitLines[s].Z} {DigitLines[s].W}"));
            // The viewBox pads the grid by one unit on each side so the 2-unit stroke is not
            // clipped; 32 by 56 pixels gives 4 pixels per unit.
            images.Add(($"digit-{d}", Svg("-1 -1 8 14", 32, 56, $"<path d='{paths}' stroke='#fff' stroke-width='2' fill='none'/>")));
        }
        images.Add(("badge", Svg("0 0 16 18", 64, 72, "<rect x='.5' y='.5' width='15' height='17' rx='4.5' fill='#18332f' stroke='#f1e4ba'/>")));
        images.Add(("shield", Svg("-8 -8 16 17", 64, 68, "<path d='M-7-7H7V3L0 8-7 3Z' fill='#243e3a' stroke='#c7d5ae' stroke-linejoin='round'/>")));
        images.Add(("ready", Svg("-7 -7 14 14", 56, 56, "<circle r='3' fill='#f7efb3'/><circle r='5.5' fill='none' stroke='#f7efb3' stroke-opacity='.4'/>")));
        images.Add(("hex", Svg("-30 -35 60 70", 240, 280, "<path d='M28.58-16.5V16.5L0 33-28.58 16.5V-16.5L0-33Z' fill='none' stroke='#fff' stroke-width='.8'/>")));
        images.Add(("disc", Svg("-8 -8 16 16", 64, 64, "<circle r='8' fill='#fff'/>")));
        images.Add(("ring", Svg("-21 -21 42 42", 168, 168, "<circle r='20' fill='none' stroke='#fff' stroke-width='.85'/>")));

        // 16px gutter, rows wrap at a width of 2048.
        var placed = new List<(string Key, Image Img, Vector2I At)>();
        var x = 16; var y = 16; var rowH = 0;
        foreach (var (key, img) in images)
        {
            var size = img.GetSize();
            // At x = 1900, a 144-wide tile needs 1900 + 144 + 16 = 2060, so it starts a new row at
            // x = 16, below the row's tallest image plus the gutter.
            if (x + size.X + 16 > 2048) { x = 16; y += rowH + 16; rowH = 0; }
            placed.Add((key, img, new Vector2I(x, y)));
            x += size.X + 16;
            rowH = Math.Max(rowH, size.Y);
        }

        // The height covers the last row plus a bottom gutter.
        var sheet = Image.CreateEmpty(2048, y + rowH + 16, false, Image.Format.Rgba8);
        foreach (var p in placed) { sheet.BlitRect(p.Img, new Rect2I(Vector2I.Zero, p.Img.GetSize()), p.At); }
        sheet.FixAlphaEdges();
        sheet.GenerateMipmaps();
        var texture = ImageTexture.CreateFromImage(sheet);
        // ToDictionary throws on a duplicate key.
        return placed.ToDictionary(p => p.Key, p => new AtlasTexture { Atlas = texture, Region = new Rect2(p.At, p.Img.GetSize()) });
    }

    static Image Svg(string viewBox, int width, int height, string body)
    {
        var img = new Image();
        // Width and height set the raster size, and the viewBox maps the shape coordinates onto
        // it.
        img.LoadSvgFromString($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='{viewBox}' width='{width}' height='{height}'>{body}</svg>");
        img.Convert(Image.Format.Rgba8);
        return img;
    }
}
