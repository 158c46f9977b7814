/*
 * Resolves what happens when a player takes a tile, and tracks the diplomatic and victory results.
 * ResolveCapture is the main path: it takes the tile's gold, lets the defeated unit try to
 * retreat, records defeated pawns and aggression, and clears buildings. It then transfers
 * ownership, regroups provinces, rebalances dread knights against charged towns and collects
 * presents and chests. Relationships live in state.Diplomacy, keyed by the viewing player and then
 * the viewed one. RelationshipScore derives a score, Relation stores it, and ChangeRelationship
 * shifts it and forms or breaks alliances. UpdateWinner checks defeat conditions before win
 * conditions.
 */
using System.Text.Json;
using System.Globalization;
namespace Selmeza.Core;

public static partial class GameEngine
{
    /// <summary>
    /// Runs on each of the owner's current provinces that still holds any tile from the pre-capture
    /// province, since the capture may have split it. In each one, dread knights are paired with
    /// towns whose mana is above 6.
    /// </summary>
    static void ReconcileDreadPower(GameState state, int owner, List<string> originalIds, Tile origin)
    {
        var original = originalIds.ToHashSet(StringComparer.Ordinal);
        foreach (var province in GetProvinces(state, owner).Where(p => p.Tiles.Any(t => original.Contains(t.Id))))
        {
            // Both lists put the tiles nearest the captured tile first, with the id as a tiebreak,
            // so those are the first to be removed and the result is deterministic.
            var dread = province.Tiles.Where(t => t.Unit?.Type == "dread-knight").OrderBy(t => HexDistance(t, origin)).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
            var chargedTowns = province.Towns.Where(t => t.Mana > 6).OrderBy(t => HexDistance(t, origin)).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
            // After both loops the two lists are equal in length; e.g. 3 knights and 1 town turns
            // the 2 nearest knights into zombies.
            while (dread.Count > chargedTowns.Count) { ReplaceWithWildPawn(state, dread[0], "zombie"); dread.RemoveAt(0); }
            // Each surplus town loses 7 mana, clamped at 0, so a town at 10 drops to 3 and no
            // longer counts as one above 6.
            while (chargedTowns.Count > dread.Count) { chargedTowns[0].Mana = Math.Max(0, chargedTowns[0].Mana - 7); chargedTowns.RemoveAt(0); }
        }
    }
    /// <summary>
    /// Pays out present and chest objects to the nearest town of the tile's province. Worked
    /// example: with bonus 3, one chest with Loot 5 and 2 loose gold on a plain tile, the town
    /// gains 3 + 5 + 2 = 10.
    /// </summary>
    static void CollectImportedObjects(GameState state, Tile tile, int player, int bonus = 0)
    {
        // Outside konkr rules the method does nothing unless HasTreasure(tile) holds; the bonus is
        // not paid in that case either.
        if (!UsesKonkrRules(state) && !HasTreasure(tile)) return;
        var amount = bonus; var looseGold = tile.Building is "town" or "camp" or "haunted-town" ? 0 : tile.Gold; var collected = false; var remaining = new List<MapObject>();
        foreach (var entry in tile.Objects)
        {
            // A present without Loot is worth PirateSettleRounds and a chest without Loot is worth
            // 0. Each collected object also marks its source pawn as defeated by the collector.
            if (entry.Type is "present" or "chest") { amount += entry.Loot ?? (entry.Type == "present" ? PirateSettleRounds : 0); collected = true; AddLog(state, "rules.log.cargo_collected", new object[] { FactionName(state, player) }, player, false); RecordDefeatedPawn(state, entry.SourceId, player); }
            else remaining.Add(entry);
        }
        tile.Objects = remaining;
        // Loose gold is swept up only when at least one object was collected.
        if (collected && looseGold != 0) { amount += looseGold; tile.Gold = 0; }
        // When NearestTown yields null, the amount is not credited, although the objects were
        // already taken off the tile.
        if (amount > 0 && NearestTown(ProvinceAt(state, tile.Id), tile) is { } town) town.Gold += amount;
    }
    /// <summary>
    /// Returns true when the defeated unit was copied to another tile. tile.Unit itself is left as
    /// it is, and because it is still set, the captured tile is never a candidate.
    /// </summary>
    static bool RetreatUnit(GameState state, Tile tile, int? oldOwner, Tile? attackerFrom = null)
    {
        if (tile.Unit == null || oldOwner == null) return false;
        var unit = tile.Unit; var walls = FortifiedTiles(state);
        // A bunny always tries to retreat and a pest never does. Any other unit retreats only with
        // the always-retreat plugin, or under konkr rules when it stands on a fortified tile.
        if (unit.Type != "bunny" && (IsPest(unit) || (!HasPlugin(state, "always-retreat") && (!UsesKonkrRules(state) || !walls.ContainsKey(tile.Id)))))
            return false;
        var province = ProvinceAt(state, tile.Id);
        if (province == null) return false;
        IEnumerable<Tile> candidates;
        // With always-retreat, any empty tile of the province can take the unit. Tiles are ranked
        // by distance from the attacker's origin, or from the captured tile when that is null.
        if (HasPlugin(state, "always-retreat") && !IsPest(unit))
        {
            var tiles = province.Tiles.Where(t => t.Unit == null && TileFeature(t) != "tree").ToList();
            // When every empty tile has a tree, trees are allowed instead of giving up.
            if (tiles.Count == 0) tiles = province.Tiles.Where(t => t.Unit == null).ToList();
            candidates = tiles.OrderBy(t => HexDistance(t, attackerFrom ?? tile))
                .ThenBy(t => t.Id, StringComparer.Ordinal);
        }
        else
        {
            // Without the plugin, only adjacent empty tiles still owned by the old owner qualify.
            // Fortified tiles come first, then the lowest id.
            candidates = Neighbors(state, tile).Where(t => t.Unit == null && t.Owner == oldOwner)
                .OrderByDescending(t => walls.ContainsKey(t.Id) ? 1 : 0)
                .ThenBy(t => t.Id, StringComparer.Ordinal);
        }
        var retreat = candidates.FirstOrDefault();
        if (retreat == null) return false;
        retreat.Unit = unit.Copy();
        return true;
    }
    /// <summary>
    /// The order of steps matters here. ProvinceAt and RetreatUnit run while the tile still belongs
    /// to oldOwner, so they see the victim's province. NormalizeProvinces runs after the owner
    /// changes, so the payouts below look up the attacker's new province.
    /// </summary>
    static void ResolveCapture(GameState state, Tile tile, int player, int? oldOwner, Unit? defeatedUnit, Tile? attackerFrom = null)
    {
        // A neutral tile (oldOwner null) has no victim province, so victimIds is empty.
        var province = oldOwner == null ? null : ProvinceAt(state, tile.Id);
        var victimIds = province?.Tiles.Select(t => t.Id).ToList() ?? new List<string>();
        var building = tile.Building;
        // Under konkr rules all tile gold is captured; otherwise only gold on a town or camp is.
        var capturedGold = UsesKonkrRules(state) || building is "town" or "camp" ? tile.Gold : 0;
        tile.Gold -= capturedGold;
        // Mana is collected only when an undead faction loses a zombie or ladder-zombie.
        if (defeatedUnit?.Type is "zombie" or "ladder-zombie" && IsUndeadFaction(state, oldOwner))
            CollectMana(state, tile);
        // True when a defeated unit exists and could not retreat, i.e. the unit was destroyed.
        var destroyed = defeatedUnit != null && !RetreatUnit(state, tile, oldOwner, attackerFrom);
        if (destroyed && defeatedUnit is { }) RecordDefeatedPawn(state, defeatedUnit.SourceId, player);
        // Aggression is recorded only when the victim's province had at least one town; a null
        // province skips it.
        if (province?.Towns.Count > 0) RecordAggression(state, player, oldOwner, building);
        if (building != null)
        {
            RecordDefeatedPawn(state, tile.BuildingSourceId, player);
            tile.Building = null; tile.BuildingSourceId = null;
            if (UsesKonkrRules(state) && building == "town" && HasPlugin(state, "capture-towns"))
            { tile.Feature = "town-ruins"; tile.FeatureSourceId = AllocatePawnId(state); }
            if (VoidActive(state) && building == "haunted-town") { tile.Feature = "town-ruins"; tile.FeatureSourceId = AllocatePawnId(state); tile.Mana = 0; AddLog(state, "rules.log.void.derelict_cleared", new object[] { FactionName(state, player) }, player, false); }
        }
        if (VoidActive(state) && destroyed && IsTitan(defeatedUnit) && oldOwner is null)
            AddLog(state, "rules.log.void.titan_destroyed", new object[] { FactionName(state, player) }, player, false);
        // Under konkr rules a captured tile loses all its mana.
        if (UsesKonkrRules(state) && tile.Mana > 0) tile.Mana = 0;
        // NormalizeProvinces must follow the owner change, so that ProvinceAt and GetProvinces
        // below see the new province layout.
        tile.Owner = player; if (tile.Terrain == "grave") tile.Terrain = "grass"; NormalizeProvinces(state);
        // Outside konkr rules the captured gold goes straight to the attacker's nearest town.
        if (!UsesKonkrRules(state) && capturedGold != 0 && NearestTown(ProvinceAt(state, tile.Id), tile) is { } town)
            town.Gold += capturedGold;
        // For an undead victim under konkr rules, dread power is rebalanced when a town fell or a
        // dread knight was destroyed. It is also rebalanced when the old province is now spread
        // over zero or several of the victim's provinces.
        if (UsesKonkrRules(state) && oldOwner is { } old && IsUndeadFaction(state, old)
            && (building == "town" || (destroyed && defeatedUnit?.Type == "dread-knight") ||
            GetProvinces(state, old).Count(p => p.Tiles.Any(t => victimIds.Contains(t.Id))) != 1))
            ReconcileDreadPower(state, old, victimIds, tile);
        // capturedGold is passed as the bonus only under konkr rules, since otherwise it was
        // already paid above.
        CollectImportedObjects(state, tile, player, (UsesKonkrRules(state) ? capturedGold : 0) + (destroyed && defeatedUnit?.Type == "bunny" ? PirateSettleRounds : 0));
        if (building == "camp") AddLog(state, "rules.log.pirate_base_cleared", new object[] { FactionName(state, player), capturedGold }, player, false);
        // Counts conquests per player for the current turn, starting from 0 for a missing entry.
        state.TurnConquests[player] = state.TurnConquests.GetValueOrDefault(player) + 1;
    }
    /// <summary>
    /// A player is alive while not surrendered and owning a passable town tile. While the void is
    /// active, a tile with town ruins also counts.
    /// </summary>
    public static bool IsAlive(GameState state, int id) =>
        !state.Surrendered.GetValueOrDefault(id) &&
        OrderedTiles(state).Any(t => t.Owner == id && IsPassable(t) && (t.Building == "town" || (VoidActive(state) && TileFeature(t) == "town-ruins")));
    /// <summary>
    /// Ids with no matching player are never defeated. With pick-landing-spot, a player who holds
    /// no towns counts as defeated only after landing.
    /// </summary>
    public static bool IsDefeated(GameState state, int id) => PlayerFor(state, id) != null &&
        (state.Surrendered.GetValueOrDefault(id) || (!IsAlive(state, id) &&
        (!HasPlugin(state, "pick-landing-spot") || state.Rules.LandedPlayers.GetValueOrDefault(id))));
    public static List<int> Seats(GameState state) => state.Players.Where(p => !IsDefeated(state, p.Id)).Select(p => p.Id).ToList();
    /// <summary>
    /// False when either player is missing or the first has no team.
    /// </summary>
    public static bool IsTeammate(GameState state, int? a, int? b) => PlayerFor(state, a)?.Team is { } team && PlayerFor(state, b)?.Team == team;
    public static bool HasWon(GameState state, int player) => state.Winner is { } w && (w == player || IsTeammate(state, w, player));
    /// <summary>
    /// Hostility of 0.25 or less means a score of at least 50, and both directions must meet it.
    /// Scores of 60 and 50 make an alliance; 60 and 40 do not.
    /// </summary>
    public static bool IsAllied(GameState state, int? a, int? b) => a == b || IsTeammate(state, a, b) ||
                                                                    (DiplomaticHostility(state, a, b) <= 0.25 && DiplomaticHostility(state, b, a) <= 0.25);
    /// <summary>
    /// Precedence: self or teammate gives 100, then a stored Score clamped to ±100, then an
    /// explicit alliance gives 100, then a value built from credit and attrition. Example: Credit
    /// 0.1, trust 1 and Attrition 12 give a penalty of 6, so 40 − 12 = 28.
    /// </summary>
    public static double RelationshipScore(GameState state, int? from, int? to)
    {
        if (from == to || IsTeammate(state, from, to)) return 100;
        var explicitTie = from is { } f && to is { } t ? state.Diplomacy.GetValueOrDefault(f)?.GetValueOrDefault(t) : null;
        if (explicitTie?.Score is { } raw) return Math.Clamp(raw, -100, 100);
        if (explicitTie?.Allied == true) return 100;
        // Trust comes from the viewer's "honorable" personality weight and defaults to 1.
        var trust = PlayerFor(state, from)?.AiPersonality?.GetValueOrDefault("honorable", 1) ?? 1;
        var attrition = explicitTie?.Attrition ?? 0;
        var attritionPenalty = attrition > 5 ? Math.Min(100, attrition / 2) : 0;
        return Math.Clamp(400 * (explicitTie?.Credit ?? 0) * trust - 2 * attritionPenalty, -100, 100);
    }
    /// <summary>
    /// Maps a score of 100 to 0, 0 to 0.5 and −100 to 1.
    /// </summary>
    public static double DiplomaticHostility(GameState state, int? from, int? to) => (100 - RelationshipScore(state, from, to)) / 200;
    /// <summary>
    /// Creates the nested entries on demand and writes the current score into Score. From then on
    /// RelationshipScore returns that stored Score, so Credit and Attrition no longer affect this
    /// pair.
    /// </summary>
    static Relationship Relation(GameState state, int from, int to)
    {
        var derived = RelationshipScore(state, from, to);
        if (!state.Diplomacy.TryGetValue(from, out var row)) state.Diplomacy[from] = row = new();
        if (!row.TryGetValue(to, out var value)) row[to] = value = new(); value.Score = derived; return value;
    }
    /// <summary>
    /// Teammates never change. A drop below alliance clears Allied in both directions. A positive
    /// change that newly creates an alliance adds 30, capped at 100, to both directions and marks
    /// both as allied.
    /// </summary>
    static Relationship ChangeRelationship(GameState state, int from, int to, double amount, string evt)
    {
        if (IsTeammate(state, from, to)) return Relation(state, from, to);
        var wasAllied = IsAllied(state, from, to);
        var relationship = Relation(state, from, to);
        // Relation has just written Score, so it is never null here.
        relationship.Score = Math.Clamp(relationship.Score!.Value + amount, -100, 100); relationship.LastEvent = evt;
        if (!IsAllied(state, from, to)) { relationship.Allied = false; if (state.Diplomacy.GetValueOrDefault(to)?.GetValueOrDefault(from) is { } back) back.Allied = false; }
        else if (!wasAllied && amount > 0)
        {
            var reverse = Relation(state, to, from);
            foreach (var formal in new[] { relationship, reverse })
            {
                formal.Score = Math.Min(100, formal.Score!.Value + 30); formal.Allied = true; formal.LastEvent = "alliance";
            }
            AddLog(state, "rules.log.alliance_formed", new object[] { FactionName(state, from), FactionName(state, to) }, from, false);
        }
        return relationship;
    }
    /// <summary>
    /// Every other living player warms toward this player by up to 2 per turn, never pushing the
    /// score past 40. A score of 39 gains 1; a score of 45 gives a negative gain, so nothing
    /// happens. Pairs attacked or already settled this turn are skipped.
    /// </summary>
    static void SettlePeace(GameState state, int player)
    {
        foreach (var other in state.Players)
        if (other.Id != player && IsAlive(state, other.Id))
        {
            var relationship = Relation(state, other.Id, player);
            if (relationship.LastAttackTurn == state.TurnId || relationship.LastPeaceTurn == state.TurnId) continue;
            relationship.LastPeaceTurn = state.TurnId;
            var gain = Math.Min(2, 40 - relationship.Score!.Value);
            if (gain > 0) ChangeRelationship(state, other.Id, player, gain, "peace");
        }
    }
    /// <summary>
    /// A pawn exists while any unit, disguise, building, feature or object on any tile still
    /// carries its source id.
    /// </summary>
    static bool PawnExists(GameState state, int id) => OrderedTiles(state).Any(t =>
        t.Unit?.SourceId == id || t.Unit?.DisguiseSource == id ||
        t.BuildingSourceId == id || t.FeatureSourceId == id || t.Objects.Any(o => o.SourceId == id));
    /// <summary>
    /// Null ids are ignored; a later record for the same id overwrites the earlier one.
    /// </summary>
    static void RecordDefeatedPawn(GameState state, int? id, int? by = null)
    { if (id is { } source) state.DefeatedPawns[source] = new() { By = by, Round = state.Round }; }
    /// <summary>
    /// A surrendered actor cannot trigger a result. Defeat conditions are checked first, and the
    /// first one that matches sets the winner and returns. Win conditions apply only when the list
    /// is non-empty and every condition holds.
    /// </summary>
    static void UpdateWinner(GameState state, int actor)
    {
        if (state.Surrendered.GetValueOrDefault(actor)) return;
        foreach (var objective in state.Rules.DefeatConditions)
        {
            if (objective.Type == "any-town-destroyed" && state.Rules.InitialTownIds.Any(id => !OrderedTiles(state).Any(t => t.BuildingSourceId == id && t.Building == "town")))
            {
                // When the actor is 0, the first human player wins instead, or 0 when no human
                // exists.
                state.Winner = actor != 0 ? actor : state.Players.Find(p => p.Kind == "human")?.Id ?? actor;
                AddLog(state, "rules.log.protected_colony_destroyed", Array.Empty<object>(), state.Winner, false); return;
            }
            if (objective.Type == "rival-defeats-pawn" && objective.PawnId is { } pawn && state.DefeatedPawns.TryGetValue(pawn, out var death) && death.By != 0)
            {
                state.Winner = death.By;
                AddLog(state, "rules.log.protected_vessel_captured", new object[] { FactionName(state, death.By) }, death.By, false);
                return;
            }
        }
        // Unknown types and "not-constrained" are false, so they block the win. For escape-through
        // without Anywhere in a two-player game, the condition is met when one seat remains.
        if (state.Rules.WinConditions.Count > 0 && state.Rules.WinConditions.All(c =>
                c.Type switch
                {
                    "eliminate-rivals" => Seats(state).Count == 1,
                    "complete-quest" => state.TurnId >= c.Turn,
                    "ally-everyone" => ObjectiveSatisfied(state, c),
                    "destroy-towns" => c.Towns.All(id => state.Tiles.GetValueOrDefault(id)?.Building is not "town"),
                    "preserve-pawn" => PawnExists(state, c.PawnId!.Value) && !state.DefeatedPawns.ContainsKey(c.PawnId!.Value),
                    "escape-through" => c.Anywhere
                        ? OrderedTiles(state).Any(t => t.Owner == c.Owner && t.Building == "castle" && c.Escape.Contains(t.Id))
                        : state.Players.Count == 2 ? Seats(state).Count == 1 : c.Escape.Exists(id => state.Tiles.TryGetValue(id, out var exit) && exit.Owner == c.Owner && exit.Unit != null),
                    "no-pawn-joins-army" => state.DefeatedPawns.TryGetValue(c.PawnId!.Value, out var defeat) &&
                        defeat.By == c.Owner && state.Tiles.Values.Count(t => IsPlayerFleet(t) && t.FeatureSourceId == c.PawnId) >= 2,
                    "not-constrained" => false, _ => false
                }))
        {
            // Any ally-everyone condition hands the win to the first human player, or to 0 when
            // there is none.
            state.Winner = state.Rules.WinConditions.Any(c => c.Type == "ally-everyone") ? state.Players.Find(p => p.Kind == "human")?.Id ?? 0 : actor;
            AddLog(state, "rules.log.objective_fulfilled", new object[] { FactionName(state, state.Winner) }, state.Winner, false);
        }
    }
    /// <summary>
    /// Raises the receiver's view of the giver by 20000 divided by the value of the receiver's
    /// holdings, clamped to 5..30. A value of 1000 gives 20; a value of 4000 or more gives 5.
    /// </summary>
    static void AddGiftCredit(GameState state, int from, int to)
    {
        if (from == to || PlayerFor(state, to) == null) return;
        var values = new Dictionary<string, int> { ["villager"] = 30, ["pikeman"] = -30, ["knight"] = -90, ["hero"] = -270, ["unique-hero"] = 100, ["bandit"] = -5, ["dread-knight"] = -90 };
        // Every owned tile counts at least 5, however many penalties it has.
        var value = OrderedTiles(state).Where(t => t.Owner == to).Sum(t => Math.Max(5,
            PirateSettleRounds + t.Gold * 3 + values.GetValueOrDefault(UnitType(state, t.Unit) ?? "") - (t.Building == "tower" ? 20 : 0) - (t.Terrain == "swamp" ? 8 : 0) + (TileFeature(t) == "gold-mine" ? 90 : 0)));
        ChangeRelationship(state, to, from, Math.Clamp(20000d / Math.Max(1, value), 5, 30), "gift");
    }
    /// <summary>
    /// The victim's view of the attacker drops by 30, by 50 more for a town and by 80 more when the
    /// two were allied, with the result clamped at −100.
    /// </summary>
    static void RecordAggression(GameState state, int attacker, int? victim, string? building)
    {
        if (victim is null || victim == attacker || PlayerFor(state, victim.Value) == null) return;
        var alliance = IsAllied(state, attacker, victim.Value);
        var relation = ChangeRelationship(state, victim.Value, attacker, -30 + (building == "town" ? -50 : 0) + (alliance ? -80 : 0),
            alliance ? "betrayal" : building == "town" ? "colony captured" : "attacked");
        relation.LastAttackTurn = state.TurnId;
        if (alliance) AddLog(state, "rules.log.betrayed", new object[] { FactionName(state, attacker), FactionName(state, victim) }, attacker, false);
        // Third parties whose score toward the victim is −30 or lower warm to the attacker by 10,
        // at most once per turn. Pairs attacked this turn are skipped.
        foreach (var other in state.Players)
        if (other.Id != attacker && other.Id != victim && IsAlive(state, other.Id) && RelationshipScore(state, other.Id, victim.Value) <= -30)
        {
            var r = Relation(state, other.Id, attacker);
            if (r.LastCommonEnemyTurn == state.TurnId || r.LastAttackTurn == state.TurnId) continue;
            ChangeRelationship(state, other.Id, attacker, 10, "common enemy"); r.LastCommonEnemyTurn = state.TurnId;
        }
    }
    /// <summary>
    /// Uses the invariant culture with up to 16 decimals and no trailing zeros, so (1, −2) becomes
    /// "1,-2" and 0.5 stays "0.5".
    /// </summary>
    public static string TileKey(double q, double r) => q.ToString("0.################", CultureInfo.InvariantCulture) + "," + r.ToString("0.################", CultureInfo.InvariantCulture);
    /// <summary>
    /// Falls back to dictionary order whenever the TileOrder count differs from the tile count.
    /// </summary>
    public static IEnumerable<Tile> OrderedTiles(GameState state) => state.TileOrder.Count != state.Tiles.Count ? state.Tiles.Values : state.TileOrder.Select(id => state.Tiles[id]);
    public static Player? PlayerFor(GameState state, int? id) => state.Players.Find(p => p.Id == id);
    public static bool HasPlugin(GameState state, string plugin) => state.Rules.Plugins.Contains(plugin);
    public static bool UsesKonkrRules(GameState state) => state.Rules.Source == "konkr-v7";
    /// <summary>
    /// The table index uses bit 0 for konkr rules and bit 1 for low-upkeep. Konkr with low-upkeep
    /// selects table 3, and level 1..4 maps to entries 0..3.
    /// </summary>
    internal static UnitDefinition UnitProfile(GameState state, int level) { Require(level is >= 1 and <= 4, "rules.unit.unknown"); return UnitProfiles[(UsesKonkrRules(state) ? 1 : 0) | (HasPlugin(state, "low-upkeep") ? 2 : 0)][level - 1]; }
    public static UnitDefinition UnitRules(GameState state, int level) { var definition = UnitProfile(state, level); return definition with { Name = Loc.T(definition.Name), Description = Loc.T(definition.Description) }; }
    /// <summary>
    /// Entry 0 is null, so the list can be indexed directly by level.
    /// </summary>
    public static List<UnitDefinition?> UnitRoster(GameState state) => new List<UnitDefinition?> { null }.Concat(Enumerable.Range(1, 4).Select(level => UnitRules(state, level))).ToList();
    /// <summary>
    /// An explicit Type wins; otherwise the type comes from the unit's level profile.
    /// </summary>
    public static string? UnitType(GameState state, Unit? unit) => unit?.Type ?? (unit is { Level: >= 1 and <= 4 } ? UnitProfile(state, unit.Level).Type : null);
    public static StructureDefinition StructureRules(GameState state, string type) => type switch { "tower" => new(20,2), "town" => new(20,0), "present" => new(PirateSettleRounds,0), _ => new(0,0) };
    /// <summary>
    /// Cube distance on axial coordinates: (0,0) to (2,−1) gives (2 + 1 + 1) / 2 = 2.
    /// </summary>
    public static double HexDistance(Tile a, Tile b) => (Math.Abs(a.Q-b.Q)+Math.Abs(a.R-b.R)+Math.Abs(a.Q+a.R-b.Q-b.R))/2d;
    /// <summary>
    /// Neighbor keys with no matching tile, such as those beyond the map edge, are skipped.
    /// </summary>
    public static List<Tile> Neighbors(GameState state, Tile tile) { var n = new List<Tile>(6); foreach (var key in tile.NeighborKeys) if (state.Tiles.TryGetValue(key, out var t)) n.Add(t); return n; }
    public static bool IsPassable(Tile tile) => tile is not null && tile.Terrain is not "forest" and not "water";
    public static int BuildingDefense(Tile tile) => tile.Building is "tower" or "castle" ? 2 : tile.Building == "town" ? 1 : 0;
}
