using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Selmeza.Native;

/// <summary>
/// The saved sign-in identities, one per server address. On Apple platforms they are kept in the
/// keychain; elsewhere in identities.v1.json under user://.
/// </summary>
public sealed class IdentityVault
{
    const string FileName = "identities.v1.json";
    const string Profile = "identities";
    readonly NativeStorage _storage = new();

    static bool Keychain => OperatingSystem.IsMacOS() || OperatingSystem.IsIOS();

    /// <summary>The identity saved for this server, or null when there is none.</summary>
    public StoredIdentity Load(string server) =>
        ReadAll().TryGetValue(server ?? "", out var identity) ? identity : null;

    /// <summary>Saves the identity under its server address, replacing the one kept there.</summary>
    public void Save(StoredIdentity identity)
    {
        var all = ReadAll();
        all[identity.ServerAddress] = identity;
        WriteAll(all);
    }

    /// <summary>Drops the identity saved for this server.</summary>
    public void Forget(string server)
    {
        var all = ReadAll();
        if (all.Remove(server ?? "")) WriteAll(all);
    }

    Dictionary<string, StoredIdentity> ReadAll()
    {
        var text = Keychain ? AppleCredentialStore.Read(Profile) : _storage.Read(FileName);
        return text is null ? new() : JsonSerializer.Deserialize(text, NativeJson.Default.DictionaryStringStoredIdentity) ?? new();
    }

    void WriteAll(Dictionary<string, StoredIdentity> all)
    {
        var text = JsonSerializer.Serialize(all, NativeJson.Default.DictionaryStringStoredIdentity);
        if (Keychain) AppleCredentialStore.Write(Profile, text);
        else _storage.Write(FileName, text);
    }
}
