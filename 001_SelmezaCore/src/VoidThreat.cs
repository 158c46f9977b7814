namespace Selmeza.Core;

/// <summary>
/// Угроза Бездны: вид, источник, цель, срок и сила.
/// </summary>
public sealed class VoidThreat
{
    /// <summary>
    /// The strings start empty rather than null; only the target may be absent.
    /// </summary>
    public string Kind { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string? TargetId { get; set; }
    public int Rounds { get; set; }
    public int Strength { get; set; }
}
