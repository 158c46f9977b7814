using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selmeza.Native;

[JsonSerializable(typeof(Preferences))]
[JsonSerializable(typeof(Dictionary<string, StoredIdentity>))]
internal partial class NativeJson : JsonSerializerContext;
