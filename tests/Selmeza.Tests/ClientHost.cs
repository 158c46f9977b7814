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
}
