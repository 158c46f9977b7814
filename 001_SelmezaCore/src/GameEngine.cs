/*
 * Validates and applies player actions to a game state, and wraps them in sessions that keep undo
 * history. ValidateAction enforces each rule through Require; for spending actions it returns the
 * province that pays. ApplyAction clones the state before validating, while ApplyActionMutable
 * validates and changes the given state in place. Both pass the funding province to
 * ApplyActionValidated, which updates tiles and logs and then checks for a winner. Dispatch
 * validates against the current session state, then either restores the last snapshot for undo or
 * applies the action and appends the previous state to history.
 */
using System.Text.Json.Nodes;

namespace Selmeza.Core;

public static partial class GameEngine
{
    public const int MaxPlayers = 16;

    /// <summary>
    /// Both symbol strings hold 16 characters, matching MaxPlayers.
    /// </summary>
    internal const string OwnerSymbols = "GYPBRUHIJKLMOQSV";
    internal const string TownSymbols = "0123456789abcdef";
    public const string VoidPlugin = "void-raids";

    const int RaidInterval = 3;
    const int RaidRange = 8;
    const int HatchInterval = 4;
    const int DerelictSpawnInterval = 2;
    /// <summary>
    /// DreadManaSource only picks a town whose Mana equals this value exactly.
    /// </summary>
    const int TitanCharge = 6;
    /// <summary>
    /// Level of every summoned dread-knight. A summon outside the province needs this to exceed
    /// DefenseAt, so it succeeds only against a defense of 2 or less.
    /// </summary>
    const int TitanStrength = 3;
    const int StormHeadingRounds = 4;
    /// <summary>
    /// Used here as the gold price of a present, as the loot the present carries, and as the extra
    /// loot collected when a bunny pest is cleared.
    /// </summary>
    const int PirateSettleRounds = 10;

