using System.IO;
using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartLogsItsStepsRunsModCallbacksAndQuits()
	{
		GameManager manager = PlayerStart.Boot();
		ThreadManager.InvokeOnMainThread(() => Welremex.Log.Write("main thread action ran"));
		GameManager.TakeScreenShot = true;

		Assert.Equal(0, EngineLoop.Run(5));

		string log = File.ReadAllText(manager.Console.ClientLogPath);
		foreach (string line in new[] { "CurrentDirectory: ", "LZ4 initialised", "Client version ", "Async load op scene SplashScreens done",
			"main thread action ran", "Captured screenshot with interface: gamedata/screenshots/screen_", "Quit: OnQuit", "Quit: Quit logging" })
		{
			Assert.Contains(line, log);
		}
		Assert.NotEmpty(Directory.GetFiles("gamedata/screenshots", "screen_*.png"));
	}
}
