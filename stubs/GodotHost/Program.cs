// Host for the Godot engine stand-in: runs the game and reads commands from standard input, one a line.
using System;

namespace GodotHost;

public static class Program
{
	public static int Main(string[] args)
	{
		var host = new Host();
		host.Start(args);
		while (!host.Finished)
		{
			var line = Console.ReadLine();
			if (line == null) break;
			Console.Write(host.Run(line));
			Console.Out.Flush();
		}
		return host.Tree.ExitCode;
	}
}
