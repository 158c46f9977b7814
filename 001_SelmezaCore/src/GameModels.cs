/*
 * Mutable models for game setup, client actions, map tiles, units, map objects, players,
 * relationships and objectives, read and written with System.Text.Json. The Copy methods give a
 * copy whose nested mutable parts (unit, object list, extension data, persona, personality map)
 * are duplicated, so a copied tile or player can change without altering its source. Tile also
 * memoizes its neighbour keys and checks that memo against its current coordinates before reuse.
 */
using System.Text.Json.Serialization;

namespace Selmeza.Core;

public sealed class GameOptions
{
    public string? Seed { get; set; }
    public string? Map { get; set; }
    public string? MapData { get; set; }
    public List<int>? Humans { get; set; }
    public string? PlayerName { get; set; }
    public int PlayerCount { get; set; }
    public List<int?>? Teams { get; set; }

    public string? TurnOrderSeed { get; set; }
    public string? Size { get; set; }
    public int ForestPercent { get; set; }
    public string? Difficulty { get; set; }
    public int? BotCount { get; set; }
    public int TownsPerFaction { get; set; }
    public bool ScatteredClaims { get; set; }
    public bool IonStorms { get; set; }
    public bool StellarHarvesters { get; set; }
    public bool Cargo { get; set; }
    public bool VoidRaids { get; set; }
}

/// <summary>
/// One client action; Type defaults to ending the turn.
/// </summary>
public sealed class GameAction
{
    public string Type { get; set; } = "endTurn";
    public string? From { get; set; }
    public string? To { get; set; }
    public string? ProvinceId { get; set; }
    public int Level { get; set; }
    public int? Player { get; set; }
}

public sealed class Unit
{
    public int Level { get; set; }
    public bool Moved { get; set; }
    public string? Type { get; set; }
    public int? SourceId { get; set; }
    public string? Name { get; set; }
    public int? Age { get; set; }
    public int? Raid { get; set; }
    public string? Target { get; set; }
    public int? DisguiseSource { get; set; }

    /// <summary>
    /// Every member is a value type, nullable value type or string, so a memberwise clone already
    /// yields a copy whose edits never reach the source.
    /// </summary>
    public Unit Copy() => (Unit)MemberwiseClone();
}

/// <summary>
/// One map object. Fields the model does not name survive a round trip
/// untouched through Extra.
/// </summary>
public sealed class MapObject
{
    public string Type { get; set; } = "present";
    public int? Id { get; set; }
    public int? SourceId { get; set; }
    public int? Hex { get; set; }
    public int? Count { get; set; }
    public int? Loot { get; set; }
    public int? PurchasedBy { get; set; }
    public string? Name { get; set; }
    public bool Generated { get; set; }

    /// <summary>
    /// Any JSON property with no matching member is collected here on read under its original name
    /// and written back on write.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement> Extra { get; set; } = new();

    public MapObject Copy()
    {
        var copy = (MapObject)MemberwiseClone();
        // MemberwiseClone shares the dictionary reference; a new dictionary keeps keys added to or
        // removed from the copy out of the original.
        copy.Extra = new Dictionary<string, System.Text.Json.JsonElement>(Extra);
        return copy;
    }
}

public sealed class Tile
{
    public string Id { get; set; } = "";
    public double Q { get; set; }
    public double R { get; set; }
    public string Terrain { get; set; } = "grass";
    public int? Owner { get; set; }
    public string? Building { get; set; }
    public string? Feature { get; set; }
    public int Gold { get; set; }
    public int Mana { get; set; }
    public int? TimerPhase { get; set; }
    public Unit? Unit { get; set; }
    public int Variation { get; set; }

    public int? InitialClaimOwner { get; set; }

    public int? BuildingSourceId { get; set; }

    public int? FeatureSourceId { get; set; }

    // Imported-map source provenance: source hex number, source region id,
    // and the source region name.
    public int? SourceHex { get; set; }
    public int? SourceRegionId { get; set; }
    public string? SourceRegionName { get; set; }

    public Tile Copy()
    {
        // MemberwiseClone shares Unit and the Objects list with the source; the next two lines
        // replace both with copies, so editing a unit or object on one tile leaves the other
        // untouched. The neighbour memo stays shared, and it is checked against the copy's own Q
        // and R before use.
        var copy = (Tile)MemberwiseClone();
        copy.Unit = Unit?.Copy();
        copy.Objects = Objects.Select(o => o.Copy()).ToList();
        return copy;
    }

    public List<MapObject> Objects { get; set; } = new();

    internal string[] NeighborKeys
    {
        get
        {
            // Exact comparison of the stored coordinates: a tile cached at Q=2, R=3 and then moved
            // to Q=4 fails the check and rebuilds its keys.
            if (neighborCache is { } cache && cache.Q == Q && cache.R == R) return cache.Keys;
            // One key per entry of GameEngine.Directions: Q and R are offset by that entry's pair
            // and formatted with GameEngine.TileKey.
            var keys = GameEngine.Directions.Select(d => GameEngine.TileKey(Q + d.Item1, R + d.Item2)).ToArray();
            neighborCache = new(Q, R, keys);
            return keys;
        }
    }

    private NeighborCache? neighborCache;

    // Q/R are settable, so the memo records the coordinates it was derived
    // from; a tile mutated later recomputes rather than returning stale
    // adjacency.
    private sealed record NeighborCache(double Q, double R, string[] Keys);
}

public sealed class Player
{
    public int Id { get; set; }
    public string Name { get; set; } = "Commander";
    public string Ruler { get; set; } = "Deep-space command";
    public string Color { get; set; } = "#65d8ad";
    public string Dark { get; set; } = "#355c59";
    public string Kind { get; set; } = "bot";
    public int? Team { get; set; }

    public int? SourceFactionId { get; set; }
    public string? SourceController { get; set; }

    public System.Text.Json.Nodes.JsonNode? Persona { get; set; }

    public Dictionary<string, double>? AiPersonality { get; set; }

    public Player Copy()
    {
        var copy = (Player)MemberwiseClone();
        // DeepClone gives the copy its own JSON tree, and a fresh dictionary separates the
        // personality weights; null stays null in both cases.
        copy.Persona = Persona?.DeepClone();
        copy.AiPersonality = AiPersonality is null ? null : new Dictionary<string, double>(AiPersonality);
        return copy;
    }
}

public sealed class Relationship
{
    public double? Score { get; set; }
    public double Credit { get; set; }
    public double Approval { get; set; }
    public double Attrition { get; set; }
    public bool Allied { get; set; }
    public string? LastEvent { get; set; }

    public int? LastAttackTurn { get; set; }

    public int? LastPeaceTurn { get; set; }

    public int? LastCommonEnemyTurn { get; set; }

    /// <summary>
    /// Every member is a value type, nullable value type or string, so a memberwise clone is a full
    /// copy.
    /// </summary>
    public Relationship Copy() => (Relationship)MemberwiseClone();
}

public sealed class Objective
{
    public string Type { get; set; } = "eliminate-rivals";
    public int? PawnId { get; set; }
    public int? FactionId { get; set; }
    public string? Description { get; set; }
    public int? Turn { get; set; }
    public List<string> Towns { get; set; } = [];
    public bool Anywhere { get; set; }
    public int? Owner { get; set; }
    public List<string> Escape { get; set; } = [];
}
