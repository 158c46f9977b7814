/*
 * Runs the hostile, non-player side of each round: bandit raids from camps, void creatures and
 * titans, wreckage that hatches zombies, and pirate bases on procedural maps. Routing and target
 * search are breadth-first searches that visit neighbors in ordinal id order, and random picks go
 * through Choice, which seeds its generator from the game seed, the round and a per-use salt.
 * Units move by copying the unit onto the destination tile and clearing the source. Gold that
 * raiders take is added to a camp's Gold. VoidThreats builds its preview from the same helpers the
 * turn logic uses, so the forecast uses the same rules.
 */
namespace Selmeza.Core;

public static partial class GameEngine
{
    /// <summary>
    /// Breadth-first search that returns the tile list from `from` to `target`, both included, or
    /// null if no route exists. Tiles along the way must pass `enterable`, but the target itself is
    /// exempt. When `from` is the target, the result holds only that one tile.
    /// </summary>
    private static List<Tile>? RoutePath(GameState state, Tile from, Tile target, Func<Tile, bool> enterable)
    {
        // Maps each reached tile id to the id it was reached from, and also serves as the visited
        // set. The null entry for the start ends the walk back below.
        var previous = new Dictionary<string, string?>(StringComparer.Ordinal) { [from.Id] = null };
        var frontier = new Queue<Tile>();
        frontier.Enqueue(from);
        while (frontier.TryDequeue(out var current))
        {
            if (current.Id == target.Id)
            {
                var path = new List<Tile>();
                var id = current.Id;
                // Follows predecessors from the target back to the start, so the list is built in
                // reverse.
                while (id != null)
                {
                    path.Add(state.Tiles[id]);
                    id = previous[id];
                }

                path.Reverse();
                return path;
            }

            // Sorting neighbors by id makes ties between equally short routes resolve the same way
            // on every run.
            foreach (var next in Neighbors(state, current).OrderBy(t => t.Id, StringComparer.Ordinal))
                if (!previous.ContainsKey(next.Id) && (next.Id == target.Id || enterable(next)))
                {
                    previous[next.Id] = current.Id;
                    frontier.Enqueue(next);
                }
        }

        return null;
    }

    /// <summary>
    /// Searches up to `range` steps from `origin` and returns the best tile a raid of `strength`
    /// could hit, or null. A tile is exposed when it is owned, enterable, defended below
    /// `strength`, and is a town, a player fleet or a border tile next to a different owner.
    /// </summary>
    private static Tile? RaidTarget(GameState state, Tile origin, int strength, int range)
    {
        var distances = new Dictionary<string, int>(StringComparer.Ordinal) { [origin.Id] = 0 };
        var frontier = new Queue<Tile>();
        frontier.Enqueue(origin);
        (Tile? Tile, double Score) best = (null, 0);
        while (frontier.TryDequeue(out var tile))
        {
            var distance = distances[tile.Id];
            // Tiles at `range` are not expanded, so candidates lie at most `range` steps away.
            if (distance >= range) continue;
            foreach (var next in Neighbors(state, tile).OrderBy(t => t.Id, StringComparer.Ordinal))
            {
                if (distances.ContainsKey(next.Id)) continue;
                var exposed = next.Owner.HasValue
                    && RaiderCanEnter(state, next, strength, next)
                    && DefenseAt(state, next.Id) < strength
                    && (next.Building == "town" || IsPlayerFleet(next) || Neighbors(state, next).Any(o => o.Owner != next.Owner));
                if (exposed)
                {
                    // Base value minus 2 per step. For example, a town 3 steps away scores 100 - 6
                    // = 94, and an adjacent fleet scores 40 - 2 = 38. Equal scores go to the
                    // smaller ordinal id.
                    var score = (next.Building == "town" ? 100d : IsPlayerFleet(next) ? 40d : TileFeature(next) == "gold-mine" ? 30d : 10d) - (distance + 1) * 2;
                    if (best.Tile == null || score > best.Score || (score == best.Score && string.CompareOrdinal(next.Id, best.Tile.Id) < 0)) best = (next, score);
                }

                // An exposed tile can still be chosen even if raiders cannot pass through it, but
                // the search does not continue past it.
                if (!CanRaidersCross(state, next, strength)) continue;
                distances[next.Id] = distance + 1;
                frontier.Enqueue(next);
            }
        }

        return best.Tile;
    }

