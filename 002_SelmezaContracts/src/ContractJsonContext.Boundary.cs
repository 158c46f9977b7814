using System.Text.Json.Serialization;

namespace Selmeza.Contracts;

/// <summary>Source-generated JSON for every type that crosses the boundary —
/// keeps serialization explicit and trimming-safe.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ClientMessage))]
[JsonSerializable(typeof(ServerMessage))]
[JsonSerializable(typeof(RoomSnapshot))]
[JsonSerializable(typeof(WorkerRequest))]
[JsonSerializable(typeof(WorkerReply))]
[JsonSerializable(typeof(ResolveRoomResponse))]
[JsonSerializable(typeof(AuthSession))]
[JsonSerializable(typeof(CreateRoomRequest))]
[JsonSerializable(typeof(ChatMessage))]
[JsonSerializable(typeof(CatalogSnapshot))]
[JsonSerializable(typeof(ProfileSyncRequest))]
[JsonSerializable(typeof(ProfileSyncResponse))]
[JsonSerializable(typeof(PublishMapRequest))]
[JsonSerializable(typeof(MapSummary))]
[JsonSerializable(typeof(MapDocument))]
[JsonSerializable(typeof(MapRatingRequest))]
[JsonSerializable(typeof(MyMapsResponse))]
[JsonSerializable(typeof(CloudSave))]
public partial class ContractJsonContext : JsonSerializerContext { }