    /// <summary>
    /// Throws through Require with a message key on the first rule that fails. Returns null for
    /// actions that spend nothing, and the funding province otherwise. A caller may pass
    /// queryProvince and queryTileIds to reuse a province and its tile-id set instead of
    /// recomputing them.
    /// </summary>
    static Province? ValidateAction(GameState state, int player, GameAction action,
        Province? queryProvince = null, HashSet<string>? queryTileIds = null)
    {
        Require(action is not null, "rules.action.invalid_command");
        var tutorialError = Tutorials.ActionError(state, player, action);
        Require(tutorialError is null, tutorialError ?? "rules.tutorial.invalid_action");
        // This runs before the match-ended check, so player 0 can continue a tutorial even after a
        // winner is set.
        if (action.Type == "tutorialContinue" && state.Tutorial is not null && player == 0)
        {
            return null;
        }
        Require(state.Winner is null, "rules.match.ended");
        // A player missing from Surrendered counts as still playing.
        Require(PlayerFor(state, player) is not null && state.Surrendered.GetValueOrDefault(player) == false,
            "rules.match.faction_not_playing");
        if (action.Type == "surrender")
        {
            return null;
        }
        // Surrender is handled above this check, so it is allowed out of turn; every action below
        // needs the player's own turn.
        Require(state.ActivePlayer == player, "rules.turn.wait");
        if (action.Type is "endTurn" or "undo")
        {
            return null;
        }
        if (action.Type == "offerSurrender")
        {
            // A bot may offer only once. After a decline, SurrenderDeclined blocks any further
            // offers.
            var mayOffer = PlayerFor(state, player).Kind == "bot" && state.SurrenderOffer is null &&
                state.SurrenderDeclined != true;
            Require(mayOffer, "rules.surrender.cannot_offer");
            return null;
        }
        if (action.Type is "acceptSurrender" or "declineSurrender")
        {
            var pendingAgainstOwnFaction = state.SurrenderOffer is { } offered &&
                PlayerFor(state, player).Kind == "human" && !IsTeammate(state, player, offered);
            Require(pendingAgainstOwnFaction, "rules.surrender.no_offer");
            return null;
        }
        // A missing To, or an id with no matching tile, becomes null and fails the next check.
        var to = action.To is null ? null : state.Tiles.GetValueOrDefault(action.To);
        Require(to is not null, "rules.target.choose_system");
        Require(IsPassable(to), "rules.target.nebula_impassable");
        if (action.Type is "move" or "recruit" or "dread" or "land")
        {
            Require(to.Owner == player || !IsTeammate(state, player, to.Owner),
                "rules.target.teammate_space");
        }
        if (action.Type == "land")
        {
            Require(HasPlugin(state, "pick-landing-spot"), "rules.land.no_landing_phase");
            Require(state.Rules.LandedPlayers.GetValueOrDefault(player) == false,
                "rules.land.already_landed");
            // Landing needs a plain grass tile with fewer than six neighbours that has no unit,
            // building, feature, treasure or fortification.
            Require(Neighbors(state, to).Count < 6 && to.Terrain == "grass" && to.Unit is null &&
                to.Building is null && to.Feature is null && !HasTreasure(to) &&
                !FortifiedTiles(state).ContainsKey(to.Id), "rules.land.choose_coastal");
            return null;
        }
        if (action.Type == "move")
        {
            var from = action.From is null ? null : state.Tiles.GetValueOrDefault(action.From);
            Require(from?.Owner == player && from.Unit is not null, "rules.move.choose_unit");
            Require(from.Unit.Moved == false, "rules.move.already_acted");
            Require(!IsPest(from.Unit), "rules.move.wild_pawn");
            Require(from.Id != to.Id, "rules.move.same_system");
            var sourceProvince = queryProvince ?? ProvinceAt(state, from.Id);
            // The ordinal set of source-province tile ids decides both connectivity and border
            // adjacency below.
            var ids = queryTileIds ?? sourceProvince.Tiles.Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
            Require(to.Terrain != "swamp" || !IsHeavy(from.Unit), "rules.move.heavy_swamp");
            if (to.Owner == player)
            {
                Require(ids.Contains(to.Id), "rules.move.sector_disconnected");
                Require(!BlocksPlacement(to), "rules.move.occupied_by_structure");
                if (to.Unit is not null && !IsPest(to.Unit))
                {
                    Require(CanMerge(state, from.Unit, to.Unit), "rules.move.combine_mismatch");
                    // A merge onto swamp is refused once the moving unit's level plus one reaches
                    // 3. For example, a level 2 mover gives 3 and fails.
                    Require(to.Terrain != "swamp" || from.Unit.Level + 1 < 3, "rules.move.heavy_combine_storm");
                }
            }
            else
            {
                // A capture target must border the source province and have a defense below the
                // mover's level. The error carries the minimum level, so a defense of 2 reports 3.
                Require(Neighbors(state, to).Any(t => ids.Contains(t.Id)), "rules.move.expand_border");
                var strength = DefenseAt(state, to.Id);
                Require(from.Unit.Level > strength, "rules.move.need_strength", strength + 1);
            }
            return null;
        }
        Require(action.Type is "recruit" or "tower" or "town" or "present" or "dread", "rules.action.unknown_command");
        // The province is resolved in order: the supplied province, then ProvinceId among the
        // player's provinces, then the province at the target if the player owns it. Otherwise it
        // is null, which fails need_colony.
        var province = queryProvince ?? (action.ProvinceId is not null
            ? GetProvinces(state, player).Find(p => p.Id == action.ProvinceId)
            : to.Owner == player ? ProvinceAt(state, to.Id) : null);
        Require(province?.Towns.Count > 0, "rules.deploy.need_colony");
        var funding = province;
        // True when the target tile lies inside the paying province.
        var inside = ProvinceAt(state, to.Id)?.Id == province.Id;
        if (action.Type == "present")
        {
            Require(HasPlugin(state, "buy-gifts"), "rules.cargo.not_allowed");
            Require(funding.Gold >= PirateSettleRounds, "rules.cargo.cost");
            Require(to.Unit is null && !BlocksPlacement(to) && !HasTreasure(to),
                "rules.deploy.choose_unoccupied");
            Require(inside || Neighbors(state, to).Any(n => ProvinceAt(state, n.Id)?.Id == province.Id),
                "rules.cargo.place_adjacent");
            // A present goes either inside the paying province or on an adjacent tile the player
            // does not own; own tiles elsewhere are refused.
            Require(inside || to.Owner != player, "rules.cargo.choose_foreign");
        }
        else if (action.Type == "dread")
        {
            Require(UsesKonkrRules(state) && IsUndeadFaction(state, player),
                "rules.titan.necromancer_only");
            // This needs an undead owner and a town in the province whose Mana equals TitanCharge.
            Require(DreadManaSource(state, funding, to) is not null, "rules.titan.need_flux");
            Require(to.Terrain != "swamp", "rules.titan.swamp");
            if (inside)
            {
                Require(to.Unit is null && !BlocksPlacement(to) && !HasTreasure(to),
                    "rules.deploy.choose_unoccupied");
            }
            else
            {
                Require(Neighbors(state, to).Any(n => ProvinceAt(state, n.Id)?.Id == province.Id),
                    "rules.titan.summon_border");
                var strength = DefenseAt(state, to.Id);
                Require(TitanStrength > strength, "rules.titan.defense", strength);
            }
        }
        else if (action.Type == "recruit")
        {
            // Unit levels run from 1 to 4. Levels 3 and 4 cannot be placed on swamp.
            Require(action.Level is >= 1 and <= 4, "rules.unit.unknown");
            Require(to.Terrain != "swamp" || action.Level < 3, "rules.move.heavy_swamp");
            if (to.Owner == player)
            {
                Require(inside, "rules.recruit.inside_sector");
                Require(to.Terrain == "grass", "rules.deploy.clear_wreckage");
                Require(!BlocksPlacement(to), "rules.recruit.no_building");
                if (to.Unit is not null && !IsPest(to.Unit))
                {
                    // A temporary unit of the requested level tests whether it could merge with
                    // the unit already on the tile.
                    Require(CanMerge(state, new Unit { Level = action.Level,
                        Type = UnitProfile(state, action.Level).Type }, to.Unit), "rules.move.combine_mismatch");
                }
            }
            else
            {
                Require(Neighbors(state, to).Any(n => ProvinceAt(state, n.Id)?.Id == province.Id),
                    "rules.recruit.border");
                var strength = DefenseAt(state, to.Id);
                Require(action.Level > strength, "rules.recruit.need_strength", strength + 1);
            }
            // The cost comes from the unit profile for the requested level. For a merge, this is
            // the requested level, not the merged level.
            Require(funding.Gold >= UnitProfile(state, action.Level).Cost, "rules.recruit.need_energy");
        }
        else
        {
            if (action.Type == "town")
            {
                // A town needs either plugin; a tower needs neither.
                Require(HasPlugin(state, "buy-towns") || HasPlugin(state, "low-upkeep"),
                    "rules.build.no_colonies");
            }
            Require(inside, "rules.build.inside_sector");
            Require(to.Terrain == "grass", "rules.deploy.clear_wreckage");
            Require(to.Building is null && to.Feature is null, "rules.build.no_structure");
            Require(to.Unit is null && !HasTreasure(to), "rules.build.empty_system");
            // Towers and towns both cost 20 gold.
            Require(funding.Gold >= 20, action.Type == "town" ? "rules.build.colony_cost"
                : "rules.build.relay_cost");
        }
        // Dread also returns the province here, even though ApplyActionValidated spends no gold
        // for it.
        return funding;
    }

