// Stand-in for Unity's GameObject: components, active state, tag/layer, scene and the GetComponent family.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfFlag = true;
		/// <summary>Asset (Resources placeholder): never active, not in a scene, not found by Find.</summary>
		internal bool isAsset;
		internal int sceneHandle;
		Transform transformField;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, false)
		{
		}

		public GameObject(string name, params Type[] components) : this(name, false)
		{
			foreach (Type t in components)
			{
				AddComponent(t);
			}
		}

		internal GameObject(string name, bool asset)
		{
			this.name = name;
			isAsset = asset;
			sceneHandle = SceneManager.ActiveHandle;
			SetTransform(new Transform());
			if (!asset)
			{
				EngineLoop.Register(this);
			}
		}

		public Transform transform => transformField;
		public GameObject gameObject => this;
		/// <summary>
		/// The layer is never checked here, so any int is stored; Unity logs an error for a layer
		/// outside 0 to 31.
		/// </summary>
		public int layer { get; set; }
		public bool activeSelf => activeSelfFlag;
		public bool activeInHierarchy => activeSelfFlag && !destroyed && !isAsset && (transformField.parent == null || transformField.parent.gameObject.activeInHierarchy);

		internal void SetTransform(Transform t)
		{
			t.gameObject = this;
			if (transformField == null)
			{
				components.Insert(0, t);
			}
			else
			{
				components[components.IndexOf(transformField)] = t;
			}
			transformField = t;
		}

		public void SetActive(bool value)
		{
			if (activeSelfFlag == value)
			{
				return;
			}
			bool was = activeInHierarchy;
			activeSelfFlag = value;
			if (was != activeInHierarchy)
			{
				EngineLoop.Propagate(this, !was);
			}
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type componentType) => EngineLoop.AddComponent(this, componentType, true);

		public T GetComponent<T>()
		{
			foreach (Component c in components)
			{
				if (c is T t)
				{
					return t;
				}
			}
			return default;
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in components)
			{
				if (type.IsInstanceOfType(c))
				{
					return c;
				}
			}
			return null;
		}

		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}

		public T[] GetComponents<T>()
		{
			List<T> list = new List<T>();
			foreach (Component c in components)
			{
				if (c is T t)
				{
					list.Add(t);
				}
			}
			return list.ToArray();
		}

		public T GetComponentInChildren<T>(bool includeInactive = false)
		{
			foreach (GameObject go in Walk(includeInactive))
			{
				if (go.TryGetComponent(out T t))
				{
					return t;
				}
			}
			return default;
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			List<T> list = new List<T>();
			foreach (GameObject go in Walk(includeInactive))
			{
				list.AddRange(go.GetComponents<T>());
			}
			return list.ToArray();
		}

		public T GetComponentInParent<T>(bool includeInactive = false)
		{
			for (Transform t = transformField; t != null; t = t.parent)
			{
				if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.TryGetComponent(out T c))
				{
					return c;
				}
			}
			return default;
		}

		/// <summary>This object and its descendants, depth first; inactive ones only when asked.</summary>
		internal IEnumerable<GameObject> Walk(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy)
			{
				yield break;
			}
			yield return this;
			for (int i = 0; i < transformField.childCount; i++)
			{
				foreach (GameObject go in transformField.GetChild(i).gameObject.Walk(includeInactive))
				{
					yield return go;
				}
			}
		}
	}
}
