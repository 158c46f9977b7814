/*
 * Defines the JSON request and response records that are shared over the wire, and a
 * source-generated serializer context that writes them with camelCase names and leaves out null
 * properties. Most records only carry data, with validation limits declared on their members.
 * CloudSave is the one type with logic. Its factory parses the save document and rewrites it,
 * turning JSON nulls inside objects into empty strings. A document that does not parse is stored
 * unchanged.
 */
namespace Selmeza.Contracts;

using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmeza.Core;

public sealed record AuthSession(
    string? AccountId,
    string Username,
    string DisplayName,
    bool IsGuest,
    DateTimeOffset ExpiresAtUtc);

/// <summary>
/// Declared limits: MapName is 3 to 160 characters, SetupScript 64 to 128, and RoomName 3 to 128.
/// Visibility is optional but capped at 20 characters.
/// </summary>
public sealed record CreateRoomRequest(
    [property: Required, StringLength(160, MinimumLength = 3)] string MapName,
    [property: Required, MinLength(64), MaxLength(128)] string SetupScript,
    [property: Required, StringLength(128, MinimumLength = 3)] string RoomName,
    int ExpectedHumanSeats = 2,
    int MaxRoomAgents = 0,
    [property: StringLength(20)] string? Visibility = null);

public sealed record ChatMessage(
    [property: Required, StringLength(500)] string Text);

public sealed record CatalogSnapshot(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<MapSummary> Maps,
    IReadOnlyList<RoomSnapshot> Rooms);

public sealed record ProfileSyncRequest(
    [property: Required] string State,
    long ContentVersion);
public sealed record ProfileSyncResponse(
    [property: Required] string State,
    long ContentVersion);
/// <summary>
/// Shared and Draft both default to false, so a publish request that omits them is a public, final
/// map.
/// </summary>
public sealed record PublishMapRequest(
    [property: Required, MaxLength(128)] string Title,
    [property: Required] string Document,
    bool Shared = false,
    [SuppressMessage("Design", "CA1056:URI-like properties should not be strings", Justification = "DTO carries a wire URI string; System.Uri breaks System.Text.Json serialization.")]
    string? ThumbUri = null,
    bool Draft = false);
/// <summary>
/// The explicit "thumbUri" name gives the same result as the context's camelCase policy, so
/// renaming the property would not change the wire name.
/// </summary>
public sealed record MapSummary(
    [property: Required] string Id,
    [property: Required] string Title,
    [property: Required] string AuthorUsername,
    [property: Required] string AuthorDisplayName,
    bool Shared,
    double AverageRating,
    int RatingCount,
    double WilsonLowerBound,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool Draft = false,
    [property: JsonPropertyName("thumbUri")] string? ThumbUri = null);
public sealed record MapDocument(
    [property: Required] string Id,
    [property: Required] string Title,
    [property: Required] string AuthorUsername,
    bool Shared,
    double AverageRating,
    int RatingCount,
    double WilsonLowerBound,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool Draft,
    [property: Required] string Document,
    [property: JsonPropertyName("thumbUri")] string? ThumbUri = null);
/// <summary>
/// Stars must be between 1 and 5 inclusive.
/// </summary>
public sealed record MapRatingRequest(
    [property: Required, Range(1, 5)] int Stars);
public sealed record MyMapsResponse(
    IReadOnlyList<MapSummary> Maps,
    int StorageBytes,
    int DraftCount);
/// <summary>
/// SchemaVersion, DocumentVersion and CommittedAt are declared non-negative, and CommittedAt
/// defaults to 0 when omitted.
/// </summary>
public sealed record CloudSave(
    [property: Required] string ContractName,
    [property: Range(0, int.MaxValue)] int SchemaVersion,
    [property: Range(0, int.MaxValue)] int DocumentVersion,
    [property: Required] string Document,
    [property: Range(0, long.MaxValue)] long CommittedAt = 0)
{
    /// <summary>
    /// Unlike the primary constructor, this factory passes the document through SanitizeSaveJson
    /// before storing it.
    /// </summary>
    public static CloudSave ForSaveContract(
        string contractName,
        int schemaVersion,
        int documentVersion,
        string document,
        long committedAt)
    {
        return new CloudSave(contractName, schemaVersion, documentVersion, SanitizeSaveJson(document), committedAt);
    }

    private static string SanitizeSaveJson(string json)
    {
        // The writer is created with default options, so the result is compact JSON even if the
        // input was indented.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            using MemoryStream stream = new();
            using Utf8JsonWriter writer = new(stream);
            WriteSanitized(doc.RootElement, writer);
            // Utf8JsonWriter buffers its output, so without this flush the stream could still be
            // empty or partial when it is read.
            writer.Flush();
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException)
        {
            // Text that is not valid JSON is kept as it was instead of rejecting the save.
            return json;
        }
    }

    /// <summary>
    /// Recurses only into object members, so nested objects are sanitized at any depth. Example:
    /// {"a":null,"b":{"c":null}} becomes {"a":"","b":{"c":""}}.
    /// </summary>
    private static void WriteSanitized(JsonElement element, Utf8JsonWriter writer)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Null:
                // Cannot serialize null as a wire string — maps null → "".
                writer.WriteStringValue(string.Empty);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.Number:
                element.WriteTo(writer);
                break;
            // Arrays are copied as raw text without recursion, so {"b":[null]} keeps its null.
            case JsonValueKind.Array:
                writer.WriteRawValue(element.GetRawText());
                break;
            case JsonValueKind.Object:
                writer.WriteStartObject();
                // Properties are written in source order, and duplicate names are each written
                // again.
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    WriteSanitized(property.Value, writer);
                }

                writer.WriteEndObject();
                break;
            // Strings, and any other kinds not listed above, are copied unchanged.
            default:
                element.WriteTo(writer);
                break;
        }
    }
}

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
[SuppressMessage("Microsoft.Design", "CA1515:ConsiderMakingPublicTypesInternal", Justification = "Contract DTOs are intentionally shared by coordinator and gateway assemblies.")]
public partial class ContractJsonContext : JsonSerializerContext;
