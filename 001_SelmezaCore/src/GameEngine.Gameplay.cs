/*
 * Answers read-only engine queries and runs the between-rounds world phase. Bot helpers test
 * candidate moves and purchases with QueryActionError against a province and its tile-id set,
 * without applying them. Saved sessions pass IsSavedSession before a restart or recovery; recovery
 * either keeps a timeline whose replay matches the saved state or rebuilds one with
 * TimelineEngine.Record. Per-tile timers share one phase from Salt, so Fires, Countdown and
 * ApplyTimer agree. RunVoidPhase moves storms, raiders, creatures and titans in a fixed order and
 * normalizes provinces last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

public static partial class GameEngine
{
    // Picks the cheapest ready unit of the active player that can legally move onto the target tile.
    public static string AutoMoveSource(GameState state, string to)
    {
        // Returns null when the game is won, the target tile is missing, or the target already
        // belongs to the active player.
        if (state.Winner != null || !state.Tiles.TryGetValue(to, out var c) || c.Owner == state.ActivePlayer) return null;
        // Only provinces with a tile next to the target are considered, so every candidate unit is
        // one step away.
        var bordering = Neighbors(state, c).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        return GetProvinces(state, state.ActivePlayer)
            .Where(p => p.Owner == state.ActivePlayer && p.Towns.Count > 0 && p.Tiles.Any(t => bordering.Contains(t.Id)))
            .SelectMany(p =>
            {
                var ids = p.Tiles.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
                // Each candidate move is tested with the real action checks, so a unit is returned
                // only if that move would be accepted.
                return p.Tiles.Where(t => IsReadyUnit(t.Unit) && QueryActionError(state, new GameAction { Type = "move", From = t.Id, To = to }, p, ids) == null);
            })
            .OrderBy(t => UnitProfile(state, t.Unit.Level).Cost)
            .ThenBy(t => t.R)
            .ThenBy(t => t.Q)
            .FirstOrDefault()?.Id;
    }

    // Bot using actions: economy, nearby targets and command availability are deliberately
    // asked from explicit provinces instead of reducer side effects.
    public static List<Province> ActionableProvinces(GameState state) =>
        state.Winner == null && (!HasPlugin(state, "pick-landing-spot") || state.Rules.LandedPlayers.GetValueOrDefault(state.ActivePlayer)) ? ActionableProvinces(state, GetProvinces(state, state.ActivePlayer)) : [];

    /// <summary>
    /// Repeats the winner and landing checks so a caller passing its own province list gets the
    /// same gate as the public overload.
    /// </summary>
    static List<Province> ActionableProvinces(GameState state, List<Province> provinces) =>
        state.Winner != null || (HasPlugin(state, "pick-landing-spot") && !state.Rules.LandedPlayers.GetValueOrDefault(state.ActivePlayer)) ? [] :
        provinces.Where(p => p.Owner == state.ActivePlayer)
            .Where(p =>
            {
                // Provinces without a town are never actionable, even with units or gold.
                if (p.Towns.Count == 0) return false;
                var ids = p.Tiles.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
                // Destinations are the province's own tiles plus all their neighbours, each listed
                // once.
                var destinations = p.Tiles.SelectMany(t => new[] { t }.Concat(Neighbors(state, t))).DistinctBy(t => t.Id).ToList();
                // A ready unit with any legal move is enough to make the province actionable.
                if (p.Tiles.Any(t => IsReadyUnit(t.Unit) && destinations.Any(to => QueryActionError(state, new GameAction { Type = "move", From = t.Id, To = to.Id }, p, ids) == null))) return true;
                // Tries recruit levels 1 to 4, but only those the province's gold can pay for.
                var actions = Enumerable.Range(1, 4).Where(level => p.Gold >= UnitProfile(state, level).Cost).Select(level => new GameAction { Type = "recruit", Level = level, ProvinceId = p.Id }).ToList();
                foreach (var kind in new[] { "tower", "town", "present" }) if (p.Gold >= StructureRules(state, kind).Cost) actions.Add(new() { Type = kind, ProvinceId = p.Id });
                if (DreadManaSource(state, p) != null) actions.Add(new GameAction { Type = "dread", ProvinceId = p.Id });
                // Each affordable action is copied and aimed at every destination in turn; one
                // accepted placement qualifies the province.
                return actions.Any(a => destinations.Any(t => { var x = CopyAction(a); x.To = t.Id; return QueryActionError(state, x, p, ids) == null; }));
            })
            .OrderBy(p => p.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// A unit is ready only if it exists, has a level above zero, has not moved this turn and is
    /// not a pest.
    /// </summary>
    static bool IsReadyUnit(Unit unit) => unit != null && unit.Level > 0 && !unit.Moved && !IsPest(unit);

    // Relationship mood: teammates and allies are always happy; otherwise the
    // hostility value picks the mood and colour.
    static DiplomaticAttitude DescribeAttitude(GameState state, int owner, int viewer)
    {
        // Teammate status is checked before alliance, and both override hostility; for example a
        // hostility of 0.5 between non-allies gives "wary" with a neutral mood.
        var hostility = DiplomaticHostility(state, owner, viewer);
        var teammate = IsTeammate(state, owner, viewer);
        var allied = IsAllied(state, owner, viewer);
        var (label, mood, color) =
            teammate ? ("teammate", "happy", "#bddb8c") :
            allied ? ("allied", "happy", "#bddb8c") :
            hostility <= 0.4 ? ("friendly", "happy", "#c9dc9a") :
            hostility <= 0.6 ? ("wary", "neutral", "#eed38b") :
            hostility <= 0.8 ? ("hostile", "angry", "#e9ae78") :
            ("furious", "angry", "#e89580");
        return new DiplomaticAttitude { Label = Loc.T("presentation.diplomacy." + label + ".label"), Mood = mood, Color = color, Quote = Loc.T("presentation.diplomacy." + label + ".quote"), Hostility = hostility, Score = RelationshipScore(state, owner, viewer), Allied = allied, Teammate = teammate };
    }

    /// <summary>
    /// Restarts from the timeline's base, which must be the very first turn of round 1.
    /// </summary>
    public static GameSession RestartSession(GameSession session)
    {
        var start = session.Rewind?.Base;
        Require(start != null && start.Round == 1 && start.TurnId == 1, "rules.save.no_start_position");
        // The state is cloned and the revision raised by one.
        var restarted = new GameSession { State = CoreJson.Clone(start), Revision = session.Revision + 1 };
        Require(IsSavedSession(restarted), "rules.save.start_position_invalid");
        // The new timeline starts from the restarted state with the full number of rewind lives.
        restarted.Rewind = new Timeline { Base = restarted.State, LivesLeft = TimelineEngine.RewindLives };
        return restarted;
    }

    // Checks a saved session: its state, and that every history entry belongs
    // to the same turn and player.
    public static bool IsSavedSession(GameSession session)
    {
        try
        {
            // History is limited to 512 entries, and every entry must be a valid state from the
            // current turn and player.
            return session != null && session.Revision >= 0 && ValidState(session.State) && session.History.Count <= 512 &&
                   session.History.All(s => s.TurnId == session.State.TurnId && s.ActivePlayer == session.State.ActivePlayer && ValidState(s));
        }
        catch (Exception e) when (e is NullReferenceException or ArgumentException or InvalidOperationException) { return false; }
    }

    static bool ValidState(GameState s)
    {
        // Schema and rules versions must match exactly, and a seed must be present.
        if (s.SchemaVersion != Versions.Schema || s.Version != Versions.Rules || s.Seed == null) return false;
        var players = s.Players.Count;
        // Player ids must equal their list position, and each player must be "human" or "bot" with
        // a team that is null or between 1 and MaxPlayers.
        if (players is < 1 or > MaxPlayers || !s.Players.Select((p, i) => p.Id == i && p.Name != null && p.Team is null or >= 1 and <= MaxPlayers && p.Kind is "human" or "bot").All(b => b)
            || s.ActivePlayer < 0 || s.ActivePlayer >= players || s.TurnId < 1 || s.Round < 1
            || s.Winner < 0 || s.Winner >= players || s.SurrenderOffer < 0 || s.SurrenderOffer >= players
            || s.TurnOrder != null && (s.TurnOrder.Count != players || s.TurnOrder.Distinct().Count() != players || !s.TurnOrder.All(i => i >= 0 && i < players))) return false;
        var tiles = s.Tiles.Count;
        // Allows 1 to 10000 tiles. TileOrder must list each tile once, each key must match the
        // tile's Id and TileKey(Q, R), and a tile with an initial claim must be owned by that
        // claimant and hold no unit or building.
        return tiles is >= 1 and <= 10000 && s.TileOrder.Count == s.Tiles.Count && s.TileOrder.Distinct(StringComparer.Ordinal).Count() == s.Tiles.Count &&
               s.TileOrder.All(s.Tiles.ContainsKey) && s.Tiles.All(p => p.Key == p.Value.Id && p.Key == TileKey(p.Value.Q, p.Value.R) && double.IsFinite(p.Value.Q) && double.IsFinite(p.Value.R) && (p.Value.Owner is null || p.Value.Owner >= 0 && p.Value.Owner < s.Players.Count) && p.Value.Terrain is "grass" or "forest" or "water" or "grave" or "swamp" && p.Value.Gold >= 0 && p.Value.Mana >= 0 && p.Value.Unit is not { Level: < 0 or > 4 } && (p.Value.InitialClaimOwner == null || p.Value.InitialClaimOwner == p.Value.Owner && p.Value.Unit == null && p.Value.Building == null));
    }

    // Recovery of a saved session: a timeline that replays exactly to the saved
    // state is kept, otherwise it is rebuilt from the saved history with the
    // same lives left.
    public static GameSession RecoverSavedSession(GameSession session)
    {
        Require(IsSavedSession(session), "rules.save.invalid");
        if (session.Rewind is not { } rewind) return session;
        // Lives outside the range 0 to RewindLives are reset to 0 on both the kept and the rebuilt
        // timeline.
        var lives = rewind.LivesLeft is >= 0 and <= TimelineEngine.RewindLives ? rewind.LivesLeft : 0;
        try
        {
            Require(rewind.Version == 1 && ValidState(rewind.Base) && rewind.Steps.All(s => s.UndoDepth is >= 0 and <= 512 && s.LogPrefix >= 0), "rules.save.timewarp_invalid");
            // Replays the whole timeline and compares state hashes of the end position and of each
            // history entry with the saved session.
            var position = TimelineEngine.Position(rewind, rewind.Steps.Count);
            Require(CoreJson.StateHash(position.State) == CoreJson.StateHash(session.State) && position.History.Count == session.History.Count &&
                    position.History.Select(CoreJson.StateHash).SequenceEqual(session.History.Select(CoreJson.StateHash)), "rules.save.timewarp_mismatch");
            rewind.LivesLeft = lives;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or JsonException or NullReferenceException or KeyNotFoundException)
        {
            // Builds the timeline as a chain; for history [A, B] and state C it records A to B
            // with histories [] and [A], then B to C with [A] and [A, B].
            var chain = session.History.Append(session.State).ToList();
            // The base is cloned from the oldest history entry, and the stored replay is carried
            // over.
            var recovered = new Timeline { Base = CoreJson.Clone(chain[0]), LivesLeft = lives, Replay = rewind.Replay };
            for (var i = 1; i < chain.Count; i++) recovered = TimelineEngine.Record(recovered, new GameSession { State = chain[i - 1], History = chain.Take(i - 1).ToList() }, new GameSession { State = chain[i], History = chain.Take(i).ToList() });
            session.Rewind = recovered;
        }
        return session;
    }

    public static GameSession RenamePlayer(GameSession session, int player, string name)
    {
        Require(!string.IsNullOrWhiteSpace(name), "rules.commander.name_required");
        // Trims the name and cuts it to at most 24 characters.
        var clean = name.Trim()[..Math.Min(24, name.Trim().Length)];
        // A serialize-and-deserialize round trip gives a separate copy, so the passed session is
        // left unchanged.
        var copy = CoreJson.DeserializeSession(CoreJson.SerializeSession(session));
        void apply(GameState s)
        {
            // An out-of-range player index skips the player list, but log entries carrying that id
            // are still renamed.
            if (player < s.Players.Count) s.Players[player].Name = clean;
            foreach (var entry in s.Log)
                if (entry.Fields["value"] is JsonArray factions)
                    foreach (var node in factions)
                        if (node?["id"]?.GetValue<int>() == player) node["name"] = clean;
        }
        apply(copy.State);
        foreach (var s in copy.History) apply(s);
        // Timeline steps keep their own "players" arrays, which are renamed here alongside the
        // base state.
        if (copy.Rewind is { } r) { apply(r.Base); foreach (var step in r.Steps) if (step.Fields["players"] is JsonArray players) foreach (var node in players) if (node?["id"]?.GetValue<int>() == player) node["name"] = clean; }
        return copy;
    }

    public static bool VoidActive(GameState state) => HasPlugin(state, VoidPlugin);

    // A tile's timer phase: its stored phase, or else a stable hash of its id,
    // reduced modulo the interval.
    static int Salt(GameState state, string id, int modulus)
    {
        int phase;
        var hasPhase = state.Tiles.TryGetValue(id, out var tile) && tile.TimerPhase.HasValue;
        // A stored phase takes precedence; otherwise a 31-multiplier hash of the id, allowed to
        // overflow, gives a stable phase.
        if (hasPhase) phase = tile.TimerPhase!.Value;
        else
        {
            var hash = 0;
            foreach (var ch in id) unchecked { hash = hash * 31 + ch; }
            phase = hash;
        }
        // Keeps the result in 0 to modulus-1 even for negative hashes; a phase of -7 with modulus
        // 5 gives -2, then 3.
        return ((phase % modulus) + modulus) % modulus;
    }

    static void ApplyTimer(GameState state, Tile tile, int rounds)
    {
        // Camps, haunted towns and empty grave tiles each have their own interval; any other tile
        // is rejected by the check below.
        var interval = tile.Building switch { "camp" => RaidInterval, "haunted-town" => TitanCharge,
            null when tile.Terrain == "grave" => HatchInterval, _ => 0 };
        Require(interval > 0 && rounds >= 1 && rounds <= interval, "content.map_object.timer");
        // A haunted town stores its charge in Mana; other tiles get a phase such that Fires is
        // true exactly rounds later, e.g. interval 5, round 3 and rounds 2 give phase 0, which
        // fires at round 5.
        if (tile.Building == "haunted-town") tile.Mana = TitanCharge - rounds;
        else tile.TimerPhase = ((interval - rounds - state.Round) % interval + interval) % interval;
    }

    // The round a timer on this tile next fires — the same Salt-based phase predicate as the
    // trigger, so preview and reality can never disagree. Rounds are 1-based and inclusive.
    static int Countdown(GameState state, string id, int interval) => ((interval - ((state.Round + 1 + Salt(state, id, interval)) % interval)) % interval) + 1;

    /// <summary>
    /// Returns 0 when the void plugin is off, the tile is not a grave, or a unit stands on it.
    /// </summary>
    public static int WreckageCountdown(GameState state, Tile tile) =>
        VoidActive(state) && tile.Terrain == "grave" && tile.Unit == null ? Countdown(state, tile.Id, HatchInterval) : 0;

    /// <summary>
    /// A timer fires when the round plus its phase is a multiple of the interval.
    /// </summary>
    static bool Fires(GameState state, string id, int interval) => (state.Round + Salt(state, id, interval)) % interval == 0;

    static bool IsRaider(Unit unit) => unit?.Type == "bandit" && unit.Target != null;
    static bool IsCreature(Unit unit) => unit?.Type == "zombie";
    static bool IsTitan(Unit unit) => unit?.Type == "dread-knight";

    // A camp's strength is wealth, capped at 3 — a bountiful camp is a real threat, a fresh one is not
    static int RaidStrength(Tile camp) => Math.Clamp(1 + camp.Gold / 30, 1, 3);
    /// <summary>
    /// Strength grows every four rounds of age up to 3; a missing age counts as 0, so ages 0 to 3
    /// give 1 and 8 or more give 3.
    /// </summary>
    static int CreatureStrength(Unit unit) => Math.Clamp(1 + (unit.Age ?? 0) / 4, 1, 3);
    static bool IsPlayerFleet(Tile t) => t.Unit != null && !IsPest(t.Unit) && !IsTitan(t.Unit);

    /// <summary>
    /// Only owned towns holding a player unit count; ties in hex distance go to the lowest id.
    /// </summary>
    static Tile NearestPlayerTown(GameState state, Tile from) => OrderedTiles(state)
        .Where(t => t.Building == "town" && t.Owner != null && IsPlayerFleet(t))
        .OrderBy(t => HexDistance(from, t)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();

    // ------------------------------------------------------------------
    // The VOID phase. Runs after players have ended their rounds, like maintenance.
    // ------------------------------------------------------------------

    internal static void RunVoidPhase(GameState state)
    {
        // Storms drift first, then raiders move, camps launch raids and idle raiders wander.
        DriftStorms(state);
        // The list is taken before any raider moves, and each tile is checked again because an
        // earlier step may have moved or removed its raider.
        foreach (var tile in OrderedTiles(state).Where(t => IsRaider(t.Unit)).OrderBy(t => t.Id, StringComparer.Ordinal).ToList()) if (IsRaider(tile.Unit)) StepRaider(state, tile);
        LaunchRaids(state);
        WanderWildPawns(state, t => IsRaider(t.Unit));
        if (state.Map == "uncharted") SettleProceduralPirates(state);
        // Camps gain one gold per void phase, which raises their RaidStrength over time (gold 30
        // gives 2, 60 gives 3).
        foreach (var camp in OrderedTiles(state).Where(t => t.Building == "camp")) camp.Gold++;

        // Only the procedural world gains new raider bands.
        if (state.Map == "uncharted") SpawnProceduralBandit(state);

        HatchWreckage(state);
        // Same snapshot and re-check as for raiders, after wreckage has hatched this round.
        foreach (var tile in OrderedTiles(state).Where(t => IsCreature(t.Unit)).OrderBy(t => t.Id, StringComparer.Ordinal).ToList()) if (IsCreature(tile.Unit)) StepCreature(state, tile);
        ChargeDerelicts(state);
        // Only unowned titans move here.
        foreach (var tile in OrderedTiles(state).Where(t => IsTitan(t.Unit) && t.Owner == null).OrderBy(t => t.Id, StringComparer.Ordinal).ToList())
            if (IsTitan(tile.Unit) && tile.Owner == null) StepTitan(state, tile);
        // Runs last so province data reflects every ownership change made in this phase.
        NormalizeProvinces(state);
    }

    // Storms are connected clusters of swamp tiles; each cluster drifts as one block.
    static List<List<Tile>> StormClusters(GameState state)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var clusters = new List<List<Tile>>();
        foreach (var start in OrderedTiles(state).Where(t => t.Terrain == "swamp").OrderBy(t => t.Id, StringComparer.Ordinal))
        {
            // A tile already reached by an earlier flood fill is skipped, so each swamp tile
            // belongs to exactly one cluster.
            if (!seen.Add(start.Id)) continue;
            var cluster = new List<Tile>();
            var stack = new Stack<Tile>();
            stack.Push(start);
            while (stack.TryPop(out var t))
            {
                cluster.Add(t);
                // Depth-first flood fill over adjacent swamp tiles; starting tiles are taken in id
                // order, so cluster indexes stay stable.
                foreach (var n in Neighbors(state, t)) if (n.Terrain == "swamp" && seen.Add(n.Id)) stack.Push(n);
            }
            clusters.Add(cluster);
        }
        return clusters;
    }

    // One seeded heading per storm cluster, re-drawn every four rounds.
    static (int dq, int dr) StormHeading(GameState state, int cluster, int round) =>
        Directions[(int)(new SeededRandom($"{state.Seed}:storm:{cluster}:{round / StormHeadingRounds}").Next() * 6.0)];

    // A storm may spread only onto open grass without buildings, features, treasure or heavy units.
    static bool StormCanEnter(Tile to) =>
        to.Terrain == "grass" && to.Building == null && to.Feature == null && !HasTreasure(to) && (to.Unit == null || !IsHeavy(to.Unit));

    static List<(Tile from, Tile to)> PlanStormDrift(GameState state, int round)
    {
        var moves = new List<(Tile from, Tile to)>();
        var clusters = StormClusters(state);
        for (var c = 0; c < clusters.Count; c++)
        {
            var (dq, dr) = StormHeading(state, c, round);
            var ids = clusters[c].Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            // The tile one step along the heading, or null at the map edge.
            var ahead = clusters[c].ToDictionary(t => t.Id, t => state.Tiles.GetValueOrDefault(TileKey(t.Q + dq, t.R + dr)), StringComparer.Ordinal);
            // Swamp is not enterable, so at first only tiles with open grass ahead move.
            var moving = clusters[c].Where(t => { var to = ahead[t.Id]; return to != null && StormCanEnter(to); }).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            // A tile whose way ahead lies inside its own moving cluster moves along with it.
            var more = true;
            // Adds one tile per pass until none qualifies; for a three-tile line where only the
            // front has grass ahead, the middle joins on the first pass and the tail on the next.
            while (more) more = clusters[c].Any(t =>
            {
                if (moving.Contains(t.Id)) return false;
                var to = ahead[t.Id];
                return to != null && ids.Contains(to.Id) && moving.Contains(to.Id) && moving.Add(t.Id);
            });
            // Tiles that stay are left out, so a blocked part of a cluster stays behind.
            foreach (var t in clusters[c]) if (moving.Contains(t.Id)) moves.Add((t, ahead[t.Id]));
        }
        return moves;
    }

    static void DriftStorms(GameState state)
    {
        var moves = PlanStormDrift(state, state.Round);
        // If tile A moves to B and B moves to C, setting A and B to grass first and then B and C
        // to swamp leaves B as swamp; doing both per move could turn B back to grass.
        foreach (var (from, _) in moves) from.Terrain = "grass"; // vacate first, then claim
        foreach (var (_, to) in moves) to.Terrain = "swamp";
    }

    /// <summary>
    /// The target may be empty or a town, but not hold a pest or titan. Any other tile must have no
    /// building or unit and be unowned or defended below the raid's strength.
    /// </summary>
    static bool RaiderCanEnter(GameState state, Tile t, int strength, Tile target) =>
        IsPassable(t) && (t.Id == target?.Id ? t.Building is null or "town" && !IsPest(t.Unit) && !IsTitan(t.Unit)
            : (t.Building == null && t.Unit == null && (t.Owner == null || DefenseAt(state, t.Id) < strength)));
}
