// Stand-in for Unity's SceneManager and Scene: empty scenes that load and unload on a later frame; unloading destroys the objects in them.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single,
		Additive
	}

	public struct Scene : IEquatable<Scene>
	{
		readonly int h;

		internal Scene(int handle)
		{
			h = handle;
		}

		SceneManager.Record R => SceneManager.Find(h);

		internal int handle => h;
		public int buildIndex => R?.buildIndex ?? -1;
		public bool isLoaded => R?.loaded ?? false;

		public bool IsValid() => R != null;

		public GameObject[] GetRootGameObjects() => EngineLoop.RootsOf(h).ConvertAll(t => t.gameObject).ToArray();

		public bool Equals(Scene other) => h == other.h;
		public override bool Equals(object obj) => obj is Scene s && Equals(s);
		public override int GetHashCode() => h;
		public static bool operator ==(Scene a, Scene b) => a.h == b.h;
		public static bool operator !=(Scene a, Scene b) => a.h != b.h;
	}

	public static class SceneManager
	{
		internal sealed class Record
		{
			public int handle, buildIndex;
			public bool loaded;
		}

		internal const int DontDestroyHandle = -1;
		/// <summary>
		/// A fixed first scene, handle 1 and build index 0, starts out loaded and active. No scene
		/// data is ever read.
		/// </summary>
		static readonly List<Record> scenes = new List<Record> { new Record { handle = 1, buildIndex = 0, loaded = true } };
		static readonly Record dontDestroy = new Record { handle = DontDestroyHandle, buildIndex = -1, loaded = true };
		static int nextHandle = 2;

		/// <summary>Handle of the scene that new root objects go into.</summary>
		internal static int ActiveHandle { get; private set; } = 1;

		public static event Action<Scene, LoadSceneMode> sceneLoaded;
		public static event Action<Scene> sceneUnloaded;
		public static event Action<Scene, Scene> activeSceneChanged;

		public static int sceneCount => scenes.Count;

		/// <summary>Back to the first scene alone, as a new start of the player finds it.</summary>
		internal static void Reset()
		{
			scenes.RemoveAll(s => s.handle != 1);
			ActiveHandle = 1;
		}

		internal static Record Find(int handle) => handle == DontDestroyHandle ? dontDestroy : scenes.Find(s => s.handle == handle);

		public static Scene GetActiveScene() => new Scene(ActiveHandle);
		public static Scene GetSceneByBuildIndex(int buildIndex) => new Scene(scenes.Find(s => s.buildIndex == buildIndex)?.handle ?? 0);

		public static bool SetActiveScene(Scene scene)
		{
			Record r = Find(scene.handle);
			if (r == null || !r.loaded || r == dontDestroy)
			{
				return false;
			}
			Scene old = GetActiveScene();
			ActiveHandle = r.handle;
			if (old != scene)
			{
				activeSceneChanged?.Invoke(old, scene);
			}
			return true;
		}

		public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Load(sceneBuildIndex, mode);

		static AsyncOperation Load(int buildIndex, LoadSceneMode mode)
		{
			// Any build index loads as an empty scene, even one that is not in the build settings.
			// For such an index the engine logs an error and returns null.
			Record r = new Record { handle = nextHandle++, buildIndex = buildIndex };
			scenes.Add(r);
			AsyncOperation op = new AsyncOperation();
			op.onFinish = () =>
			{
				if (mode == LoadSceneMode.Single)
				{
					foreach (Record other in scenes.ToArray())
					{
						if (other != r && other.loaded)
						{
							Unload(other);
						}
					}
				}
				r.loaded = true;
				if (mode == LoadSceneMode.Single)
				{
					SetActiveScene(new Scene(r.handle));
				}
				sceneLoaded?.Invoke(new Scene(r.handle), mode);
			};
			EngineLoop.Operations.Add(op);
			return op;
		}

		public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadAsync(Find(scene.handle));
		public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadAsync(scenes.Find(s => s.buildIndex == sceneBuildIndex));

		/// <summary>Null (as the engine answers) for a scene that is not loaded or is the last loaded one.</summary>
		static AsyncOperation UnloadAsync(Record r)
		{
			if (r == null || !r.loaded || r == dontDestroy || scenes.FindAll(s => s.loaded).Count < 2)
			{
				return null;
			}
			AsyncOperation op = new AsyncOperation();
			op.onFinish = () => Unload(r);
			EngineLoop.Operations.Add(op);
			return op;
		}

		static void Unload(Record r)
		{
			if (!scenes.Contains(r))
			{
				return;
			}
			Scene scene = new Scene(r.handle);
			foreach (GameObject go in scene.GetRootGameObjects())
			{
				EngineLoop.DestroyNow(go);
			}
			r.loaded = false;
			if (ActiveHandle == r.handle)
			{
				Record next = scenes.Find(s => s != r && s.loaded);
				if (next != null)
				{
					SetActiveScene(new Scene(next.handle));
				}
			}
			sceneUnloaded?.Invoke(scene);
			scenes.Remove(r);
		}
	}
}
