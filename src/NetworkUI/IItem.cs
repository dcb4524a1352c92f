/*
 * UI element that spawns under a parent rect at given insets and width, and serializes itself into
 * a ByteBuilder.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace NetworkUI
{
	public interface IItem
	{
		SpawnResult Spawn(NetworkMenu rootMenu, RectTransform rectParent, float insetTop, float insetSide, float width);

		void Serialize(ByteBuilder b);
	}
}
