// Stand-in for Unity's Object: name, instance id, `== null` after Destroy, Destroy/Instantiate/Find.
using System;
using System.Threading;

namespace UnityEngine
{
	public class Object
	{
		static int nextId;
		internal int instanceId = NewId();
		internal bool destroyed;
		string objectName = "";

		internal static int NewId() => Interlocked.Increment(ref nextId);

		/// <summary>A shallow copy with a new id, alive.</summary>
		internal Object CloneRaw()
		{
			Object o = (Object)MemberwiseClone();
			o.instanceId = NewId();
			o.destroyed = false;
			return o;
		}

		public string name
		{
			get => GetName();
			set => SetName(value);
		}

		public HideFlags hideFlags { get; set; }

		internal virtual string GetName() => objectName;
		internal virtual void SetName(string value) => objectName = value ?? "";

		public override string ToString() => $"{name} ({GetType().FullName})";
		public override int GetHashCode() => instanceId;
		public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

		static bool Alive(Object o) => (object)o != null && !o.destroyed;

		public static bool operator ==(Object x, Object y)
		{
			if ((object)y == null)
			{
				return !Alive(x);
			}
			if ((object)x == null)
			{
				return !Alive(y);
			}
			return ReferenceEquals(x, y);
		}

		public static bool operator !=(Object x, Object y) => !(x == y);

		public static implicit operator bool(Object o) => Alive(o);

		/// <summary>Destroys at the end of the frame (or after t seconds).</summary>
		public static void Destroy(Object obj, float t = 0f)
		{
			if (Alive(obj))
			{
				EngineLoop.QueueDestroy(obj, t);
			}
		}

		/// <summary>
		/// allowDestroyingAssets is ignored here, so an asset is destroyed like any other object;
		/// Unity refuses to destroy an asset unless that argument is true.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
		{
			if (Alive(obj))
			{
				EngineLoop.DestroyNow(obj);
			}
		}

		public static T Instantiate<T>(T original) where T : Object => (T)Copier.Instantiate(original, null, false, null);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copier.Instantiate(original, parent, false, null);
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Copier.Instantiate(original, parent, false, (position, rotation));

		public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
		public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
		public static T FindAnyObjectByType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
		public static T FindFirstObjectByType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);

		static Object FindObjectOfType(Type type, bool includeInactive)
		{
			foreach (Object o in EngineLoop.LiveObjects(type, includeInactive))
			{
				return o;
			}
			return null;
		}
	}
}
