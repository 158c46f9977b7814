/*
 * Runs the between-turn side of the game: handing the turn to the next faction, the world phase
 * that moves wild pawns and zombies, and per-turn upkeep. AdvanceTurn walks the turn order, runs
 * one world phase (zombie, void or bandit) each time play wraps to the first seat, then calls
 * StartTurn for the new active player. The phases share the GameState tiles and pass their random
 * picks through Choice with a string key built from the tile id and the kind of move. Each
 * candidate list is sorted by ordinal tile id before Choice sees it.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

public static partial class GameEngine
{
    /// <summary>
    /// Six neighbour offsets in axial hex coordinates, one per side of a hex.
    /// </summary>
    public static readonly (int Q, int R)[] Directions =
    [
        (1, 0),
        (0, 1),
        (-1, 1),
        (-1, 0),
        (0, -1),
        (1, -1),
    ];

    internal static readonly HashSet<string> Pests = ["bandit", "bunny", "zombie", "ladder-zombie"];
    internal static readonly HashSet<string> Features = ["gold-mine", "town-ruins"];

    /// <summary>
    /// Index 0 is an empty placeholder so that unit level 1 to 4 can index this array and UnitTypes
    /// directly.
    /// </summary>
    private static readonly string[] UnitKeys = ["", "rules.unit.scout_wing", "rules.unit.frigate", "rules.unit.cruiser", "rules.unit.dreadnought"];
    private static readonly string[] UnitTypes = ["", "villager", "pikeman", "knight", "baron"];
    /// <summary>
    /// Indexed as UnitProfiles[flags][level - 1]. Bit 1 of flags makes a level-4 unit a "hero" and
    /// doubles the third value per level; bit 2 swaps the fourth value's tripling series for a
    /// doubling one. For example, flags 0 at level 3 gives "knight", 30, 18; flags 3 at level 4
    /// gives "hero", 80, 16.
    /// </summary>
    private static readonly UnitDefinition[][] UnitProfiles =
        Enumerable.Range(0, 4)
            .Select(flags => Enumerable.Range(1, 4)
                .Select(level => new UnitDefinition(
                    $"{UnitKeys[level]}.name",
                    (flags & 1) != 0 && level == 4 ? "hero" : UnitTypes[level],
                    (flags & 1) != 0 ? new[] { 0, 10, 20, 40, 80 }[level] : level * 10,
                    (flags & 2) != 0 ? new[] { 0, 2, 4, 8, 16 }[level] : new[] { 0, 2, 6, 18, 54 }[level],
                    $"{UnitKeys[level]}.description"))
                .ToArray())
            .ToArray();

    /// <summary>
    /// Moves every bandit and bunny one step, unless skip returns true for its tile.
    /// </summary>
    private static void WanderWildPawns(GameState state, Func<Tile, bool>? skip = null)
    {
        // The list is a snapshot taken before any pawn moves, so its order stays the same however
        // the pawns move. Pawns sort by SourceId, falling back to ObjectCount, then by tile id.
        var wild = OrderedTiles(state).Where(t => t.Unit?.Type is "bandit" or "bunny").OrderBy(t => t.Unit!.SourceId ?? ObjectCount(t)).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
        foreach (var from in wild)
        {
            // Re-checks the tile because earlier moves in this same loop may have changed what
            // stands on it.
            if (from.Unit?.Type is not ("bandit" or "bunny") || skip?.Invoke(from) == true) continue;
            var type = from.Unit!.Type!;
            var options = Neighbors(state, from).Where(target => IsWildMove(state, from, target)).ToList();
            if (type == "bandit")
            {
                // Bandits prefer neighbours that TileDanger reports as not dangerous and fall back
                // to dangerous ones only when no other choice exists.
                var safe = options.Where(t => !TileDanger(state, t)).ToList();
                var risky = options.Where(t => TileDanger(state, t)).ToList();
                options = safe.Count > 0 ? safe : risky.Count > 0 ? risky : options;
            }
            else options = options.OrderByDescending(target => TileGoal(state, target, type)).ThenBy(t => t.Id, StringComparer.Ordinal).Take(1).ToList();
            var target = Choice(state, options.OrderBy(t => t.Id, StringComparer.Ordinal).ToList(), $"wild:{from.Id}:{type}");
            if (target == null) continue;
            var collected = CollectTreasureValue(target, type);
            // Treasure a bandit picks up is banked in a camp within distance 5, or in a new camp
            // made next to it if no camp is that close.
            var camp = collected != 0 && type == "bandit" ? NearestCamp(state, target, 5) ?? CreateCampNear(state, target) : null;
            if (camp != null) camp.Gold += collected;
            // The pawn is copied onto the target and its Moved flag is cleared before the source
            // tile is emptied.
            target.Unit = from.Unit.Copy();
            target.Unit.Moved = false;
            from.Unit = null;
        }
    }

    /// <summary>
    /// Wild pawns move first, so bandits that camps spawn this round do not also wander this round.
    /// </summary>
    private static void RunBanditPhase(GameState state)
    {
        WanderWildPawns(state);
        if (state.Map == "uncharted") SettleProceduralPirates(state);
        foreach (var camp in OrderedTiles(state).Where(t => t.Building == "camp").OrderBy(t => t.Id, StringComparer.Ordinal))
        {
            var step = Choice(state, Neighbors(state, camp).Where(IsWorldEmpty).OrderBy(t => t.Id, StringComparer.Ordinal).ToList(), $"camp:{camp.Id}");
            if (step != null && !PiratesAtCapacity(state)) ReplaceWithWildPawn(state, step, "bandit");
            // A camp gains one gold each round even when it had no empty neighbour or the pirate
            // cap stopped it from spawning.
            camp.Gold++;
        }
        if (state.Map == "uncharted") SpawnProceduralBandit(state);
    }

    /// <summary>
    /// Tiles zombies never enter or target.
    /// </summary>
    private static bool ZombieResistant(Tile tile) => tile.Building is "tower" or "haunted-town" or "refuge" or "spawner" || tile.Unit?.Type is "unique-hero" or "dread-knight" or "zombie" or "ladder-zombie";

    /// <summary>
    /// Hex distance from the tile to the nearest town, non-pest unit, treasure or gold mine, or 99
    /// when none exists. A tile that itself holds loot scores 0.
    /// </summary>
    private static double ZombieLootDistance(GameState state, Tile tile) => OrderedTiles(state)
        .Where(t => t.Building == "town" || t.Unit != null && !IsPest(t.Unit) || HasTreasure(t) || TileFeature(t) == "gold-mine")
        .Select(t => HexDistance(t, tile)).DefaultIfEmpty(99).Min();

    /// <summary>
    /// Scores each enterable neighbour and returns one of the best-scoring ones. LadderHere reports
    /// that a wall crossing was refused for lack of a ladder.
    /// </summary>
    private static (Tile? Tile, bool LadderHere) ZombieTarget(GameState state, Tile from, bool ladder, bool spawned)
    {
        var choices = new List<(Tile Tile, double Score)>();
        var ladderHere = false;
        foreach (var target in Neighbors(state, from).Where(t => IsPassable(t) && !ZombieResistant(t)))
        {
            if (CrossesWall(state, from, target) && !ladder) { ladderHere = true; continue; }
            if (IsPest(target.Unit) || BlocksPlacement(target) && target.Building is not ("town" or "camp")) continue;
            // This count includes the moving zombie itself, because it stands next to the target.
            var nearbyZombies = Neighbors(state, target).Count(n => n.Unit?.Type is "zombie" or "ladder-zombie");
            // Towns score 30 and living units 20, each minus the adjacent zombies. Empty tiles
            // score at least 1, and more when they lie close to loot.
            var score = target.Building == "town" ? 30 - nearbyZombies : target.Unit switch
            {
                { } unit when !IsPest(unit) => 20 - nearbyZombies,
                _ => Math.Max(1, (PirateSettleRounds - nearbyZombies) / ZombieLootDistance(state, target))
            };
            // A walking zombie never steps onto an empty tile that takes it farther from loot; a
            // score of 0 drops the tile from the choice below.
            if (!spawned && target.Unit == null && ZombieLootDistance(state, target) > ZombieLootDistance(state, from)) score = 0;
            choices.Add((target, score));
        }
        // With no candidates the best score defaults to 0, so nothing is chosen and the target is
        // null.
        var best = choices.Select(o => o.Score).DefaultIfEmpty().Max();
        return (Choice(state, choices.Where(o => o.Score == best && best > 0).Select(o => o.Tile).OrderBy(t => t.Id, StringComparer.Ordinal).ToList(), $"zombie:{from.Id}:{spawned.ToString().ToLowerInvariant()}"), ladderHere);
    }

    /// <summary>
    /// Moves one zombie from the tile, or when spawned is true, sends a new one out of the town on
    /// the tile without removing anything from it.
    /// </summary>
    private static void MoveZombie(GameState state, Tile from, bool spawned = false)
    {
        var pawn = spawned ? null : from.Unit;
        var ladder = pawn?.Type == "ladder-zombie";
        var (target, ladderHere) = ZombieTarget(state, from, ladder, spawned);
        if (target == null)
        {
            // A walking zombie stopped only by a wall becomes a ladder-zombie, so it can cross on
            // a later round. Spawns and other stuck zombies next to undead land add mana instead.
            if (pawn != null && !ladder && ladderHere) pawn.Type = "ladder-zombie";
            else if (Neighbors(state, from).Any(t => IsUndeadFaction(state, t.Owner))) CollectMana(state, from);
            return;
        }
        int? side = IsUndeadFaction(state, from.Owner) ? from.Owner : null;
        // A zombie that takes a town turns it into a haunted town and is used up; it does not move
        // onto the tile.
        if (target.Building == "town")
        {
            RecordDefeatedPawn(state, target.BuildingSourceId, side);
            target.Building = "haunted-town";
            target.BuildingSourceId = AllocatePawnId(state);
            target.Owner = side;
            target.Gold = 0;
            target.Unit = null;
            if (!spawned) from.Unit = null;
        }
        else
        {
            if (target.Unit != null && !IsPest(target.Unit))
            {
                RecordDefeatedPawn(state, target.Unit.SourceId, side);
                // Attacking a living unit turns the defender into a zombie, and the attacker stays
                // where it was as a fresh zombie.
                ReplaceWithWildPawn(state, target, "zombie");
                if (!spawned) ReplaceWithWildPawn(state, from, "zombie");
            }
            else
            {
                if (target.Building == "camp")
                {
                    RecordDefeatedPawn(state, target.BuildingSourceId, side);
                    target.Building = null;
                    target.BuildingSourceId = null;
                }
                CollectTreasureValue(target, "zombie");
                // A walking zombie keeps its SourceId when it moves; a spawned one gets a new id.
                target.Unit = new Unit { Type = "zombie", SourceId = pawn?.SourceId ?? AllocatePawnId(state) };
                if (!spawned) from.Unit = null;
            }
            if (side != null) target.Owner = side;
        }
    }

    private static void CollectMana(GameState state, Tile from)
    {
        // Adds one mana to the nearest undead town still below TitanCharge and never raises it
        // past that cap.
        var tile = OrderedTiles(state).Where(t => t.Building == "town" && IsUndeadFaction(state, t.Owner) && t.Mana < TitanCharge)
            .OrderBy(t => HexDistance(t, from)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
        if (tile != null) tile.Mana = Math.Min(TitanCharge, tile.Mana + 1);
    }

    private static void RunZombiePhase(GameState state)
    {
        // Ladder-zombies move first, then zombies closer to loot. The list is a snapshot, so each
        // entry is re-checked before its move.
        foreach (var from in OrderedTiles(state).Where(t => t.Unit?.Type is "zombie" or "ladder-zombie")
            .OrderBy(t => t.Unit!.Type == "ladder-zombie" ? 0 : 1).ThenBy(t => ZombieLootDistance(state, t))
            .ThenBy(t => t.Id, StringComparer.Ordinal).ToList())
            if (from.Unit?.Type is "zombie" or "ladder-zombie") MoveZombie(state, from);
        // Afterwards every haunted town and every undead-owned town sends out one spawned zombie.
        foreach (var from in OrderedTiles(state).Where(t => t.Building == "haunted-town" || t.Building == "town" && IsUndeadFaction(state, t.Owner)).OrderBy(t => t.Id, StringComparer.Ordinal).ToList()) MoveZombie(state, from, true);
    }

    private static void SpawnPresents(GameState state)
    {
        // Each spawner places a present on one of its empty neighbours. Without spawners, a single
        // present goes on any empty world tile.
        var spawners = OrderedTiles(state).Where(t => t.Building == "spawner").ToList();
        if (spawners.Count > 0)
            foreach (var tile in spawners.OrderBy(t => t.Id, StringComparer.Ordinal))
                AddPresent(state, Choice(state, Neighbors(state, tile).Where(IsWorldEmpty).OrderBy(t => t.Id, StringComparer.Ordinal).ToList(), $"spawner:{tile.Id}"));
        else AddPresent(state, Choice(state, OrderedTiles(state).Where(IsWorldEmpty).OrderBy(t => t.Id, StringComparer.Ordinal).ToList(), "present"));
    }

    private static void ScenarioHook(GameState state, string evt)
    {
        // Fires at most once a game: at the start of player 0's turn in round PirateSettleRounds,
        // and only while the script flag is not yet true.
        if (state.Rules.Script == "reinforcements" && evt == "turn-start" && state.ActivePlayer == 0 && state.Round == PirateSettleRounds && state.ScriptState["reinforcements"]?.GetValue<bool>() is not true)
        {
            var tile = OrderedTiles(state).FirstOrDefault(t => t.SourceHex == 2012);
            if (tile != null)
            {
                tile.Owner = 0;
                tile.Building = "town";
                tile.BuildingSourceId = AllocatePawnId(state);
                tile.Unit = null;
                tile.Gold = 400;
                // The flag is set only when the tile exists, so a map without it retries at each
                // matching hook.
                state.ScriptState["reinforcements"] = true;
                AddLog(state, "rules.log.reinforcements", [], 0);
            }
        }
    }

    /// <summary>
    /// Regions without a town lose their units to wild pawns. While the void is active, regions
    /// that contain town ruins are spared.
    /// </summary>
    private static void DecayCutOffRegions(GameState state)
    {
        var regions = GetProvinces(state);
        foreach (var region in regions.Where(p => p.Towns.Count == 0 && (!VoidActive(state) || !p.Tiles.Any(t => TileFeature(t) == "town-ruins"))))
        {
            var stranded = 0;
            foreach (var tile in region.Tiles)
            {
                if (tile.Unit != null && tile.Unit.Type != "unique-hero" && !IsPest(tile.Unit)) { ReplaceWithWildPawn(state, tile, HasPlugin(state, "zombies") ? "zombie" : "bandit"); stranded++; }
                // Under Konkr rules, towers in such a region become ownerless camps, or haunted
                // towns when zombies are on, with a new id.
                if (UsesKonkrRules(state) && tile.Building == "tower")
                {
                    tile.Building = HasPlugin(state, "zombies") ? "haunted-town" : "camp";
                    tile.BuildingSourceId = AllocatePawnId(state);
                    tile.Owner = null;
                }
            }
            if (stranded > 0 && !UsesKonkrRules(state)) AddLog(state, stranded == 1 ? "rules.log.stranded.one" : "rules.log.stranded.other", [FactionName(state, region.Owner), stranded], region.Owner);
        }
    }

    /// <summary>
    /// Konkr rules restore ruins, pay income and check upkeep per region. Other rules pay income
    /// and charge upkeep per region, then remove every unit in regions that cannot pay.
    /// </summary>
    private static void StartTurn(GameState state)
    {
        var player = state.ActivePlayer;
        if (UsesKonkrRules(state))
        {
            foreach (var region in GetProvinces(state, player).Where(p => p.Towns.Count > 0))
                foreach (var tile in region.Tiles)
                    if (TileFeature(tile) == "town-ruins" && tile.Unit == null && !HasTreasure(tile))
                    {
                        tile.Feature = null;
                        tile.Building = "town";
                        tile.Gold = 0;
                        tile.BuildingSourceId = tile.FeatureSourceId ?? AllocatePawnId(state);
                        tile.FeatureSourceId = null;
                        AddLog(state, "rules.log.colony_restored", [FactionName(state, player)], player);
                    }
            var persona = PlayerFor(state, player)?.Persona as JsonValue;
            // Lich personas skip the income and upkeep pass completely.
            if (!(persona?.TryGetValue<string>(out var personaKind) == true && personaKind == "lich"))
            {
                foreach (var region in GetProvinces(state, player).Where(p => p.Towns.Count > 0))
                {
                    foreach (var tile in region.Tiles)
                    {
                        var home = NearestTown(region, tile);
                        if (home != null) home.Gold += TileIncome(state, tile);
                        // A bandit on the player's land feeds the nearest camp: 8 gold from a gold
                        // mine and 1 from any other tile.
                        if (tile.Unit?.Type == "bandit" && NearestCamp(state, tile, double.PositiveInfinity) is { } camp) camp.Gold += TileFeature(tile) == "gold-mine" ? 8 : 1;
                    }
                    // When gold plus income falls short of upkeep, every unit except unique heroes
                    // and pests turns wild and the region's towns are emptied.
                    if (region.Gold + region.Income < region.Upkeep)
                    {
                        foreach (var tile in region.Tiles) if (tile.Unit != null && tile.Unit.Type != "unique-hero" && !IsPest(tile.Unit)) ReplaceWithWildPawn(state, tile, HasPlugin(state, "zombies") ? "zombie" : "bandit");
                        foreach (var tile in region.Towns) tile.Gold = 0;
                        AddLog(state, "rules.log.rebellion", [FactionName(state, player)], player);
                    }
                    else SpendProvinceGold(region, region.Upkeep);
                }
            }
            foreach (var tile in OrderedTiles(state).Where(t => t.Owner == player && t.Unit != null && !IsPest(t.Unit))) tile.Unit!.Moved = false;
            state.TurnConquests[player] = 0;
            ScenarioHook(state, "turn-start");
            return;
        }
        if (VoidActive(state))
            foreach (var tile in OrderedTiles(state).Where(t => t.Owner == player && TileFeature(t) == "town-ruins" && t.Unit == null))
            {
                tile.Feature = null;
                tile.Building = "town";
                tile.Gold = 0;
                tile.BuildingSourceId = tile.FeatureSourceId ?? AllocatePawnId(state);
                tile.FeatureSourceId = null;
                AddLog(state, "rules.log.colony_restored", [FactionName(state, player)], player);
            }
        // Round 1 only clears Moved flags, so no income or upkeep is charged on the first turn.
        if (state.Round == 1) foreach (var tile in OrderedTiles(state).Where(t => t.Owner == player && t.Unit != null)) tile.Unit!.Moved = false;
        else
            foreach (var region in GetProvinces(state, player))
            {
                var town = region.Towns.FirstOrDefault();
                // Net is taken before income is paid into the towns below. For example, Gold 5,
                // Income 3, Upkeep 10 gives -3: the towns are zeroed and every unit in the region
                // is removed.
                var net = region.Gold + region.Income - region.Upkeep;
                if (town != null)
                {
                    foreach (var tile in region.Tiles) NearestTown(region, tile).Gold += TileIncome(state, tile);
                    if (net < 0) foreach (var tile in region.Towns) tile.Gold = 0;
                    else SpendProvinceGold(region, region.Upkeep);
                }
                if (town == null && region.Upkeep > 0 || net < 0)
                {
                    foreach (var tile in region.Tiles) if (tile.Unit != null)
                        {
                            tile.Unit = null;
                            // A removed unit leaves a grave on bare land; a tile that has a
                            // building reverts to grass.
                            tile.Terrain = tile.Building == null ? "grave" : "grass";
                        }
                    AddLog(state, "rules.log.fleet_lost_maintenance", [FactionName(state, player)]);
                }
                foreach (var tile in region.Tiles) if (tile.Unit != null) tile.Unit.Moved = false;
            }
    }

    /// <summary>
    /// Hands play to the next faction, running a world phase each time the turn order wraps to its
    /// first seat.
    /// </summary>
    private static void AdvanceTurn(GameState state)
    {
        // Taken before SettlePeace so that a faction alive at the start of the handover still gets
        // its turn.
        var originalLiving = state.Players.Where(p => IsAlive(state, p.Id)).Select(p => p.Id).ToHashSet();
        SettlePeace(state, state.ActivePlayer);
        UpdateWinner(state, state.ActivePlayer);
        if (state.Winner != null) return;
        var order = TurnOrderFor(state);
        for (var loop = 0; loop < order.Count; loop++)
        {
            // IndexOf gives -1 for a player missing from the order, so play moves to the first
            // seat. For example, with order [0,1,2] and player 2 active, the next index is 0: the
            // round increases and the world phase runs before player 0 starts.
            var next = (order.IndexOf(state.ActivePlayer) + 1) % order.Count;
            state.ActivePlayer = order[next];
            if (next == 0)
            {
                state.Round++;
                DecayCutOffRegions(state);
                if (HasPlugin(state, "zombies")) RunZombiePhase(state);
                else if (VoidActive(state)) RunVoidPhase(state);
                else RunBanditPhase(state);
                if (HasPlugin(state, "spawn-gifts")) SpawnPresents(state);
                ScenarioHook(state, "world-phase");
            }
            // Stops on a faction that was alive, or on one that has not surrendered and has not
            // yet picked its landing spot.
            if (originalLiving.Contains(state.ActivePlayer) || !state.Surrendered.GetValueOrDefault(state.ActivePlayer) && HasPlugin(state, "pick-landing-spot") && !state.Rules.LandedPlayers.GetValueOrDefault(state.ActivePlayer)) break;
            // Fails with this key once every seat has been tried without finding a faction to
            // play.
            Require(loop + 1 < order.Count, "rules.turn.no_next_faction");
        }
        // The world phase has already run this decay when play wraps to the first seat, so it runs
        // here only for the other seats.
        if (state.ActivePlayer != order[0]) DecayCutOffRegions(state);
        state.TurnId++;
        state.LastAction = null;
        StartTurn(state);
    }
}
