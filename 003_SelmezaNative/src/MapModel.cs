using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selmeza.Core;

namespace Selmeza.Native;

/// <summary>
/// The cluster designer's document and its text format, the
/// <c>conqmap.v2</c> chart.
///
/// Every row holds one character per cell: 'W' for void, a town symbol,
/// an owner symbol, or 'F'/'N' for unowned forest or grass. Anything a row
/// cannot express goes into an object entry keyed by its cell.
/// </summary>
public static partial class MapModel
{
    public const string OwnerSymbols = "GYPBRUHIJKLMOQSV";
    public const string TownSymbols = "0123456789abcdef";
    public const int MaxSide = 100;
    public const int DefaultCargo = 10;

    /// <summary>
    /// The gold a structure starts with: a town its usual purse of 7, a camp
    /// <see cref="DefaultCargo"/>, anything else none.
    /// </summary>
    private static int DefaultGold(string building) =>
        building == "town" ? 7 : building == "camp" ? DefaultCargo : 0;

    /// <summary>
    /// A fresh void chart: an 18x13 rectangle with a one-system rim.
    /// </summary>
    public static MapDraft New(int width = 18, int height = 13) => new(
        "new-cluster",
        "New Cluster",
        "",
        width,
        height,
        0,
        0,
        Enumerable.Range(0, width * height).Select(i =>
        {
            // Cells are laid out row by row: index = y * width + x.
            int x = i % width, y = i / width;
            return x <= 0 || y <= 0 || x >= width - 1 || y >= height - 1
                ? Void
                : Open;
        }).ToArray());

    /// <summary>
    /// A systemless cell needs no contents: painting anything on the void
    /// turns it back into a system.
    /// </summary>
    private static MapCell Spaced(MapCell cell) => cell.Space ? cell : Open;

    /// <summary>
    /// The highest timer a cell may carry: a camp three, a haunted town six,
    /// an empty grave four, anything else none.
    /// </summary>
    public static int TimerLimit(MapCell cell) => cell.Building switch
    {
        "camp" => 3,
        "haunted-town" => 6,
        null when cell.Terrain == "grave" => 4,
        _ => 0,
    };

    /// <summary>
    /// Paint one cell, returning the cell unchanged when the brush would not
    /// alter it.
    /// </summary>
    public static MapCell Apply(MapCell cell, Brush brush, int? faction) => brush.Kind switch
    {
        "void" => Void,
        "terrain" => Spaced(cell) with { Terrain = brush.Value },
        "claim" => Spaced(cell) with { Owner = faction },
        "building" => Building(cell, brush.Value, faction),
        "ship" => Ship(cell, faction, brush.Level),
        "bandit" => cell.Space && (cell.Unit?.Pirate ?? false)
            ? cell
            : Spaced(cell) with
            {
                Unit = new MapUnit(true, 0),
                Building = null,
                Gold = cell.Building == null ? cell.Gold : 0,
            },
        "harvester" => Spaced(cell) with { Harvester = true },
        "cargo" => cell.Cargo == null
            ? Spaced(cell) with { Cargo = DefaultCargo }
            : cell,
        _ => HasContents(cell)
            ? cell with
            {
                Building = null,
                Unit = null,
                Harvester = false,
                Cargo = null,
                Gold = 0,
                Timer = null,
            }
            : cell,
    };

    /// <summary>
    /// A structure: a town belongs to the painting faction, a tower to the
    /// painting faction or else the system's owner, anything else to nobody.
    /// </summary>
    private static MapCell Building(MapCell cell, string kind, int? faction)
    {
        var owner = kind switch
        {
            "town" => faction,
            "tower" => faction ?? cell.Owner,
            _ => (int?)null,
        };
        // Repainting the same structure is a no-op only when the owner would also stay the same; a
        // different owner rewrites the cell and resets gold and timer.
        if (cell.Space && cell.Building == kind)
        {
            if (cell.Owner == owner)
            {
                // Repainting the same structure is a no-op, not a rewrite.
                return cell;
            }
        }
        else
        {
            // Painting a structure onto void first turns the cell into a bare system.
            cell = Spaced(cell);
        }
        return cell with
        {
            Building = kind,
            Unit = null,
            Owner = owner,
            Gold = DefaultGold(kind),
            Timer = null,
        };
    }

