using System.IO;
using System.Text.Json;
using Godot;

namespace Selmeza.Native;

/// <summary>
/// The game's files under user://, such as campaign.v1.json, campaign-options.v1.json,
/// cloud-save.v1.json, profile-sync.v1.json, charts.v1.json, deleted-charts.v1.json,
/// wallet.v1.json and preferences.v1.json.
/// </summary>
public sealed class NativeStorage
{
    const string PreferencesFile = "preferences.v1.json";

    /// <summary>The real folder behind user://.</summary>
    public static string DataRoot => ProjectSettings.GlobalizePath("user://");

    static string PathOf(string name) => Path.Combine(DataRoot, name);

    /// <summary>The file's text, or null when there is no such file.</summary>
    public string Read(string name)
    {
        var path = PathOf(name);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>The copy the last write replaced, or null when there is none.</summary>
    public string ReadBackup(string name)
    {
        var path = PathOf(name) + ".bak";
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }

    /// <summary>
    /// Writes to a ".pending" file first and then moves it over the real one, so a crash mid-write
    /// leaves the previous file whole; the previous file is kept as the backup.
    /// </summary>
    public void Write(string name, string text)
    {
        Directory.CreateDirectory(DataRoot);
        var path = PathOf(name);
        File.WriteAllText(path + ".pending", text);
        if (File.Exists(path)) File.Copy(path, path + ".bak", true);
        File.Move(path + ".pending", path, true);
    }

    /// <summary>The saved preferences; a missing or unreadable file gives the defaults.</summary>
    public Preferences LoadPreferences()
    {
        try
        {
            var text = Read(PreferencesFile);
            return text is null ? new Preferences() : JsonSerializer.Deserialize(text, NativeJson.Default.Preferences) ?? new Preferences();
        }
        catch (JsonException)
        {
            return new Preferences();
        }
    }

    public void SavePreferences(Preferences preferences) =>
        Write(PreferencesFile, JsonSerializer.Serialize(preferences, NativeJson.Default.Preferences));
}
