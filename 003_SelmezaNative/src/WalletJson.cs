using System.Text.Json.Serialization;

namespace Selmeza.Native;

[JsonSerializable(typeof(Wallet))]
internal partial class WalletJson : JsonSerializerContext;
