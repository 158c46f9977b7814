using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selmeza.Core;

namespace Selmeza.Native;

/// <summary>
/// Maps as files: a generated map written out as a chart, and a chart, map document or replay
/// file read back in as the options that start a game on it.
/// </summary>
public static class MapExchange
{
    /// <summary>
    /// The map these generator options make, as a <c>conqmap.v1</c> chart that carries its seed,
    /// forest share and faction count, so the game reads it back as the same generated map.
    /// </summary>
    public static string Export(GameOptions options)
    {
        var map = ProceduralMaps.Generate(new GameOptions
        {
            Seed = options.Seed, Size = options.Size, PlayerCount = Math.Clamp(options.PlayerCount, 2, GameEngine.MaxPlayers),
            ForestPercent = options.ForestPercent, TownsPerFaction = options.TownsPerFaction, ScatteredClaims = options.ScatteredClaims,
            IonStorms = options.IonStorms, StellarHarvesters = options.StellarHarvesters, Cargo = options.Cargo,
        });
        return new JsonObject
        {
            ["format"] = "conqmap.v1",
            ["id"] = MapModel.Slug(map.Name),
            ["name"] = map.Name,
            ["seed"] = map.Seed,
            ["playerCount"] = map.PlayerCount,
            ["forestPercent"] = map.ForestPercent,
            ["rows"] = new JsonArray(map.Rows.Select(row => (JsonNode)row).ToArray()),
            ["objects"] = CoreJson.MapObjects(map),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Options for a game on an imported file: a replay (selmeza or konkr), a konkr map, a chart or
    /// map document, or plain map rows. The game's own rules refuse a malformed map when it
    /// starts; a JSON file that cannot be read at all is refused here.
    /// </summary>
    public static GameOptions Import(string text, string name)
    {
        text = text.Trim();
        string seed = null;
        if (text.StartsWith('{'))
        {
            try { seed = (JsonNode.Parse(text) as JsonObject)?["seed"] is JsonValue value && value.TryGetValue(out string s) ? s : null; }
            catch (JsonException) { throw new FormatException(Loc.T("content.chart.unreadable")); }
        }
        if (text.Length == 0) throw new FormatException(Loc.T("content.chart.unreadable"));
        return new GameOptions { Map = "custom", MapData = text, Seed = seed ?? name };
    }
}
