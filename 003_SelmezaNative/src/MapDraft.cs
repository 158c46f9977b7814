namespace Selmeza.Native;

/// <summary>
/// A fleet on a chart cell: a bandit (pirate, no level) or a faction fleet of level 1 to 4.
/// </summary>
public sealed record MapUnit(bool Pirate, int Level);

/// <summary>
/// One chart cell. A cell without Space is void; otherwise it is a system with a terrain, and at
/// most one of a structure (with its gold and timer) or a fleet, plus an optional harvester and
/// cargo.
/// </summary>
public sealed record MapCell(bool Space, string Terrain, string? Building, int? Owner, MapUnit? Unit, bool Harvester, int? Cargo, int Gold, int? Timer);

/// <summary>
/// The designer's chart: its cells row by row (index = y * Width + x), and the chart hex of cell 0
/// at (Ox, Oy).
/// </summary>
public sealed record MapDraft(string Id, string Name, string Intro, int Width, int Height, int Ox, int Oy, MapCell[] Cells);
