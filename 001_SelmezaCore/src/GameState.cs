using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selmeza.Core;

/// <summary>
/// The whole game at one moment: the board, the factions, their relations and the journal.
/// </summary>
public sealed class GameState
{
    public int SchemaVersion { get; set; } = Versions.Schema;
    public int Version { get; set; } = Versions.Rules;
    public string Seed { get; set; } = "";
    public string Map { get; set; } = "";
    public string? MapName { get; set; }
    public RuleSet Rules { get; set; } = new();
    public Dictionary<string, Tile> Tiles { get; set; } = new(StringComparer.Ordinal);
    public List<string> TileOrder { get; set; } = [];
    public List<Player> Players { get; set; } = [];
    public Dictionary<int, Dictionary<int, Relationship>> Diplomacy { get; set; } = [];
    public int ActivePlayer { get; set; }
    public int Round { get; set; } = 1;
    public int TurnId { get; set; } = 1;
    public List<int>? TurnOrder { get; set; }
    public int? Winner { get; set; }
    public GameAction? LastAction { get; set; }
    public Dictionary<int, int> TurnConquests { get; set; } = [];
    public JsonObject ScriptState { get; set; } = new();
    public Dictionary<int, bool> Surrendered { get; set; } = [];
    public Dictionary<int, bool> Eliminated { get; set; } = [];
    public int? SurrenderOffer { get; set; }
    public bool? SurrenderDeclined { get; set; }
    public Dictionary<int, DefeatedPawn> DefeatedPawns { get; set; } = [];
    public TutorialProgress? Tutorial { get; set; }
    public List<JournalEntry> Log { get; set; } = [];
}

/// <summary>
/// A game in play: its state, the undo snapshots of the current turn, a revision counter and the
/// optional rewind timeline.
/// </summary>
public sealed class GameSession
{
    public GameState State { get; set; } = new();
    public List<GameState> History { get; set; } = [];
    public long Revision { get; set; }
    public Timeline? Rewind { get; set; }
}

/// <summary>
/// A rewind timeline: the base state and one recorded step per move.
/// </summary>
public sealed class Timeline
{
    public int Version { get; set; } = 1;
    public GameState Base { get; set; } = new();
    public List<TimelineStep> Steps { get; set; } = [];
    public int LivesLeft { get; set; } = TimelineEngine.RewindLives;
    public bool Replay { get; set; }
}

/// <summary>
/// One recorded move: the changed state fields, the changed tiles and the journal tail.
/// </summary>
public sealed class TimelineStep
{
    public JsonObject Fields { get; set; } = new();
    public Dictionary<string, Tile> Tiles { get; set; } = new(StringComparer.Ordinal);
    public List<string> RemovedTiles { get; set; } = [];
    public int LogPrefix { get; set; }
    public List<JournalEntry> LogTail { get; set; } = [];
    public int UndoDepth { get; set; }
    public int Round { get; set; }
    public int TurnId { get; set; }
    public int Player { get; set; }
    public GameEvent? Event { get; set; }
    public string? LabelKey { get; set; }
    public List<string>? LabelArgs { get; set; }
    public string? Label { get; set; }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(TimelineFields))]
internal partial class TimelineJsonContext : JsonSerializerContext { }

/// <summary>
/// A connected region of one owner's tiles, with its towns and economy.
/// </summary>
public sealed class Province
{
    public string Id { get; set; } = "";
    public int Owner { get; set; }
    public List<Tile> Tiles { get; set; } = [];
    public List<Tile> Towns { get; set; } = [];
    public int Gold { get; set; }
    public int Income { get; set; }
    public int Upkeep { get; set; }

    public bool ContainsTile(string id) => Tiles.Any(t => t.Id == id);
}

/// <summary>
/// What one accepted action did: its tiles changed and the journal entries it added.
/// </summary>
public sealed class GameEvent
{
    public string Type { get; set; } = "action";
    public int Player { get; set; }
    public int TurnId { get; set; }
    public GameAction? Action { get; set; }
    public List<string> ChangedTiles { get; set; } = [];
    public List<JournalEntry> Journal { get; set; } = [];
}

