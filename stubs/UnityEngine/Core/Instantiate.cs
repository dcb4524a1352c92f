// Stand-in for Unity's Instantiate: copies a GameObject tree with its components (serialized fields, references into the copy remapped) or an asset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	static class Copier
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly object Skip = new object();

		internal static Object Instantiate(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
		{
			if (original == null)
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			GameObject src = original as GameObject ?? (original as Component)?.gameObject;
			if (src == null)
			{
				return CloneAsset(original);
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject clone = CopyTree(src, map);
			clone.name = src.name + "(Clone)";
			foreach (KeyValuePair<Object, Object> pair in map)
			{
				if (pair.Key is Component c && !(c is Transform))
				{
					if (c is Behaviour b)
					{
						((Behaviour)pair.Value).enabledFlag = b.enabledFlag;
					}
					CopyFields(c, pair.Value, map, 0);
				}
			}
			if (parent != null)
			{
				clone.transform.SetParent(parent, worldStays);
			}
			if (pose.HasValue)
			{
				clone.transform.SetPositionAndRotation(pose.Value.pos, pose.Value.rot);
			}
			foreach (GameObject go in clone.Walk(true))
			{
				go.isAsset = false;
			}
			if (parent == null)
			{
				EngineLoop.Register(clone);
			}
			if (clone.activeInHierarchy)
			{
				EngineLoop.Propagate(clone, true);
			}
			return map[original];
		}

		/// <summary>Copies objects, components and local poses; the copy stays inactive (as an asset) until placed.</summary>
		static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
		{
			GameObject go = new GameObject(src.name, true);
			go.activeSelfFlag = src.activeSelfFlag;
			go.layer = src.layer;
			map[src] = go;
			if (src.transform is RectTransform rs)
			{
				RectTransform rt = (RectTransform)EngineLoop.AddComponent(go, typeof(RectTransform), false);
				rt.anchorMin = rs.anchorMin;
				rt.anchorMax = rs.anchorMax;
				rt.pivot = rs.pivot;
				rt.sizeDelta = rs.sizeDelta;
			}
			map[src.transform] = go.transform;
			foreach (Component c in src.components)
			{
				if (!(c is Transform) && !c.destroyed)
				{
					Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
					EngineLoop.AddRaw(go, copy);
					map[c] = copy;
				}
			}
			foreach (Transform child in src.transform.children)
			{
				GameObject cc = CopyTree(child.gameObject, map);
				cc.transform.SetParent(go.transform, false);
				CopyPose(child, cc.transform);
			}
			CopyPose(src.transform, go.transform);
			return go;
		}

		static void CopyPose(Transform from, Transform to)
		{
			to.localPosition = from.localPosition;
			to.localRotation = from.localRotation;
			to.localScale = from.localScale;
			if (from is RectTransform a && to is RectTransform b)
			{
				b.anchoredPosition3D = a.anchoredPosition3D;
			}
		}

		/// <summary>Fields as the engine serializes them: public or [SerializeField], not readonly, not [NonSerialized]; all of them for the stand-ins' own types.</summary>
		static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
		{
			for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
			{
				bool stub = t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(Flags))
				{
					if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType))
					{
						continue;
					}
					if (!stub && !f.IsPublic && !f.IsDefined(typeof(SerializeField)))
					{
						continue;
					}
					object v = CopyValue(f.GetValue(src), map, stub, depth);
					if (v != Skip)
					{
						f.SetValue(dst, v);
					}
				}
			}
		}

		static object CopyValue(object v, Dictionary<Object, Object> map, bool stub, int depth)
		{
			switch (v)
			{
				// A null field stays null in the copy here; Unity's serializer does not keep null
				// for arrays, lists or plain [Serializable] classes, so in its clone such a field
				// holds an empty array or list or a default instance.
				case null:
					return null;
				case Object o:
					return map.TryGetValue(o, out Object m) ? m : o;
				case string _:
					return v;
				// Every UnityEvent in the copy starts empty here, with no listeners; Unity copies
				// an event's persistent listeners, the ones set in the Inspector, into the clone.
				case Events.UnityEventBase _:
					return Activator.CreateInstance(v.GetType());
			}
			Type t = v.GetType();
			if (t.IsValueType)
			{
				return v;
			}
			if (depth > 7)
			{
				return Skip;
			}
			if (v is Array a)
			{
				Array copy = (Array)a.Clone();
				for (int i = 0; i < copy.Length; i++)
				{
					object e = CopyValue(a.GetValue(i), map, stub, depth + 1);
					if (e == Skip)
					{
						return Skip;
					}
					copy.SetValue(e, i);
				}
				return copy;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)Activator.CreateInstance(t);
				foreach (object e in (IList)v)
				{
					object c = CopyValue(e, map, stub, depth + 1);
					if (c == Skip)
					{
						return Skip;
					}
					list.Add(c);
				}
				return list;
			}
			if (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract)
			{
				object copy = RuntimeHelpers.GetUninitializedObject(t);
				CopyFields(v, copy, map, depth + 1);
				return copy;
			}
			return !stub ? Skip : v is ICollection ? CopyCollection(v) : v;
		}

		/// <summary>A copy of an asset (Material, Mesh ...): its arrays and collections are copied, not shared.</summary>
		static Object CloneAsset(Object original)
		{
			Object c = original.CloneRaw();
			c.name = original.name + "(Clone)";
			for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(Flags))
				{
					object v = f.GetValue(c);
					if (v is Array a)
					{
						f.SetValue(c, a.Clone());
					}
					else if (v is ICollection)
					{
						f.SetValue(c, CopyCollection(v));
					}
				}
			}
			return c;
		}

		/// <summary>A generic collection rebuilt through its copy constructor (List, Dictionary, HashSet ...); others are shared.</summary>
		static object CopyCollection(object v)
		{
			Type t = v.GetType();
			if (!t.IsGenericType)
			{
				return v;
			}
			foreach (ConstructorInfo k in t.GetConstructors())
			{
				ParameterInfo[] ps = k.GetParameters();
				if (ps.Length == 1 && ps[0].ParameterType.IsGenericType && ps[0].ParameterType.IsInstanceOfType(v))
				{
					return k.Invoke(new[] { v });
				}
			}
			return v;
		}
	}
}
