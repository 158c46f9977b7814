namespace Selmeza.Native;

/// <summary>One chart saved on this device.</summary>
public sealed record SavedChart(string Id, string Name, string Intro, int FactionCount, int Width, int Height, string Text, long UpdatedAt = 0);

/// <summary>A tombstone for a chart the player removed.</summary>
public sealed record DeletedChart(string Id, long UpdatedAt);
