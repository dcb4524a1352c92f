// The start: stands in for the engine's player. It does the host's part and no more.
using UnityEngine;

public static class Program
{
	/// <summary>Loads the start-up scene and runs frames until the game quits, or for the frame count given.</summary>
	public static int Main(string[] args)
	{
		PlayerStart.Boot();
		return EngineLoop.Run(args.Length > 0 ? int.Parse(args[0]) : -1);
	}
}
