// Stand-in for Unity's ScriptableObject: a data asset base class.
namespace UnityEngine
{
	public class ScriptableObject : Object
	{
	}
}
