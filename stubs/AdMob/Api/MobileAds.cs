// Stand-in for the ObraRen.AdMob API (the Godot AdMob plugin's C# API): only the members the client
// calls. No ad network is reached: the SDK initialises at once and no rewarded ad is ever available.
using System;
using ObraRen.AdMob.Api.Core;
using ObraRen.AdMob.Api.Listeners;

namespace ObraRen.AdMob.Api
{
    public static class MobileAds
    {
        public static void Initialize(OnInitializationCompleteListener listener) =>
            listener?.OnInitializationComplete?.Invoke(new InitializationStatus());
    }

    public class AdRequest
    {
    }

    /// <summary>Every load answers that no ad is available.</summary>
    public class RewardedAdLoader
    {
        public void Load(string adUnitId, AdRequest request, RewardedAdLoadCallback callback) =>
            callback?.OnAdFailedToLoad?.Invoke(new LoadAdError("No ad available."));
    }

    /// <summary>A loaded rewarded ad; the stand-in never loads one.</summary>
    public class RewardedAd
    {
        public FullScreenContentCallback FullScreenContentCallback { get; set; }

        public void Show(OnUserEarnedRewardListener listener) =>
            FullScreenContentCallback?.OnAdFailedToShowFullScreenContent?.Invoke(new AdError("No ad available."));

        public void Destroy()
        {
        }
    }
}
