using System;
using System.IO;
using System.Linq;
using Godot;
using Selmeza.Core;

namespace Selmeza.Native;

/// <summary>
/// Localization startup. Registers the module's embedded translations once and hands the
/// player's preferred locale to the core, falling back to "en".
/// </summary>
public static class I18n
{
    private static bool registered;

    /// <summary>Register the module's translations and advance to the player's preference.</summary>
    public static void Apply(string locale)
    {
        // Translations are registered before the locale is set, so the core already has them.
        Register();
        // Only null falls back to "en"; an empty string is passed through unchanged.
        Loc.Locale = locale ?? "en";
    }

    private static void Register()
    {
        if (registered) return;
        // The flag is set before loading, so a resource that throws is not retried on a later
        // Apply.
        registered = true;
        var asm = typeof(I18n).Assembly;
        // Discover translations from the module's own manifest.
        foreach (var name in asm.GetManifestResourceNames()
                     .Where(n => n.StartsWith("Selmeza.Native.i18n.", StringComparison.Ordinal))
                     .OrderBy(n => n, StringComparer.Ordinal))
        {
            // For example, "Selmeza.Native.i18n.ui.fr.json" splits into ui, fr, json, and the
            // second-to-last part, "fr", is used as the locale.
            var segs = name.Substring("Selmeza.Native.i18n.".Length).Split('.');
            // Names with fewer than three parts have no locale segment and are skipped.
            if (segs.Length < 3) continue;
            using var s = asm.GetManifestResourceStream(name);
            using var r = new StreamReader(s);
            Loc.Register(segs[segs.Length - 2], r.ReadToEnd());
        }
    }
}
