namespace Selmeza.Native;

public static partial class MapModel
{
    /// <summary>
    /// True when the cell holds something that can be picked up and moved: a fleet, a structure,
    /// cargo or a harvester.
    /// </summary>
    public static bool HasContents(MapCell cell) =>
        cell.Unit != null || cell.Building != null || cell.Cargo != null || cell.Harvester;
}
