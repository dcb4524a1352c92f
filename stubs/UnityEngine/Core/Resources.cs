// Stand-in for Unity's Resources: Load gives the game's own prefabs the player added by name, else a blank placeholder of the asked type (a prefab-like GameObject for GameObject).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<(string, Type), Object> loaded = new Dictionary<(string, Type), Object>();

		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

		/// <summary>The player's hook for a prefab of the game: built inactive, it becomes an asset out of the scene, handed out by Load(path).</summary>
		public static void Add(string path, GameObject prefab)
		{
			EngineLoop.Roots.Remove(prefab);
			foreach (GameObject go in prefab.Walk(true))
			{
				go.isAsset = true;
			}
			prefab.activeSelfFlag = true;
			loaded[(path, typeof(GameObject))] = prefab;
		}

		/// <summary>The same placeholder for the same path and type; null for types without a parameterless constructor.</summary>
		public static Object Load(string path, Type systemTypeInstance)
		{
			if (loaded.TryGetValue((path, systemTypeInstance), out Object o) && o != null)
			{
				return o;
			}
			string name = path.Substring(path.LastIndexOf('/') + 1);
			if (systemTypeInstance == typeof(GameObject) || typeof(Component).IsAssignableFrom(systemTypeInstance))
			{
				GameObject go = new GameObject(name, true);
				o = systemTypeInstance == typeof(GameObject) ? go : EngineLoop.AddComponent(go, systemTypeInstance, false);
			}
			else if (systemTypeInstance.GetConstructor(Type.EmptyTypes) != null && !systemTypeInstance.IsAbstract)
			{
				o = (Object)Activator.CreateInstance(systemTypeInstance);
				o.name = name;
			}
			loaded[(path, systemTypeInstance)] = o;
			return o;
		}
	}
}
