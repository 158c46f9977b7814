using System.Text.Json;

namespace Selmeza.Native;

public sealed partial class Monetization
{
    /// <summary>The saved wallet; a missing or unreadable file starts an empty one.</summary>
    private static Wallet ReadWallet(NativeStorage storage)
    {
        try
        {
            return JsonSerializer.Deserialize(storage.Read("wallet.v1.json") ?? "{}", WalletJson.Default.Wallet) ?? new Wallet();
        }
        catch (JsonException)
        {
            return new Wallet();
        }
    }
}
