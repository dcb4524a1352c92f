// Stand-in for Unity's UnityEvent and UnityAction: runtime listeners that Invoke really calls, in the order added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);

	[Serializable]
	public abstract class UnityEventBase
	{
		readonly List<Delegate> listeners = new List<Delegate>();

		protected void Add(Delegate d) => listeners.Add(d);
		protected void Remove(Delegate d) => listeners.Remove(d);

		/// <summary>A copy, so listeners may add or remove listeners while being called.</summary>
		protected Delegate[] Listeners => listeners.ToArray();

		public void RemoveAllListeners() => listeners.Clear();
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => Add(call);

		public void Invoke()
		{
			foreach (Delegate d in Listeners)
			{
				((UnityAction)d)();
			}
		}
	}

	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => Add(call);
		public void RemoveListener(UnityAction<T0> call) => Remove(call);

		public void Invoke(T0 arg0)
		{
			foreach (Delegate d in Listeners)
			{
				((UnityAction<T0>)d)(arg0);
			}
		}
	}
}
