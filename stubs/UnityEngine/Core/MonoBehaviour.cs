// Stand-in for Unity's MonoBehaviour: script base with coroutines; the frame loop calls its messages (see EngineLoop).
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, onEnableCalled, started;

		public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

		public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutines(this, routine);
		public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutines(this, routine);
		public void StopAllCoroutines() => EngineLoop.StopCoroutines(this, null);
	}
}
