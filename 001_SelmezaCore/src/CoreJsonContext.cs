#pragma warning disable CS8669 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context.
#pragma warning disable SYSLIB1223

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selmeza.Core;

// Compilation context for System.Text.Json. Allows AOT compilation. See https://devblogs.microsoft.com/dotnet/try-the-new-system-text-json-source-generator/
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(GameState))]
[JsonSerializable(typeof(GameSession))]
[JsonSerializable(typeof(GameOptions))]
[JsonSerializable(typeof(GameAction))]
[JsonSerializable(typeof(BotPlan))]
[JsonSerializable(typeof(Timeline))]
[JsonSerializable(typeof(List<GameEvent>))]
[JsonSerializable(typeof(List<Province>))]
[JsonSerializable(typeof(PlayerStatistics))]
[JsonSerializable(typeof(Tile))]
[JsonSerializable(typeof(MapObject))]
[JsonSerializable(typeof(List<Player>))]
[JsonSerializable(typeof(Dictionary<string, double>))]
[JsonSerializable(typeof(List<Objective>))]
[JsonSerializable(typeof(List<TutorialLesson>))]
[JsonSerializable(typeof(List<MapInfo>))]
[JsonSerializable(typeof(PresentationSnapshot))]
[JsonSerializable(typeof(GeneratedMap))]
public partial class CoreJsonContext : JsonSerializerContext { }
