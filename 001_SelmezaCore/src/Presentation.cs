/*
 * Defines the data a client reads to draw one moment of a game, plus the texts it shows.
 * PresentationSnapshot gathers everything into one object: per-province summaries, per-tile
 * details with capture chances, faction views and timeline rows. Most of this is stored as lists
 * and dictionaries keyed by tile id, province id or player id. GamePresentation reads a GameState
 * and turns its map id, first win condition and journal into localized text. Each lookup key is
 * passed to Loc.Text together with a fallback text.
 */
using System.Text;

namespace Selmeza.Core;

/// <summary>
/// Everything a client shows about one moment of a game, derived by GameEngine.Presentation.
/// </summary>
public sealed class PresentationSnapshot
{
    public List<ProvinceSummary> Provinces { get; set; } = [];
    /// <summary>
    /// Keyed by tile id with ordinal comparison, the same as GameState.Tiles, so ids must match
    /// exactly.
    /// </summary>
    public Dictionary<string, int> FortifiedTiles { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> Defense { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<int, PlayerStatistics> PlayerStats { get; set; } = [];
    public List<UnitDefinition?> UnitRoster { get; set; } = [];
    public Dictionary<string, StructureDefinition> Structures { get; set; } = [];
    public List<string> AvailableActions { get; set; } = [];
    public List<string> LegalTargets { get; set; } = [];
    public List<string> LegalDeployments { get; set; } = [];
    public TutorialInstruction? Tutorial { get; set; }
    public string MapName { get; set; } = "";
    public List<Player> Factions { get; set; } = [];
    public Dictionary<string, TileDetails> TileDetails { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<int, Dictionary<int, DiplomaticAttitude>> Diplomacy { get; set; } = [];
    public List<int> WinningPlayerIds { get; set; } = [];
    public List<int> DefeatedPlayerIds { get; set; } = [];
    public string ObjectiveTitle { get; set; } = "";
    public string ObjectiveDescription { get; set; } = "";
    public List<VoidThreat> VoidThreats { get; set; } = [];
    public Dictionary<string, string> MoveSources { get; set; } = new(StringComparer.Ordinal);
    public List<string> ActionableProvinceIds { get; set; } = [];
    public List<string> ReadyColonyIds { get; set; } = [];
    public List<string> ReadyUnitIds { get; set; } = [];
    public bool Replay { get; set; }
    public List<TimelineEntry> Timeline { get; set; } = [];
}

/// <summary>
/// Holds tile and town ids where Province holds Tile objects.
/// </summary>
public sealed class ProvinceSummary
{
    public string Id { get; set; } = "";
    public int Owner { get; set; }
    public List<string> TileIds { get; set; } = [];
    public List<string> TownIds { get; set; } = [];
    public int Gold { get; set; }
    public int Income { get; set; }
    public int Upkeep { get; set; }
    public string EconomyForecast { get; set; } = "";
    public string EconomyLabel { get; set; } = "";
    public string EconomyWarning { get; set; } = "";
}

/// <summary>
/// The snapshot's TileDetails dictionary holds one entry per tile, under the same id as this Id.
/// </summary>
public sealed class TileDetails
{
    public string Id { get; set; } = "";
    public bool Fortified { get; set; }
    public int Defense { get; set; }
    public List<string> VictoryProvinceIds { get; set; } = [];
    public List<string> DefeatProvinceIds { get; set; } = [];
    public List<string> CanDefendIds { get; set; } = [];
    /// <summary>
    /// The helper UnitDefenseBonus gives unit power minus the building's walls, never below 0. For
    /// example, a level 3 knight on a tower (walls 2) adds 1.
    /// </summary>
    public int DefenseBonus { get; set; }
    public List<CaptureChance> AttackChances { get; set; } = [];
}

public sealed class CaptureChance
{
    public int Player { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// The helper CaptureChance returns 0 to 1. For example, a level 3 attacker against a level 2
    /// defender gives 3/4 = 0.75. It gives 0 when the attacker's level does not exceed the
    /// defender's.
    /// </summary>
    public double Chance { get; set; }
}

/// <summary>
/// Mirrors a TimelineStep's round, turn and player, with its label text.
/// </summary>
public sealed class TimelineEntry
{
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public int Round { get; set; }
    public int TurnId { get; set; }
    public int Player { get; set; }
}

/// <summary>
/// Display texts of a game: its map name, faction looks, objective and journal.
/// </summary>
public static class GamePresentation
{
    /// <summary>The map's own name, else its catalog name under content.map.&lt;id&gt;.name.</summary>
    public static string MapName(GameState state) =>
        state.MapName ?? Loc.Text("content.map." + state.Map + ".name", state.Map);

    /// <summary>A copy of the faction, so a shown name can change without touching the state.</summary>
    public static Player PlayerAppearance(Player player) => player.Copy();

    /// <summary>Title and description of the first win condition.</summary>
    public static (string Title, string Description) Objective(GameState state)
    {
        // With no win condition, an empty Objective takes its place, so the keys below are built
        // from its default Type.
        var objective = state.Rules.WinConditions.FirstOrDefault() ?? new Objective();
        // The title falls back to the raw type. The description prefers the objective's own text,
        // then the catalog key, then empty.
        return (Loc.Text("presentation.objective." + objective.Type + ".title", objective.Type),
            objective.Description ?? Loc.Text("presentation.objective." + objective.Type + ".description", ""));
    }

    /// <summary>The journal as plain text, one line per entry, under the map name and mode.</summary>
    public static string JournalText(GameState state, string mode)
    {
        var text = new StringBuilder();
        text.AppendLine(MapName(state) + " · " + mode);
        // Each line is prefixed with its round. The keyed message and its arguments are used when
        // they resolve, else the stored Text.
        foreach (var entry in state.Log)
            text.AppendLine(Loc.Text("presentation.journal.line", "{0}: {1}", entry.Round, Loc.Keyed(entry.Key, entry.Args, entry.Text) ?? entry.Text));
        return text.ToString();
    }
}
