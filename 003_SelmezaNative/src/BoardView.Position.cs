/*
 * Defines immutable snapshot records for the board view: per-cell state, shields listing the cell
 * ids each building protects, and a whole-board position, plus a private layer enum.
 */
using System.Collections.Generic;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

public partial class BoardView : Node2D
{
    private enum GeometryLayer { Claims, Orbits, Features }
}

public sealed record CellView(string Id, double Q, double R, int? Owner, string Terrain, string Building, int UnitLevel, string UnitType, bool Moved, int Gold, int Defense, string Feature, bool Cargo, int Variation);
public sealed record ShieldView(string BuildingId, string[] ProtectedIds);
/// <summary>
/// The last three members default to null, so a position built without them has no ready colonies,
/// units or threats.
/// </summary>
public sealed record BoardPosition(CellView[] Cells, ShieldView[] Shields, string[] ReadyColonies = null, HashSet<string> ReadyUnits = null, VoidThreat[] Threats = null);
