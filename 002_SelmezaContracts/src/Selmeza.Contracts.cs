/*
 * Declares plain data contracts for sessions, room creation, chat, the item catalog, seats, synced
 * charts and the full room snapshot. Each type is a sealed class with init-only properties and
 * initializers. When System.Text.Json builds one through its parameterless constructor, any field
 * absent from the JSON keeps its default, such as an empty string, an empty array or -1 for a
 * seat. RoomSnapshot ties the others together by embedding seats, charts, chat, the catalog and
 * game state, and it sizes its Ready and Fuels arrays from GameSim.Seats.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selmeza.Core;

namespace Selmeza.Contracts;

public enum SceneMode { Sandbox, Online, Bakkesai }
public enum RoomRole { Host, Guest, HostTakeover }

/// <summary>
/// Sandbox fields hold the identity used when there is no online account; the string fields default
/// to empty strings, never null.
/// </summary>
public sealed class AuthSession
{
    public string Label { get; init; } = "";
    public string Token { get; init; } = "";
    public string SandboxPlayerId { get; init; } = "";
    public string SandboxName { get; init; } = "";
    public string SandboxAvatarPath { get; init; } = "";
    public string SandboxHostageHandPath { get; init; } = "";
    public string SandboxFirstRowPath { get; init; } = "";
    public int SandboxHandIndex { get; init; }
    public int SandboxFirstRowIndex { get; init; }
    /// <summary>
    /// A session counts as anonymous unless IsAnonymous is explicitly set to false.
    /// </summary>
    public bool IsAnonymous { get; init; } = true;
}

public sealed class CreateRoomRequest
{
    public SceneMode Mode { get; init; } = SceneMode.Online;
    public bool Public { get; init; } = true;
    public string? Password { get; init; }
    public int StartPool1 { get; init; }
    /// <summary>
    /// StartPool5 defaults to 1 while the other two pools default to 0, so a request that sets no
    /// pools still starts with one entry in the 5 pool.
    /// </summary>
    public int StartPool5 { get; init; } = 1;
    public int StartPool50 { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so the visitor token is never null here.
    /// </summary>
    public string VisitorToken { get; init; } = "";
}

public sealed class ChatMessage
{
    public string PlayerId { get; init; } = "";
    public int Seat { get; init; } = -1;
    public long Ts { get; init; }
    public string Text { get; init; } = "";
    /// <summary>
    /// Computed on every read: Ts is taken as Unix milliseconds and converted to the machine's
    /// local time. For example, Ts 0 gives midnight UTC at the epoch, shown in the local zone.
    /// </summary>
    public DateTime Time => DateTimeOffset.FromUnixTimeMilliseconds(Ts).LocalDateTime;
}

public sealed class CatalogSnapshot
{
    /// <summary>
    /// The fuel default of 10 matches the per-seat default in RoomSnapshot.Fuels.
    /// </summary>
    public double Fuel { get; init; } = 10;
    public bool IsStarter { get; init; }
    /// <summary>
    /// These arrays are only the defaults for a catalog built without overrides; when the JSON has
    /// an array, deserialization replaces the whole array instead of merging into it.
    /// </summary>
    public string[] Unlocked { get; init; } = new[] { "Free-Auzef-R5", "Free-Heskih-D4P", "Hidden-N7" };
    public string[] Membership { get; init; } = new[] { "Free-Auzef-R5", "Free-Heskih-D4P", "Free-Orrehale-D3EE" };
    public string[] Tiers { get; init; } = new[] { "Free", "Free", "Hidden", "Hidden", "Hidden", "Rare", "Rare", "Rare", "Rare", "Rare", "Rare", "Rare", "Rare", "Mythic", "Mythic", "Mythic" };
    public string[] Items { get; init; } = new[] { "Free-Auzef-R5", "Free-Heskih-D4P", "Free-Orrehale-D3EE", "Hidden-N7", "Hidden-A9", "Hidden-S3", "Alpha-Ring", "Atmos-Ring", "Biosail-Ring", "Blackgold-Ring", "Buble-Ring", "Buddy-Ring", "Cubes-Ring", "Comet-Ring", "Corvointh-Ring", "Fuels-Ring", "Galacticdrift-Ring", "Ice-Ring", "Kali-Ring", "LastOne-Ring", "MagmaCore-Ring", "Night-Ring", "Oned-Ring", "Quasaa-Ring", "Relish-Ring", "Stone-Ring", "Solquase-Ring", "Sunnis-Ring", "Sunspots-Ring", "Voda-Ring", "Vega-Ring", "Vortex-Ring", "Winter-Ring", "Xalm-Ring", "Yog-Ring", "Zzzz-Ring" };
    public string[] Purchasable { get; init; } = new[] { "Rare-Voda-R2", "Blackgold-R4", "Comet-R4b", "Alpha-R4ish", "Vortex-R4c", "Comet-R4a", "Ice-R5", "Yog-R5B", "Stone-R6", "Night-R6", "Oned-R6", "Atmos-R6", "Rare-Vortex-R6ish", "Corvointh-M8", "Biosail-M10", "Blackgold-M10b", "Buddy-M10a", "Comet-M10", "Cubes-M11", "Fuels-M11", "Kali-M11", "Quasaa-M11", "Relish-M11", "Hidden-N7", "Hidden-A9", "Winter-M12", "Solquase-M13", "Sunnis-M13", "Winter-M13", "Magma-M14", "Zzzz-M15", "Rare-Night-R15", "Galacticdrift-M15", "Sunspots-M14", "Last-M16", "Vega-Hidden-S3", "Yog-M16", "Voda-T44b", "Vega-Bonus", "Rare-Bloom-R7", "Buddy-M10", "Corv-M8", "Sunnis-M12", "Thoughtcube-T44", "Galactic-M15", "Rare-Aqusa-R7", "Oned-R6alt", "Jerlo-Bonus" };
    public string[] Signature { get; init; } = new[] { "Vortex-R4c", "Winter-R13", "Corvointh-M8", "Ice-R5", "Blackgold-Ring", "Stone-R6", "Comet-R4", "Kali-T30", "Vortex-Ring", "Rare-Solquase-R17", "Zzzz-M15", "Voda-T44b", "Salve-T35", "Biblio-T31", "Catfan-T39", "Buddy-M10", "Cafi-T36", "Blackgold-R4", "Alpha-Ring", "Vortex-R4", "Corv-M8", "Sunnis-M12", "Bolt-T33", "Snoop-M16", "Voda-T44", "Vid-T36", "Lone-T35", "Islus-T31", "Merowin-T41", "Riptide-T40", "Rebound-T42", "Brain-T32", "Sunnis-T34", "Arrpet-T38", "Foamwrok-T38", "Easbeast-T35", "Keswin-T42", "Wibbly-T33" };
}

public sealed class SeatSnapshot
{
    public int Index { get; init; }
    public string Rank { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Occupied { get; init; }
}

public sealed class SyncedChart
{
    public string? PlayerId { get; init; }
    public string Kind { get; init; } = "";
    /// <summary>
    /// Each seat field defaults to -1 and Count defaults to 1, so a chart whose JSON omits them
    /// carries -1 seats and a count of one.
    /// </summary>
    public int OwnerSeat { get; init; } = -1;
    public int OpponentSeat { get; init; } = -1;
    public int FriendlySeat { get; init; } = -1;
    public int EnemySeat { get; init; } = -1;
    public int DefenderSeat { get; init; } = -1;
    public int TargetSeat { get; init; } = -1;
    public int Slot { get; init; } = -1;
    public int Count { get; init; } = 1;
    public bool Friendly { get; init; }
}

/// <summary>
/// The Host-prefixed fields describe the room's host, and the unprefixed Label, PlayerId, Name and
/// path fields describe the local player, so the two sets mirror each other.
/// </summary>
public sealed class RoomSnapshot
{
    public string Code { get; init; } = "";
    public RoomRole Role { get; init; }
    public string Mode { get; init; } = "";
    public string HostLabel { get; init; } = "";
    public string HostPlayerId { get; init; } = "";
    public string HostName { get; init; } = "";
    public string HostAvatarPath { get; init; } = "";
    public string HostHostageHandPath { get; init; } = "";
    public string HostFirstRowPath { get; init; } = "";
    public int HostHandIndex { get; init; }
    public int HostFirstRowIndex { get; init; }
    public string Label { get; init; } = "";
    public string PlayerId { get; init; } = "";
    public string Name { get; init; } = "";
    public string AvatarPath { get; init; } = "";
    public string HostageHandPath { get; init; } = "";
    public string FirstRowPath { get; init; } = "";
    public int HandIndex { get; init; }
    public int FirstRowIndex { get; init; }
    /// <summary>
    /// MySeat stays -1 until a seat is assigned.
    /// </summary>
    public int MySeat { get; init; } = -1;
    public string[] SeatLabels { get; init; } = Array.Empty<string>();
    public SeatSnapshot[] Seats { get; init; } = Array.Empty<SeatSnapshot>();
    /// <summary>
    /// Ready and Fuels each hold one entry per seat, with every seat not ready and at 10.0 fuel by
    /// default.
    /// </summary>
    public bool[] Ready { get; init; } = new bool[GameSim.Seats];
    public double[] Fuels { get; init; } = Enumerable.Repeat(10.0, GameSim.Seats).ToArray();
    public string? RoomDataPath { get; init; }
    /// <summary>
    /// The null-forgiving initializer leaves State null until something sets it, so a snapshot
    /// whose JSON lacks a state has a null State despite the non-nullable type.
    /// </summary>
    public GameStateDto State { get; init; } = null!;
    public SyncedChart[] Charts { get; init; } = Array.Empty<SyncedChart>();
    /// <summary>
    /// The default holds four values, 0, 1, 3 and 5, and is replaced as a whole when the JSON
    /// supplies the array.
    /// </summary>
    public int[] RingPoints { get; init; } = new[] { 0, 1, 3, 5 };
    public CatalogSnapshot? Catalog { get; init; }
    public string Status { get; init; } = "";
    public ChatMessage[] Chat { get; init; } = Array.Empty<ChatMessage>();
}