    /// <summary>
    /// A fleet of the given level, owned by the painting faction or else the
    /// system's owner.
    /// </summary>
    private static MapCell Ship(MapCell cell, int? faction, int level)
    {
        var owner = faction ?? cell.Owner;
        // The fleet comparison is by value, so a same-level, same-owner fleet counts as unchanged.
        if (cell.Space && cell.Unit == new MapUnit(false, level) && cell.Owner == owner)
        {
            // Repainting the same fleet is a no-op, not a rewrite.
            return cell;
        }
        return Spaced(cell) with
        {
            Unit = new MapUnit(false, level),
            Building = null,
            Gold = cell.Building == null ? cell.Gold : 0,
            Owner = owner,
        };
    }

    /// <summary>
    /// The cell with a structure set (or removed); a structure displaces any
    /// fleet.
    /// </summary>
    public static MapCell WithBuilding(MapCell cell, string? building) => cell with
    {
        Building = building,
        Unit = building == null ? cell.Unit : null,
        Gold = DefaultGold(building),
        Timer = null,
    };

    /// <summary>
    /// The cell with a fleet set (or removed); a fleet displaces any
    /// structure and its gold.
    /// </summary>
    public static MapCell WithUnit(MapCell cell, MapUnit? unit) => cell with
    {
        Unit = unit,
        Building = unit == null ? cell.Building : null,
        Gold = unit != null && cell.Building != null ? 0 : cell.Gold,
    };

    /// <summary>
    /// The chart with one cell replaced, or the chart itself when the cell
    /// is unchanged.
    /// </summary>
    public static MapDraft SetCell(MapDraft draft, int index, MapCell cell)
    {
        // Returning the same instance lets callers tell from a reference check that nothing
        // changed.
        if (draft.Cells[index] == cell)
        {
            return draft;
        }
        // The array is cloned so earlier drafts keep their cells and stay usable for undo.
        var cells = (MapCell[])draft.Cells.Clone();
        cells[index] = cell;
        return draft with { Cells = cells };
    }

    /// <summary>
    /// The terrains a chart may name.
    /// </summary>
    public static readonly string[] Terrains = { "grass", "forest", "swamp", "grave" };

    public static readonly string[] Buildings = { "town", "tower", "camp", "haunted-town" };

    /// <summary>
    /// The playable factions' names, in order (the owner symbol is the
    /// faction's index in <see cref="OwnerSymbols"/>).
    /// </summary>
    public static readonly string[] FactionNames = MapCatalog.Factions()
        .Select(f => f.Name)
        .ToArray();

    /// <summary>The canonical empty cell, reused for every void.</summary>
    public static readonly MapCell Void = new(false, "grass", null, null, null, false, null, 0, null);
    private static readonly MapCell Open = new(true, "grass", null, null, null, false, null, 0, null);

    /// <summary>
    /// The six hex neighbour offsets, indexed by side.
    /// </summary>
    public static readonly (int, int)[] Directions =
    {
        (1, 0),
        (0, 1),
        (-1, 1),
        (-1, 0),
        (0, -1),
        (1, -1),
    };

    /// <summary>
    /// A lowercase, filename-safe form of a cluster name: accents dropped,
    /// other runs of characters turned into single hyphens, at most 48
    /// characters long.
    /// </summary>
    public static string Slug(string name)
    {
        // FormKD splits accented letters into a base letter and combining marks in U+0300 to
        // U+036F, which are dropped: "Élan Nova!" gives "elan-nova".
        string slug = Regex
            .Replace(
                new string(name.ToLowerInvariant().Normalize(NormalizationForm.FormKD)
                        .Where(c => c < 0x300 || c > 0x36f)
                        .ToArray()),
                "[^a-z0-9]+",
                "-")
            .Trim('-');
        // Trimming hyphens happens before the cut, so a slug cut at 48 may still end in a hyphen.
        return slug.Length <= 48 ? slug : slug[..48];
    }

