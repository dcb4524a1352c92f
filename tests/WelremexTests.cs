/*
 * Tests core game code: SavedVariables loading, quit actions run through Welremex.Application,
 * Stockpile ordering, and Log output reaching Unity's threaded log event. InTempDirectory gives
 * file-writing tests their own working directory and restores the old one afterwards. Tests that
 * change static state, such as the item type table, a log handler or the loaded settings, undo it
 * in finally or after the body. The quit test loads a separate copy of the assembly, because Kill
 * acts only once per process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using System.Threading;
using UnityEngine;
using Welremex;
using Welremex.Collections;
using Xunit;

public class WelremexTests
{
	/// Runs body with a fresh temp folder as the working directory, as the game's relative gamedata paths need.
	internal static void InTempDirectory(Action<string> body)
	{
		// The working directory is process-wide, so it is saved here and restored even when body
		// throws.
		string old = Environment.CurrentDirectory;
		// Each call creates a new, uniquely named folder under the system temp path.
		string dir = Directory.CreateTempSubdirectory("wt15").FullName;
		try
		{
			Environment.CurrentDirectory = dir;
			body(dir);
		}
		finally
		{
			Environment.CurrentDirectory = old;
			// The recursive delete also removes whatever body wrote under gamedata.
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void SavedVariablesKeepDefaultsForMissingFieldsAndSurviveMissingOrBadFile()
	{
		InTempDirectory(dir =>
		{
			Directory.CreateDirectory("gamedata/savegames");
			// Only five fields are written, so every other field should keep its default, as the
			// next asserts check.
			File.WriteAllText("gamedata/savegames/client.json", "{\"DrawDistance\": 256, \"Localization\": \"de-DE\", \"UIScalingInitialSetupDone\": true, \"ResolutionX\": 800, \"ResolutionY\": 600}");
			// Reload returns the new instance and also stores it as Get, as the Assert.Same below
			// shows.
			SavedVariables.Variables v = SavedVariables.Reload();
			Assert.Equal((256, "de-DE", 800), (v.DrawDistance, v.Localization, v.ResolutionX));
			Assert.Equal((2, 16, 0.5f, true), (v.Ragdoll, v.AnimationFPS, v.MouseSensitivity, v.Bloom));
			Assert.Same(v, SavedVariables.Get);

			// Malformed JSON is not an error: Reload falls back to the defaults 512, en-US and
			// 100.
			File.WriteAllText("gamedata/savegames/client.json", "{ not json");
			Assert.Equal((512, "en-US", 100), (SavedVariables.Reload().DrawDistance, SavedVariables.Get.Localization, SavedVariables.Get.CrosshairScale));
			File.Delete("gamedata/savegames/client.json");
			v = SavedVariables.Reload();
			// PostParse replaces the -1 default resolution with the display's, also for a missing file.
			Assert.Equal((512, Display.main.systemWidth, true), (v.DrawDistance, v.ResolutionX, v.FullScreen));
		});
		// Reloaded again after the working directory is restored, so Get no longer holds the temp
		// folder's values.
		SavedVariables.Reload();
	}

	[Fact]
	public void QuitActionsRunOnceByAscendingOrderAsGameManagerRegistersThem()
	{
		// Kill runs once per process, so a fresh copy of the game's assembly is loaded for it.
		var context = new AssemblyLoadContext("quit", true);
		try
		{
			// The type comes from the fresh copy, so its statics are separate from the test's own
			// copy and every call must go through reflection.
			Type app = context.LoadFromAssemblyPath(typeof(Welremex.Application).Assembly.Location).GetType("Welremex.Application");
			var ran = new List<string>();
			// Registered out of order, with two actions at 0. The expected run order is -1000000
			// first, then the two 0 actions in the order they were registered, then 500000.
			foreach (var (order, name) in new[] { (500000, "Quit logging"), (0, "OnQuit"), (-1000000, "Start cleanup phase"), (0, "second at 0") })
			{
				// One failing action doesn't stop the rest.
				app.GetMethod("OnQuit").Invoke(null, new object[] { order, (Action)(() => { ran.Add(name); if (order == 0) throw new InvalidOperationException(name); }), name });
			}
			app.GetMethod("Kill").Invoke(null, null);
			// The second Kill adds nothing to ran, so each action ran exactly once.
			app.GetMethod("Kill").Invoke(null, null);
			Assert.Equal(new[] { "Start cleanup phase", "OnQuit", "second at 0", "Quit logging" }, ran);
			Assert.False((bool)app.GetProperty("IsAlive").GetValue(null));
		}
		finally
		{
			context.Unload();
		}
	}

	[Fact]
	public void StockpileKeepsSpotsInSorterOrderThroughSortedList()
	{
		// Each tuple is index, category, name. The expected order puts the two essential types
		// first, a before b, and food last.
		var types = new[] { (7, "food", "c"), (3, "essential", "b"), (9, "essential", "a") };
		foreach (var (index, category, name) in types)
		{
			// The types are written straight into the static table and removed again in finally.
			ItemTypes._TypeByUShort[(ushort)index] = new ItemTypes.ItemType { ItemIndex = (ushort)index, Name = name, Categories = new List<string> { category } };
		}
		try
		{
			var stockpile = new Stockpile();
			// Type 3 is added twice, and its amounts merge into one spot of 1 + 4 = 5.
			foreach (var (type, amount) in new[] { (7, 5), (3, 1), (9, 2), (3, 4) })
			{
				stockpile.Add(new InventoryItem((ushort)type, amount));
			}
			Assert.Equal(new[] { (9, 2), (3, 5), (7, 5) }, new[] { 0, 1, 2 }.Select(i => ((int)stockpile.GetAt(i).Type, stockpile.GetAt(i).Amount)));
			Assert.Equal(5, stockpile.GetAmount(3));

			// The server sends type 7 only: the others stay listed at 0, so GetAt indices stay valid.
			using (var builder = ByteBuilder.Get())
			{
				// The payload is one entry, type 7 then amount 10, both as variable-length
				// numbers; the 1 passed to LoadFromBytes matches that entry count.
				builder.WriteVariable(7u);
				builder.WriteVariable(10u);
				byte[] bytes = builder.ToArray();
				stockpile.LoadFromBytes(ByteReader.Get(bytes, 0, bytes.Length), 1);
			}
			Assert.Equal(new[] { (9, 0), (3, 0), (7, 10) }, new[] { 0, 1, 2 }.Select(i => ((int)stockpile.GetAt(i).Type, stockpile.GetAt(i).Amount)));
		}
		finally
		{
			foreach (var (index, _, _) in types)
			{
				ItemTypes._TypeByUShort.Remove((ushort)index);
			}
		}
	}

	[Fact]
	public void LogLinesReachTheThreadedLogHandlerWithExceptionStackTraces()
	{
		// Locked because the threaded log event can be raised on any thread, such as the worker
		// below.
		var lines = new List<(string text, string stack, LogType type)>();
		UnityEngine.Application.LogCallback handler = (text, stack, type) => { lock (lines) lines.Add((text, stack, type)); };
		UnityEngine.Application.logMessageReceivedThreaded += handler;
		try
		{
			// With no arguments, the braces come through as literal text.
			var thread = new Thread(() => Log.Write("from {worker}"));
			thread.Start();
			// Joined so the worker's line has been logged before the list is read.
			thread.Join();
			try
			{
				throw new InvalidOperationException("boom");
			}
			catch (Exception e)
			{
				// The format call gives "failed here" as an Error line; the exception follows as a
				// separate Exception line whose stack trace names this test method.
				Log.WriteException("failed {0}", e, "here");
			}
			// Other threads may log meanwhile, so only this test's lines are looked at.
			lines.RemoveAll(l => !l.text.Contains("worker") && !l.text.Contains("failed") && !l.text.Contains("boom"));
			Assert.Equal(("from {worker}", LogType.Log), (lines[0].text, lines[0].type));
			Assert.Equal(("failed here", LogType.Error), (lines[1].text, lines[1].type));
			Assert.Equal(LogType.Exception, lines[2].type);
			Assert.Contains("boom", lines[2].text);
			Assert.Contains(nameof(LogLinesReachTheThreadedLogHandlerWithExceptionStackTraces), lines[2].stack);
		}
		finally
		{
			UnityEngine.Application.logMessageReceivedThreaded -= handler;
		}
	}
}
