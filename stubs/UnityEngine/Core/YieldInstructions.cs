// Stand-in for Unity's yield instructions: what a coroutine may wait on, read by the frame loop.
using System;
using System.Collections;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	/// <summary>A running coroutine; yielding it waits for it to finish.</summary>
	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator root;
		internal readonly System.Collections.Generic.Stack<IEnumerator> stack = new System.Collections.Generic.Stack<IEnumerator>();
		internal object waitOn;
		internal int waitFrame;
		internal double waitUntil;
		internal bool done;
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	/// <summary>Waits while keepWaiting is true, checked once a frame.</summary>
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public virtual void Reset()
		{
		}
	}

	/// <summary>A background operation; the frame loop finishes it on a later frame.</summary>
	public class AsyncOperation : YieldInstruction
	{
		Action<AsyncOperation> completedHandlers;
		internal int startFrame = Time.frameCount;
		internal Action onFinish;

		public bool isDone { get; internal set; }
		public float progress { get; internal set; }
		public bool allowSceneActivation { get; set; } = true;

		/// <summary>Raised when done; a handler added after that runs at once.</summary>
		public event Action<AsyncOperation> completed
		{
			add
			{
				if (isDone)
				{
					value(this);
				}
				else
				{
					completedHandlers += value;
				}
			}
			remove => completedHandlers -= value;
		}

		internal void Finish()
		{
			onFinish?.Invoke();
			progress = 1f;
			isDone = true;
			Action<AsyncOperation> h = completedHandlers;
			completedHandlers = null;
			h?.Invoke(this);
		}
	}
}
