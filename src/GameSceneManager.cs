/*
 * Loads and unloads Unity scenes additively, using each EScene value as that scene's build index.
 * Every in-flight operation sits in its scene's ActiveOperations slot, and the completion handlers
 * attached by ActiveOperation clear that slot. SwapScenes unloads one set of scenes and waits for
 * the last unload to finish. It then loads the next set and runs its callback once the last load
 * finishes. While anything is in flight or a load set is pending, a second swap and any exclusive
 * single load or unload are refused.
 */
using System;
using Welremex;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class GameSceneManager
{
	/// <summary>
	/// Values double as build indices, so their order must match the build settings; TOTAL is a
	/// count, not a scene.
	/// </summary>
	public enum EScene
	{
		SceneManagement,
		SplashScreens,
		MainMenuBase,
		MainMenuSettings,
		ConnectingScreen,
		FirstPerson,
		EscapeMenu,
		MainMenuInfo,
		TempObjects,
		TOTAL
	}

	/// <summary>
	/// Pairs a Unity AsyncOperation with its direction; a non-null instance in ActiveOperations
	/// marks its scene as busy.
	/// </summary>
	private class ActiveOperation
	{
		public enum EOperationType
		{
			LoadAsync,
			UnloadAsync
		}

		public AsyncOperation Operation;

		public EOperationType OperationType;

		public static ActiveOperation NewUnload(AsyncOperation op, EScene scene, Action<AsyncOperation> additionalOnComplete)
		{
			ActiveOperation activeOperation = new ActiveOperation();
			activeOperation.Operation = op;
			activeOperation.OperationType = EOperationType.UnloadAsync;
			// The manager's handler is subscribed before the caller's, so by the time the caller's
			// callback runs the slot is already cleared and any swap step has been taken.
			op.completed += delegate
			{
				OnSceneUnloaded(scene);
			};
			if (additionalOnComplete != null)
			{
				op.completed += additionalOnComplete;
			}
			return activeOperation;
		}

		public static ActiveOperation NewLoad(AsyncOperation op, EScene scene, Action<AsyncOperation> additionalOnComplete)
		{
			ActiveOperation activeOperation = new ActiveOperation();
			activeOperation.Operation = op;
			activeOperation.OperationType = EOperationType.LoadAsync;
			op.completed += delegate
			{
				OnSceneLoaded(scene);
			};
			if (additionalOnComplete != null)
			{
				op.completed += additionalOnComplete;
			}
			return activeOperation;
		}
	}

	public static bool IsFirstPersonSceneLoaded => IsLoaded(EScene.FirstPerson);

	public static bool IsConnectingScreen => IsLoaded(EScene.ConnectingScreen);

	public static bool IsMainMenuLoaded => IsLoaded(EScene.MainMenuBase);

	public static bool IsSplashOrMainMenu
	{
		get
		{
			if (!IsLoaded(EScene.MainMenuBase))
			{
				return IsLoaded(EScene.SplashScreens);
			}
			return true;
		}
	}

	public static bool IsSplash => IsLoaded(EScene.SplashScreens);

	/// <summary>
	/// True only while FirstPerson is loaded and its ManagementObject reports a menu; the
	/// FirstPerson check comes first, so ManagementObject is not read otherwise.
	/// </summary>
	public static bool IsFirstPersonScenePopup
	{
		get
		{
			if (IsFirstPersonSceneLoaded)
			{
				return ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.IsMenu;
			}
			return false;
		}
	}

	public static bool IsFirstPersonSceneNoPopup
	{
		get
		{
			if (IsFirstPersonSceneLoaded)
			{
				return !ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.IsMenu;
			}
			return false;
		}
	}

	public static bool IsFirstPersonSceneEscapeMenu => IsLoaded(EScene.EscapeMenu);

	public static bool IsMainMenuInfoLoaded => IsLoaded(EScene.MainMenuInfo);

	/// <summary>
	/// One slot per scene, indexed by the enum value; nine slots cover SceneManagement through
	/// TempObjects.
	/// </summary>
	private static ActiveOperation[] ActiveOperations = new ActiveOperation[9];

	/// <summary>
	/// Every clear list includes TempObjects and every load list brings it back, so it is recreated
	/// on each transition.
	/// </summary>
	public static EScene[] SCENES_TO_CLEAR_TO_MAIN = new EScene[]
	{
		EScene.SplashScreens,
		EScene.ConnectingScreen,
		EScene.FirstPerson,
		EScene.EscapeMenu,
		EScene.TempObjects
	};

	public static EScene[] SCENES_TO_LOAD_TO_MAIN = new EScene[]
	{
		EScene.TempObjects,
		EScene.MainMenuBase
	};

	public static EScene[] SCENES_TO_CLEAR_TO_CONNECTING = new EScene[]
	{
		EScene.TempObjects,
		EScene.SplashScreens,
		EScene.ConnectingScreen,
		EScene.FirstPerson,
		EScene.EscapeMenu,
		EScene.MainMenuBase,
		EScene.MainMenuInfo,
		EScene.MainMenuSettings
	};

	public static EScene[] SCENES_TO_LOAD_TO_CONNECTING = new EScene[]
	{
		EScene.TempObjects,
		EScene.ConnectingScreen
	};

	public static EScene[] SCENES_TO_CLEAR_TO_FIRSTPERSON = new EScene[]
	{
		EScene.TempObjects,
		EScene.SplashScreens,
		EScene.ConnectingScreen,
		EScene.FirstPerson,
		EScene.EscapeMenu
	};

	public static EScene[] SCENES_TO_LOAD_TO_FIRSTPERSON = new EScene[]
	{
		EScene.TempObjects,
		EScene.FirstPerson
	};

	private static EScene[] OnUnloadScenesToClear;

	private static Action OnSwapCompleteAction;

	public static bool SwapScenes(EScene[] before, EScene[] after, Action onComplete = null)
	{
		// A second swap is refused while a load set is pending or any slot is busy; the caller
		// gets false and no state changes.
		if (OnUnloadScenesToClear != null || IsAnyLoadingActive())
		{
			Log.Write("Tried swapping scenes but already doing a scene action");
			return false;
		}
		UnloadScenesHelper(before);
		// These are set after the unloads start because the completed callbacks only run on a
		// later frame. If nothing in before is loaded, no unload fires, so after is loaded here.
		OnSwapCompleteAction = onComplete;
		if (Array.TrueForAll(ActiveOperations, op => op == null))
		{
			for (int i = 0; i < after.Length; i++)
			{
				TryLoadSceneHelper(after[i], null, exclusiveLoad: false);
			}
			return true;
		}
		// Kept for OnSceneUnloaded, which loads these scenes once the last unload completes.
		OnUnloadScenesToClear = after;
		return true;
	}

	/// <summary>
	/// Returns false if exclusive and anything is busy, if this scene already has an operation, or
	/// if the scene is not loaded. Batch callers pass exclusiveLoad false so that several unloads
	/// can run together.
	/// </summary>
	public static bool TryUnloadSceneHelper(EScene idx, Action<AsyncOperation> additionalOnComplete = null, bool exclusiveLoad = true)
	{
		if (exclusiveLoad && IsAnyLoadingActive())
		{
			return false;
		}
		if (ActiveOperations[(int)idx] != null)
		{
			return false;
		}
		Scene sceneByBuildIndex = SceneManager.GetSceneByBuildIndex((int)idx);
		if (sceneByBuildIndex.IsValid() && sceneByBuildIndex.isLoaded)
		{
			ActiveOperations[(int)idx] = ActiveOperation.NewUnload(SceneManager.UnloadSceneAsync(sceneByBuildIndex), idx, additionalOnComplete);
			Log.Write($"Unloading scene {idx}");
			return true;
		}
		return false;
	}

	/// <summary>
	/// Same gating as TryUnloadSceneHelper; on success the scene loads additively, so scenes that
	/// are already open stay open.
	/// </summary>
	public static bool TryLoadSceneHelper(EScene idx, Action<AsyncOperation> additionalOnComplete = null, bool exclusiveLoad = true)
	{
		if (exclusiveLoad && IsAnyLoadingActive())
		{
			return false;
		}
		if (ActiveOperations[(int)idx] != null)
		{
			return false;
		}
		ActiveOperations[(int)idx] = ActiveOperation.NewLoad(SceneManager.LoadSceneAsync((int)idx, LoadSceneMode.Additive), idx, additionalOnComplete);
		return true;
	}

	/// <summary>
	/// Busy means either a pending load set from SwapScenes or any filled slot.
	/// </summary>
	private static bool IsAnyLoadingActive()
	{
		if (OnUnloadScenesToClear != null)
		{
			return true;
		}
		for (int i = 0; i < ActiveOperations.Length; i++)
		{
			if (ActiveOperations[i] != null)
			{
				return true;
			}
		}
		return false;
	}

	private static void UnloadScenesHelper(EScene[] scenes)
	{
		for (int i = 0; i < scenes.Length; i++)
		{
			TryUnloadSceneHelper(scenes[i], null, exclusiveLoad: false);
		}
	}

	/// <summary>
	/// Clears the slot, then continues only if this was the last operation in flight. If a swap's
	/// load set is pending, it starts those loads and drops the set, and the swap callback waits
	/// for them in OnSceneLoaded. With no pending set, any stored swap callback runs here instead.
	/// </summary>
	private static void OnSceneUnloaded(EScene scene)
	{
		ActiveOperations[(int)scene] = null;
		Log.Write($"Async unload op scene {scene} done");
		for (int i = 0; i < ActiveOperations.Length; i++)
		{
			if (ActiveOperations[i] != null)
			{
				return;
			}
		}
		if (OnUnloadScenesToClear != null)
		{
			for (int j = 0; j < OnUnloadScenesToClear.Length; j++)
			{
				TryLoadSceneHelper(OnUnloadScenesToClear[j], null, exclusiveLoad: false);
			}
			OnUnloadScenesToClear = null;
		}
		else if (OnSwapCompleteAction != null)
		{
			OnSwapCompleteAction();
			OnSwapCompleteAction = null;
		}
	}

	private static void OnSceneLoaded(EScene scene)
	{
		ActiveOperations[(int)scene] = null;
		Log.Write($"Async load op scene {scene} done");
		// TempObjects becomes the active scene, so objects created afterwards without a target
		// scene land there and are removed with it on the next transition.
		if (scene == EScene.TempObjects)
		{
			Log.Write("Setting TempObjects to active");
			SceneManager.SetActiveScene(SceneManager.GetSceneByBuildIndex((int)scene));
		}
		// Only the last load to finish runs the swap callback and clears it.
		for (int i = 0; i < ActiveOperations.Length; i++)
		{
			if (ActiveOperations[i] != null)
			{
				return;
			}
		}
		if (OnSwapCompleteAction != null)
		{
			OnSwapCompleteAction();
			OnSwapCompleteAction = null;
		}
	}

	/// <summary>
	/// GetSceneByBuildIndex yields an invalid Scene when that scene is not open, so validity is
	/// checked before isLoaded.
	/// </summary>
	public static bool IsLoaded(EScene scene)
	{
		Scene sceneByBuildIndex = SceneManager.GetSceneByBuildIndex((int)scene);
		if (sceneByBuildIndex.IsValid())
		{
			return sceneByBuildIndex.isLoaded;
		}
		return false;
	}
}
