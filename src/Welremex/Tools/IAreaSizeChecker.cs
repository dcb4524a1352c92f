/*
 * Size checker that adds to its settings three checks: hover validity in a box, whether an area
 * column is used, and whether a raw ushort column of a given height qualifies.
 */
using Welremex;
using NetworkUI.AreaJobs;
using UnityEngine;
using Newtonsoft.Json;

namespace Welremex.Tools
{
	public interface IAreaSizeChecker : IAreaSizeCheckerSettings
	{
		bool CheckHoverValidity(BoundsInt box, int x, int y, int z);

		bool IsUsedAreaColumn(BoundsInt box, int dX, int dZ);

		unsafe bool IsGoodColumn(ushort* column, int sizeY);
	}
}
