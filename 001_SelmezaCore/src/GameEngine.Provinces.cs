/*
 * Computes province-level facts for a hex-tile game: tile defense, connected provinces of owned
 * passable tiles with their income, upkeep and gold, and per-player totals. GetProvinces does the
 * central work with a flood fill over OrderedTiles, and ProvinceAt, PlayerStats,
 * NormalizeProvinces and LegalDeployments all build on it. The legal-target queries run
 * ValidateAction for each candidate tile, pass in a precomputed province and id set, and turn an
 * InvalidOperationException into a message. Other helpers log journal entries, spend town gold,
 * allocate pawn ids and diff two states into an event.
 */
using System.Collections;
using System.Globalization;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Selmeza.Core;

using Modifiers = Dictionary<string, bool>;
using Balance = Dictionary<string, int>;

public static partial class GameEngine
{
    /// <summary>
    /// Checks run in order: a refuge, spawner or forest gives 99, a camp or haunted town gives 1,
    /// and a hero gives 3. Otherwise the result is the larger of the unit level (0 with no unit)
    /// and the building defense, so a level 2 unit on a building of defense 1 gives 2.
    /// </summary>
    private static int LocalDefense(GameState state, Tile tile)
        => tile.Building is "refuge" or "spawner" || tile.Terrain == "forest" ? 99 : tile.Building is "camp" or "haunted-town" ? 1 : UnitType(state, tile.Unit) is "hero" or "unique-hero" ? 3 : Math.Max(tile.Unit?.Level ?? 0, BuildingDefense(tile));
    /// <summary>
    /// Buildings listed in Features count as features and do not block placement.
    /// </summary>
    internal static bool BlocksPlacement(Tile tile) => tile.Building is not null && !Features.Contains(tile.Building);
    /// <summary>
    /// An explicit Feature wins, and a feature-type building is the fallback.
    /// </summary>
    internal static string? TileFeature(Tile tile) => tile.Feature ?? (tile.Building is not null && Features.Contains(tile.Building) ? tile.Building : null);
    internal static bool IsHeavy(Unit unit) => unit.Level >= 3 || unit.Type is "knight" or "hero" or "dread-knight";
    public static bool IsPest(Unit? unit) => unit?.Type is not null && Pests.Contains(unit.Type);
    internal static bool HasTreasure(Tile tile) => tile.Objects.Any(o => o.Type is "present" or "chest");
    /// <summary>
    /// Units merge only at the same level below 4 and with the same resolved type. Under Konkr
    /// rules, only villagers, pikemen and knights can merge.
    /// </summary>
    private static bool CanMerge(GameState s, Unit a, Unit b) => a.Level == b.Level && a.Level < 4 && UnitType(s, a) == UnitType(s, b) && (!UsesKonkrRules(s) || UnitType(s, a) is "villager" or "pikeman" or "knight");
    /// <summary>
    /// Upkeep is zero for no unit, unique heroes, dread knights, pests and any level outside 1 to
    /// 4.
    /// </summary>
    internal static int UnitUpkeep(GameState state, Unit? unit) => unit is null || unit.Type is "unique-hero" or "dread-knight" || IsPest(unit) ? 0 : unit.Level is >= 1 and <= 4 ? UnitProfile(state, unit.Level).Upkeep : 0;

