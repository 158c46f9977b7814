/*
 * Builds the starting GameState for a new game from GameOptions and an optional konkr JSON object.
 * CreateGame picks one map source: the Replays.SelmezaBase result, an ImportKonkr import, a
 * tutorial, or an ASCII grid that is embedded, catalogued or procedurally generated. For grids,
 * ParseAsciiMap turns rows into centred hex tiles and ApplyMapObjects applies per-tile JSON edits
 * on top. The player list is rebuilt whenever a better player count is known, so seat kinds are
 * assigned again each time. After the map exists, CreateGame checks seats and teams and then
 * applies turn order, plugins and procedural extras.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

public static partial class GameEngine
{
    internal static GameState CreateGame(GameOptions options, JsonObject? konkr)
    {
        // A missing Humans list defaults to seat 0 alone, so one human plays against bots.
        options ??= new GameOptions();
        options.Humans ??= [0];
        // The requested count is only provisional: a PlayerCount of 1 becomes 2, and map data
        // below can replace it.
        var playerCount = Math.Clamp(options.PlayerCount, 2, MaxPlayers);
        var state = new GameState { Seed = options.Seed ?? "", Map = options.Map, Players = MapCatalog.Factions().Take(playerCount).ToList() };
        foreach (var player in state.Players) player.Kind = options.Humans.Contains(player.Id) ? "human" : "bot";
        // Embedded text is ignored when a konkr object is passed in; otherwise options.MapData
        // takes precedence over the campaign data for the chosen map.
        var embedded = konkr is not null ? null : (options.MapData ?? MapCatalog.CampaignData(options.Map))?.Trim();
        var generatedProcedural = options.Map == "uncharted";
        string? mapName = null; JsonArray? mapObjects = null; string? mapIntro = null; string? mapTitle = null;
        // Everything after this check runs only in the else branch, so a state from
        // Replays.SelmezaBase is returned without the seat, team and turn-order steps.
        if (Replays.IsSelmeza(embedded))
            state = Replays.SelmezaBase(embedded!, options.Humans);
        else
        {
        if (embedded?.StartsWith('{') == true)
        {
            var map = JsonNode.Parse(embedded);
            var rows = map?["rows"] as JsonArray;
            // A "rows" array is joined with newlines and preferred over a "data" string; if
            // neither is present, embedded stays as the original JSON text.
            var data = rows is not null ? string.Join('\n', rows.Select(r => r!.GetValue<string>())) : (map?["data"] as JsonValue)?.TryGetValue<string>(out var text) == true ? text : null;
            if (data is not null)
            {
                embedded = data.Trim();
                mapName = map!["name"]?.GetValue<string>();
                mapObjects = map["objects"] as JsonArray;
                mapIntro = map["intro"]?.GetValue<string>();
                mapTitle = "content.map." + (map["id"]?.GetValue<string>() ?? options.Map) + ".intro";
                // A map counts as procedural if it sets the "procedural" flag, or if it uses
                // format "conqmap.v1" with forestPercent and playerCount present and a name that
                // matches its seed, e.g. seed "abc" needs the name "Uncharted abc".
                generatedProcedural |= map["procedural"]?.GetValue<bool>() == true ||
                    (map["format"]?.GetValue<string>() == "conqmap.v1" && map["seed"] is not null && mapName == "Uncharted " + map["seed"]!.GetValue<string>().Trim() && map["forestPercent"] is not null && map["playerCount"] is not null);
                // The count from the map file overrides the option, using the same 2..MaxPlayers
                // clamp.
                if (map["playerCount"] is not null) playerCount = Math.Clamp(map["playerCount"]!.GetValue<int>(), 2, MaxPlayers);
                state.Players = MapCatalog.Factions().Take(playerCount).ToList();
                foreach (var player in state.Players) player.Kind = options.Humans.Contains(player.Id) ? "human" : "bot";
            }
        }
        var mapText = embedded ?? MapCatalog.MapData(options.Map);
        // An explicit konkr object wins; otherwise map text that MapCatalog.IsKonkr recognises is
        // decoded, parsed and imported the same way.
        if (konkr is not null) ImportKonkr(state, konkr, options.Humans);
        else if (MapCatalog.IsKonkr(mapText)) ImportKonkr(state, JsonNode.Parse(MapCatalog.DecodeKonkr(mapText))!.AsObject(), options.Humans);
        else if (Tutorials.Find(options.Map) is { } tutorial && embedded is null) Tutorials.Initialize(state, tutorial);
        else
        {
            // Generation happens only when no grid text was supplied; an unknown or missing Size
            // falls back to 27x19.
            if (generatedProcedural && embedded is null)
            {
                var dimensions = ProceduralMaps.Sizes.GetValueOrDefault(options.Size ?? "", (Width: 27, Height: 19));
                var generated = ProceduralMaps.Generate(options.Seed, dimensions.Item1, dimensions.Item2, playerCount, options.ForestPercent, options.TownsPerFaction, options.ScatteredClaims, options.IonStorms, options.StellarHarvesters, options.Cargo);
                embedded = generated.Data;
                mapName = generated.Name;
                mapObjects = CoreJson.MapObjects(generated);
            }
            state.Map = generatedProcedural ? "uncharted" : options.MapData is not null ? "custom" : options.Map;
            state.MapName = mapName;
            var rows = embedded is not null ? embedded.Trim().Split('\n').Select(r => r.Trim()).ToList() : MapCatalog.Ascii(options.Map);
            if (!generatedProcedural || embedded is not null)
            {
                // Each cell adds its owner or town symbol index plus one, and IndexOf gives -1 and
                // so 0 for other symbols. For example, if the highest index seen is 3, four
                // players are created. The count never drops below 2.
                playerCount = Math.Max(2, rows.SelectMany(r => r).Select(c => Math.Max(OwnerSymbols.IndexOf(c), TownSymbols.IndexOf(c)) + 1).DefaultIfEmpty(2).Max());
                state.Players = MapCatalog.Factions().Take(playerCount).ToList();
                foreach (var player in state.Players) player.Kind = options.Humans.Contains(player.Id) ? "human" : "bot";
            }
            // The log starts with a single intro entry built from the map's intro text and title
            // key.
            ParseAsciiMap(state, rows, mapObjects); state.Log = [IntroEntry(mapIntro, mapTitle, playerCount)];
        }
        // Human seats must be distinct and lie within the final player list; for example, [0, 0],
        // or 3 with only three players, is rejected.
        Require(options.Humans.Distinct().Count() == options.Humans.Count && options.Humans.All(id => id >= 0 && id < state.Players.Count), "content.setup.human_seats");
        // Only seat 0 takes the custom name, trimmed and cut to at most 24 characters.
        if (!string.IsNullOrWhiteSpace(options.PlayerName) && state.Players.Find(p => p.Id == 0) is { } seat) seat.Name = options.PlayerName.Trim()[..Math.Min(24, options.PlayerName.Trim().Length)];
        // Teams needs one entry per player; a null entry means the player has no team.
        Require(options.Teams is null || (options.Teams.Count == state.Players.Count && options.Teams.All(t => t is null or >= 1 and <= MaxPlayers)), "content.setup.teams");
        foreach (var player in state.Players) player.Team = options.Teams?[player.Id];
        // The "turn-order:" prefix keeps this shuffle separate from other uses of the same seed,
        // and the first player in the shuffled order moves first.
        if (options.TurnOrderSeed is not null) { state.TurnOrder = new SeededRandom("turn-order:" + options.TurnOrderSeed).Shuffle(state.Players.Select(p => p.Id)); state.ActivePlayer = state.TurnOrder[0]; }
        // The tile order is taken again here because imports and tutorials fill Tiles without
        // going through ParseAsciiMap.
        state.TileOrder = state.Tiles.Keys.ToList();
        // VoidPlugin is added at most once, and never for konkr rules or tutorials.
        if (options.VoidRaids && !UsesKonkrRules(state) && state.Tutorial is null && !state.Rules.Plugins.Contains(VoidPlugin)) state.Rules.Plugins.Add(VoidPlugin);
        if (state.Map == "uncharted") { SeedProceduralPirateBases(state); SpawnProceduralBandit(state); if (VoidActive(state)) SeedWreckage(state); }
        // A player counts as landed if any of their provinces has a town; seat 0 also counts when
        // the landingSpotPicked plugin option is true.
        if (UsesKonkrRules(state) && HasPlugin(state, "pick-landing-spot")) foreach (var player in state.Players) state.Rules.LandedPlayers[player.Id] = GetProvinces(state, player.Id).Any(p => p.Towns.Count > 0) || player.Id == 0 && state.Rules.PluginOptions["landingSpotPicked"]?.GetValue<bool>() == true;
        if (!UsesKonkrRules(state) && state.Tutorial is null) {
            NormalizeProvinces(state);
            // Seats are checked again after NormalizeProvinces, because a human must still be
            // alive after normalisation.
            Require(options.Humans.All(id => IsAlive(state, id)), "content.setup.human_seats");
            // If the first player is eliminated by normalisation, the turn passes to the first
            // living player in turn order.
            if (!IsAlive(state, state.ActivePlayer)) state.ActivePlayer = TurnOrderFor(state).First(id => IsAlive(state, id));
        }
        }
        return state;
    }
    private static void ParseAsciiMap(GameState state, List<string> rows, JsonArray? objects = null)
    {
        // The grid must be a non-empty rectangle.
        Require(rows.Count > 0 && rows[0].Length > 0 && rows.All(r => r.Length == rows[0].Length), "content.map.row_widths");
        // Up to 10000 cells are allowed: 100x100 passes, 101x100 fails.
        Require(rows.Count * rows[0].Length <= 10000, "content.map.too_many_cells");
        // Seeding from state.Seed makes the Variation values (0..3) the same each time for a given
        // seed.
        var terrainRng = new SeededRandom(state.Seed);
        for (var r = 0; r < rows.Count; r++) for (var q = 0; q < rows[r].Length; q++)
        {
            var symbol = rows[r][q];
            // 'W' cells create no tile at all, so later lookups treat them as off the map.
            if (symbol == 'W') continue;
            // Coordinates are centred on the grid: with width 27, column 0 becomes x = -13; with
            // width 4 it becomes -1.5.
            var x = q - (rows[0].Length - 1) / 2.0;
            var y = r - (rows.Count - 1) / 2.0;
            var town = TownSymbols.IndexOf(symbol);
            var owner = OwnerSymbols.IndexOf(symbol);
            var isTown = town >= 0 || symbol == 'T';
            var key = TileKey(x, y);
            // An owner symbol's index takes precedence over a town symbol's index, and 'T' makes
            // an unowned town; every town starts with 7 gold.
            state.Tiles[key] = new Tile { Id = key, Q = x, R = y, Owner = owner >= 0 ? owner : town >= 0 ? town : null, Terrain = symbol == 'F' ? "forest" : "grass", Building = isTown ? "town" : null, Gold = isTown ? 7 : 0, Variation = (int)(terrainRng.Next() * 4) };
        }
        state.TileOrder = state.Tiles.Keys.ToList();
        if (objects is not null) ApplyMapObjects(state, rows, objects);
        Require(state.Players.Count(player => GetProvinces(state, player.Id).Any(p => p.Towns.Count > 0)) >= 2, "content.map.too_few_factions", state.Map);
        // A breadth-first search over passable tiles starts at the first owned passable town;
        // every other such town must be reached.
        var cells = state.Tiles.Values.Where(t => t.Building == "town" && t.Owner is not null && IsPassable(t)).ToList();
        var reached = new HashSet<Tile>(cells.Take(1)); var queue = new Queue<Tile>(reached);
        while (queue.TryDequeue(out var cell)) foreach (var next in Neighbors(state, cell)) if (IsPassable(next) && reached.Add(next)) queue.Enqueue(next);
        // The error reports the isolated town in grid column and row, undoing the centring shift.
        if (cells.Find(t => !reached.Contains(t)) is { } isolated) throw new RuleException("content.chart.isolated_colony", (int)(isolated.Q + (rows[0].Length - 1) / 2d), (int)(isolated.R + (rows.Count - 1) / 2d));
        foreach (var player in state.Players) foreach (var province in GetProvinces(state, player.Id))
        {
            var town = province.Towns.FirstOrDefault();
            // Provinces without a town only record their first claimant. A province with a town
            // gets one level-1 unit on the free tile farthest from its first town, with ties
            // broken by ordinal tile id.
            if (town is null) foreach (var tile in province.Tiles) tile.InitialClaimOwner = player.Id;
            else if (province.Tiles.Where(t => t.Building is null && t.Unit is null).OrderByDescending(t => HexDistance(t, town)).ThenBy(t => t.Id, StringComparer.Ordinal).FirstOrDefault() is { } free) free.Unit = new Unit { Level = 1 };
        }
    }
    private static void ApplyMapObjects(GameState state, List<string> rows, JsonArray objects)
    {
        // "at" holds grid column and row, converted with the same centring as ParseAsciiMap, and
        // must point at an existing tile.
        foreach (var node in objects)
        {
            var item = node as JsonObject;
            var at = item?["at"] as JsonArray;
            Require(at is not null && at.Count == 2, "content.map_object.position");
            var key = TileKey(at[0]!.GetValue<int>() - (rows[0].Length - 1) / 2.0, at[1]!.GetValue<int>() - (rows.Count - 1) / 2.0);
            Require(state.Tiles.TryGetValue(key, out var tile), "content.map_object.off_map", at[0], at[1]);
            int? ticks = null;
            // Fields are applied in JSON order, and any unknown field name aborts setup.
            foreach (var (name, value) in item!) switch (name)
            {
                case "at": break;
                case "owner": tile.Owner = value?.GetValue<int>(); Require(tile.Owner is null || (tile.Owner >= 0 && tile.Owner < state.Players.Count), "content.map_object.owner"); break;
                case "terrain": tile.Terrain = value!.GetValue<string>(); Require(tile.Terrain is "grass" or "forest" or "swamp" or "grave", "content.map_object.terrain"); break;
                case "feature": tile.Feature = value?.GetValue<string>(); Require(tile.Feature is null or "gold-mine", "content.map_object.feature"); break;
                // Each cargo entry adds a chest with a new pawn id, holding the given loot.
                case "cargo": tile.Objects.Add(new MapObject { Type = "chest", SourceId = AllocatePawnId(state), Loot = value!.GetValue<int>() }); break;
                case "building": tile.Building = value?.GetValue<string>(); Require(tile.Building is null or "town" or "tower" or "camp" or "haunted-town", "content.map_object.building"); break;
                case "gold": tile.Gold = value!.GetValue<int>(); break;
                case "timer": ticks = value!.GetValue<int>(); break;
                case "unit":
                    // A null unit clears the tile. A bandit is always level 0, and any other unit
                    // defaults to level 1 and must be level 1 to 4.
                    tile.Unit = value is null ? null : value["type"]?.GetValue<string>() == "bandit" ? new Unit { Level = 0, Type = "bandit" } : new Unit { Level = value["level"]?.GetValue<int>() ?? 1 };
                    Require(tile.Unit is null || tile.Unit.Type == "bandit" || tile.Unit.Level is >= 1 and <= 4, "content.map_object.unit"); break;
                default: throw new RuleException("content.map_object.unknown_field", name);
            }
            // Buildings and units exclude each other; this is checked only after all fields are
            // applied, so field order does not matter.
            Require(tile.Building is null || tile.Unit is null, "content.map_object.building_and_unit", at[0], at[1]);
            // The timer is applied last so that ApplyTimer sees the tile's final contents.
            if (ticks is { } rounds) ApplyTimer(state, tile, rounds);
        }
    }
}