    private static void LaunchRaids(GameState state)
    {
        // Takes a snapshot of the camps because the loop places units on tiles.
        foreach (var camp in OrderedTiles(state).Where(t => t.Building == "camp").OrderBy(t => t.Id, StringComparer.Ordinal).ToList())
        {
            if (!Fires(state, camp.Id, RaidInterval) || PiratesAtCapacity(state)) continue;
            var strength = RaidStrength(camp);
            var target = RaidTarget(state, camp, strength, RaidRange);
            // Spawns on the empty neighbor closest to the target. With no target, every key is 0
            // and the id alone decides.
            var spawn = Neighbors(state, camp).Where(IsWorldEmpty).OrderBy(t => target == null ? 0 : HexDistance(t, target)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
            if (spawn == null) continue;
            ReplaceWithWildPawn(state, spawn, "bandit");
            // A camp with no reachable target still places a bandit, but without raid orders.
            if (target == null) continue;
            spawn.Unit!.Raid = strength;
            spawn.Unit.Target = target.Id;
            AddLog(state, "rules.log.void.raid_launched", [FactionName(state, target.Owner), strength]);
        }
    }

    /// <summary>
    /// Moves a raider one step. It keeps its stored target while that tile is still owned, weaker
    /// than the raid and enterable; otherwise it searches again within 6 steps of where it stands.
    /// If no route is found, the orders are cleared.
    /// </summary>
    private static void StepRaider(GameState state, Tile from)
    {
        var unit = from.Unit!;
        // A unit without a Raid value counts as strength 1.
        var strength = unit.Raid ?? 1;
        var target = state.Tiles.GetValueOrDefault(unit.Target ?? "");
        if (!(target != null && target.Owner.HasValue && DefenseAt(state, target.Id) < strength && RaiderCanEnter(state, target, strength, target)))
            target = null;
        var path = target == null ? null : RoutePath(state, from, target, t => RaiderCanEnter(state, t, strength, target));
        if (path == null)
        {
            target = RaidTarget(state, from, strength, 6);
            path = target == null ? null : RoutePath(state, from, target, t => RaiderCanEnter(state, t, strength, target));
            if (path == null) { unit.Raid = null; unit.Target = null; return; }
            // `target` is non-null here, because a path exists only when a target was found.
            unit.Target = target!.Id;
        }

        // A one-tile path means the raider is already on its target, so it does not move.
        if (path.Count < 2) return;
        var next = path[1];
        // When the next step is the target, the raid resolves in place of a move.
        if (next.Id == target!.Id)
        {
            RaidSystem(state, from, next, strength);
            return;
        }

        // Treasure on the tile entered goes to a camp within 5, or to a new camp founded nearby.
        // If neither exists, the value is not added anywhere.
        var carried = CollectTreasureValue(next, "bandit");
        if (carried != 0)
        {
            var camp = NearestCamp(state, next, 5) ?? CreateCampNear(state, next);
            if (camp != null) camp.Gold += carried;
        }
        next.Unit = unit.Copy();
        next.Unit.Moved = false;
        from.Unit = null;
    }

    /// <summary>
    /// Resolves a raid on `to`. The owner is read before any change so the log can name the
    /// faction.
    /// </summary>
    private static void RaidSystem(GameState state, Tile from, Tile to, int strength)
    {
        var owner = to.Owner;
        // A town's stored gold is added to the treasure taken from the tile.
        var carried = CollectTreasureValue(to, "bandit") + (to.Building == "town" ? to.Gold : 0);
        to.Gold = 0;
        // A destroyed fleet leaves a grave, which HatchWreckage can later turn into a zombie.
        if (IsPlayerFleet(to))
        {
            RecordDefeatedPawn(state, to.Unit!.SourceId);
            to.Unit = null;
            to.Terrain = "grave";
            AddLog(state, "rules.log.void.fleet_lost_raid", [FactionName(state, owner)]);
        }

        // The town becomes ruins with a new pawn id. The tile's Owner is not changed here.
        if (to.Building == "town")
        {
            RecordDefeatedPawn(state, to.BuildingSourceId); to.Building = null; to.BuildingSourceId = null; to.Feature = "town-ruins"; to.FeatureSourceId = AllocatePawnId(state);
            AddLog(state, "rules.log.void.colony_raided", [FactionName(state, owner), carried]);
        }

        if (carried != 0)
        {
            // No distance limit applies here, unlike the 5-tile search in StepRaider.
            var camp = NearestCamp(state, to);
            if (camp != null) camp.Gold += carried;
        }

        // The raider moves onto the tile with its orders cleared. A later StepRaider on it falls
        // back to strength 1 and searches again.
        to.Unit = from.Unit!.Copy();
        to.Unit.Moved = false;
        to.Unit.Raid = null;
        to.Unit.Target = null;
        from.Unit = null;
    }

    /// <summary>
    /// Each unoccupied, unblocked grave whose per-tile timer fires gets a level-0 zombie.
    /// </summary>
    private static void HatchWreckage(GameState state)
    {
        foreach (var tile in OrderedTiles(state).Where(t => t.Terrain == "grave" && t.Unit == null && !BlocksPlacement(t) && Fires(state, t.Id, HatchInterval)).ToList())
            tile.Unit = new Unit { Level = 0, Type = "zombie", SourceId = AllocatePawnId(state), Age = 0 };
    }

    /// <summary>
    /// Places a zombie on a seeded random empty, unowned neighbor of `source`. The salt keeps draws
    /// for different sources apart within the same round.
    /// </summary>
    private static void SpawnCreatureNear(GameState state, Tile source, string salt)
    {
        var spawn = Choice(state, Neighbors(state, source).Where(t => IsWorldEmpty(t) && !t.Owner.HasValue).OrderBy(t => t.Id, StringComparer.Ordinal), salt);
        if (spawn != null) spawn.Unit = new Unit { Level = 0, Type = "zombie", SourceId = AllocatePawnId(state), Age = 0 };
    }

    /// <summary>
    /// Pests, titans and buildings other than towns block. An owned tile can be entered when its
    /// defense is below `strength`; an unowned one must have no unit and no building.
    /// </summary>
    private static bool CreatureCanEnter(GameState state, Tile t, int strength) =>
        IsPassable(t) && !IsPest(t.Unit) && !IsTitan(t.Unit) && t.Building is null or "town" &&
        (t.Owner.HasValue ? DefenseAt(state, t.Id) < strength : t.Unit == null && t.Building == null);

    /// <summary>
    /// Moves a creature to its best-scoring neighbor. Town, fleet and owned tiles score 30, 20 and
    /// 10 minus twice the crowding. Unowned tiles score 1 plus a pull toward the nearest player
    /// town, minus the crowding.
    /// </summary>
    private static void StepCreature(GameState state, Tile from)
    {
        var unit = from.Unit!;
        unit.Age = (unit.Age ?? 0) + 1;
        var strength = CreatureStrength(unit);
        var nearestTown = NearestPlayerTown(state, from);
        var options = new List<(Tile Tile, double Score)>();
        foreach (var n in Neighbors(state, from))
        {
            if (!CreatureCanEnter(state, n, strength)) continue;
            // Half a point for each creature adjacent to the candidate tile.
            var crowding = Neighbors(state, n).Count(o => IsCreature(o.Unit)) * 0.5;
            double score;
            if (n.Building == "town") score = 30 - crowding * 2;
            else if (IsPlayerFleet(n)) score = 20 - crowding * 2;
            else if (n.Owner.HasValue) score = 10 - crowding * 2;
            else score = 1 + (nearestTown == null ? 0 : Math.Max(0, 6 - HexDistance(n, nearestTown)) * (HexDistance(n, nearestTown) < HexDistance(from, nearestTown) ? 1 : .25)) - crowding;
            options.Add((n, score));
        }
        if (options.Count == 0) return;
        var best = options.Max(o => o.Score);
        // Ties between top scores are broken by a seeded draw over the id-sorted tiles.
        var target = Choice(state, options.Where(o => o.Score == best).Select(o => o.Tile).OrderBy(t => t.Id, StringComparer.Ordinal), $"creature:{from.Id}");
        if (target!.Building == "town")
        {
            // Overrunning a town uses up the creature: it is removed and does not occupy the town.
            OverrunColony(state, target);
            from.Unit = null;
        }
        else
        {
            ClaimForVoid(state, target);
            target.Unit = unit.Copy();
            from.Unit = null;
        }
    }

    /// <summary>
    /// Clears a tile for a void unit: ownership, unit, building, gold and treasure are all
    /// stripped. A lost fleet leaves a grave, and the collected treasure value is discarded.
    /// </summary>
    private static void ClaimForVoid(GameState state, Tile to)
    {
        var owner = to.Owner;
        if (IsPlayerFleet(to)) { RecordDefeatedPawn(state, to.Unit!.SourceId); to.Terrain = "grave"; AddLog(state, "rules.log.void.fleet_lost_void", [FactionName(state, owner)]); }
        if (IsPest(to.Unit)) RecordDefeatedPawn(state, to.Unit!.SourceId);
        CollectTreasureValue(to, "zombie");
        to.Unit = null; to.Owner = null; to.InitialClaimOwner = null; to.Gold = 0;
        if (to.Building != null) { RecordDefeatedPawn(state, to.BuildingSourceId); to.Building = null; to.BuildingSourceId = null; }
    }

    /// <summary>
    /// Turns a town into an unowned haunted town with a new pawn id, clearing its gold, mana, unit
    /// and objects. ChargeDerelicts then builds up its Mana toward a titan.
    /// </summary>
    private static void OverrunColony(GameState state, Tile town)
    {
        var owner = town.Owner;
        RecordDefeatedPawn(state, town.BuildingSourceId);
        if (IsPlayerFleet(town)) RecordDefeatedPawn(state, town.Unit!.SourceId);
        town.Building = "haunted-town"; town.BuildingSourceId = AllocatePawnId(state); town.Owner = null; town.InitialClaimOwner = null; town.Gold = 0; town.Mana = 0; town.Unit = null; town.Objects = [];
        AddLog(state, "rules.log.void.colony_lost", [FactionName(state, owner)]);
    }

    /// <summary>
    /// Each haunted town gains one Mana per call, up to TitanCharge. A fully charged one raises a
    /// titan on a grass neighbor while unowned titans number fewer than haunted towns; otherwise it
    /// may spawn a creature on its timer.
    /// </summary>
    private static void ChargeDerelicts(GameState state)
    {
        var abandoned = OrderedTiles(state).Where(t => t.Building == "haunted-town").OrderBy(t => t.Id, StringComparer.Ordinal).ToList();
        var titanCount = OrderedTiles(state).Count(t => IsTitan(t.Unit) && !t.Owner.HasValue);
        foreach (var derelict in abandoned)
        {
            derelict.Mana = Math.Min(TitanCharge, derelict.Mana + 1);
            if (derelict.Mana >= TitanCharge && titanCount < abandoned.Count)
            {
                var lair = Choice(state, Neighbors(state, derelict).Where(t => IsWorldEmpty(t) && t.Terrain == "grass" && (!t.Owner.HasValue || DefenseAt(state, t.Id) < TitanStrength)).OrderBy(t => t.Id, StringComparer.Ordinal), $"titan:{derelict.Id}");
                // With no lair tile, the charge stays full and the spawn is retried on a later
                // call. The creature spawn is skipped for that call.
                if (lair == null) continue;
                ClaimForVoid(state, lair);
                lair.Unit = new Unit { Level = TitanStrength, Type = "dread-knight", SourceId = AllocatePawnId(state), Age = 0 };
                derelict.Mana = 0;
                // Counting the new titan keeps the cap in force for the rest of this loop.
                titanCount++;
                AddLog(state, "rules.log.void.titan_emerged", []);
            }
            else if (Fires(state, derelict.Id, DerelictSpawnInterval)) SpawnCreatureNear(state, derelict, $"derelict:{derelict.Id}");
        }
    }

    /// <summary>
    /// Swamps, titans and buildings block, except on the tile passed as `target`. Owned tiles must
    /// be defended below TitanStrength; unowned tiles must be empty or hold a pest.
    /// </summary>
    private static bool TitanCanEnter(GameState state, Tile t, Tile? target) =>
        IsPassable(t) && t.Terrain != "swamp" && (t.Id == target?.Id || t.Building == null) && !IsTitan(t.Unit) &&
        (t.Owner.HasValue ? DefenseAt(state, t.Id) < TitanStrength : t.Unit == null || IsPest(t.Unit));

    /// <summary>
    /// Walks a titan toward the nearest player town. With no route, it steps to the neighbor that
    /// most reduces hex distance.
    /// </summary>
    private static void StepTitan(GameState state, Tile from)
    {
        var titan = from.Unit!;
        titan.Age = (titan.Age ?? 0) + 1;
        var target = NearestPlayerTown(state, from);
        if (target == null) return;
        // With a null target, towns fail the building check, but RoutePath still accepts the
        // destination town itself.
        var path = RoutePath(state, from, target, t => TitanCanEnter(state, t, null));
        var next = path is { Count: > 1 } ? path[1] : Neighbors(state, from).Where(t => TitanCanEnter(state, t, null) && HexDistance(t, target) < HexDistance(from, target)).OrderBy(t => HexDistance(t, target)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
        if (next == null) return;
        if (next.Building == "town")
        {
            // A titan attacking a town stays on its own tile, whether or not the overrun succeeds.
            if (DefenseAt(state, next.Id) < TitanStrength) OverrunColony(state, next);
        }
        else
        {
            ClaimForVoid(state, next);
            next.Unit = titan.Copy();
            from.Unit = null;
        }
    }

    /// <summary>
    /// Turns tiles/80 fields of grass into graves, clamped to 1–4. For example, 250 tiles gives 3.
    /// The loop stops early when no tile qualifies.
    /// </summary>
    private static void SeedWreckage(GameState state)
    {
        var towns = OrderedTiles(state).Where(t => t.Building == "town").ToList();
        var fields = new List<Tile>();
        for (var i = 0; i < Math.Clamp(state.Tiles.Count / 80, 1, 4); i++)
        {
            // Candidates are kept more than 3 from any town, more than 4 from earlier fields, and
            // without a camp within 3.
            var tile = Choice(state, OrderedTiles(state).Where(t => !t.Owner.HasValue && IsWorldEmpty(t) && t.Feature == null && t.Terrain == "grass" && towns.All(town => HexDistance(t, town) > 3) && NearestCamp(state, t, 3) == null && fields.All(f => HexDistance(t, f) > 4)).OrderBy(t => t.Id, StringComparer.Ordinal), $"wreckage:{i}");
            if (tile == null) return;
            tile.Terrain = "grave";
            fields.Add(tile);
        }
    }

    /// <summary>
    /// Lists upcoming void events for display. The list is empty while the void is inactive.
    /// </summary>
    public static List<VoidThreat> VoidThreats(GameState state)
    {
        var threats = new List<VoidThreat>();
        if (!VoidActive(state)) return threats;
        foreach (var t in OrderedTiles(state))
        {
            if (t.Building == "camp")
            {
                var strength = RaidStrength(t); var rounds = Countdown(state, t.Id, RaidInterval);
                // The raid target is computed only when the camp fires next round, from the camp
                // itself, as LaunchRaids does.
                threats.Add(new VoidThreat { Kind = "raid", SourceId = t.Id, TargetId = rounds == 1 ? RaidTarget(state, t, strength, RaidRange)?.Id : null, Rounds = rounds, Strength = strength });
            }
            else if (t.Building == "haunted-town") threats.Add(new VoidThreat { Kind = "derelict", SourceId = t.Id, Rounds = Math.Max(1, TitanCharge - t.Mana), Strength = 1 });
            // Graves are checked separately from buildings, so one tile can add both kinds of
            // threat.
            if (t.Terrain == "grave" && t.Unit == null && !BlocksPlacement(t)) threats.Add(new VoidThreat { Kind = "wreckage", SourceId = t.Id, Rounds = Countdown(state, t.Id, HatchInterval), Strength = 1 });
            if (IsRaider(t.Unit)) threats.Add(new VoidThreat { Kind = "raider", SourceId = t.Id, TargetId = t.Unit!.Target, Rounds = 1, Strength = t.Unit.Raid ?? 1 });
            else if (IsCreature(t.Unit)) threats.Add(new VoidThreat { Kind = "creature", SourceId = t.Id, Rounds = 1, Strength = CreatureStrength(t.Unit) });
            else if (IsTitan(t.Unit) && !t.Owner.HasValue) threats.Add(new VoidThreat { Kind = "titan", SourceId = t.Id, TargetId = NearestPlayerTown(state, t)?.Id, Rounds = 1, Strength = TitanStrength });
        }
        // Storm threats come from the drift planned for the next round.
        foreach (var (origin, target) in PlanStormDrift(state, state.Round + 1)) threats.Add(new VoidThreat { Kind = "storm", SourceId = origin.Id, TargetId = target.Id, Rounds = 1, Strength = 0 });
        return threats;
    }

    /// <summary>
    /// With no limit given, every camp qualifies. Ties in distance go to the smaller id.
    /// </summary>
    private static Tile? NearestCamp(GameState s, Tile tile, double max = double.PositiveInfinity) =>
        OrderedTiles(s).Where(t => t.Building == "camp" && HexDistance(t, tile) <= max).OrderBy(t => HexDistance(t, tile)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();

    private static Tile? Choice(GameState state, IEnumerable<Tile> values, string salt)
    {
        // The generator's Next() result is scaled by the list size and truncated to pick an index.
        // An empty list yields null.
        var list = values.ToList(); return list.Count == 0 ? null : list[(int)(new SeededRandom($"{state.Seed}:{state.Round}:{salt}").Next() * list.Count)];
    }
    private static bool IsWorldEmpty(Tile t) => IsPassable(t) && t.Unit == null && !BlocksPlacement(t) && !HasTreasure(t);
    /// <summary>
    /// When exactly one side is fortified, the move crosses a wall. When both are, it crosses only
    /// if the owner or province differs, and when neither is, it never does. A camp or haunted town
    /// on the `from` side never counts as a wall.
    /// </summary>
    private static bool CrossesWall(GameState s, Tile from, Tile to)
    {
        var fortified = FortifiedTiles(s);
        var fromWall = from.Building is not ("camp" or "haunted-town") && fortified.ContainsKey(from.Id);
        var toWall = fortified.ContainsKey(to.Id);
        return fromWall == toWall ? (fromWall || toWall) && (from.Owner != to.Owner || ProvinceAt(s, from.Id)?.Id != ProvinceAt(s, to.Id)?.Id) : true;
    }

    internal static void SpawnProceduralBandit(GameState state)
    {
        // On maps where the cap does not apply, a bandit is placed whenever a tile qualifies.
        if (PiratesAtCapacity(state)) return;
        var towns = OrderedTiles(state).Where(t => t.Building == "town").ToList();
        var spawn = Choice(state, OrderedTiles(state).Where(t => !t.Owner.HasValue && IsWorldEmpty(t) && towns.All(town => HexDistance(t, town) > 2)).OrderBy(t => t.Id, StringComparer.Ordinal), "uncharted-bandit");
        if (spawn != null) ReplaceWithWildPawn(state, spawn, "bandit");
    }

    /// <summary>
    /// Applies only on the "uncharted" map; the bandit cap is tiles / PirateSettleRounds, rounded
    /// down.
    /// </summary>
    private static bool PiratesAtCapacity(GameState state) => state.Map == "uncharted" && OrderedTiles(state).Count(t => t.Unit?.Type == "bandit") >= state.Tiles.Count / PirateSettleRounds;
    /// <summary>
    /// For example, 300 tiles allows 5 bases; the limit stays within 2–6.
    /// </summary>
    private static int PirateBaseLimit(GameState state) => Math.Clamp(state.Tiles.Count / 60, 2, 6);
    /// <summary>
    /// Founds tiles/100 camps, clamped to 1–4, on empty grass more than 3 from towns and more than
    /// 5 from each other.
    /// </summary>
    internal static void SeedProceduralPirateBases(GameState state)
    {
        var towns = OrderedTiles(state).Where(t => t.Building == "town").ToList();
        var bases = new List<Tile>();
        for (var i = 0; i < Math.Clamp(state.Tiles.Count / 100, 1, 4); i++)
        {
            var tile = Choice(state, OrderedTiles(state).Where(t => !t.Owner.HasValue && IsWorldEmpty(t) && t.Feature == null && t.Terrain == "grass" && towns.All(town => HexDistance(t, town) > 3) && bases.All(b => HexDistance(t, b) > 5)).OrderBy(t => t.Id, StringComparer.Ordinal), $"pirate-base:{i}");
            if (tile == null) return;
            FoundCamp(state, tile);
            bases.Add(tile);
        }
    }

    private static void FoundCamp(GameState state, Tile tile)
    {
        // The tile's unit and owner are removed; Feature and Objects are left as they are.
        tile.Unit = null; tile.Owner = null; tile.Building = "camp"; tile.BuildingSourceId = AllocatePawnId(state); tile.Gold = 0;
    }

    /// <summary>
    /// Each bandit ages one round per call. An old enough bandit settles into a camp if the tile is
    /// bare, the base limit is not reached and no camp lies within 7. Founding the camp removes the
    /// bandit.
    /// </summary>
    private static void SettleProceduralPirates(GameState state)
    {
        var bases = OrderedTiles(state).Count(t => t.Building == "camp");
        foreach (var pirate in OrderedTiles(state).Where(t => t.Unit?.Type == "bandit").OrderBy(t => t.Id, StringComparer.Ordinal).ToList())
        {
            pirate.Unit!.Age = (pirate.Unit.Age ?? 0) + 1;
            if (pirate.Unit.Age < PirateSettleRounds || pirate.Building != null || pirate.Feature != null || HasTreasure(pirate) || bases >= PirateBaseLimit(state) || NearestCamp(state, pirate, 7) != null) continue;
            // The owner is read before FoundCamp clears it, so the log can name who lost the tile.
            var owner = pirate.Owner;
            FoundCamp(state, pirate);
            // Counting the new base keeps PirateBaseLimit in force within this loop.
            bases++;
            if (owner == null) AddLog(state, "rules.log.pirates_base_unclaimed", [], owner, neutral: false);
            else AddLog(state, "rules.log.pirates_base_seized", [FactionName(state, owner.Value)], owner, neutral: false);
        }
    }

    private static Tile? CreateCampNear(GameState state, Tile origin)
    {
        // Takes the nearest unowned, empty, featureless tile less than 5 away, with ties going to
        // the smaller id.
        var spawn = OrderedTiles(state).Where(t => !t.Owner.HasValue && HexDistance(t, origin) < 5 && IsWorldEmpty(t) && t.Feature == null).OrderBy(t => HexDistance(t, origin)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
        if (spawn != null) FoundCamp(state, spawn);
        return spawn;
    }

    /// <summary>
    /// Takes gold, presents and chests off the tile and keeps other objects. A present with no Loot
    /// is worth 10 and a chest 0, and a "bunny" collector adds 10. For example, gold 5, a bare
    /// present and a chest with loot 20 give 35.
    /// </summary>
    private static int CollectTreasureValue(Tile tile, string type)
    {
        var value = tile.Gold; tile.Gold = 0;
        var rest = new List<MapObject>();
        foreach (var o in tile.Objects)
            if (o.Type is "present" or "chest") value += o.Loot ?? (o.Type == "present" ? 10 : 0); else rest.Add(o);
        if (type == "bunny") value += 10;
        tile.Objects = rest;
        return value;
    }
}
