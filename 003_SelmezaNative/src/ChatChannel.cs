namespace Selmeza.Native;

/// <summary>
/// Room chat channels in the order the lobby's channel picker lists them; sent as the lower-case
/// name ("room", "team", "whisper"), a whisper to one player.
/// </summary>
public enum ChatChannel { Room, Team, Whisper }
