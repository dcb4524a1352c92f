/*
 * Placement context that carries one main voxel position and nothing else.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace Assets.colonyshared.SmartPlacement
{
	public struct SmartPlacementContext
	{
		public Welremex.Vector3Int MainPosition;
	}
}
