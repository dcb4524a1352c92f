// Stand-in for the InputIcons asset's manager: holds the input action assets whose bindings get icons; no icons are drawn.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace InputIcons
{
	public class InputIconsManagerSO : ScriptableObject
	{
		public List<InputActionAsset> usedActionAssets = new List<InputActionAsset>();
	}
}
