namespace Selmeza.Native;

/// <summary>
/// Immutable brush value.
/// </summary>
public sealed record Brush(string Kind, string? Value = null, int Level = 0);
