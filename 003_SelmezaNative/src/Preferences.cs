using System.Collections.Generic;

namespace Selmeza.Native;

/// <summary>
/// The player's settings and local profile, kept in <c>preferences.v1.json</c> under user://.
/// Defaults are what a first start uses.
/// </summary>
public sealed class Preferences
{
    /// <summary>Blank until the player names themselves; the faction's own name is shown then.</summary>
    public string PlayerName { get; set; } = "";
    public long PlayerNameUpdatedAt { get; set; }
    public string Locale { get; set; } = "en";

    /// <summary>Blank is the default region.</summary>
    public string ServerAddress { get; set; } = "";
    public string SelectedRegionId { get; set; } = "";
    public string ServiceId { get; set; } = "";
    /// <summary>"live" or "async".</summary>
    public string PreferredMode { get; set; } = "live";

    /// <summary>"unknown" until asked, then "under13", "teen" or "adult"; AgeUpdatedAt is 0 until answered.</summary>
    public string AgeBand { get; set; } = "unknown";
    public long AgeUpdatedAt { get; set; }
    public bool ParentalPermission { get; set; }
    public bool AnalyticsConsent { get; set; }

    public HashSet<string> CompletedTutorials { get; set; } = new();
    public string TutorialId { get; set; } = "";
    /// <summary>"relaxed", "standard" or "ruthless".</summary>
    public string Difficulty { get; set; } = "standard";
    public bool FastRivalTurns { get; set; }
    public bool ReducedMotion { get; set; }
    public bool ShowDefense { get; set; }

    public bool Muted { get; set; }
    public bool MusicMuted { get; set; }
    public float Volume { get; set; } = 0.8f;
    public float MusicVolume { get; set; } = 0.6f;

    /// <summary>0 picks the scale from the window size.</summary>
    public float UiScale { get; set; }
    /// <summary>"WIDTHxHEIGHT", blank for automatic.</summary>
    public string Resolution { get; set; } = "";
    /// <summary>"windowed", "fullscreen" or "borderless"; blank keeps the current mode.</summary>
    public string WindowMode { get; set; } = "";
    /// <summary>"auto", "xbox", "playstation", "nintendo" or "steamdeck".</summary>
    public string ControllerPrompts { get; set; } = "auto";
}
