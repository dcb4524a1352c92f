/*
 * Tool description with minimum and maximum block counts in 3D and 2D, height limits, a
 * one-area-only switch and free-form JSON data.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NetworkUI.AreaJobs
{
	public interface IGenericCommandToolSettings : IToolDescription
	{
		int Minimum3DBlockCount { get; set; }

		int Maximum3DBlockCount { get; set; }

		int Minimum2DBlockCount { get; set; }

		int Maximum2DBlockCount { get; set; }

		int MinimumHeight { get; set; }

		int MaximumHeight { get; set; }

		bool OneAreaOnly { get; set; }

		JObject JSONData { get; set; }
	}
}
