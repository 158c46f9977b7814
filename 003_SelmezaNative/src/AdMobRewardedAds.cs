/*
 * Runs one rewarded ad at a time on mobile and reports through a single callback whether the
 * reward was earned. Show stores the callback and starts a chain: ResolveConsent, then Initialise,
 * then Load, then Present. Each step either calls the next one or ends the request through Finish.
 * Eligibility and consent are checked again at each step because the steps run asynchronously. The
 * stored callback is the only per-request state, and Finish clears it.
 */
using System;
using System.Collections.Concurrent;
using Godot;
using ObraRen.AdMob.Api;
using ObraRen.AdMob.Api.Core;
using ObraRen.AdMob.Api.Listeners;
using ObraRen.AdMob.Ump.Api;
using ObraRen.AdMob.Ump.Core;

namespace Selmeza.Native;

public sealed class AdMobRewardedAds : IRewardedAds
{
    private const string TestAndroidUnit = "ca-app-pub-3940256099942544/5224354917";
    private const string TestIosUnit = "ca-app-pub-3940256099942544/1712485313";
    private const string AndroidUnit = "YOUR_ADMOB_ANDROID_REWARDED_UNIT_ID";
    private const string IosUnit = "YOUR_ADMOB_IOS_REWARDED_UNIT_ID";
    private readonly RewardedAdLoader _loader = new();
    private bool _consentChecked;
    private bool _initialised;
    private Action<bool>? _completed;
    public Func<bool> AdultEligible { get; set; } = () => false;

    /// <summary>
    /// In the editor this reports true even when the singleton is absent, so the flow can be
    /// exercised without a device.
    /// </summary>
    private static bool HasPlugin(string name) =>
        Engine.HasSingleton(name) || OS.HasFeature("editor");

    /// <summary>
    /// Debug builds always get the test units; any platform other than iOS falls through to the
    /// Android unit.
    /// </summary>
    private static string UnitId => OS.IsDebugBuild()
        ? OS.GetName() == "iOS" ? TestIosUnit : TestAndroidUnit
        : OS.GetName() == "iOS" ? IosUnit : AndroidUnit;
    public bool Available => AdultEligible() && UnitId.Length > 0 && HasPlugin("PoingGodotAdMob");

    /// <summary>
    /// Outside the editor, ads are allowed only when the consent singleton exists and the status is
    /// NotRequired or Obtained.
    /// </summary>
    private static bool ConsentAllowsAds => OS.HasFeature("editor")
        || Engine.HasSingleton("PoingGodotAdMobConsentInformation")
            && UserMessagingPlatform.ConsentInformation.GetConsentStatus()
                is ConsentInformation.ConsentStatus.NotRequired
                or ConsentInformation.ConsentStatus.Obtained;

    public void Show(Action<bool> completed)
    {
        // A pending callback means a request is already in flight, so a second caller is refused.
        // Deferring the refusal keeps the callback from running inside Show itself.
        if (_completed is not null || !Available)
        {
            Callable.From(() => completed(false)).CallDeferred();
            return;
        }

        _completed = completed;
        ResolveConsent(() => Initialise(Load));
    }

    public bool PrivacyOptionsRequired => Engine.HasSingleton("PoingGodotAdMobConsentInformation")
        && UserMessagingPlatform.ConsentInformation.GetPrivacyOptionsRequirementStatus()
            == ConsentInformation.PrivacyOptionsRequirementStatus.Required;

    public void CheckPrivacyOptions(Action changed)
    {
        if (!AdultEligible() || !Engine.HasSingleton("PoingGodotAdMobConsentInformation"))
            return;
        // Refreshes the consent information. Errors are ignored, and changed runs only on success.
        UserMessagingPlatform.ConsentInformation.Update(new ConsentRequestParameters(), changed, _ => { });
    }

    public void ShowPrivacyOptions(Action closed)
    {
        // When the user is not eligible, closed is never invoked.
        if (AdultEligible())
            UserMessagingPlatform.ShowPrivacyOptionsForm(_ => closed());
    }

    private void ResolveConsent(Action next)
    {
        if (OS.HasFeature("editor"))
        {
            next();
            return;
        }
        if (!Engine.HasSingleton("PoingGodotAdMobConsentInformation"))
        {
            Finish(false);
            return;
        }
        // A cached check is reused only while the stored status still allows ads.
        if (_consentChecked && ConsentAllowsAds)
        {
            next();
            return;
        }

        var consent = UserMessagingPlatform.ConsentInformation;
        consent.Update(new ConsentRequestParameters(), () =>
        {
            if (consent.GetConsentStatus() == ConsentInformation.ConsentStatus.Required
                && consent.GetIsConsentFormAvailable())
            {
                // A form that fails to load, or one that is dismissed, both fall through to
                // re-reading the status.
                UserMessagingPlatform.LoadConsentForm(form => form.Show(_ => CheckConsent()), _ => CheckConsent());
                return;
            }
            CheckConsent();
        }, error =>
        {
            // The error path still re-reads the status, so a status stored earlier can still
            // permit ads.
            GD.PushWarning($"Ad consent check failed: {error.Message}");
            CheckConsent();
        });

        void CheckConsent()
        {
            _consentChecked = ConsentAllowsAds;
            if (_consentChecked)
                next();
            else
                Finish(false);
        }
    }

    private void Initialise(Action next)
    {
        if (!AdultEligible() || !ConsentAllowsAds)
        {
            Finish(false);
            return;
        }
        // The SDK is initialised once per instance; the flag is set only when initialisation
        // reports completion.
        if (_initialised)
        {
            next();
            return;
        }

        MobileAds.Initialize(new OnInitializationCompleteListener
        {
            OnInitializationComplete = _ =>
            {
                _initialised = true;
                next();
            }
        });
    }

    private void Load()
    {
        if (!AdultEligible() || !ConsentAllowsAds)
        {
            Finish(false);
            return;
        }

        _loader.Load(UnitId, new AdRequest(), new RewardedAdLoadCallback
        {
            OnAdLoaded = Present,
            OnAdFailedToLoad = error =>
            {
                GD.PushWarning($"Rewarded ad failed to load: {error.Message}");
                Finish(false);
            }
        });
    }

    private void Present(RewardedAd ad)
    {
        if (!AdultEligible() || !ConsentAllowsAds)
        {
            ad.Destroy();
            Finish(false);
            return;
        }

        // Bus 0 is the master bus. Its prior mute state is saved so dismissal restores it rather
        // than always unmuting.
        var muted = AudioServer.IsBusMute(0);
        AudioServer.SetBusMute(0, true);
        ad.FullScreenContentCallback = new FullScreenContentCallback
        {
            OnAdDismissedFullScreenContent = () =>
            {
                AudioServer.SetBusMute(0, muted);
                ad.Destroy();
                ((SceneTree)Engine.GetMainLoop()).CreateTimer(0.5).Timeout += () => Finish(false);
            },
            OnAdFailedToShowFullScreenContent = error =>
            {
                GD.PushWarning($"Rewarded ad failed to show: {error.Message}");
                AudioServer.SetBusMute(0, muted);
                ad.Destroy();
                Finish(false);
            }
        };
        ad.Show(new OnUserEarnedRewardListener
        {
            OnUserEarnedReward = _ => Finish(true)
        });
    }

    private void Finish(bool rewarded)
    {
        // The field is cleared before invoking so the callback can start a new Show, and any later
        // Finish for the same ad becomes a no-op.
        var completed = _completed;
        _completed = null;
        completed?.Invoke(rewarded);
    }
}
