using Godot;
using Selmeza.Core;

namespace Selmeza.Native;

/// <summary>
/// A brush held by the cursor while it is being dragged.
/// </summary>
public partial class BrushDrag : RefCounted
{
    /// <summary>
    /// Wrapping the brush in a RefCounted object lets it pass through Godot APIs as a Variant.
    /// </summary>
    public Brush Brush;
}
