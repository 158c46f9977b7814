/*
 * Two jobs live here. The first reads a version-7 saved state (factions, regions with hexes,
 * pawns, relations and map settings) into a GameState. The second builds a PresentationSnapshot of
 * derived UI data from a session. The importer has to run in order: factions give the
 * source-id-to-player map, and region ownership and diplomacy are keyed through that map. Tiles
 * give the hex-to-tile map that pawns are placed through. The finished pawn and tile data then
 * feed the RuleSet. Presentation computes the province list once and shares it across most of its
 * sections, and MoveSources can also be called on its own for the active player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Selmeza.Core;
public static partial class GameEngine {
static void ImportKonkr(GameState state, JsonObject source, List<int> humans) {
// The version must be exactly 7, and both a map object and a regions array must be present; each
// check is handed to Require with a localization key.
Require(source["version"]?.GetValue<int>() is 7 && source["map"] is JsonObject && source["regions"] is JsonArray, "content.import.unsupported_state");
var factions = source["factions"]!.AsArray();
// Null entries are dropped before counting.
var listed = factions.Where(faction => faction is not null).ToList();
var count = listed.Count;
// At least one and at most MaxPlayers non-null factions are accepted.
Require(count is >= 1 and <= MaxPlayers, "content.import.faction_count");
// Player ids are assigned by ascending source id. Listed ids [5,2,9] become ordered [2,5,9], so
// ids maps 2→0, 5→1, 9→2. ToDictionary throws if two factions share an id.
var ordered = listed.OrderBy(item => (int)item!["id"]!).ToList();
var ids = ordered.Select((item, index) => (source: (int)item!["id"]!, index)).ToDictionary(key => key.source, key => key.index);
// TurnOrder is written only when the file order differs from the sorted order; the example above
// gives [1,0,2]. SequenceEqual works here because both lists hold the same node instances.
if (!ordered.SequenceEqual(listed)) state.TurnOrder = listed.Select(item => ids[(int)item!["id"]!]).ToList();
var owner = new Dictionary<int, int?>();
foreach (var faction in listed) {
var regions = faction!["regions"]?.AsArray() ?? new JsonArray();
foreach (var region in regions) {
// If two factions list the same region, the later faction in file order wins it.
owner[region!.GetValue<int>()] = ids.TryGetValue((int)faction["id"]!, out var player) ? player : null;
}
}
var colors = MapCatalog.Factions();
// Colors cycle through the catalog, so with four colors player 5 gets color 1. The humans list
// holds player indexes, not source ids.
state.Players = ordered.Select((faction, index) => new Player {
Id = index,
SourceFactionId = (int)faction!["id"]!,
Name = faction["name"]!.GetValue<string>(),
Color = colors[index % colors.Count].Color,
Dark = colors[index % colors.Count].Dark,
Kind = humans.Contains(index) ? "human" : "bot",
Persona = faction["ai"]?["persona"]?.DeepClone()
}).ToList();
// A faction whose persona is the string "goose" gets this fixed personality, but only if it has
// none yet.
foreach (var player in state.Players) if (player.AiPersonality is null && player.Persona is JsonValue persona && persona.TryGetValue<string>(out var name) && name == "goose") player.AiPersonality = new Dictionary<string, double> { ["daring"] = 1, ["ambitious"] = 0, ["combative"] = 1, ["attackSkill"] = 0.1, ["defenseSkill"] = 0, ["honorable"] = 1, ["thrifty"] = 0.5 };
var tileIds = new Dictionary<int, string>();
foreach (var region in source["regions"]!.AsArray()) {
foreach (var hexNode in region!["hexes"]!.AsArray()) {
var hex = hexNode!.GetValue<int>();
// Each hex number packs row*100+column. For 1205 this gives row 12 and column 5, and R = 5 −
// floor(13/2) = −1.
var row = Math.Floor(hex / 100.0);
var column = hex % 100;
var y = column - Math.Floor((row + 1) / 2);
var key = TileKey(row, y);
// tileIds lets pawns, which refer to source hexes, find their tile key; a hex listed twice
// replaces the earlier tile.
tileIds[hex] = key;
state.Tiles[key] = new Tile {
Id = key, Q = row, R = y, SourceHex = hex, SourceRegionId = (int)region["id"]!,
SourceRegionName = region["name"]?.GetValue<string>(), Owner = owner.GetValueOrDefault((int)region["id"]!),
Variation = (int)(Math.Abs(hex * 2654435761d) % 4)
};
}
}
// The tile cap is checked after the whole map has been built.
Require(state.Tiles.Count <= 10_000, "content.map.too_many_tiles");
// Units whose source id is tapped in the current phase are imported as already moved.
var tappedIds = source["currentPhase"]?["tappedUnits"]?.AsArray().Select(node => node!.GetValue<int>()).ToHashSet() ?? [];
// Maps each unit type to its level; types missing here fall through to the generic map-object
// branch.
var kinds = new Dictionary<string, int> { ["villager"] = 1, ["bandit"] = 0, ["zombie"] = 0, ["pikeman"] = 2, ["ladder-zombie"] = 0, ["knight"] = 3, ["hero"] = 4, ["unique-hero"] = 4, ["dread-knight"] = 3, ["bunny"] = 0 };
var pawnIds = new Dictionary<int, string>();
foreach (var pawn in source["pawns"]?.AsArray() ?? new JsonArray()) {
// Pawns on hexes outside every region are skipped and left out of pawnIds.
if (!tileIds.TryGetValue(pawn!["hex"]!.GetValue<int>(), out var id)) continue;
var tile = state.Tiles[id];
var sourceId = pawn["id"]!.GetValue<int>();
var kind = pawn["type"]!.GetValue<string>();
pawnIds[sourceId] = id;
// Branch order matters: terrain, then coins and mana, which add up across pawns, then features,
// then buildings, where castle becomes tower, then units, where a later unit on the same tile
// replaces an earlier one. Anything else is deserialized as a MapObject.
if (kind is "forest" or "swamp") tile.Terrain = kind;
else if (kind == "coins") tile.Gold += pawn["count"]?.GetValue<int>() ?? 0;
else if (kind == "mana") tile.Mana += pawn["count"]?.GetValue<int>() ?? 0;
else if (Features.Contains(kind)) { tile.Feature = kind; tile.FeatureSourceId = sourceId; }
else if (kind is "town" or "castle" or "haunted-town" or "camp" or "refuge" or "spawner") { tile.Building = kind == "castle" ? "tower" : kind; tile.BuildingSourceId = sourceId; }
else if (kinds.TryGetValue(kind, out var level)) tile.Unit = new Unit { Level = level, Moved = tappedIds.Contains(sourceId), Type = kind, SourceId = sourceId, Name = pawn["name"]?.GetValue<string>() };
else { var converted = JsonSerializer.Deserialize<MapObject>(pawn, CoreJsonContext.Default.MapObject)!; converted.SourceId = sourceId; tile.Objects.Add(converted); }
}
foreach (var faction in ordered) {
var player = ids[(int)faction!["id"]!];
state.Diplomacy[player] = new Dictionary<int, Relationship>();
foreach (var otherNode in ordered) {
var otherSource = (int)otherNode!["id"]!;
var other = ids[otherSource];
if (player == other) continue;
// Credit is looked up by the other faction's source id as a string, then approval, then 0.
// Approval is stored scaled by 100, so a credit of 0.4 becomes 40.
var creditValue = faction["credit"]?[otherSource.ToString()]?.GetValue<double>() ?? faction["approval"]?[otherSource.ToString()]?.GetValue<double>() ?? 0;
state.Diplomacy[player][other] = new Relationship { Credit = creditValue, Approval = creditValue * 100 };
}
}
var map = source["map"]!;
// Falls back from levelId to id to a fixed name.
state.Map = map["levelId"]?.GetValue<string>() ?? map["id"]?.GetValue<string>() ?? "konkr-import";
state.MapName = map["name"]?.GetValue<string>() ?? Loc.T("content.map.imported.name");
// NextPawnId is one past the highest imported pawn id, or 1 when there are none. InitialTownIds
// takes only plain towns; every tile with a building also has BuildingSourceId set.
state.Rules = new RuleSet {
Source = "konkr-v7",
Plugins = map["plugins"]?.AsArray().Select(node => node!.GetValue<string>()).Distinct().ToList() ?? [],
PluginOptions = map["pluginOptions"]?.DeepClone().AsObject() ?? new JsonObject(),
WinConditions = (map["winConditions"] is { } win ? JsonSerializer.Deserialize<List<Objective>>(win, CoreJsonContext.Default.ListObjective) : null) ?? [new Objective()],
DefeatConditions = (map["defeatConditions"] is { } lose ? JsonSerializer.Deserialize<List<Objective>>(lose, CoreJsonContext.Default.ListObjective) : null) ?? [],
Script = map["script"]?.GetValue<string>(), SourceToPlayer = ids, PawnById = pawnIds, NextPawnId = pawnIds.Keys.DefaultIfEmpty(0).Max() + 1,
InitialTownIds = state.Tiles.Values.Where(tile => tile.Building == "town").Select(tile => tile.BuildingSourceId!.Value).ToList()
};
// A missing or unknown current faction leaves ActivePlayer at the default value 0.
state.ActivePlayer = ids.GetValueOrDefault(source["currentPhase"]?["faction"]?.GetValue<int>() ?? -1);
state.Round = source["currentPhase"]?["turnNumber"]?.GetValue<int>() ?? 1;
// The log starts with a single intro entry; the key passed is null, so the introduction text is
// used as written.
state.Log = [IntroEntry(map["introduction"]?.GetValue<string>() ?? map["description"]?.GetValue<string>(), null, state.Players.Count)];
}
/// <summary>
/// Without intro text, a generic message naming the player count is built. With intro text, the key
/// is kept only when Loc has it.
/// </summary>
static JournalEntry IntroEntry(string? intro, string? key, int playerCount) => intro is null
 ? new JournalEntry { Key = "content.intro.new_cluster", Args = [playerCount.ToString()], Text = Loc.T("content.intro.new_cluster", playerCount), Round = 1 }
 : new JournalEntry { Key = key is not null && Loc.Has(key) ? key : null, Text = key is not null ? Loc.Text(key, intro) : intro, Round = 1 };
/// <summary>
/// from selects a tile for target listing, and provinceId enables deployment and move-source data;
/// with either left null, those sections stay empty.
/// </summary>
public static PresentationSnapshot Presentation(GameSession session, string? from = null, string? provinceId = null, int level = 1, string deploymentType = "recruit") {
var state = session.State;
var provinces = GetProvinces(state);
var selectedProvince = from is null ? null : provinces.Find(province => province.ContainsTile(from));
var result = new PresentationSnapshot {
Provinces = provinces.Select(province => new ProvinceSummary {
Id = province.Id, Owner = province.Owner, TileIds = province.Tiles.Select(tile => tile.Id).ToList(), TownIds = province.Towns.Select(tile => tile.Id).ToList(), Gold = province.Gold, Income = province.Income, Upkeep = province.Upkeep
}).ToList(),
FortifiedTiles = FortifiedTiles(state),
Defense = OrderedTiles(state).ToDictionary(tile => tile.Id, tile => ProtectingPath(state, tile.Id, new HashSet<string>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal)), StringComparer.Ordinal),
PlayerStats = state.Players.ToDictionary(player => player.Id, player => new PlayerStatistics { Towns = provinces.Where(province => province.Owner == player.Id).Sum(province => province.Towns.Count), Provinces = provinces.Count(province => province.Owner == player.Id), Land = state.Tiles.Values.Count(tile => tile.Owner == player.Id), Units = state.Tiles.Values.Count(tile => tile.Owner == player.Id && tile.Unit is not null) }),
UnitRoster = UnitRoster(state),
Structures = new[] { "tower", "town", "present" }.ToDictionary(type => type, type => StructureRules(state, type)),
AvailableActions = ["move", "recruit", "tower", "endTurn", "undo", "surrender"],
LegalTargets = from is null ? [] : LegalTargets(state, from, selectedProvince),
LegalDeployments = provinceId is null ? [] : LegalDeployments(state, provinceId, level, deploymentType, provinces),
Tutorial = Tutorials.Step(state)
};
result.MapName = GamePresentation.MapName(state);
result.Factions = state.Players.Select(GamePresentation.PlayerAppearance).ToList();
// During a tutorial, every faction except id 0 shows the rival name.
if (state.Tutorial is not null) foreach (var faction in result.Factions.Where(faction => faction.Id is not 0)) faction.Name = Loc.T("content.tutorial.rival_name");
// Tiles of townless provinces; an owned tile in this set gets Defense 0 below.
var unconnected = provinces.Where(province => province.Towns.Count == 0).SelectMany(province => province.Tiles).Select(tile => tile.Id).ToHashSet(StringComparer.Ordinal);
result.TileDetails = OrderedTiles(state).ToDictionary(tile => tile.Id, tile => {
var ownProvince = tile.Owner.HasValue ? provinces.FirstOrDefault(province => province.Owner == tile.Owner && province.ContainsTile(tile.Id)) : null;
// Victories checks each other player's own GetProvinces result, while defeats uses only the shared
// list's townless provinces owned by that player.
var victories = state.Players.Select(player => player.Id).Where(owner => owner != tile.Owner && GetProvinces(state, owner).Any(province => province.ContainsTile(tile.Id))).ToList();
var defeats = state.Players.Select(player => player.Id).Where(owner => owner != tile.Owner && provinces.Any(province => province.Towns.Count == 0 && province.Owner == owner && province.ContainsTile(tile.Id))).ToList();
return new TileDetails { Id = tile.Id, Fortified = FortifiedTiles(state).ContainsKey(tile.Id), Defense = !tile.Owner.HasValue || !unconnected.Contains(tile.Id) ? ProtectingPath(state, tile.Id, new HashSet<string>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal)) : 0,
VictoryProvinceIds = victories.SelectMany(owner => GetProvinces(state, owner).Where(province => province.ContainsTile(tile.Id)).Select(province => province.Id)).ToList(), DefeatProvinceIds = defeats.SelectMany(owner => provinces.Where(province => province.Towns.Count == 0 && province.Owner == owner && province.ContainsTile(tile.Id)).Select(province => province.Id)).ToList(),
CanDefendIds = ownProvince?.Tiles.Where(defender => defender.Unit is not null && (UnitDefenseBonus(defender.Unit, tile.Building) > 0 || Adjacent(defender, tile))).Select(defender => defender.Id).ToList() ?? [],
DefenseBonus = tile.Unit is null ? 0 : UnitDefenseBonus(tile.Unit, tile.Building),
AttackChances = defeats.Select(owner => state.Players.First(player => player.Id == owner)).Where(target => HasPlugin(state, "chance-of-capture")).SelectMany(target => ProvinceLevelsAndTotal(GetProvinces(state, target.Id).Where(province => province.ContainsTile(tile.Id) && province.Towns.Count == 0), tile.Id) is var (levels, total) ? Enum.GetValues<UnitType>().Where(level => levels.ContainsKey(level) && levels[level] > levels.GetValueOrDefault(CaptureLevel(tile.Unit, level)) + 1).Select(level => new CaptureChance { Player = target.Id, Level = (int)level, Chance = CaptureChance(tile.Unit, total, level) }) : []).OrderBy(chance => chance.Player).ThenBy(chance => chance.Level).ToList()
}; }, StringComparer.Ordinal);
result.Diplomacy = state.Players.ToDictionary(viewer => viewer.Id, viewer => state.Players.Where(other => other.Id != viewer.Id).ToDictionary(other => other.Id, other => DescribeAttitude(state, other.Id, viewer.Id)));
result.WinningPlayerIds = state.Players.Where(player => HasWon(state, player.Id)).Select(player => player.Id).ToList();
result.DefeatedPlayerIds = state.Players.Where(player => IsDefeated(state, player.Id)).Select(player => player.Id).ToList();
bool spoiled;
int economy, forecast;
// With gold 10, income 6 and upkeep 9, economy is −3 and forecast 7, so a loss forecast is shown.
// With gold 2, forecast is −1, the warning reports a shortfall of 1 and the forecast shows 0.
foreach (var province in result.Provinces) {
// Undead factions under Konkr rules get no forecast or warning, and the "no energy" label.
spoiled = UsesKonkrRules(state) && IsUndeadFaction(state, province.Owner);
economy = province.Income - province.Upkeep;
forecast = province.Gold + economy;
province.EconomyForecast = !spoiled && province.TownIds.Count > 0 ? Loc.T(economy < 0 ? "presentation.economy.forecast_loss" : "presentation.economy.forecast_gain", province.Gold, Math.Abs(economy), Math.Max(0, forecast)) : Loc.T("presentation.economy.forecast_none");
province.EconomyLabel = spoiled ? Loc.T("presentation.economy.no_energy") : province.TownIds.Count == 0 ? Loc.T("presentation.economy.no_colony") : Loc.T("presentation.economy.balance", province.Income, province.Upkeep);
province.EconomyWarning = !spoiled && province.TownIds.Count > 0 && forecast < 0 ? Loc.T("presentation.economy.shortfall", Math.Abs(forecast)) : "";
}
(result.ObjectiveTitle, result.ObjectiveDescription) = GamePresentation.Objective(state);
result.VoidThreats = VoidThreats(state);
// The base action list grows with plugins, faction and tutorial state.
if (HasPlugin(state, "buy-towns") || HasPlugin(state, "low-upkeep")) result.AvailableActions.Add("town");
if (HasPlugin(state, "buy-gifts")) result.AvailableActions.Add("present");
// The land action is offered only until the active player has landed.
if (HasPlugin(state, "pick-landing-spot") && !state.Rules.LandedPlayers.GetValueOrDefault(state.ActivePlayer)) result.AvailableActions.Add("land");
if (UsesKonkrRules(state) && IsUndeadFaction(state, state.ActivePlayer)) result.AvailableActions.Add("dread");
if (state.Tutorial is not null) result.AvailableActions.Add("tutorialContinue");
// The full province list is passed here, not just the active player's.
if (provinceId is not null) result.MoveSources = MoveSources(state, provinceId, from, provinces);
var actionableProvinces = ActionableProvinces(state, provinces);
result.ActionableProvinceIds = actionableProvinces.Select(province => province.Id).ToList();
result.ReadyColonyIds = actionableProvinces.SelectMany(province => province.Towns.Select(tile => tile.Id)).ToList();
// Ready units belong to the active player, have not moved and are above level 1.
result.ReadyUnitIds = OrderedTiles(state).Where(tile => tile.Owner == state.ActivePlayer && tile.Unit is { Moved: false, Level: > 1 }).Select(tile => tile.Id).ToList();
// Timeline entry 0 is the base state, and step i appears at index i+1.
if (session.Rewind is { } rewind) {
result.Replay = rewind.Replay;
result.Timeline.Add(new TimelineEntry { Index = 0, Label = Loc.T(rewind.Replay ? "presentation.timeline.replay_start" : "presentation.timeline.earliest"), Round = rewind.Base.Round, TurnId = rewind.Base.TurnId, Player = rewind.Base.ActivePlayer });
for (var index = 0; index < rewind.Steps.Count; index++) { var step = rewind.Steps[index]; result.Timeline.Add(new TimelineEntry { Index = index + 1, Label = Loc.Keyed(step.LabelKey, step.LabelArgs, step.Label), Round = step.Round, TurnId = step.TurnId, Player = step.Player }); }
}
return result;
}
/// <summary>
/// Returns nothing once there is a winner; otherwise only the active player's provinces are
/// searched.
/// </summary>
public static Dictionary<string,string> MoveSources(GameState state, string provinceId, string? selectedUnitId = null) => state.Winner.HasValue ? new Dictionary<string,string>(StringComparer.Ordinal) : MoveSources(state, provinceId, selectedUnitId, GetProvinces(state, state.ActivePlayer));
/// <summary>
/// Maps each target tile to the tile whose unit would move there. The result is empty when there is
/// a winner, the province is not found or the province has no towns. A ready selected unit claims
/// all of its legal targets, checked against its own province or the one at its position. Otherwise
/// each distinct neighbor, skipping own occupied tiles, goes to the first ready unit above level 1
/// that can reach it, tried strongest first and then by Q and R.
/// </summary>
static Dictionary<string,string> MoveSources(GameState state, string provinceId, string? selectedUnitId, List<Province> provinces) { var sources = new Dictionary<string,string>(StringComparer.Ordinal); if (state.Winner.HasValue) return sources; var province = provinces.Find(candidate => candidate.Id == provinceId); if (province?.Towns.Count is null or 0) return sources; if (selectedUnitId is not null && IsReadyUnit(state.Tiles.GetValueOrDefault(selectedUnitId)?.Unit)) { foreach (var target in LegalTargets(state, selectedUnitId, province.Tiles.Any(tile => SameCoordinates(tile.Id, selectedUnitId)) ? province : ProvinceAt(state, selectedUnitId)!)) sources[target] = selectedUnitId; return sources; } var ids = province.Tiles.Select(tile => tile.Id).ToHashSet(StringComparer.Ordinal); var owned = province.Tiles.Where(tile => tile.Unit is { Level: > 1 } unit && IsReadyUnit(unit)).OrderBy(tile => -UnitPower(tile.Unit)).ThenBy(tile => tile.Q).ThenBy(tile => tile.R).ToList(); foreach (var to in province.Tiles.SelectMany(tile => Neighbors(state, tile)).DistinctBy(tile => tile.Id)) { if (to.Owner == state.ActivePlayer && to.Unit is not null) continue; var from = owned.Find(tile => LegalTargets(state, tile.Unit!, province, ids, tile.Id).Contains(to.Id, StringComparer.Ordinal)); if (from is not null) sources[to.Id] = from.Id; } return sources; }
}
