// Stand-in for the ObraRen.AdMob API (the Godot AdMob plugin's C# API): the callback holders the
// client fills in.
using System;
using ObraRen.AdMob.Api.Core;

namespace ObraRen.AdMob.Api.Listeners
{
    public class OnInitializationCompleteListener
    {
        public Action<InitializationStatus> OnInitializationComplete;
    }

    public class RewardedAdLoadCallback
    {
        public Action<RewardedAd> OnAdLoaded;
        public Action<LoadAdError> OnAdFailedToLoad;
    }

    public class FullScreenContentCallback
    {
        public Action OnAdDismissedFullScreenContent;
        public Action<AdError> OnAdFailedToShowFullScreenContent;
    }

    public class OnUserEarnedRewardListener
    {
        public Action<RewardedItem> OnUserEarnedReward;
    }
}
