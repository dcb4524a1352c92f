using System;
using System.Collections.Generic;
using UnityEngine;

namespace colonyclient.Assets.Scripts.UI.Ingame.UIGeneration
{
	/// <summary>
	/// A marker shown in the world only while the player holds one of the listed item types (any
	/// type when the list is empty). CalculateToggles re-checks every marker when the selection or
	/// the inventory changes.
	/// </summary>
	public class WorldMarker : MonoBehaviour
	{
		private static readonly List<WorldMarker> markers = new List<WorldMarker>();

		/// <summary>
		/// Item type names, as the server registers them.
		/// </summary>
		public string[] ShowWhileHolding = Array.Empty<string>();

		private void Awake()
		{
			markers.Add(this);
			SetToggle(ItemTypes.IndexLookup.GetName(Inventory.GetSelectedType()));
		}

		private void OnDestroy()
		{
			markers.Remove(this);
		}

		public static void CalculateToggles()
		{
			if (markers.Count == 0)
				return;
			string held = ItemTypes.IndexLookup.GetName(Inventory.GetSelectedType());
			for (int i = markers.Count - 1; i >= 0; i--)
			{
				// Markers destroyed together with their scene are dropped here.
				if (markers[i] == null)
					markers.RemoveAt(i);
				else
					markers[i].SetToggle(held);
			}
		}

		private void SetToggle(string heldTypeName)
		{
			bool show = ShowWhileHolding.Length == 0 || Array.IndexOf(ShowWhileHolding, heldTypeName) >= 0;
			if (gameObject.activeSelf != show)
				gameObject.SetActive(show);
		}
	}
}
