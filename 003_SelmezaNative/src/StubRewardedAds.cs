using Godot;

namespace Selmeza.Native;

/// <summary>
/// In-process stand-in used when we're not on Android: available only in debug
/// builds, and reports a completed ad on the next frame.
/// </summary>
public sealed class StubRewardedAds : IRewardedAds
{
    /// <summary>
    /// Release builds report no ad available, so CanWatchAd stays false off Android.
    /// </summary>
    public bool Available => OS.IsDebugBuild();

    public void Show(System.Action<bool> completed)
    {
        // Deferring the callback means completion never fires inside Show itself; callers see it
        // on the next frame.
        Callable.From(() => completed(true)).CallDeferred();
    }

    public bool PrivacyOptionsRequired => false;

    public void CheckPrivacyOptions(System.Action changed)
    {
    }

    public void ShowPrivacyOptions(System.Action closed)
    {
    }
}
