using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

/// <summary>
/// JSON round trips of states and sessions through CoreJsonContext: deep clones, saves and hashes.
/// </summary>
public static class CoreJson
{
    public static GameState Clone(GameState state) =>
        JsonSerializer.Deserialize(JsonSerializer.SerializeToUtf8Bytes(state, CoreJsonContext.Default.GameState), CoreJsonContext.Default.GameState)!;

    /// <summary>A deep clone with an empty journal; the given state is left as it is.</summary>
    public static GameState CloneWithoutLog(GameState state)
    {
        var node = JsonSerializer.SerializeToNode(state, CoreJsonContext.Default.GameState)!.AsObject();
        node.Remove("log");
        return node.Deserialize(CoreJsonContext.Default.GameState)!;
    }

    /// <summary>SHA-256 of the serialized state, as lowercase hex.</summary>
    public static string StateHash(GameState state) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state, CoreJsonContext.Default.GameState)));

    public static string SerializeState(GameState state) => JsonSerializer.Serialize(state, CoreJsonContext.Default.GameState);
    public static GameState DeserializeState(string json) => JsonSerializer.Deserialize(json, CoreJsonContext.Default.GameState)!;
    public static string SerializeSession(GameSession session) => JsonSerializer.Serialize(session, CoreJsonContext.Default.GameSession);
    public static GameSession DeserializeSession(string json) => JsonSerializer.Deserialize(json, CoreJsonContext.Default.GameSession)!;

    /// <summary>The generated map's objects in the JSON form map documents carry.</summary>
    public static JsonArray MapObjects(GeneratedMap map) =>
        JsonSerializer.SerializeToNode(map, CoreJsonContext.Default.GeneratedMap)!["objects"]!.DeepClone().AsArray();
}
