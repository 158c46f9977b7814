using Godot;
using System;

namespace Selmeza.Native
{
    /// <summary>
    /// Receives invitation URLs from mobile app links, desktop URI-scheme
    /// launches and development command-line links.
    /// </summary>
    public sealed class NativePlatformHooks
    {
        /// <summary>
        /// A malformed link throws ArgumentException from Invitation and becomes null here, so
        /// callers can treat any non-blank result as a room code.
        /// </summary>
        public static string? RoomFromLink(string? value)
        {
            try { return Contracts.Regions.Invitation(value, Contracts.Regions.Default.ApiOrigin, ServerConnection.CustomServersEnabled).Code; }
            catch (ArgumentException) { return null; }
        }

        public static string? ServerFromLocator(string? value, string fallback)
        {
            // Unlike RoomFromLink, an ArgumentException from a malformed value reaches the caller.
            return Contracts.Regions.Invitation(value, fallback, ServerConnection.CustomServersEnabled).Destination.ApiOrigin;
        }

        public static string Invitation(string server, string code) =>
            Contracts.Regions.Link(ServerConnection.Destination(server), code, "https://rooms.example");

        public event Action<string>? JoinRequested;
        public event Action<string>? PushTokenAvailable;
        public event Action<string>? RecoveryLinkReceived;

        public void ReceiveDeepLink(string? value)
        {
            if (!string.IsNullOrWhiteSpace(RoomFromLink(value)))
            {
                // The whole original link is forwarded, not just the extracted code.
                JoinRequested?.Invoke(value!);
                return;
            }
            // This is checked only when no room code was found; any other link is ignored.
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "selmeza" && uri.Host == "recovery")
                RecoveryLinkReceived?.Invoke(value!);
        }
        public void RegisterPushToken(string? token) { if (!string.IsNullOrWhiteSpace(token)) PushTokenAvailable?.Invoke(token!); }

        /// <summary>Pump callbacks that may have arrived before the hook object connected its events.</summary>
        public void PumpCallbacks()
        {
            if (!Engine.HasSingleton("SelmezaSecureStorage")) return;
            var storage = Engine.GetSingleton("SelmezaSecureStorage");
            if (storage.HasMethod("take_deep_link"))
            {
                var pending = storage.Call("take_deep_link").AsString();
                // An empty string means no link is pending.
                if (pending.Length > 0) ReceiveDeepLink(pending);
            }
        }

        /// <summary>Development and test hook: read +connect/--join arguments.</summary>
        public void ReadLaunchArguments()
        {
            var arguments = OS.GetCmdlineUserArgs();
            for (var index = 0; index < arguments.Length; index++)
            {
                var argument = arguments[index];
                // A trailing +connect with no value after it falls through to ReceiveDeepLink.
                // Otherwise the next argument is taken as the join value, and the loop skips it.
                if (argument is "+connect" or "--join" && index + 1 < arguments.Length)
                    JoinRequested?.Invoke(arguments[++index]);
                else ReceiveDeepLink(arguments[index]);
            }
        }
    }
}
