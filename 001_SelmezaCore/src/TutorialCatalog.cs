/*
 * Plain data for tutorial lessons: descriptive text, starting tiles as raw JSON objects, ordered
 * instructions and integer-keyed lists of prepared actions. Each instruction pairs a title and
 * text, an optional focus and highlight strings with one GameAction.
 */
using System.Text.Json.Nodes;

namespace Selmeza.Core;

public sealed class TutorialLesson
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Topic { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<JsonObject> Tiles { get; set; } = [];
    public List<TutorialInstruction> Steps { get; set; } = [];
    public Dictionary<int, List<GameAction>> Bots { get; set; } = [];
}

public sealed class TutorialInstruction
{
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string? Focus { get; set; }
    public List<string> Highlights { get; set; } = [];
    public GameAction Action { get; set; } = new();
}
