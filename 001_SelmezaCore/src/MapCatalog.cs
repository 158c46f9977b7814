/*
 * Builds the map list from resources embedded in the assembly: two built-in entries, the campaign
 * maps and the imported maps from maps.json, with names localized through Loc on each read.
 * maps.json and the campaign set are parsed once, lazily, and cached. It also decodes prefixed
 * base64 map and replay strings: InflateKonkr expands back-reference-compressed bytes into UTF-8
 * JSON, and for a replay DecodeKonkr returns the first step's snapshot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

/// One entry of the map list.
public sealed class MapInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int PlayerCount { get; set; } = 4;
    public string Kind { get; set; } = "imported";
    public string? Description { get; set; }
    public string? Data { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Ordinal { get; set; }
    public string? Author { get; set; }
}

public static class MapCatalog
{
    internal const string KonkrMapPrefix = "konkrmap.v7.";
    internal const string KonkrReplayPrefix = "konkrreplay.v7.";

    internal static string ReadResource(string name)
    {
        using var stream = typeof(MapCatalog).Assembly.GetManifestResourceStream(
            "Selmeza.Core." + name) ?? throw new InvalidOperationException("Missing embedded catalog " + name + ".");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    // The embedded maps.json: imported maps and ASCII layouts, parsed lazily.
    private static readonly Lazy<JsonObject> maps =
        new(() => JsonNode.Parse(ReadResource("maps.json"))!.AsObject());

    /// <summary>
    /// Builds a fresh MapInfo on each call so the cached campaign entries are never changed; the
    /// stored name and intro serve as fallbacks when no translation exists.
    /// </summary>
    private static MapInfo Localized(MapInfo c) => new()
    {
        // The id stays a stable token across locales; names and intros
        // resolve under content.map.<id>.*.
        Id = c.Id, Name = Loc.Text("content.map." + c.Id + ".name", c.Name),
        Description = c.Description == null ? null : Loc.Text("content.map." + c.Id + ".intro", c.Description),
        Kind = c.Kind, Ordinal = c.Ordinal, Width = c.Width, Height = c.Height,
        PlayerCount = c.PlayerCount,
    };

    /// <summary>
    /// Order is fixed: the two built-ins, then campaign maps in resource order, then imported maps
    /// in file order. Missing optional fields default to 4 players and zero size and ordinal; a
    /// missing id or data throws.
    /// </summary>
    public static List<MapInfo> Maps => new[]
    {
        new MapInfo { Id = "greenreach", Name = Loc.T("content.map.greenreach.name"), Kind = "authored",
            Description = Loc.T("content.map.greenreach.description") },
        new MapInfo { Id = "uncharted", Name = Loc.T("content.map.uncharted.name"), Kind = "procedural" },
    }.Concat(campaign.Value.Select(c => Localized(c.Info))).Concat(
        maps.Value["imported"]!.AsArray().Select(n => new MapInfo
        {
            Id = n!["id"]!.GetValue<string>(),
            Name = n["name"]?.GetValue<string>() ?? Loc.T("content.map.imported.name"),
            Data = n["data"]!.GetValue<string>(), Description = n["description"]?.GetValue<string>(),
            PlayerCount = n["playerCount"]?.GetValue<int>() ?? 4,
            Width = n["width"]?.GetValue<int>() ?? 0, Height = n["height"]?.GetValue<int>() ?? 0,
            Ordinal = n["ordinal"]?.GetValue<int>() ?? 0, Author = n["author"]?.GetValue<string>(),
        })).ToList();

    /// <summary>
    /// Searches only imported entries; an unknown id or an entry without data gives null.
    /// </summary>
    public static string? MapData(string id) =>
        maps.Value["imported"]!.AsArray().FirstOrDefault(n => n!["id"]?.GetValue<string>() == id)?["data"]?.GetValue<string>();

    /// <summary>
    /// Find returns the default tuple when no id matches, so an unknown id yields null.
    /// </summary>
    internal static string? CampaignData(string id) => campaign.Value.Find(c => c.Info.Id == id).Data;

    // ASCII rows of a map; an unknown id falls back to greenreach.
    internal static List<string> Ascii(string? id) => (maps.Value["ascii"]![id ?? ""] ?? maps.Value["ascii"]!["greenreach"])!.AsArray().Select(n => n!.GetValue<string>()).ToList();

    public static List<Player> Factions()
    {
        // Ruler titles resolve under content.faction.<id>.ruler.
        var factions = System.Text.Json.JsonSerializer.Deserialize<List<Player>>(ReadResource("factions.json"), CoreJsonContext.Default.ListPlayer)!;
        // The file's Ruler stays when no translation key exists; the resource is reread and
        // reparsed on every call.
        foreach (var faction in factions)
            faction.Ruler = Loc.Text($"content.faction.{faction.Id}.ruler", faction.Ruler);
        return factions;
    }

    public static bool IsKonkr([NotNullWhen(true)] string? data) => data is not null && (data.StartsWith(KonkrMapPrefix, StringComparison.Ordinal) || data.StartsWith(KonkrReplayPrefix, StringComparison.Ordinal));

    // A replay decodes to the snapshot of its first step.
    public static string DecodeKonkr(string encoded)
    {
        var inflated = InflateKonkr(encoded);
        if (!encoded.StartsWith(KonkrReplayPrefix, StringComparison.Ordinal)) return inflated;
        var replay = JsonNode.Parse(inflated);
        return KonkrSnapshot(replay, (replay?["steps"] as JsonArray)?.FirstOrDefault()).ToJsonString();
    }

    internal static string InflateKonkr(string encoded)
    {
        // Picks the replay prefix when present, else the map prefix; the next check then rejects
        // input carrying neither.
        var prefix = encoded.StartsWith(KonkrReplayPrefix, StringComparison.Ordinal) ? KonkrReplayPrefix : KonkrMapPrefix;
        if (!encoded.StartsWith(prefix, StringComparison.Ordinal)) throw new RuleException("content.import.konkr_prefix");
        if (encoded.Length > 4_000_000) throw new RuleException("content.import.too_large");
        var bytes = Convert.FromBase64String(encoded[prefix.Length..]);
        var output = new List<byte>();
        for (var i = 0; i < bytes.Length; i++)
        {
            var control = bytes[i];
            if (control >> 6 != 3) { output.Add(control); continue; }
            if (i + 1 >= bytes.Length) throw new RuleException("content.import.truncated");
            // A control byte (top bits 11) followed by a byte with its top bit set is kept as a
            // literal; otherwise its low five bits give the copy count.
            if (bytes[i + 1] >> 7 == 1) { output.Add(control); continue; }
            var count = control & 31;
            int distance;
            // 110xxxxx takes a one-byte distance, 111xxxxx a two-byte big-endian one; for example,
            // 0xC3 0x05 copies 3 bytes starting 5 back.
            if (control >> 5 == 6) distance = bytes[++i];
            else
            {
                if (i + 2 >= bytes.Length) throw new RuleException("content.import.truncated_pointer");
                distance = bytes[i + 1] << 8 | bytes[i + 2];
                i += 2;
            }
            // Copying one byte at a time lets count exceed distance: distance 1 with count 4
            // repeats the last byte four times.
            if (distance <= 0 || distance > output.Count || count == 0 || output.Count + count > 16_000_000) throw new RuleException("content.import.invalid_pointer");
            for (var j = 0; j < count; j++) output.Add(output[^distance]);
        }
        // The strict decoder throws on invalid UTF-8 instead of substituting characters.
        return new System.Text.UTF8Encoding(false, true).GetString(output.ToArray());
    }

    internal static JsonObject KonkrSnapshot(JsonNode? replay, JsonNode? step)
    {
        // Deep-cloned so naming the map below leaves the replay tree unchanged; a missing step or
        // non-object snapshot throws.
        var state = step?["snapshot"]?.DeepClone() as JsonObject ?? throw new RuleException("content.import.unsupported_state");
        var map = state["map"] as JsonObject;
        if (map is not null && map["name"] is null && replay?["meta"]?["title"] is JsonValue title) map["name"] = title.DeepClone();
        return state;
    }

    // (info, map-data JSON) pairs, parsed lazily from the embedded
    // campaign/*.json in ordinal resource order.
    private static readonly Lazy<List<(MapInfo Info, string Data)>> campaign = new(() =>
        typeof(MapCatalog).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("Selmeza.Core.campaign.", StringComparison.Ordinal))
            .Order(StringComparer.Ordinal)
            .Select((name, index) =>
            {
                // Each campaign file is parsed here for rows and metadata, and again through
                // GameEngine.CreateGame as custom map data to count seats. Width comes from the
                // first row, so a file with no rows throws.
                var data = ReadResource(name["Selmeza.Core.".Length..]);
                var map = JsonNode.Parse(data)!;
                var rows = map["rows"]!.AsArray().Select(r => r!.GetValue<string>()).ToList();
                return (new MapInfo { Id = map["id"]!.GetValue<string>(), Name = map["name"]!.GetValue<string>(),
                    Description = map["intro"]?.GetValue<string>(), Kind = "authored", Ordinal = index + 1,
                    Width = rows[0].Length, Height = rows.Count,
                    PlayerCount = GameEngine.Seats(GameEngine.CreateGame(new GameOptions { Map = "custom", MapData = data })).Count }, data);
            })
            .ToList());
}
