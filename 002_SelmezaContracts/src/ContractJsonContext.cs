using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selmeza.Contracts;

/// <summary>
/// Registro explícito de los tipos de mensaje. Sin serialización reflexiva como
/// contrato implícito. Cada nuevo mensaje se decide añadirlo aquí.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ClientMessage))]
[JsonSerializable(typeof(ServerMessage))]
[JsonSerializable(typeof(ResolveRoomResponse))]
[JsonSerializable(typeof(ProfileSyncRequest))]
[JsonSerializable(typeof(ProfileSyncResponse))]
[JsonSerializable(typeof(PublishMapRequest))]
[JsonSerializable(typeof(MapSummary))]
[JsonSerializable(typeof(MapDocument))]
[JsonSerializable(typeof(MyMapsResponse))]
[JsonSerializable(typeof(CloudSave))]
public partial class ContractJsonContext : JsonSerializerContext;