    /// <summary>
    /// The cell content moved from <paramref name="source"/> into
    /// <paramref name="target"/>, or nothing when the target cannot hold it
    /// (a void) or there is nothing to move. Terrain and everything else of
    /// the cell stay behind; a non-pirate fleet, a town or a tower takes its
    /// owner along.
    /// </summary>
    public static (MapCell Source, MapCell Target)? Move(MapCell source, MapCell target)
    {
        if (!target.Space)
        {
            return null;
        }
        // Only one kind of content moves per call, in this order: fleet, then structure, then
        // cargo, then harvester.
        if (source.Unit is { } unit)
        {
            return (
                source with { Unit = null },
                target with
                {
                    Unit = unit,
                    Building = null,
                    Gold = target.Building == null ? target.Gold : 0,
                    Owner = unit.Pirate ? target.Owner : source.Owner ?? target.Owner,
                });
        }
        if (source.Building is { } building)
        {
            return (
                source with
                {
                    Building = null,
                    Gold = 0,
                    Timer = null,
                },
                target with
                {
                    Building = building,
                    Unit = null,
                    Gold = source.Gold,
                    Owner = building is "town" or "tower" ? source.Owner : target.Owner,
                    Timer = source.Timer,
                });
        }
        if (source.Cargo is { })
        {
            return (
                source with { Cargo = null },
                target with { Cargo = source.Cargo });
        }
        return source.Harvester
            ? (source with { Harvester = false }, target with { Harvester = true })
            : null;
    }

    /// <summary>
    /// Clamp the chart to the box its systems occupy plus a one-cell void
    /// rim, shifting the origin so every system keeps its hex.
    /// </summary>
    public static MapDraft Normalize(MapDraft draft)
    {
        int minX = int.MaxValue;
        int maxX = int.MinValue;
        int minY = int.MaxValue;
        int maxY = int.MinValue;
        for (int i = 0; i < draft.Cells.Length; i++)
        {
            if (!draft.Cells[i].Space)
            {
                continue;
            }
            int x = i % draft.Width;
            int y = i / draft.Width;
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
        }

        // No system at all, or systems already framed by exactly a one-cell rim, leaves the chart
        // as it is and returns the same instance.
        if (minX == int.MaxValue || (minX == 1 && minY == 1 && maxX == draft.Width - 2 && maxY == draft.Height - 2))
        {
            return draft;
        }
        int left = minX - 1;
        int top = minY - 1;
        // The box plus a rim on each side: systems spanning x 4 to 9 give width 9 - 4 + 3 = 9,
        // with left = 3.
        int width = maxX - minX + 3;
        int height = maxY - minY + 3;
        var cells = Enumerable.Range(0, width * height)
            .Select(i =>
            {
                int x = i % width + left;
                int y = i / width + top;
                // When a system touches the old edge, left or top is -1 and the new rim reaches
                // past the old chart; those cells are filled with void.
                return x < 0 || y < 0 || x >= draft.Width || y >= draft.Height
                    ? Void
                    : draft.Cells[(y * draft.Width) + x];
            })
            .ToArray();
        return draft with
        {
            Width = width,
            Height = height,
            Ox = draft.Ox + left,
            Oy = draft.Oy + top,
            Cells = cells,
        };
    }

    /// <summary>
    /// The cell under a chart hex, or nothing when it lies off the cluster.
    /// </summary>
    public static int? IndexAt(MapDraft draft, ChartHex hex)
    {
        int x = hex.Q - draft.Ox;
        int y = hex.R - draft.Oy;
        return x < 0 || y < 0 || x >= draft.Width || y >= draft.Height
            ? null
            : y * draft.Width + x;
    }

