// Stand-in for Unity's Transform: keeps parent, children and the local pose; world pose is derived through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform parentField;
		internal readonly List<Transform> children = new List<Transform>();
		Vector3 localPos;
		Quaternion localRot = Quaternion.identity;
		Vector3 localScl = Vector3.one;

		public Vector3 localPosition
		{
			get => LocalPos;
			set => LocalPos = value;
		}

		internal virtual Vector3 LocalPos
		{
			get => localPos;
			set => localPos = value;
		}

		public Quaternion localRotation
		{
			get => localRot;
			set => localRot = value;
		}

		public Vector3 localScale
		{
			get => localScl;
			set => localScl = value;
		}

		public Vector3 position
		{
			get => parentField == null ? LocalPos : parentField.TransformPoint(LocalPos);
			set => LocalPos = parentField == null ? value : parentField.InverseTransformPoint(value);
		}

		public Quaternion rotation
		{
			get => parentField == null ? localRot : parentField.rotation * localRot;
			set => localRot = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
		}

		public Vector3 lossyScale => parentField == null ? localScl : Vector3.Scale(parentField.lossyScale, localScl);

		public Vector3 forward => rotation * Vector3.forward;
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;

		public Transform parent
		{
			get => parentField;
			set => SetParent(value, true);
		}

		public Transform root => parentField == null ? this : parentField.root;
		public int childCount => children.Count;

		/// <summary>
		/// An index out of range throws the list's ArgumentOutOfRangeException here; Unity throws a
		/// UnityException saying the child is out of bounds.
		/// </summary>
		public Transform GetChild(int index) => children[index];

		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		public void SetParent(Transform p) => SetParent(p, true);

		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == parentField || (p != null && p.IsChildOf(this)))
			{
				return;
			}
			GameObject go = gameObject;
			bool wasActive = go.activeInHierarchy;
			Vector3 pos = position;
			Quaternion rot = rotation;
			Vector3 scale = lossyScale;
			if (parentField != null)
			{
				parentField.children.Remove(this);
			}
			else
			{
				EngineLoop.Roots.Remove(go);
			}
			if (p == null)
			{
				go.sceneHandle = root.gameObject.sceneHandle;
			}
			parentField = p;
			if (p != null)
			{
				p.children.Add(this);
			}
			else if (!go.isAsset)
			{
				EngineLoop.Roots.Add(go);
			}
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				Vector3 ps = p == null ? Vector3.one : p.lossyScale;
				localScl = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
			}
			if (wasActive != go.activeInHierarchy)
			{
				EngineLoop.Propagate(go, !wasActive);
			}
		}

		static float Div(float a, float b) => b == 0f ? 0f : a / b;

		public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
		{
			this.position = position;
			this.rotation = rotation;
		}

		public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
		{
			LocalPos = localPosition;
			localRot = localRotation;
		}

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 v = LocalPos + localRot * Vector3.Scale(localScl, p);
			return parentField == null ? v : parentField.TransformPoint(v);
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 v = parentField == null ? p : parentField.InverseTransformPoint(p);
			v = Quaternion.Inverse(localRot) * (v - LocalPos);
			return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
		}

		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

		/// <summary>Moves along the object's own axes.</summary>
		public void Translate(Vector3 translation) => position += TransformDirection(translation);

		public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 d = worldPosition - position;
			if (d != Vector3.zero)
			{
				rotation = Quaternion.LookRotation(d, worldUp);
			}
		}

		public bool IsChildOf(Transform p)
		{
			for (Transform t = this; t != null; t = t.parentField)
			{
				if (t == p)
				{
					return true;
				}
			}
			return false;
		}

		List<Transform> Siblings => parentField != null ? parentField.children : EngineLoop.RootsOf(gameObject.sceneHandle);

		public int GetSiblingIndex() => Siblings.IndexOf(this);

		public void SetSiblingIndex(int index)
		{
			// A root transform keeps its place here because the call returns at once; Unity
			// reorders a root object among the scene's root objects.
			if (parentField == null)
			{
				return;
			}
			List<Transform> s = parentField.children;
			s.Remove(this);
			s.Insert(System.Math.Clamp(index, 0, s.Count), this);
		}

		public void SetAsFirstSibling() => SetSiblingIndex(0);
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

		/// <summary>Copies pose and place in the hierarchy into the RectTransform that replaces this one.</summary>
		internal void MoveTo(Transform t)
		{
			t.parentField = parentField;
			t.LocalPos = LocalPos;
			t.localRot = localRot;
			t.localScl = localScl;
			if (parentField != null)
			{
				parentField.children[parentField.children.IndexOf(this)] = t;
			}
			foreach (Transform c in children)
			{
				c.parentField = t;
				t.children.Add(c);
			}
			children.Clear();
			parentField = null;
			destroyed = true;
		}
	}
}