    /// <summary>
    /// Validation runs on the clone, so the caller's state is untouched even when a check throws.
    /// Undo is refused only after validation passes, because only Dispatch can perform it.
    /// </summary>
    public static GameState ApplyAction(GameState state, int player, GameAction action)
    {
        var next = CoreJson.Clone(state);
        var funding = ValidateAction(next, player, action);
        Require(action.Type != "undo", "rules.undo.session_only");
        return ApplyActionValidated(next, player, action, funding);
    }

    /// <summary>
    /// Every check throws before anything is written, so a rejected action leaves the state
    /// unchanged.
    /// </summary>
    internal static GameState ApplyActionMutable(GameState state, int player, GameAction action)
    {
        var funding = ValidateAction(state, player, action);
        Require(action.Type != "undo", "rules.undo.session_only");
        return ApplyActionValidated(state, player, action, funding);
    }

    /// <summary>
    /// Assumes ValidateAction has already passed on this same state. The null-forgiving uses of
    /// funding, To and From rely on that.
    /// </summary>
    static GameState ApplyActionValidated(GameState next, int player, GameAction action, Province? funding)
    {
        if (action.Type == "tutorialContinue")
        {
            next.LastAction = CopyAction(action, player);
            return next;
        }
        if (action.Type is "surrender" or "acceptSurrender")
        {
            // A surrender removes only the acting player. Accepting an offer removes every human
            // player. Their units are cleared, but their tiles keep their owner.
            var leaving = action.Type != "surrender"
                ? next.Players.Where(p => p.Kind == "human").Select(p => p.Id).ToList()
                : new List<int> { player };
            next.SurrenderOffer = null;
            foreach (var id in leaving)
            {
                next.Surrendered[id] = true;
                foreach (var tile in OrderedTiles(next).Where(t => t.Owner == id))
                {
                    tile.Unit = null;
                }
                AddLog(next, "rules.log.surrendered", [FactionName(next, id)], id);
            }
            // If every human has left, this list is empty, so neither branch below runs and Winner
            // stays null.
            var remaining = next.Players.Where(p => p.Kind == "human" && !(next.Surrendered.GetValueOrDefault(p.Id) || next.Eliminated.GetValueOrDefault(p.Id))).ToList();
            // The match ends when one human remains or all remaining humans share a non-null team;
            // otherwise the turn moves on only if a leaving faction held it, so play continues.
            if (remaining.Count == 1 || remaining.Count > 1 && remaining.All(p => p.Team is not null && p.Team == remaining[0].Team))
            {
                next.Winner = remaining[0].Id;
            }
            else if (leaving.Contains(next.ActivePlayer) && remaining.Count > 0)
            {
                AdvanceTurn(next);
            }
            // This branch skips UpdateWinner and does not set LastAction.
            return next;
        }
        if (action.Type == "offerSurrender")
        {
            next.SurrenderOffer = player;
            var names = next.Players.Where(p => p.Kind == "human").Select(p => p.Name).ToList();
            // With several human players, the log names all of them instead of the offering
            // faction.
            if (names.Count > 1)
            {
                AddLog(next, "rules.log.surrender_offered_all", [string.Join(", ", names)], player);
            }
            else
            {
                AddLog(next, "rules.log.surrender_offered", [FactionName(next, player)], player);
            }
            next.LastAction = CopyAction(action, player);
            return next;
        }
        if (action.Type == "declineSurrender")
        {
            next.SurrenderOffer = null;
            next.SurrenderDeclined = true;
            AddLog(next, "rules.log.surrender_declined", [FactionName(next, player)], player);
            next.LastAction = CopyAction(action, player);
            return next;
        }
        if (action.Type == "endTurn")
        {
            // When a human ends the turn with an offer still pending, it counts as a decline.
            if (next.SurrenderOffer is not null && PlayerFor(next, player)?.Kind == "human")
            {
                next.SurrenderOffer = null;
                next.SurrenderDeclined = true;
            }
            AdvanceTurn(next);
            return next;
        }
        // Every remaining action type required a valid To during validation.
        var to = next.Tiles[action.To!];
        if (action.Type == "present")
        {
            SpendProvinceGold(funding!, PirateSettleRounds, to);
            to.Objects.Add(new MapObject { Type = "present", SourceId = AllocatePawnId(next),
                Loot = PirateSettleRounds, PurchasedBy = player });
            // A gift credit is granted only when another faction owns the tile and its province
            // has a town. Otherwise the present is only logged as placed.
            if (to.Owner is { } seller && seller != player && ProvinceAt(next, to.Id)?.Towns.Count > 0)
            {
                AddGiftCredit(next, player, seller);
                AddLog(next, "rules.log.cargo_given", [FactionName(next, player), FactionName(next, seller)], player);
            }
            else
            {
                AddLog(next, "rules.log.cargo_placed", [FactionName(next, player)], player);
            }
        }
        else if (action.Type == "land")
        {
            to.Owner = player;
            to.Building = "town";
            to.BuildingSourceId = AllocatePawnId(next);
            // Starting gold comes from the initialTreasury plugin option, and falls back to 20
            // when that is null.
            to.Gold = next.Rules.PluginOptions["initialTreasury"]?.GetValue<int>() ?? 20;
            next.Rules.LandedPlayers[player] = true;
            AddLog(next, "rules.log.landed", [FactionName(next, player)], player);
        }
        else if (action.Type == "dread")
        {
            var source = DreadManaSource(next, funding!, to)!;
            var captured = to.Owner != player;
            // The defender's unit is copied before the dread-knight replaces it.
            if (captured) ResolveCapture(next, to, player, to.Owner, to.Unit?.Copy());
            // Mana of 7 no longer equals TitanCharge, so this town stops qualifying as a source
            // while its Mana stays at 7.
            source.Mana = 7;
            // A knight summoned onto a foreign tile is marked as moved. One summoned inside the
            // province can still act this turn.
            to.Unit = new Unit { Level = TitanStrength, Moved = captured, Type = "dread-knight",
                SourceId = AllocatePawnId(next) };
            AddLog(next, "rules.log.titan_summoned", [FactionName(next, player)], player);
        }
        else if (action.Type is "recruit" or "tower" or "town")
        {
            // A recruit pays its profile cost, and either building pays 20.
            SpendProvinceGold(funding!,
                action.Type == "recruit" ? UnitProfile(next, action.Level).Cost : 20, to);
            if (action.Type is "tower" or "town")
            {
                to.Building = action.Type;
                // Only under Konkr rules does a building get a pawn id. A new town starts with no
                // gold.
                if (UsesKonkrRules(next)) to.BuildingSourceId = AllocatePawnId(next);
                if (action.Type == "town") to.Gold = 0;
                AddLog(next, action.Type == "town" ? "rules.log.colony_founded" : "rules.log.relay_built", [FactionName(next, player)]);
            }
            else
            {
                var captured = to.Owner != player;
                var captor = to.Owner;
                var old = to.Unit?.Copy();
                if (captured) ResolveCapture(next, to, player, captor, old); else ClearPest(next, to, player, old);
                // Recruiting onto an own non-pest unit gives the old level plus one, whatever
                // level was bought. For example, a level 1 recruit onto a level 2 unit yields
                // level 3.
                var level = !captured && old is not null && !IsPest(old) ? old.Level + 1 : action.Level;
                to.Unit = new Unit { Level = level,
                    Moved = captured || IsPest(old) || old?.Moved == true,
                    Type = UnitProfile(next, level).Type,
                    SourceId = UsesKonkrRules(next) ? AllocatePawnId(next) : null };
                // Imported objects are collected here only when the tile was already the player's.
                if (!captured) CollectImportedObjects(next, to, player);
                if (captured && captor is not null)
                {
                    AddLog(next, "rules.log.deployed_into", [FactionName(next, player), FactionName(next, captor)]);
                }
                AddLog(next, "rules.log.commissioned", [FactionName(next, player),
                    UnitRules(next, level).Name.ToLowerInvariant()]);
            }
        }
        else if (action.Type == "move")
        {
            var from = next.Tiles[action.From!];
            var captured = to.Owner != player;
            var captor = to.Owner;
            // Both units are copied before capture or pest handling, so the steps below use them
            // as they were.
            var source = from.Unit!.Copy();
            var old = to.Unit?.Copy();
            if (captured) ResolveCapture(next, to, player, captor, old, from);
            else ClearPest(next, to, player, old, from);
            // A merge creates a new unit at the defender's level plus one and keeps the defender's
            // Moved flag. For example, a level 1 unit moving onto a level 1 unit gives level 2.
            if (!captured && old is not null && !IsPest(old))
            {
                to.Unit = new Unit { Level = old.Level + 1, Moved = old.Moved,
                    Type = UnitProfile(next, old.Level + 1).Type,
                    SourceId = UsesKonkrRules(next) ? AllocatePawnId(next) : null };
            }
            else
            {
                to.Unit = source;
                // Moved is true after a capture, after clearing a pest, or when the replaced unit
                // had moved; otherwise it becomes false.
                to.Unit.Moved = captured || IsPest(old) || old?.Moved == true;
            }
            from.Unit = null;
            if (captured && captor is not null)
            {
                AddLog(next, "rules.log.captured_from", [FactionName(next, player), FactionName(next, captor)]);
            }
            // Entering a grave tile by moving turns it back into grass.
            if (to.Terrain == "grave") to.Terrain = "grass";
            // Provinces are rebuilt after ownership and the source tile change, and before objects
            // are collected.
            NormalizeProvinces(next);
            CollectImportedObjects(next, to, player);
        }
        // Every tile action reaches this point, so each one is checked for a winner and recorded
        // as the last action.
        UpdateWinner(next, player);
        next.LastAction = CopyAction(action, player);
        return next;
    }

