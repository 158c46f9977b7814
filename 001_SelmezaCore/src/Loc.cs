using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;

namespace Selmeza.Core;

/// <summary>
/// Locale resolution and message loading. Every locale file is a flat JSON
/// object of dotted message keys, embedded in the assembly. Parameters are
/// positional {0}, {1}, ... and use doubled braces for literals.
/// </summary>
public static class Loc
{
    public const string DefaultLocale = "en";
    public static readonly IReadOnlyList<string> Locales = new[] { "en", "hu", "es", "pt" };

    /// <summary>
    /// Built on first use from every embedded i18n resource, so no resource is read until a message
    /// is looked up.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> embedded =
        new(LoadEmbedded);
    /// <summary>
    /// Runtime overrides keyed by normalized locale code; checked before the embedded text in every
    /// lookup.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> registered = new();
    // AsyncLocal: the selected locale flows with the async context.
    private static readonly AsyncLocal<string?> currentLocale = new();

    public static string Locale
    {
        get => currentLocale.Value ?? DefaultLocale;
        // Stores the normalized code, so reading back an unsupported tag yields the default
        // locale, never the raw value.
        set => currentLocale.Value = Normalize(value);
    }

    /// <summary>
    /// Reduce any tag to a supported code: DefaultLocale when absent or
    /// unsupported. Regional variants of a supported language map home.
    /// </summary>
    public static string Normalize(string? value)
    {
        // Only the primary subtag counts: "pt-BR" and "PT_br" both become "pt"; null or blank
        // becomes "" and falls to the default.
        var code = (value ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        return Locales.Contains(code) ? code : DefaultLocale;
    }

    /// <summary>
    /// Merges a locale file over its embedded baseline; a key the file omits
    /// therefore still resolves to the shipped translation.
    /// </summary>
    public static void Register(string forLocale, string json)
    {
        var code = Normalize(forLocale);
        if (!registered.TryGetValue(code, out var messages)) registered[code] = messages = new();
        foreach (var (key, value) in Parse(json)) messages[key] = value;
    }

    /// <summary>
    /// True when either the current locale or English has the key, matching what Resolve would
    /// find.
    /// </summary>
    public static bool Has(string key) => Lookup(Locale, key) != null || Lookup(DefaultLocale, key) != null;

    public static string T(string key, params object[] args) => Text(key, null, args);

    /// <summary>
    /// An unknown key formats and returns the key itself, so a missing translation shows its key.
    /// </summary>
    public static string ForLocale(string forLocale, string key, params object[] args) =>
        Format(Resolve(Normalize(forLocale), key) ?? key, args);

    /// <summary>
    /// Order is current locale, then English, then the caller's fallback, then the key.
    /// </summary>
    public static string Text(string key, string? fallback, params object[] args) =>
        Format(Resolve(Locale, key) ?? fallback ?? key, args);

    /// <summary>
    /// count == 1 resolves key+".one"; everything else, including 0, resolves
    /// key+".other". Parameters move up one slot: {0} is count.
    /// </summary>
    public static string Plural(string key, int count, params object[] args)
    {
        var branch = count == 1 ? key + ".one" : key + ".other";
        // Example: Plural("x", 3, "a") formats "x.other" with {0}=3 and {1}="a".
        return T(branch, new object[] { count }.Concat(args).ToArray());
    }

    /// <summary>
    /// A stored key with its field values. Unknown key: fallback.
    /// </summary>
    public static string? Keyed(string? key, IReadOnlyList<string>? args, string? fallback)
    {
        // Unlike Text, a key that resolves nowhere yields the fallback unformatted, and a null key
        // goes straight to it.
        if (key is not null && Resolve(Locale, key) is { } pattern)
            return Format(pattern, args?.Cast<object>().ToArray() ?? Array.Empty<object>());
        return fallback;
    }

    // The fallback chain is per locale: a locale's file wins where it has the
    // key, the embedded English text where it does not.
    private static string? Resolve(string code, string key) =>
        Lookup(code, key) ?? (code == DefaultLocale ? null : Lookup(DefaultLocale, key));

    private static string? Lookup(string code, string key) =>
        registered.TryGetValue(code, out var m) && m.TryGetValue(key, out var v) ? v
        : embedded.Value.TryGetValue(code, out var e) && e.TryGetValue(key, out v) ? v
        : null;

    public static string Format(string template, object[] args)
    {
        // With no arguments the template is returned as is, so doubled braces stay doubled rather
        // than collapsing.
        if (args.Length == 0 || !template.Contains('{')) return template;
        // A malformed template or too few arguments returns the raw template instead of throwing.
        try { return string.Format(CultureInfo.InvariantCulture, template, args); }
        catch (FormatException) { return template; }
    }

    private static Dictionary<string, Dictionary<string, string>> LoadEmbedded()
    {
        var assembly = typeof(Loc).Assembly;
        var byLocale = new Dictionary<string, Dictionary<string, string>>();
        foreach (var name in assembly.GetManifestResourceNames()
                                     .Where(n => n.StartsWith("Selmeza.Core.i18n.", StringComparison.Ordinal))
                                     .Order(StringComparer.Ordinal))
        {
            // A resource like "Selmeza.Core.i18n.x.en.json" splits to [x, en, json]; the locale
            // is the next-to-last part, the file extension last.
            var parts = name["Selmeza.Core.i18n.".Length..].Split('.');
            // Names with fewer than three parts have no locale segment and are skipped.
            if (parts.Length < 3) continue;
            var code = parts[^2];
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            if (!byLocale.TryGetValue(code, out var messages)) byLocale[code] = messages = new();
            foreach (var (key, value) in Parse(reader.ReadToEnd()))
                messages[key] = value; // later resources win
        }
        return byLocale;
    }

    private static IEnumerable<(string key, string value)> Parse(string json)
    {
        // A root that is not a JSON object yields nothing; only string-valued entries are kept, so
        // nested objects and numbers drop out.
        var root = JsonNode.Parse(json) as JsonObject;
        if (root is null) yield break;
        foreach (var (key, node) in root)
            if (node is JsonValue value && value.TryGetValue<string>(out var text))
                yield return (key, text);
    }
}
