/*
 * Turns a context, event name and properties into an analytics payload, keeping only the keys an
 * embedded JSON schema lists for that event and adding shared context fields.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace Selmeza.Contracts;
public static class AnalyticsEvents
{
    static readonly JsonObject Schema = Load();
    static JsonObject Load()
    { using var stream = typeof(AnalyticsEvents).Assembly.GetManifestResourceStream("Selmeza.AnalyticsEvents.json")!; return JsonNode.Parse(stream)!.AsObject(); }
    /// <summary>
    /// Hashes the UTF-8 text with SHA-256 and marks the first 16 bytes as a version 4, RFC-variant
    /// GUID, so equal inputs always give equal ids.
    /// </summary>
    public static string Id(string value) { var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value)); bytes[7] = (byte)((bytes[7] & 15) | 64); bytes[8] = (byte)((bytes[8] & 63) | 128); return new Guid(bytes.AsSpan(0,16)).ToString(); }
    public static JsonObject? Envelope(AnalyticsContext context,string source,string name,JsonObject properties,string? matchId=null,string? deduplicationKey=null,string entitlement="free")
    {
        // Returns null rather than throwing when the context is invalid or the event has no key
        // array.
        if(!context.IsValid || Schema[name] is not JsonArray keys) return null;
        if(name is "premium_purchase_completed" or "timewarp_reward_granted" && string.IsNullOrWhiteSpace(deduplicationKey)) return null;
        if(name=="premium_purchase_completed" && source!="server") return null;
        var value=new JsonObject();
        foreach(var key in keys.Select(n=>n!.GetValue<string>()))
            if(properties[key] is JsonValue v && v.ToJsonString().Length<=160) value[key]=v.DeepClone();
        value["platform"]=context.Platform;value["app_version"]=context.AppVersion;value["environment"]=context.Environment=="development"?"development":"production";value["anonymous_player_id"]=context.AnonymousPlayerId;value["session_id"]=context.SessionId;value["$session_id"]=context.SessionId;value["entitlement"]=entitlement is "free" or "premium"?entitlement:"unknown";value["event_source"]=source;value["schema_version"]=1;value["$process_person_profile"]=false;value["$geoip_disable"]=true;value["$ip"]="0.0.0.0";
        // With a deduplication key, name, player and key fix the insert id, so a resent event
        // repeats it; otherwise it is random.
        value["$insert_id"]=deduplicationKey is null?Guid.NewGuid().ToString():Id($"{name}:{context.AnonymousPlayerId}:{deduplicationKey}");if(matchId is not null)value["match_id"]=matchId;
        return new JsonObject{["uuid"]=value["$insert_id"]!.DeepClone(),["event"]=name,["distinct_id"]=context.DistinctId,["timestamp"]=DateTimeOffset.UtcNow.ToString("O"),["properties"]=value};
    }
}
