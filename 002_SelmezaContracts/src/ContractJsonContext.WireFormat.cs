using System.Text.Json;
using System.Text.Json.Serialization;
using Selmeza.Core;

namespace Selmeza.Contracts;

// Wire-format contract. Each [JsonSerializable] type gets source-generated
// serialize+deserialize metadata, so no reflection is involved at runtime.
//
// Property names are camelCase and null values are omitted when writing.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
public partial class ContractJsonContext : JsonSerializerContext {}
