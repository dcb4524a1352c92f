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
		/// The held type at the last CalculateToggles, which markers made later start from.
		/// </summary>
		private static string heldTypeName;

		/// <summary>
		/// Item type names, as the server registers them.
		/// </summary>
		public string[] ShowWhileHolding = Array.Empty<string>();

		private void Awake()
		{
			markers.Add(this);
			SetToggle(heldTypeName);
		}

		private void OnDestroy()
		{
			markers.Remove(this);
		}

		public static void CalculateToggles()
		{
			heldTypeName = ItemTypes.IndexLookup.GetName(Inventory.GetSelectedType());
			for (int i = markers.Count - 1; i >= 0; i--)
			{
				// Markers destroyed together with their scene are dropped here.
				if (markers[i] == null)
					markers.RemoveAt(i);
				else
					markers[i].SetToggle(heldTypeName);
			}
		}

		private void SetToggle(string held)
		{
			bool show = ShowWhileHolding.Length == 0 || Array.IndexOf(ShowWhileHolding, held) >= 0;
			if (gameObject.activeSelf != show)
				gameObject.SetActive(show);
		}
	}
}