    /// <summary>
    /// Each owned, passable tile with a nonzero building defense projects that strength onto itself
    /// and its same-owner passable neighbours, leaving out swamp under Konkr or void rules. Where
    /// projections overlap, the larger one is kept, so towers of strength 2 and 1 next to each
    /// other give 2.
    /// </summary>
    public static Dictionary<string, int> FortifiedTiles(GameState state)
    {
        Dictionary<string, int> result = new(StringComparer.Ordinal);
        foreach (Tile source in OrderedTiles(state))
        {
            int strength = BuildingDefense(source);
            if (strength == 0 || source.Owner is null || !IsPassable(source))
                continue;
            foreach (Tile tile in new[] { source }.Concat(Neighbors(state, source)))
                if (tile.Owner == source.Owner && IsPassable(tile) && (!(UsesKonkrRules(state) || VoidActive(state)) || tile.Terrain != "swamp"))
                    result[tile.Id] = Math.Max(result.GetValueOrDefault(tile.Id), strength);
        }
        return result;
    }
    public static int DefenseAt(GameState state, string id)
    {
        // Unknown or impassable tiles have no defense.
        if (!state.Tiles.TryGetValue(id, out Tile? tile) || !IsPassable(tile)) return 0;
        // Unowned tiles get no help from neighbours.
        if (tile.Owner is null) return LocalDefense(state, tile);
        int best = LocalDefense(state, tile);
        // Neighbours add only their unit level (3 for heroes, nothing for pests) or their building
        // defense, not LocalDefense, so a neighbouring forest does not lend 99.
        foreach (Tile n in Neighbors(state, tile).Where(t => t.Owner == tile.Owner && IsPassable(t)))
        {
            int u = n.Unit is not null && !IsPest(n.Unit) ? (UnitType(state, n.Unit) is "hero" or "unique-hero" ? 3 : n.Unit.Level) : 0;
            best = Math.Max(best, Math.Max(u, BuildingDefense(n)));
        }
        return best;
    }

    /// <summary>
    /// With no explicit turn order, player list order is used.
    /// </summary>
    public static List<int> TurnOrderFor(GameState state)
        => state.TurnOrder ?? state.Players.Select(p => p.Id).ToList();
    public static List<Province> GetProvinces(GameState state, int? owner = null)
    {
        List<Province> provinces = new();
        HashSet<string> visited = new(StringComparer.Ordinal);
        foreach (Tile start in OrderedTiles(state))
        {
            // The visited.Add call comes last, so a tile is marked only when it starts a province.
            // Neighbours are marked when pushed, which keeps any tile from being collected twice.
            if (start.Owner is null || !IsPassable(start) || (owner is not null && start.Owner != owner) || !visited.Add(start.Id)) continue;
            Stack<Tile> stack = new([start]); List<Tile> tiles = new();
            while (stack.TryPop(out Tile? tile))
            {
                tiles.Add(tile);
                foreach (Tile n in Neighbors(state, tile))
                    if (n.Owner == start.Owner && IsPassable(n) && visited.Add(n.Id)) stack.Push(n);
            }
            List<Tile> towns = tiles.Where(t => t.Building == "town").ToList();
            int income = tiles.Sum(t => TileIncome(state, t));
            // The Id is the first town met in traversal order, or the start tile if there is none.
            // A townless province reports zero income, and each tower adds 2 upkeep on top of unit
            // upkeep.
            provinces.Add(new Province
            {
                Id = towns.FirstOrDefault()?.Id ?? tiles[0].Id, Owner = start.Owner.Value, Tiles = tiles, Towns = towns,
                Income = towns.Count > 0 ? income : 0, Upkeep = tiles.Sum(t => UnitUpkeep(state, t.Unit) + (t.Building == "tower" ? 2 : 0)),
                Gold = towns.Sum(t => t.Gold)
            });
        }
        return provinces;
    }
    public static Province? ProvinceAt(GameState state, string id)
        => state.Tiles.TryGetValue(id, out Tile? tile) && tile.Owner is not null ? GetProvinces(state, tile.Owner).Find(p => p.Tiles.Any(t => t.Id == id)) : null;
    private static int TileIncome(GameState state, Tile tile)
    {
        if (IsPest(tile.Unit)) return 0;
        // Under Konkr rules, forest, swamp, refuge and spawner tiles earn 0, a gold mine earns 8
        // and every other tile earns 1.
        if (UsesKonkrRules(state)) return tile.Terrain is "forest" or "swamp" || tile.Building is "refuge" or "spawner" ? 0 : TileFeature(tile) == "gold-mine" ? 8 : 1;
        // Otherwise grass earns 1 and a gold mine adds 3, so a gold mine on grass earns 4.
        return (tile.Terrain == "grass" ? 1 : 0) + (TileFeature(tile) == "gold-mine" ? 3 : 0);
    }
    public static PlayerStatistics PlayerStats(GameState state, int owner, List<Province>? provinces = null)
    {
        // Only provinces with a town count. Callers may pass a province list they already have,
        // and the owner filter drops provinces that belong to others.
        List<Province> own = (provinces ?? GetProvinces(state, owner)).Where(p => p.Owner == owner && p.Towns.Count > 0).ToList();
        return new PlayerStatistics {
            Land = own.Sum(p => p.Tiles.Count), Gold = own.Sum(p => p.Gold), Income = own.Sum(p => p.Income), Upkeep = own.Sum(p => p.Upkeep),
            Units = own.Sum(p => p.Tiles.Count(t => t.Unit is not null)), Towns = own.Sum(p => p.Towns.Count), Provinces = own.Count
        };
    }