    /// <summary>
    /// A pest that cannot retreat is recorded as defeated by the player, and the tile's objects are
    /// collected. Clearing a bunny adds PirateSettleRounds extra loot.
    /// </summary>
    static void ClearPest(GameState state, Tile tile, int player, Unit? old, Tile? from = null)
    {
        if (IsPest(old) && !RetreatUnit(state, tile, player, from))
        {
            RecordDefeatedPawn(state, old.SourceId, player);
            CollectImportedObjects(state, tile, player, old.Type == "bunny" ? PirateSettleRounds : 0);
        }
    }

    /// <summary>
    /// A given player overrides the player stored in the action.
    /// </summary>
    public static GameAction CopyAction(GameAction a, int? player = null) => new()
    {
        Type = a.Type, From = a.From, To = a.To, ProvinceId = a.ProvinceId, Level = a.Level,
        Player = player ?? a.Player
    };

    /// <summary>
    /// With timeline recording on, replay map data loads a whole session. Otherwise a new game
    /// starts, and recording sets the new state as the timeline base.
    /// </summary>
    public static GameSession CreateSession(GameOptions? options = null, bool recordTimeline = false)
    {
        if (recordTimeline && Replays.IsReplay(options?.MapData))
        {
            return Replays.Load(options!.MapData!, options);
        }
        var session = new GameSession { State = CreateGame(options) };
        if (recordTimeline)
        {
            session.Rewind = new Timeline { Base = session.State };
        }
        return session;
    }

