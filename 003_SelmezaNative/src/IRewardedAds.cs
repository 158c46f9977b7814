namespace Selmeza.Native;

/// <summary>
/// A rewarded-ad service: whether an ad can be shown now, showing one (the callback gets true when
/// the reward was earned), and the privacy-options form its consent rules may require.
/// </summary>
public interface IRewardedAds
{
    bool Available { get; }
    void Show(System.Action<bool> completed);
    bool PrivacyOptionsRequired { get; }
    void CheckPrivacyOptions(System.Action changed);
    void ShowPrivacyOptions(System.Action closed);
}