/// <summary>
/// One journal line: its message key and arguments, the text as written, and any structured
/// fields it carries (such as the factions it names).
/// </summary>
public sealed class JournalEntry
{
    public string? Key { get; set; }
    public List<string>? Args { get; set; }
    public string Text { get; set; } = "";
    public int? Player { get; set; }
    public int Round { get; set; }
    public JsonObject Fields { get; set; } = new();
}

public sealed class PlayerStatistics
{
    public int Land { get; set; }
    public int Gold { get; set; }
    public int Income { get; set; }
    public int Upkeep { get; set; }
    public int Units { get; set; }
    public int Towns { get; set; }
    public int Provinces { get; set; }
}

/// <summary>
/// A pawn that left the board: who defeated it (null for the wilds) and in which round.
/// </summary>
public sealed class DefeatedPawn
{
    public int? By { get; set; }
    public int Round { get; set; }
}

public sealed class TutorialProgress
{
    public string Id { get; set; } = "";
    public int Step { get; set; }
    public bool Completed { get; set; }
    public int? BotTurnId { get; set; }
    public int BotActionIndex { get; set; }
}

/// <summary>
/// The rules a game runs under: their source, plugins and options, win and defeat conditions,
/// and the bookkeeping of imported pawns.
/// </summary>
public sealed class RuleSet
{
    public string? Source { get; set; }
    public List<string> Plugins { get; set; } = [];
    public JsonObject PluginOptions { get; set; } = new();
    public List<Objective> WinConditions { get; set; } = [new Objective { Type = "eliminate-rivals" }];
    public List<Objective> DefeatConditions { get; set; } = [];
    public string? Script { get; set; }
    public Dictionary<int, int> SourceToPlayer { get; set; } = [];
    public Dictionary<int, string> PawnById { get; set; } = [];
    public int NextPawnId { get; set; } = 1;
    public List<int> InitialTownIds { get; set; } = [];
    public Dictionary<int, bool> LandedPlayers { get; set; } = [];
}

/// <summary>
/// A unit level's profile; Name and Description hold message keys until UnitRules resolves them.
/// </summary>
public sealed record UnitDefinition(string Name, string Type, int Cost, int Upkeep, string Description);

public sealed record StructureDefinition(int Cost, int Upkeep);

/// <summary>
/// How one faction regards another, as shown to players.
/// </summary>
public sealed class DiplomaticAttitude
{
    public string Label { get; set; } = "";
    public string Mood { get; set; } = "neutral";
    public string Color { get; set; } = "";
    public string Quote { get; set; } = "";
    public double Hostility { get; set; }
    public double Score { get; set; }
    public bool Allied { get; set; }
    public bool Teammate { get; set; }
}

/// <summary>
/// Unit levels as used by capture chances; the value is the level.
/// </summary>
public enum UnitType { Villager = 1, Pikeman = 2, Knight = 3, Baron = 4 }

/// <summary>
/// A procedurally generated map: its settings, its text rows and the objects placed on it.
/// </summary>
public sealed class GeneratedMap
{
    public string Name { get; set; } = "";
    public string? Seed { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int PlayerCount { get; set; }
    public int ForestPercent { get; set; }
    public int TownsPerFaction { get; set; }
    public bool ScatteredClaims { get; set; }
    public bool IonStorms { get; set; }
    public bool StellarHarvesters { get; set; }
    public bool Cargo { get; set; }
    public List<GeneratedObject> Objects { get; set; } = [];
    public string Shape { get; set; } = "";
    public string Placement { get; set; } = "";
    public int ClaimedTilesPerFaction { get; set; }
    public List<string> Rows { get; set; } = [];
    public string Data { get; set; } = "";
}

/// <summary>
/// One map object at a text-map column and row; its JSON names are the fields ApplyMapObjects reads.
/// </summary>
public sealed class GeneratedObject
{
    public int[] At { get; set; } = [];
    public string? Feature { get; set; }
    public string? Terrain { get; set; }
    public int? Cargo { get; set; }
}
