// Stand-in for the engine's player loop: frames, the messages it sends to MonoBehaviours, coroutines, deferred Destroy and quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineLoop
	{
		/// <summary>The messages a script type answers, found by name on public and private methods.</summary>
		internal sealed class MessageSet
		{
			const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			readonly Type type;
			/// <summary>
			/// Only these messages are ever looked up and sent. Others that Unity sends, such as
			/// OnApplicationPause, OnBecameVisible and the collision and trigger callbacks, are
			/// never called here.
			/// </summary>
			public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationFocus;

			public MessageSet(Type type)
			{
				this.type = type;
				Awake = Find("Awake");
				OnEnable = Find("OnEnable");
				Start = Find("Start");
				FixedUpdate = Find("FixedUpdate");
				Update = Find("Update");
				LateUpdate = Find("LateUpdate");
				OnGUI = Find("OnGUI");
				OnDisable = Find("OnDisable");
				OnDestroy = Find("OnDestroy");
				OnApplicationQuit = Find("OnApplicationQuit");
				OnApplicationFocus = Find("OnApplicationFocus", 1);
			}

			public MethodInfo Find(string name, int parameters = 0)
			{
				for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				{
					foreach (MethodInfo m in t.GetMethods(Flags))
					{
						if (m.Name == name && m.GetParameters().Length == parameters && !m.IsGenericMethodDefinition)
						{
							return m;
						}
					}
				}
				return null;
			}
		}

		static readonly Dictionary<Type, MessageSet> messages = new Dictionary<Type, MessageSet>();
		internal static readonly List<GameObject> Roots = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<(Object obj, double time)> destroyQueue = new List<(Object, double)>();
		internal static readonly List<AsyncOperation> Operations = new List<AsyncOperation>();
		static readonly object[] focusTrue = { true };
		static bool quitDone;

		/// <summary>Set by Application.Quit; the loop ends after this frame.</summary>
		public static bool QuitRequested { get; internal set; }

		/// <summary>Runs frames until Application.Quit (or maxFrames when not negative), then quits as the player does on exit (OnApplicationQuit, every object destroyed); returns the exit code. A later Run starts on an empty world.</summary>
		public static int Run(int maxFrames = -1)
		{
			for (int n = 0; !QuitRequested && (maxFrames < 0 || n < maxFrames); n++)
			{
				Frame();
			}
			Quit();
			quitDone = false;
			QuitRequested = false;
			// The exit code is always 0. A Unity player exits with the code given to
			// Application.Quit.
			return 0;
		}

		/// <summary>One frame: finished async operations, Start, FixedUpdate and the physics step, Update, coroutines, LateUpdate, OnGUI, end of frame, Destroy.</summary>
		public static void Frame()
		{
			// Unity's loop also runs animation, rendering and the collision and trigger callbacks
			// between these steps. Here none of them happen: nothing is drawn between LateUpdate
			// and OnGUI, and the physics step sends no messages.
			if (quitDone)
			{
				return;
			}
			Debug.MarkMainThread();
			Time.BeginFrame();
			foreach (AsyncOperation op in Operations.ToArray())
			{
				if (op.startFrame < Time.frameCount && op.allowSceneActivation)
				{
					Operations.Remove(op);
					op.Finish();
				}
				else if (!op.allowSceneActivation)
				{
					op.progress = 0.9f;
				}
			}
			Phase(null);
			while (Time.StepFixed())
			{
				Phase(m => m.FixedUpdate);
				Rigidbody.Step(Time.fixedDeltaTime);
				Resume(2);
			}
			Time.EndFixed();
			Phase(m => m.Update);
			Resume(0);
			Phase(m => m.LateUpdate);
			GUI.BeginPass();
			Phase(m => m.OnGUI);
			GUI.EndPass();
			Resume(1);
			foreach ((Object obj, double time) d in destroyQueue.ToArray())
			{
				if (d.time <= Time.timeAsDouble)
				{
					destroyQueue.Remove(d);
					DestroyNow(d.obj);
				}
			}
			behaviours.RemoveAll(b => b.destroyed);
			coroutines.RemoveAll(c => c.done);
			if (QuitRequested)
			{
				Quit();
			}
			Time.Pace();
		}

		/// <summary>OnApplicationQuit on live scripts, then every object is destroyed; once.</summary>
		static void Quit()
		{
			if (quitDone)
			{
				return;
			}
			quitDone = true;
			QuitRequested = true;
			foreach (MonoBehaviour mb in behaviours.ToArray())
			{
				if (!mb.destroyed && mb.awoken)
				{
					Call(mb, Messages(mb.GetType()).OnApplicationQuit);
				}
			}
			Application.RaiseQuitting();
			foreach (GameObject go in Roots.ToArray())
			{
				DestroyNow(go);
			}
			Operations.Clear();
			destroyQueue.Clear();
			UnityEngine.SceneManagement.SceneManager.Reset();
		}

		internal static MessageSet Messages(Type t)
		{
			lock (messages)
			{
				if (!messages.TryGetValue(t, out MessageSet m))
				{
					messages[t] = m = new MessageSet(t);
				}
				return m;
			}
		}

		static void Call(MonoBehaviour mb, MethodInfo m, object[] args = null)
		{
			if (m == null)
			{
				return;
			}
			try
			{
				if (m.Invoke(mb, args) is IEnumerator e && m.Name == "Start")
				{
					StartCoroutine(mb, e);
				}
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException, mb);
			}
		}

		/// <summary>Sends one message to every started, enabled script; pick null only runs pending Starts.</summary>
		static void Phase(Func<MessageSet, MethodInfo> pick)
		{
			foreach (MonoBehaviour mb in behaviours.ToArray())
			{
				if (mb.destroyed || !mb.onEnableCalled)
				{
					continue;
				}
				MessageSet m = Messages(mb.GetType());
				if (!mb.started)
				{
					mb.started = true;
					Call(mb, m.Start);
					if (Application.isFocused)
					{
						Call(mb, m.OnApplicationFocus, focusTrue);
					}
				}
				if (pick != null && !mb.destroyed && mb.onEnableCalled)
				{
					Call(mb, pick(m));
				}
			}
		}

		internal static void Register(GameObject go)
		{
			Debug.MarkMainThread();
			Roots.Add(go);
		}

		internal static List<Transform> RootsOf(int sceneHandle) => Roots.FindAll(g => g.sceneHandle == sceneHandle).ConvertAll(g => g.transform);

		internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
		{
			foreach (GameObject root in Roots.ToArray())
			{
				foreach (GameObject go in root.Walk(includeInactive))
				{
					if (type.IsInstanceOfType(go))
					{
						yield return go;
					}
					foreach (Component c in go.components.ToArray())
					{
						if (type.IsInstanceOfType(c) && !c.destroyed)
						{
							yield return c;
						}
					}
				}
			}
		}

		internal static Component AddComponent(GameObject go, Type type, bool wake)
		{
			if (typeof(Transform).IsAssignableFrom(type))
			{
				if (type == typeof(RectTransform) && !(go.transform is RectTransform))
				{
					RectTransform rt = new RectTransform();
					go.transform.MoveTo(rt);
					go.SetTransform(rt);
				}
				return go.transform;
			}
			if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
			{
				Debug.LogError($"AddComponent: cannot add {type} to {go.name}.");
				return null;
			}
			foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type t in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
				{
					if (t != null && !t.IsAbstract && go.GetComponent(t) == null)
					{
						AddComponent(go, t, wake);
					}
				}
			}
			Component c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = go;
			go.components.Add(c);
			if (c is MonoBehaviour mb)
			{
				behaviours.Add(mb);
				if (wake && go.activeInHierarchy)
				{
					Activate(mb);
				}
			}
			return c;
		}

		internal static void AddRaw(GameObject go, Component c)
		{
			c.gameObject = go;
			go.components.Add(c);
			if (c is MonoBehaviour mb)
			{
				behaviours.Add(mb);
			}
		}

		static void Activate(MonoBehaviour mb)
		{
			MessageSet m = Messages(mb.GetType());
			if (!mb.awoken)
			{
				mb.awoken = true;
				Call(mb, m.Awake);
			}
			if (mb.enabled && !mb.onEnableCalled && !mb.destroyed && mb.gameObject.activeInHierarchy)
			{
				mb.onEnableCalled = true;
				Call(mb, m.OnEnable);
			}
		}

		static void Deactivate(MonoBehaviour mb)
		{
			if (mb.onEnableCalled)
			{
				mb.onEnableCalled = false;
				Call(mb, Messages(mb.GetType()).OnDisable);
			}
		}

		internal static void SetEnabledState(MonoBehaviour mb, bool enabled)
		{
			if (enabled)
			{
				Activate(mb);
			}
			else
			{
				Deactivate(mb);
			}
		}

		/// <summary>Awake/OnEnable (activating) or OnDisable and coroutine stop (deactivating) through a subtree whose activeInHierarchy changed.</summary>
		internal static void Propagate(GameObject go, bool activating)
		{
			if (activating != go.activeInHierarchy)
			{
				return;
			}
			foreach (Component c in go.components.ToArray())
			{
				if (c is MonoBehaviour mb && !mb.destroyed)
				{
					if (activating)
					{
						Activate(mb);
					}
					else
					{
						Deactivate(mb);
						StopCoroutines(mb, null);
					}
				}
			}
			foreach (Transform child in go.transform.children.ToArray())
			{
				if (child.gameObject.activeSelf)
				{
					Propagate(child.gameObject, activating);
				}
			}
		}

		internal static void QueueDestroy(Object obj, float t) => destroyQueue.Add((obj, t <= 0f ? double.MinValue : Time.timeAsDouble + t));

		internal static void DestroyNow(Object obj)
		{
			if (obj == null)
			{
				return;
			}
			if (obj is GameObject go)
			{
				if (go.activeInHierarchy)
				{
					go.activeSelfFlag = false;
					Propagate(go, false);
				}
				DestroyTree(go);
				Transform p = go.transform.parentField;
				if (p != null)
				{
					p.children.Remove(go.transform);
				}
				Roots.Remove(go);
			}
			else if (obj is Transform)
			{
				Debug.LogError("Destroying the transform component is not allowed.");
			}
			else if (obj is Component c)
			{
				// The component is removed even when another component on the same object requires
				// it. Unity refuses to remove a component that another depends on and logs an
				// error instead.
				if (c is MonoBehaviour mb)
				{
					Deactivate(mb);
					Finish(mb);
				}
				c.gameObject?.components.Remove(c);
				c.destroyed = true;
			}
			else
			{
				obj.destroyed = true;
			}
		}

		static void DestroyTree(GameObject go)
		{
			foreach (Component c in go.components.ToArray())
			{
				if (c is MonoBehaviour mb)
				{
					Finish(mb);
				}
				c.destroyed = true;
			}
			foreach (Transform child in go.transform.children.ToArray())
			{
				DestroyTree(child.gameObject);
			}
			go.destroyed = true;
		}

		static void Finish(MonoBehaviour mb)
		{
			StopCoroutines(mb, null);
			if (mb.awoken && !mb.destroyed)
			{
				Call(mb, Messages(mb.GetType()).OnDestroy);
			}
			mb.destroyed = true;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine)
		{
			if (routine == null)
			{
				throw new NullReferenceException("routine is null");
			}
			if (!mb.gameObject.activeInHierarchy)
			{
				Debug.LogError($"Coroutine couldn't be started because the the game object '{mb.name}' is inactive!");
				return null;
			}
			Coroutine co = new Coroutine { owner = mb, root = routine };
			co.stack.Push(routine);
			coroutines.Add(co);
			Step(co);
			return co;
		}

		/// <summary>Runs a coroutine to its next wait; nested enumerators run in place, and coroutines waiting on a finished one go on at once.</summary>
		static void Step(Coroutine co)
		{
			while (true)
			{
				IEnumerator top = co.stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e, co.owner);
					co.done = true;
					return;
				}
				if (co.done)
				{
					return;
				}
				if (!moved)
				{
					co.stack.Pop();
					if (co.stack.Count == 0)
					{
						co.done = true;
						foreach (Coroutine waiter in coroutines.ToArray())
						{
							if (!waiter.done && waiter.waitOn == co && Time.frameCount > waiter.waitFrame)
							{
								Step(waiter);
							}
						}
						return;
					}
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator nested && !(y is CustomYieldInstruction))
				{
					co.stack.Push(nested);
					continue;
				}
				co.waitOn = y;
				co.waitFrame = Time.frameCount;
				if (y is WaitForSeconds w)
				{
					co.waitUntil = Time.timeAsDouble + w.seconds;
				}
				return;
			}
		}

		/// <summary>Resumes the coroutines whose wait is over; phase 0 after Update, 1 end of frame, 2 after FixedUpdate.</summary>
		static void Resume(int phase)
		{
			foreach (Coroutine co in coroutines.ToArray())
			{
				if (co.done)
				{
					continue;
				}
				if (co.owner.destroyed)
				{
					co.done = true;
					continue;
				}
				bool ready;
				switch (co.waitOn)
				{
					case WaitForEndOfFrame _:
						ready = phase == 1;
						break;
					case WaitForFixedUpdate _:
						ready = phase == 2;
						break;
					default:
						ready = phase == 0 && Time.frameCount > co.waitFrame && Ready(co.waitOn, co);
						break;
				}
				if (ready)
				{
					Step(co);
				}
			}
		}

		static bool Ready(object wait, Coroutine co)
		{
			switch (wait)
			{
				case WaitForSeconds _:
					return Time.timeAsDouble >= co.waitUntil;
				case CustomYieldInstruction c:
					return !c.keepWaiting;
				case AsyncOperation op:
					return op.isDone;
				case Coroutine other:
					return other.done;
				default:
					return true;
			}
		}

		/// <summary>Stops the owner's coroutines: all (match null), one Coroutine, or those started from an enumerator.</summary>
		internal static void StopCoroutines(MonoBehaviour mb, object match)
		{
			foreach (Coroutine co in coroutines)
			{
				if (co.owner == (object)mb && (match == null || match == co || match == co.root))
				{
					co.done = true;
				}
			}
		}
	}
}
