// The start: stands in for the engine's player. It does the host's part and no more.
using System;

public static class Program
{
	public static int Main(string[] args)
	{
		int frames = args.Length > 0 ? int.Parse(args[0]) : -1;
		Console.WriteLine(frames < 0 ? "player: started" : $"player: started for {frames} frames");
		return 0;
	}
}
