/*
 * Tests GameSceneManager's scene swaps against Unity's SceneManager and the static
 * AutoSelectionRepression check. The swap test records every load and unload as a "+Name" or
 * "-Name" string through handlers on SceneManager's static events. It advances the engine with
 * EngineLoop.Frame, so each check reads the state after a known number of frames. Its cleanup
 * clears the scenes it loaded.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.UI.Elements;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;
using static GameSceneManager;

public class SceneTests
{
	[Fact]
	public void SwapsUnloadEveryOldSceneBeforeLoadingTheNewOnesThenComplete()
	{
		// Scenes an earlier test left loaded go first, so the swaps start from the first scene alone.
		for (EScene scene = EScene.SplashScreens; scene < EScene.TOTAL; scene++)
		{
			// The loop casts EScene values to int and passes them as build indices, so the enum
			// order must match the build order.
			if (IsLoaded(scene))
			{
				SceneManager.UnloadSceneAsync((int)scene);
			}
		}
		// Two frames let those unloads finish before the handlers are attached; otherwise their
		// events would land in the list.
		EngineLoop.Frame();
		EngineLoop.Frame();
		var events = new List<string>();
		// Casting buildIndex back to EScene makes the strings read as enum names, such as
		// "-SplashScreens", for the order check below.
		Action<Scene> unloaded = s => events.Add("-" + (EScene)s.buildIndex);
		Action<Scene, LoadSceneMode> loaded = (s, m) => events.Add("+" + (EScene)s.buildIndex);
		SceneManager.sceneUnloaded += unloaded;
		SceneManager.sceneLoaded += loaded;
		// Counts completion callbacks; each accepted swap given a callback adds exactly one when
		// it finishes.
		int done = 0;
		try
		{
			// The start loads the splash; while that is pending every other scene action is refused.
			Assert.True(TryLoadSceneHelper(EScene.SplashScreens));
			Assert.False(TryLoadSceneHelper(EScene.MainMenuBase));
			EngineLoop.Frame();
			Assert.True(IsSplash);
			Assert.True(SwapScenes(SCENES_TO_CLEAR_TO_MAIN, SCENES_TO_LOAD_TO_MAIN, () => done++));
			Assert.False(SwapScenes(SCENES_TO_CLEAR_TO_CONNECTING, SCENES_TO_LOAD_TO_CONNECTING));
			for (int i = 0; i < 3; i++) EngineLoop.Frame();
			Assert.Equal(1, done);
			Assert.True(IsMainMenuLoaded);
			// Both TempObjects and MainMenuBase are loaded, yet TempObjects is the one made
			// active.
			Assert.Equal((int)EScene.TempObjects, SceneManager.GetActiveScene().buildIndex);
			// Two scenes to clear: the loads wait for both unloads.
			Assert.True(SwapScenes(SCENES_TO_CLEAR_TO_CONNECTING, SCENES_TO_LOAD_TO_CONNECTING, () => done++));
			EngineLoop.Frame();
			// Still 1 after one frame: the callback waits until both unloads and both loads have
			// finished.
			Assert.Equal(1, done);
			for (int i = 0; i < 2; i++) EngineLoop.Frame();
			// Every unload of a swap comes before its loads, and TempObjects always loads before
			// the swap's other scene.
			Assert.Equal(new[] { "+SplashScreens", "-SplashScreens", "+TempObjects", "+MainMenuBase",
				"-TempObjects", "-MainMenuBase", "+TempObjects", "+ConnectingScreen" }, events);
			Assert.Equal(2, done);
			Assert.True(IsConnectingScreen && !IsMainMenuLoaded);
		}
		finally
		{
			// The handlers are removed first, so the static events don't keep this test's closures
			// into later tests.
			SceneManager.sceneUnloaded -= unloaded;
			SceneManager.sceneLoaded -= loaded;
			SwapScenes(SCENES_TO_CLEAR_TO_CONNECTING, new EScene[0]);
			for (int i = 0; i < 3; i++) EngineLoop.Frame();
		}
		// This check sits after the finally block, so it runs only when the body passed; the
		// cleanup swap leaves a single scene.
		Assert.Equal(1, SceneManager.sceneCount);
		// With nothing of before loaded, no unload fires: after loads at once, and later swaps are still taken.
		Assert.True(SwapScenes(SCENES_TO_CLEAR_TO_CONNECTING, new[] { EScene.TempObjects }));
		EngineLoop.Frame();
		Assert.True(IsLoaded(EScene.TempObjects));
		Assert.True(SwapScenes(SCENES_TO_CLEAR_TO_CONNECTING, new EScene[0]));
		EngineLoop.Frame();
		Assert.Equal(1, SceneManager.sceneCount);
	}

	[Fact]
	public void AutoSelectionRepressionAsksOnlyEnabledEntries()
	{
		var root = new GameObject("Menu");
		root.AddComponent<EventSystem>();
		var target = new GameObject("Target");
		// The entry lives on its own object, so deactivating it alone takes it out of the check.
		var entry = new GameObject("Entry").AddComponent<AutoSelectionRepression>();
		entry.OnAutoSelect = new UnityEngine.Events.UnityEvent();
		entry.OnAutoSelect.AddListener(() => EventSystem.current.SetSelectedGameObject(target));
		try
		{
			// True because an active entry exists; its OnAutoSelect ran, which moved the selection
			// to target.
			Assert.True(AutoSelectionRepression.TryIsRepressed());
			Assert.Same(target, EventSystem.current.currentSelectedGameObject);
			entry.gameObject.SetActive(false);
			Assert.False(AutoSelectionRepression.TryIsRepressed());
		}
		finally
		{
			// Destroyed at once so no entry stays behind for later callers of the static
			// TryIsRepressed.
			UnityEngine.Object.DestroyImmediate(entry.gameObject);
			UnityEngine.Object.DestroyImmediate(target);
			UnityEngine.Object.DestroyImmediate(root);
		}
	}
}
