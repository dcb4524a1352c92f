/*
 * Settable area limits: surface area range, maximum box height, minimum farmable columns and
 * allowed block names.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace NetworkUI.AreaJobs
{
	public interface IAreaSizeCheckerSettings
	{
		int MaxSurfaceArea { get; set; }

		int MinSurfaceArea { get; set; }

		int MaxBoxHeight { get; set; }

		int MinFarmableColumns { get; set; }

		string[] AllowedBlockNames { get; set; }
	}
}
