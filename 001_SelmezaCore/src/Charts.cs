/*
 * Checks a hand-edited chart given as JSON text and returns a report of errors, warnings and a
 * summary. Inspect parses the document, joins and trims its rows, and decodes each glyph into a
 * Cell. It then applies the per-cell overrides in "objects" and runs the layout checks: id, name,
 * emptiness, factions, town connectivity, nebula colonies and unowned fleets. Finally it passes
 * the same text to GameEngine.CreateGame and adds any rule error to the report, unless that error
 * repeats one already found. Every local check goes through Add, and Playable is true only when no
 * check is an error.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selmeza.Core;

/// A chart error or warning.
public sealed class ChartCheck
{
    /// <summary>
    /// Localization key of the check; Args hold its arguments as invariant-culture strings.
    /// </summary>
    public string Key { get; set; } = "";
    public List<string> Args { get; set; } = [];
    public string Message { get; set; } = "";
    /// <summary>
    /// False marks a warning, which leaves the chart playable.
    /// </summary>
    public bool Error { get; set; }
    /// Where it is, in the editor's grid. A null here is a broken chart rather than a misplaced one.
    public int? Column { get; set; }
    public int? Row { get; set; }
}

public sealed class ChartReport
{
    public bool Playable { get; set; }
    public ChartSummary? Summary { get; set; }
    public List<ChartCheck> Checks { get; set; } = [];
}

public sealed class ChartSummary
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Intro { get; set; } = "";
    /// The number of factions the chart's glyphs name, at least two.
    public int FactionCount { get; set; }
    /// <summary>
    /// Width and Height span the bounding box of the space cells, not the whole grid; both stay
    /// zero when there are no space cells.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
}

/// A hand-edited chart, checked the way a created map is — so a bad one is reported
/// rather than discovered as a dead world. It also runs the same `GameEngine.CreateGame`
/// the server runs, so the game plays what was on screen.
public static class Charts
{
    /// <summary>
    /// MaxSide limits each side and MaxCells limits their product, so a 100 by 100 grid passes both
    /// checks.
    /// </summary>
    public const int MaxSide = 100;
    public const int MaxCells = 10_000;
    public const int IdLength = 48;

    /// <summary>
    /// A lowercase letter or digit, then up to 47 lowercase letters, digits or hyphens, so at most
    /// IdLength characters.
    /// </summary>
    public static readonly Regex IdPattern = new(@"^[a-z0-9][a-z0-9-]{0,47}$");

    // Engine errors that repeat a check already reported here.
    private static readonly string[] Repeats =
        ["content.map.too_few_factions", "content.chart.isolated_colony", "content.setup.human_seats"];

    /// <summary>
    /// Nebula cells are excluded, so they neither count as colonies nor carry the flood fill
    /// between towns.
    /// </summary>
    static bool IsSpace(Cell cell) => cell.Space && !cell.Nebula;

    private sealed record Cell(bool Space, bool Nebula, int? Owner, string? Building, bool Ship);

    /// <summary>
    /// 'W' is the only non-space glyph and 'F' the only nebula glyph. The owner is taken from
    /// OwnerSymbols first, then TownSymbols. TownSymbols glyphs and 'T' (a town with no owner) are
    /// towns. Glyphs never place ships; only objects do.
    /// </summary>
    static Cell Decode(char symbol)
    {
        int digit = GameEngine.TownSymbols.IndexOf(symbol), letter = GameEngine.OwnerSymbols.IndexOf(symbol);
        return new(
            symbol != 'W',
            symbol == 'F',
            letter >= 0 ? letter : digit >= 0 ? digit : (int?)null,
            digit >= 0 || symbol == 'T' ? "town" : null,
            false);
    }

    public static ChartReport Inspect(string text)
    {
        var report = new ChartReport();

        JsonElement doc;
        try
        {
            using var parsed = JsonDocument.Parse(text);
            // Clone keeps the element valid after the JsonDocument is disposed at the end of the
            // block.
            doc = parsed.RootElement.Clone();
        }
        catch (JsonException) { Add(true, "content.chart.unreadable", []); return report; }
        if (doc.ValueKind is not JsonValueKind.Object) { Add(true, "content.chart.unreadable", []); return report; }

        var summary = new ChartSummary
        {
            Id = Get("id"), Name = Get("name"), Intro = Get("intro")
        };
        report.Summary = summary;

        // Uses the "rows" array, where any non-string entry becomes empty and later fails the
        // width check. Otherwise it uses the single "data" string, or null when neither is
        // present.
        List<string>? rows = doc.TryGetProperty("rows", out var r) && r.ValueKind == JsonValueKind.Array
            ? [.. r.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : "")]
            : doc.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String ? [d.GetString()!] : null;
        // Each line one row, surrounding whitespace skipped.
        rows = rows is null ? null : string.Join('\n', rows).Trim().Split('\n').Select(row => row.Trim()).ToList();
        // Fails when rows is null, the first row is empty, or any row differs in length from the
        // first.
        if (rows is not [{ Length: > 0 }, ..] || rows.Any(r => r.Length != rows[0].Length))
        { Add(true, "content.map.row_widths", []); return report; }

        int width = rows[0].Length, height = rows.Count;
        if (width > MaxSide || height > MaxSide) { Add(true, "content.chart.too_wide", [MaxSide]); return report; }
        if ((long)width * height > MaxCells) { Add(true, "content.chart.too_large", [MaxCells]); return report; }
        // The highest glyph index in either symbol list plus one, floored at two. If the highest
        // owner glyph sits at index 3, there are 4 factions; glyphs in neither list add 0.
        summary.FactionCount = Math.Max(2, rows.SelectMany(r => r).Max(c => Math.Max(GameEngine.OwnerSymbols.IndexOf(c), GameEngine.TownSymbols.IndexOf(c)) + 1));
        int factions = summary.FactionCount;
        var cells = rows.SelectMany(row => row.Select(Decode)).ToArray();

        if (doc.TryGetProperty("objects", out var objects) && objects.ValueKind == JsonValueKind.Array)
            foreach (var o in objects.EnumerateArray())
            {
                if (o.ValueKind != JsonValueKind.Object) continue;
                if (!o.TryGetProperty("at", out var at) || at.ValueKind != JsonValueKind.Array || at.GetArrayLength() != 2) continue;
                if (!at[0].TryGetInt32(out int x) || !at[1].TryGetInt32(out int y)) continue;
                // Objects on 'W' cells or outside the grid are ignored, but nebula cells still
                // accept them.
                if (x < 0 || y < 0 || x >= width || y >= height || !cells[y * width + x].Space) continue;
                var cell = cells[y * width + x];
                // An owner that is not a number in the range 0 to factions-1 clears the cell's
                // owner instead.
                if (o.TryGetProperty("owner", out var owner)) cell = cell with { Owner = owner.ValueKind == JsonValueKind.Number && owner.TryGetInt32(out int n) && n >= 0 && n < factions ? n : null };
                if (o.TryGetProperty("terrain", out var t) && t.ValueKind == JsonValueKind.String) cell = cell with { Nebula = t.GetString() == "forest" };
                if (o.TryGetProperty("building", out var b)) cell = cell with { Building = b.ValueKind == JsonValueKind.String ? b.GetString() : null };
                // A ship is placed when unit is an object whose type is not "bandit"; any other
                // unit value removes the ship.
                if (o.TryGetProperty("unit", out var unit)) cell = cell with { Ship = unit.ValueKind is JsonValueKind.Object && !(unit.TryGetProperty("type", out var u) && u.ValueKind == JsonValueKind.String && u.GetString() is "bandit") };
                cells[y * width + x] = cell;
            }

        // The extent of the space cells.
        var space = Enumerable.Range(0, cells.Length).Where(i => cells[i].Space).ToList();
        if (space.Count > 0)
        {
            summary.Width = space.Max(i => i % width) - space.Min(i => i % width) + 1;
            // The list is in ascending row-major order, so its first and last entries give the top
            // and bottom rows.
            summary.Height = space[^1] / width - space[0] / width + 1;
        }

        if (!IdPattern.IsMatch(summary.Id)) Add(true, "content.chart.id", []);
        if (summary.Name.Trim().Length == 0) Add(true, "content.chart.name", []);
        if (space.Count == 0) Add(true, "content.chart.empty", []);
        else
        {
            // Factions that own at least one non-nebula town.
            var playing = cells.Where(c => IsSpace(c) && c.Building == "town" && c.Owner is not null).Select(c => c.Owner).ToHashSet();
            if (playing.Count < 2) Add(true, "content.chart.too_few_factions", []);
            // The human plays the first faction.
            string[] names = [.. MapCatalog.Factions().Select(f => f.Name)];
            if (!playing.Contains(0)) Add(true, "content.chart.player_colony", [names[0]]);

            // Breadth-first fill over non-nebula space from each town. stretch maps every reached
            // cell to the town whose fill reached it first. A town already reached is skipped, so
            // all towns in one connected region share a key.
            var towns = space.Where(i => IsSpace(cells[i]) && cells[i].Building == "town" && playing.Contains(cells[i].Owner)).ToList();
            var stretch = new Dictionary<int, int>();
            foreach (int start in towns)
            {
                if (!stretch.TryAdd(start, start)) continue;
                var queue = new List<int> { start };
                for (int head = 0; head < queue.Count; head++)
                    foreach (var (dx, dy) in GameEngine.Directions)
                    {
                        int nx = queue[head] % width + dx, ny = queue[head] / width + dy, next = ny * width + nx;
                        if (nx >= 0 && ny >= 0 && nx < width && ny < height && IsSpace(cells[next]) && stretch.TryAdd(next, start)) queue.Add(next);
                    }
            }
            // The region holding the most towns; every town outside it is reported as isolated,
            // with its column and row.
            int? main = towns.GroupBy(i => stretch[i]).MaxBy(g => g.Count())?.Key;
            foreach (int i in towns.Where(i => stretch[i] != main))
                Add(true, "content.chart.isolated_colony", [i % width, i / width], i % width, i / width);
            foreach (int i in space)
            {
                if (cells[i].Nebula && cells[i].Building == "town") Add(false, "content.chart.nebula_colony", [i % width, i / width], i % width, i / width);
                if (cells[i].Ship && cells[i].Owner is null) Add(false, "content.chart.unclaimed_fleet", [i % width, i / width], i % width, i / width);
            }
        }

        // Run the chart through the engine as a game with one human on the first faction.
        try
        {
            // Humans = [0] seats the single human on the first faction, matching the player_colony
            // check.
            GameEngine.CreateGame(new GameOptions { Map = "custom", MapData = text, Humans = [0], VoidRaids = true });
        }
        catch (RuleException e)
        {
            // Kept quiet when an error above already covers it.
            if (!Repeats.Contains(e.Key) || !report.Checks.Any(c => c.Error))
                report.Checks.Add(new ChartCheck { Error = true, Key = e.Key, Args = [.. e.Args], Message = e.Message });
        }
        catch (Exception e)
        {
            // Any other failure becomes a generic invalid-chart error carrying the exception
            // message.
            Add(true, "content.chart.invalid", [e.Message]);
        }

        report.Playable = !report.Checks.Any(c => c.Error);
        return report;

        string Get(string name) => doc.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

        // Arguments are stored as invariant-culture strings, with null becoming an empty string,
        // while the raw values go to Loc.T for the message.
        void Add(bool error, string key, object?[] args, int? column = null, int? row = null) => report.Checks.Add(new ChartCheck
        {
            Error = error, Key = key, Args = [.. args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "")],
            Message = Loc.T(key, args), Column = column, Row = row
        });
    }
}
