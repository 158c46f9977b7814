using System.Globalization;

namespace Selmeza.Core;

/// <summary>
/// Small rule helpers the other GameEngine parts call.
/// </summary>
public static partial class GameEngine
{
    static bool Adjacent(Tile a, Tile b) => HexDistance(a, b) == 1;

    /// <summary>True when both tile keys name the same coordinates.</summary>
    static bool SameCoordinates(string a, string b)
    {
        static (double, double)? Parse(string id)
        {
            var parts = id.Split(',');
            return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var q)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? (q, r) : null;
        }
        return string.Equals(a, b, StringComparison.Ordinal) || Parse(a) is { } x && Parse(b) is { } y && x == y;
    }

    /// <summary>Attack power: heroes count 3, pests nothing, other units their level.</summary>
    static int UnitPower(Unit? unit) =>
        unit is null || IsPest(unit) ? 0 : unit.Type is "hero" or "unique-hero" ? 3 : unit.Level;

    /// <summary>Targets of a ready unit standing on <paramref name="from"/> inside the province.</summary>
    static List<string> LegalTargets(GameState state, Unit unit, Province province, HashSet<string> ids, string from) =>
        !IsReadyUnit(unit) ? [] :
        OrderedTiles(state).Where(t => (ids.Contains(t.Id) || Neighbors(state, t).Any(n => ids.Contains(n.Id))) &&
            QueryActionError(state, new GameAction { Type = "move", From = from, To = t.Id }, province, ids) is null).Select(t => t.Id).ToList();

    /// <summary>The defense protecting a tile, computed once per tile.</summary>
    static int ProtectingPath(GameState state, string id, HashSet<string> visited, Dictionary<string, int> memo)
    {
        if (memo.TryGetValue(id, out var known)) return known;
        visited.Add(id);
        return memo[id] = DefenseAt(state, id);
    }

    /// <summary>How much a unit raises the defense of a tile beyond its building.</summary>
    static int UnitDefenseBonus(Unit unit, string? building)
    {
        var own = UnitPower(unit);
        var walls = building is "tower" or "castle" ? 2 : building == "town" ? 1 : 0;
        return Math.Max(0, own - walls);
    }

    /// <summary>Unit counts per level in the provinces touching the tile, and their total.</summary>
    static (Dictionary<UnitType, int> Levels, int Total) ProvinceLevelsAndTotal(IEnumerable<Province> provinces, string tileId)
    {
        var levels = new Dictionary<UnitType, int>();
        foreach (var tile in provinces.SelectMany(p => p.Tiles))
            if (tile.Unit is { Level: >= 1 and <= 4 } unit && !IsPest(unit))
                levels[(UnitType)unit.Level] = levels.GetValueOrDefault((UnitType)unit.Level) + 1;
        return (levels, levels.Values.Sum());
    }

    /// <summary>The level an attacker of <paramref name="level"/> must beat: the defender's own.</summary>
    static UnitType CaptureLevel(Unit? defender, UnitType level) =>
        (UnitType)Math.Clamp(defender is null || IsPest(defender) ? 1 : defender.Level, 1, 4);

    /// <summary>Share of the attacker's units at <paramref name="level"/> strong enough to capture.</summary>
    static double CaptureChance(Unit? defender, int total, UnitType level) =>
        total <= 0 || (int)level <= (defender is null || IsPest(defender) ? 0 : defender.Level) ? 0 : Math.Min(1, (double)(int)level / 4);

    /// <summary>An ally-everyone objective holds when every living rival is allied with the first human.</summary>
    static bool ObjectiveSatisfied(GameState state, Objective objective)
    {
        var human = state.Players.Find(p => p.Kind == "human")?.Id ?? 0;
        return state.Players.Where(p => p.Id != human && IsAlive(state, p.Id)).All(p => IsAllied(state, p.Id, human));
    }

    /// <summary>A tile raiders may pass through on their way: the non-target rule of RaiderCanEnter.</summary>
    static bool CanRaidersCross(GameState state, Tile tile, int strength) => RaiderCanEnter(state, tile, strength, null!);

    /// <summary>Fallback order key of a wild pawn without source id: the objects on its tile.</summary>
    static int ObjectCount(Tile tile) => tile.Objects.Count;

    /// <summary>A wild pawn may step onto an empty, unbuilt tile without crossing a wall.</summary>
    static bool IsWildMove(GameState state, Tile from, Tile to) => IsWorldEmpty(to) && !CrossesWall(state, from, to);

    /// <summary>A tile next to a player's fleet.</summary>
    static bool TileDanger(GameState state, Tile tile) => Neighbors(state, tile).Any(n => n.Owner is not null && IsPlayerFleet(n));

    /// <summary>How much a wild pawn wants a tile: treasure draws it, nearby fleets push it away.</summary>
    static double TileGoal(GameState state, Tile tile, string type) =>
        (HasTreasure(tile) ? 10 : 0) - Neighbors(state, tile).Count(IsPlayerFleet);

    /// <summary>Puts a gift on the tile, if there is one.</summary>
    static void AddPresent(GameState state, Tile? tile)
    {
        if (tile is null) return;
        tile.Objects.Add(new MapObject { Type = "present", SourceId = AllocatePawnId(state), Loot = PirateSettleRounds });
    }
}
