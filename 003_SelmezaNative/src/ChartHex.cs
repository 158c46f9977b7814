namespace Selmeza.Native;

/// <summary>
/// Hex coordinate for chart navigation (uses axial coordinates).
/// </summary>
public readonly record struct ChartHex(int Q, int R);