    /// <summary>
    /// Validation runs first against the current state, so undo is subject to the same turn and
    /// match checks as any other action.
    /// </summary>
    public static GameSession Dispatch(GameSession session, int player, GameAction action)
    {
        ValidateAction(session.State, player, action);
        GameSession result;
        if (action.Type == "undo")
        {
            Require(session.History.Count > 0, "rules.undo.nothing");
            // Undo only restores a snapshot taken during the same turn and with the same active
            // player. A clone is restored, so the history entry itself is never shared.
            Require(session.History[^1].TurnId == session.State.TurnId &&
                session.History[^1].ActivePlayer == session.State.ActivePlayer, "rules.undo.current_turn_only");
            result = new GameSession
            {
                State = Tutorials.Advance(session.State, CoreJson.Clone(session.History[^1]), player, action),
                History = session.History.Take(session.History.Count - 1).ToList(),
                Revision = session.Revision + 1
            };
        }
        else
        {
            // Ending a turn or surrendering clears history, so nothing before it can be undone.
            // Other actions are capped at 512 stored snapshots.
            var free = action.Type is "endTurn" or "surrender" or "acceptSurrender";
            Require(free || session.History.Count < 512, "rules.turn.action_limit");
            result = new GameSession
            {
                State = Tutorials.Advance(
                    session.State, ApplyAction(session.State, player, action), player, action),
                History = free
                    ? new List<GameState>()
                    : [.. session.History, session.State],
                Revision = session.Revision + 1
            };
        }
        if (session.Rewind is not null)
        {
            // The timeline records the old session, the new session and the action together.
            result.Rewind = TimelineEngine.Record(session.Rewind, session, result, action);
        }
        return result;
    }

    /// <summary>
    /// A faction counts as undead when its persona is the string "lich" or an object whose race is
    /// "undead".
    /// </summary>
    public static bool IsUndeadFaction(GameState state, int? owner)
    {
        JsonNode? persona = PlayerFor(state, owner)?.Persona;
        return persona is JsonValue v && v.TryGetValue(out string? id) && id == "lich" ||
            persona is JsonObject o && o["race"]?.GetValue<string>() == "undead";
    }

    /// <summary>
    /// Returns null unless the province has an undead owner. It picks, among towns with Mana equal
    /// to TitanCharge, the one nearest to the destination (or to the province's first tile), and
    /// breaks ties by ordinal id.
    /// </summary>
    public static Tile? DreadManaSource(GameState state, Province? province, Tile? destination = null) =>
        province is null || !IsUndeadFaction(state, province.Owner) ? null :
        province.Towns.Where(t => t.Mana == TitanCharge).OrderBy(t => HexDistance(t, destination ?? province.Tiles[0])).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault();
}
