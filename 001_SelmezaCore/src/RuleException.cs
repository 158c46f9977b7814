namespace Selmeza.Core;

public sealed partial class RuleException : InvalidOperationException
{
    /// <summary>
    /// Message key, resolved later through Loc, with its positional arguments.
    /// </summary>
    public string Key { get; }
    public IReadOnlyList<string> Args { get; }
}