    public static ChartHex HexOf(MapDraft draft, int index) =>
        new(index % draft.Width + draft.Ox, index / draft.Width + draft.Oy);

    /// <summary>
    /// The neighbouring cell in a direction, or nothing at the rim of the
    /// chart (clusters have no wrap-around edges).
    /// </summary>
    public static int? Neighbor(MapDraft draft, int index, int side)
    {
        // Offsets are applied to raw grid coordinates without wrap-around, so a move off the chart
        // returns null.
        int x = index % draft.Width + Directions[side].Item1;
        int y = index / draft.Width + Directions[side].Item2;
        return x < 0 || y < 0 || x >= draft.Width || y >= draft.Height
            ? null
            : y * draft.Width + x;
    }

    /// <summary>
    /// A stable pseudo-random variation from 0 to 3 for a hex.
    /// </summary>
    public static int Variation(int q, int r) =>
        (int)(((uint)(q * 73856093 ^ r * 19349663) * 2654435761u) >> 29) % 4;

    /// <summary>
    /// Serialise the chart to <c>conqmap.v2</c> text.
    /// </summary>
    public static string Format(MapDraft draft)
    {
        var rows = new List<string>();
        var objects = new List<string>();
        for (int y = 0; y < draft.Height; y++)
        {
            var row = new StringBuilder();
            for (int x = 0; x < draft.Width; x++)
            {
                var cell = draft.Cells[(y * draft.Width) + x];
                if (!cell.Space)
                {
                    row.Append('W');
                    continue;
                }
                if (cell.Building == "town")
                {
                    // A town's symbol carries its owner, so an owned town never also gets an owner
                    // symbol; 'T' marks an unowned town.
                    row.Append(cell.Owner is { } tOwner ? TownSymbols[tOwner] : 'T');
                }
                else if (cell.Owner is { } owner)
                {
                    // The owner is an index into the symbol strings, so an owner of 16 or more
                    // cannot be written; Parse only accepts owners below the faction count.
                    row.Append(OwnerSymbols[owner]);
                }
                else
                {
                    // An unowned grass system and any unowned non-forest terrain share 'N'; the
                    // object entry restores the terrain.
                    row.Append(cell.Terrain == "forest" ? 'F' : 'N');
                }

                var parts = new List<string>();
                // The row symbol already carries an unowned forest; any other
                // terrain but grass is written out.
                if (cell.Terrain != "grass"
                    && (cell.Terrain != "forest" || cell.Owner != null || cell.Building == "town"))
                {
                    parts.Add($"\"terrain\": {Quote(cell.Terrain)}");
                }
                if (cell.Building is { } building && building != "town")
                {
                    parts.Add($"\"building\": {Quote(building)}");
                }
                // Gold is written only when it differs from what the row symbol implies: a town
                // symbol reads back with 7, anything else with 0. A camp's default 10 is therefore
                // always written.
                if (cell.Gold != (cell.Building == "town" ? 7 : 0))
                {
                    parts.Add($"\"gold\": {cell.Gold}");
                }
                if (cell.Unit is { } unit)
                {
                    parts.Add(unit.Pirate ? "\"unit\": {\"type\": \"bandit\"}" : $"\"unit\": {{\"level\": {unit.Level}}}");
                }
                if (cell.Harvester)
                {
                    parts.Add("\"feature\": \"gold-mine\"");
                }
                if (cell.Cargo is { } cargo)
                {
                    parts.Add($"\"cargo\": {cargo}");
                }
                // A timer above the cell's limit is dropped on save, so a structure change that
                // lowers the limit (a haunted town at 5 repainted as a camp) sheds the stale timer
                // instead of writing it.
                if (cell.Timer is { } timer && timer <= TimerLimit(cell))
                {
                    parts.Add($"\"timer\": {timer}");
                }
                if (parts.Count > 0)
                {
                    objects.Add($"{{\"at\": [{x}, {y}]{string.Concat(parts.Select(f => ", " + f))}}}");
                }
            }
            rows.Add(row.ToString());
        }

        var document = new List<string>
        {
            "  \"format\": \"conqmap.v2\"",
            $"  \"id\": {Quote(draft.Id)}",
            $"  \"name\": {Quote(draft.Name)}",
        };
        // The intro is trimmed before it is written, so surrounding whitespace is not kept through
        // a save and reload.
        if (draft.Intro.Trim().Length > 0)
        {
            // A blank intro is left out.
            document.Add($"  \"intro\": {Quote(draft.Intro.Trim())}");
        }
        document.Add("  \"rows\": [\n" + string.Join(",\n", rows.Select(r => "    " + Quote(r))) + "\n  ]");
        if (objects.Count > 0)
        {
            document.Add("  \"objects\": [\n" + string.Join(",\n", objects.Select(o => "    " + o)) + "\n  ]");
        }
        return "{\n" + string.Join(",\n", document) + "\n}\n";
    }