    internal static void Require(bool condition, string key, params object[] args) { if (!condition) throw new RuleException(key, args); }
    internal static void AddLog(GameState state, string text, int? player = null, bool neutral = false)
        => state.Log.Add(new JournalEntry { Text = text, Player = neutral ? null : player ?? state.ActivePlayer, Round = state.Round });
    internal static void AddLog(GameState state, string key, object[] args, int? player = null, bool neutral = false)
        => state.Log.Add(new JournalEntry { Key = key, Args = args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToList(), Text = Loc.T(key, args),
            Player = neutral ? null : player ?? state.ActivePlayer, Round = state.Round });
    internal static string FactionName(GameState state, int? id) => PlayerFor(state, id)?.Name ?? Loc.T("rules.faction.wilds");
    internal static Tile? NearestTown(Province? province, Tile tile)
        => province?.Towns.OrderBy(t => HexDistance(t, tile)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
    internal static bool SpendProvinceGold(Province province, int amount, Tile? origin = null)
    {
        // Towns are drained nearest-first from the origin, or from the first province tile if no
        // origin is given. Towns with 3 and 5 gold paying 6 give 3, then 3, leaving 2 and
        // returning true. If the towns hold too little, false is returned, and the gold already
        // deducted stays deducted.
        foreach (Tile town in province.Towns.OrderBy(t => HexDistance(t, origin ?? province.Tiles[0])).ThenBy(t => t.Id, StringComparer.Ordinal))
        { int cost = Math.Min(town.Gold, amount); town.Gold -= cost; amount -= cost; if (amount == 0) break; }
        return amount == 0;
    }
    /// <summary>
    /// Post-increment returns the current id and advances the counter.
    /// </summary>
    internal static int AllocatePawnId(GameState state) => state.Rules.NextPawnId++;
    internal static void ReplaceWithWildPawn(GameState state, Tile tile, string type) => tile.Unit = new Unit { Level = 0, Type = type, SourceId = AllocatePawnId(state) };
    internal static void NormalizeProvinces(GameState state)
    {
        // Under Konkr rules, provinces are left unchanged.
        if (UsesKonkrRules(state)) return;
        foreach (Province province in GetProvinces(state))
        {
            // A townless province whose tiles all still match their initial claim and hold no
            // units is skipped. Every other province has its initial-claim markers cleared.
            if (province.Towns.Count == 0 && province.Tiles.All(t => t.InitialClaimOwner == t.Owner && t.Unit is null)) continue;
            foreach (Tile tile in province.Tiles) tile.InitialClaimOwner = null;
            if (province.Towns.Count > 0) continue;
            // Townless provinces lose their buildings and stored gold.
            foreach (Tile tile in province.Tiles) { tile.Building = null; tile.Gold = 0; }
        }
    }

    public static string? ActionError(GameState state, int player, GameAction action)
    {
        // A null result means the action is legal for that player.
        try { ValidateAction(state, player, action, null, null); return null; }
        catch (InvalidOperationException error) { return error.Message; }
    }
    private static string? QueryActionError(GameState state, GameAction action, Province province, HashSet<string> ids)
    {
        // Supplying the province and id set spares ValidateAction from recomputing them for each
        // candidate.
        try { ValidateAction(state, state.ActivePlayer, action, province, ids); return null; }
        catch (InvalidOperationException error) { return error.Message; }
    }

    public static List<string> LegalTargets(GameState state, string from) => LegalTargets(state, from, ProvinceAt(state, from));
    internal static List<string> LegalTargets(GameState state, string from, Province? province)
    {
        if (province is null) return new List<string>();
        HashSet<string> ids = province.Tiles.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        // Candidates are the province tiles plus their neighbours. Results keep OrderedTiles
        // order.
        HashSet<string> candidates = province.Tiles.SelectMany(t => new[] { t }.Concat(Neighbors(state, t))).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        return OrderedTiles(state).Where(t => candidates.Contains(t.Id) && QueryActionError(state, new GameAction { Type = "move", From = from, To = t.Id }, province, ids) is null).Select(t => t.Id).ToList();
    }
    public static List<string> LegalDeployments(GameState state, string provinceId, int level, string type = "recruit") => LegalDeployments(state, provinceId, level, type, GetProvinces(state, state.ActivePlayer));
    internal static List<string> LegalDeployments(GameState state, string provinceId, int level, string type, List<Province> provinces)
    {
        Province? province = provinces.Find(p => p.Owner == state.ActivePlayer && p.Id == provinceId);
        // For an unknown province or another action type, every tile is tested through the full
        // ActionError path.
        if (province is null || type is not ("recruit" or "tower" or "town" or "present" or "dread")) return OrderedTiles(state).Where(t => ActionError(state, state.ActivePlayer, new GameAction { Type = type, To = t.Id, ProvinceId = provinceId, Level = level }) is null).Select(t => t.Id).ToList();
        HashSet<string> ids = province.Tiles.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        HashSet<string> candidates = province.Tiles.SelectMany(t => new[] { t }.Concat(Neighbors(state, t))).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        return OrderedTiles(state).Where(t => candidates.Contains(t.Id) && QueryActionError(state, new GameAction { Type = type, To = t.Id, ProvinceId = provinceId, Level = level }, province, ids) is null).Select(t => t.Id).ToList();
    }
    public static List<GameEvent> EventsBetween(GameState before, GameState after, GameAction? action = null) => EventsBetween(before, after, action, null);
    internal static List<GameEvent> EventsBetween(GameState before, GameState after, GameAction? action, List<string>? changedTileIds)
    {
        // A tile counts as changed if it is new in the after state or differs in its JSON. Tiles
        // present only in the before state are not listed.
        List<string> changed = changedTileIds ?? OrderedTiles(after).Where(t => !before.Tiles.TryGetValue(t.Id, out Tile? old) || !TileEqual(old, t)).Select(t => t.Id).ToList();
        int common = 0;
        while (common < before.Log.Count && common < after.Log.Count && before.Log[common].Text == after.Log[common].Text && before.Log[common].Round == after.Log[common].Round && before.Log[common].Player == after.Log[common].Player) common++;
        // With no action given, a changed TurnId marks the event as endTurn.
        return new List<GameEvent> { new() { Type = action?.Type ?? (before.TurnId != after.TurnId ? "endTurn" : "action"), Player = action?.Player ?? before.ActivePlayer, TurnId = before.TurnId, Action = action ?? after.LastAction, ChangedTiles = changed, Journal = after.Log.Skip(common).ToList() } };
    }
    /// <summary>
    /// Tiles are compared by their serialized JSON form.
    /// </summary>
    internal static bool TileEqual(Tile a, Tile b) => JsonSerializer.Serialize(a, CoreJsonContext.Default.Tile) == JsonSerializer.Serialize(b, CoreJsonContext.Default.Tile);
    public static GameState CreateGame(GameOptions? options = null) => CreateGame(options, null);
}
