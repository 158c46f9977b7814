/*
 * Exception carrying a message key: its message is the key's current-locale text, and Args holds
 * invariant-culture strings, with null args stored as empty strings.
 */
using System.Globalization;

namespace Selmeza.Core;

public sealed partial class RuleException : InvalidOperationException
{
    public string Key { get; }
    public IReadOnlyList<string> Args { get; }

    public RuleException(string key, params object?[] args)
        : base(Loc.T(key, args.Select(a => a ?? "").ToArray()))
    {
        Key = key;
        Args = args.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture) ?? "").ToList();
    }
}