    private static string Quote(string text)
    {
        var quoted = new StringBuilder("\"");
        foreach (char character in text)
        {
            quoted.Append(character switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                '\b' => "\\b",
                '\f' => "\\f",
                _ when character < 0x20 => $"\\u{(int)character:x4}",
                _ => character.ToString(),
            });
        }
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// Read a <c>conqmap.v2</c> chart, or one with a single newline-separated
    /// <c>data</c> string instead of <c>rows</c>, into a draft.
    /// </summary>
    public static MapDraft Parse(string text)
    {
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        string? Text(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

        // Non-string entries in "rows" become empty strings, so the equal-length check below
        // rejects them. The "data" form splits on newlines and trims each row.
        var rows = root.TryGetProperty("rows", out var rowArray) && rowArray.ValueKind == JsonValueKind.Array
            ? rowArray.EnumerateArray()
                .Select(r => r.ValueKind == JsonValueKind.String ? r.GetString()! : "")
                .ToList()
            : Text("data") is { } data
                ? data.Trim().Split('\n').Select(r => r.Trim()).ToList()
                : null;
        if (rows == null || rows.Count <= 0 || rows[0].Length == 0 || rows.Any(r => r.Length != rows[0].Length))
        {
            throw new FormatException("rows must be equal-length strings");
        }
        int width = rows[0].Length;
        int height = rows.Count;
        // Rows are checked for equal length first, so width is the same for every row here.
        if (width > MaxSide || height > MaxSide)
        {
            throw new FormatException($"charts are at most {MaxSide} systems on a side");
        }

        var cells = rows.SelectMany(row => row.Select(symbol =>
        {
            if (symbol == 'W')
            {
                return Void;
            }
            int town = TownSymbols.IndexOf(symbol);
            int owner = OwnerSymbols.IndexOf(symbol);
            // Any unknown symbol other than 'F' reads as unowned grass, so a typo does not fail
            // the parse.
            return town >= 0 || symbol == 'T'
                ? Open with { Building = "town", Owner = town < 0 ? null : town, Gold = 7 }
                : Open with { Terrain = symbol == 'F' ? "forest" : "grass", Owner = owner < 0 ? null : owner };
        })).ToArray();

        if (root.TryGetProperty("objects", out var objects) && objects.ValueKind == JsonValueKind.Array)
        {
            foreach (var entry in objects.EnumerateArray())
            {
                var at = entry.TryGetProperty("at", out var coordinates)
                    && coordinates.ValueKind == JsonValueKind.Array
                    && coordinates.GetArrayLength() == 2
                    && coordinates.EnumerateArray().All(v => v.ValueKind == JsonValueKind.Number)
                    ? coordinates.EnumerateArray().Select(v => v.GetDouble()).ToArray()
                    : new double[] { -1, -1 };
                string where = $"{at[0]},{at[1]}";
                // Coordinates must be whole numbers inside the chart and land on a system; a
                // missing or malformed "at" becomes (-1, -1), so it fails here instead of being
                // skipped. The space test runs after the bounds tests, so the index it reads is
                // always in range.
                if (at.Any(v => v != Math.Floor(v)) || at[0] < 0 || at[1] < 0 || at[0] >= width || at[1] >= height || !cells[(int)at[1] * width + (int)at[0]].Space)
                {
                    throw new FormatException($"object at {where} is off the chart");
                }
                int index = (int)at[1] * width + (int)at[0];
                var cell = cells[index];
                if (entry.TryGetProperty("owner", out var value))
                {
                    // Null clears the owner; anything else must be an integer index of a playable
                    // faction.
                    if (value.ValueKind != JsonValueKind.Null && (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int faction) || faction < 0 || faction >= FactionNames.Length))
                    {
                        throw new FormatException($"owner {value} is not a faction");
                    }
                    cell = cell with { Owner = value.ValueKind == JsonValueKind.Null ? null : value.GetInt32() };
                }
                if (entry.TryGetProperty("terrain", out value) && value.ValueKind == JsonValueKind.String && Terrains.Contains(value.GetString()))
                {
                    cell = cell with { Terrain = value.GetString()! };
                }
                // An unknown or non-string building name removes the structure, including a town
                // set by the row symbol.
                if (entry.TryGetProperty("building", out value))
                {
                    cell = cell with
                    {
                        Building = value.ValueKind == JsonValueKind.String && Buildings.Contains(value.GetString())
                            ? value.GetString()
                            : null,
                    };
                }
                if (entry.TryGetProperty("gold", out value) && value.ValueKind == JsonValueKind.Number)
                {
                    // Gold, cargo and timer numbers are cut to integers by the cast; their ranges
                    // are not checked here.
                    cell = cell with { Gold = (int)value.GetDouble() };
                }
                if (entry.TryGetProperty("unit", out value))
                {
                    bool pirate = value.ValueKind == JsonValueKind.Object
                        && value.TryGetProperty("type", out var type)
                        && type.ValueKind == JsonValueKind.String
                        && type.GetString() == "bandit";
                    // A fleet without a level reads as level 1; a bandit ignores any level given.
                    double level = value.ValueKind == JsonValueKind.Object
                        && value.TryGetProperty("level", out var levelElement)
                        && levelElement.ValueKind == JsonValueKind.Number
                        ? levelElement.GetDouble()
                        : 1;
                    // Levels must be whole and from 1 to 4; a non-object "unit" is not checked and
                    // clears the fleet.
                    if (value.ValueKind == JsonValueKind.Object
                        && !pirate
                        && (level != Math.Floor(level) || level < 1 || level > 4))
                    {
                        throw new FormatException($"fleet level {level} at {where} is not 1 to 4");
                    }
                    cell = cell with
                    {
                        Unit = value.ValueKind != JsonValueKind.Object
                            ? null
                            : pirate
                                ? new MapUnit(true, 0)
                                : new MapUnit(false, (int)level),
                    };
                }
                if (entry.TryGetProperty("feature", out value))
                {
                    cell = cell with { Harvester = value.ValueKind == JsonValueKind.String && value.GetString() == "gold-mine" };
                }
                if (entry.TryGetProperty("cargo", out value) && value.ValueKind == JsonValueKind.Number)
                {
                    cell = cell with { Cargo = (int)value.GetDouble() };
                }
                if (entry.TryGetProperty("timer", out value) && value.ValueKind == JsonValueKind.Number)
                {
                    cell = cell with { Timer = (int)value.GetDouble() };
                }
                // Each object may set a structure and a fleet on its own, so the clash is checked
                // only after all fields of the entry are applied.
                if (cell.Building != null && cell.Unit != null)
                {
                    throw new FormatException($"system {where} holds both a structure and a fleet");
                }
                cells[index] = cell;
            }
        }

        return new MapDraft(
            Text("id") ?? "imported-cluster",
            Text("name") ?? "Imported Cluster",
            Text("intro") ?? "",
            width,
            height,
            0,
            0,
            cells);
    }
}
