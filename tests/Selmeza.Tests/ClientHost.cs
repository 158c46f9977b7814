using GodotHost;

namespace Selmeza.Tests;

// The engine stand-in keeps one scene tree per process, so client tests run one at a time.
[CollectionDefinition("client", DisableParallelization = true)]
public sealed class ClientCollection { }

/// <summary>Starts the client on the host as `dotnet run --project stubs/GodotHost` does, in a new user folder.</summary>
public static class ClientHost
{
	public static Host Start(string? userDir = null, params string[] gameArgs)
	{
		userDir ??= Directory.CreateTempSubdirectory("selmeza-user-").FullName;
		var host = new Host { RealTime = false };
		host.Start(["--user-dir", userDir, "--", .. gameArgs]);
		return host;
	}

	/// <summary>Runs frames until what the screen shows passes the check, giving real time between tries: the bots plan on the thread pool.</summary>
	public static string Until(Host host, Func<string, bool> seen)
	{
		var shown = host.Run("show");
		for (var i = 0; i < 1000 && !seen(shown); i++) { Thread.Sleep(10); host.Run("wait 30"); shown = host.Run("show"); }
		return shown;
	}
}
