using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Selmeza.Core;
using Godot;

namespace Selmeza.Native;

/// <summary>Persisted monetization state.</summary>
public sealed class Wallet
{
    public List<string> RewardedGames { get; set; } = new();
    public int BankedCharges { get; set; }
    public bool Supporter { get; set; }
}

/// <summary>
/// Owns earned fillups: persists which games have already paid out so a game can't
/// be farmed forever, and reports how many charges the player starts the next run
/// with. PC builds and supporters get the unlimited behaviour.
/// </summary>
public sealed partial class Monetization(NativeStorage storage)
{
    public const int MaxBanked = 3;

    private readonly NativeStorage _storage = storage;
    private Wallet _wallet = ReadWallet(storage);

    /// <summary>True on mobile builds or when launched with --mobile-monetization.</summary>
    public static bool Limited => OS.HasFeature("mobile") || OS.GetCmdlineUserArgs().Contains("--mobile-monetization");

    /// <summary>True in builds exported with the premium feature.</summary>
    public static bool Premium => OS.HasFeature("premium");

    public IRewardedAds Ads { get; set; } = OS.GetName() is "Android" or "iOS" ? new AdMobRewardedAds() : new StubRewardedAds();
    public System.Func<bool> AdultEligible { get; set; } = () => false;
    public System.Func<bool> NeedsAgeDeclaration { get; set; } = () => false;
    /// <summary>
    /// An ad is offered while an age declaration is still needed, even before watching is allowed,
    /// so the prompt can appear.
    /// </summary>
    public bool CanOfferAd => Gated && (NeedsAgeDeclaration() || CanWatchAd);

    public bool Supporter => Premium || _wallet.Supporter;
    public int Banked => _wallet.BankedCharges;
    public bool Gated => Limited && !Supporter;
    /// <summary>
    /// Gated players start with one charge; everyone else gets three.
    /// </summary>
    public int StartingCharges => Gated ? 1 : 3;
    public bool CanWatchAd => Gated && AdultEligible() && Ads.Available;

    /// <summary>True the first time this game key is rewarded; banks one extra charge (capped).</summary>
    public bool Earn(string gameKey)
    {
        // Ungated players, repeated game keys and a full bank all return false without writing
        // storage, so a key only pays out once while remembered.
        if (!Gated || _wallet.RewardedGames.Contains(gameKey) || _wallet.BankedCharges >= MaxBanked)
        {
            return false;
        }
        _wallet.BankedCharges++;
        _wallet.RewardedGames.Add(gameKey);
        if (_wallet.RewardedGames.Count > 200)
        {
            // Keeps the newest 200 keys. For example, 201 entries gives start 1 and length 200,
            // dropping the oldest, which could then earn again.
            _wallet.RewardedGames = _wallet.RewardedGames.Slice(
                _wallet.RewardedGames.Count - 200,
                _wallet.RewardedGames.Count - (_wallet.RewardedGames.Count - 200));
        }
        Persist();
        return true;
    }

    /// <summary>Spends one banked charge on a fresh run; false if nothing is banked.</summary>
    public bool Spend()
    {
        // With nothing banked, the wallet is left untouched and nothing is persisted.
        if (_wallet.BankedCharges == 0)
        {
            return false;
        }
        _wallet.BankedCharges--;
        Persist();
        return true;
    }

    private void Persist() => _storage.Write("wallet.v1.json", JsonSerializer.Serialize(_wallet, WalletJson.Default.Wallet));
}
