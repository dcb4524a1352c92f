using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class StartTests
{
	/// <summary>
	/// The player itself, in its own process as a start always is, run for 300 frames as the README says: it ends by
	/// itself, its log holds the start-up and quit steps and no exception, and the game's [ModCallback] OnQuit
	/// (ClearCache) emptied the temp cache.
	/// </summary>
	[Fact]
	public void PlayerStartsLogsItsStepsRunsModCallbacksAndQuits()
	{
		string cache = Path.GetTempPath() + "pip_cs_cache";
		Directory.CreateDirectory(cache);
		DateTime started = DateTime.Now.AddSeconds(-1);
		var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" 300") { RedirectStandardOutput = true };
		using (Process player = Process.Start(info))
		{
			player.StandardOutput.ReadToEnd();
			Assert.True(player.WaitForExit(60000));
			Assert.Equal(0, player.ExitCode);
		}

		FileInfo logFile = new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, "gamedata/logs/client")).GetFiles("*.txt")
			.Where(f => f.LastWriteTime >= started).OrderBy(f => f.LastWriteTime).Last();
		string log = File.ReadAllText(logFile.FullName);
		foreach (string line in new[] { "CurrentDirectory: ", "LZ4 initialised", "Client version ", "Loaded callbacks of Game: ",
			"Async load op scene SplashScreens done", "Quit: OnQuit", "Found 0 leaks", "Quit: Quit logging" })
		{
			Assert.Contains(line, log);
		}
		Assert.DoesNotContain("Exception", log);
		Assert.False(Directory.Exists(cache));
	}
}
