/*
 * Area tool description that holds a settable size checker.
 */
using Welremex;
using NetworkUI.AreaJobs;
using UnityEngine;
using Newtonsoft.Json;

namespace Welremex.Tools
{
	public interface IAreaTool : IToolDescription
	{
		IAreaSizeChecker SizeChecker { get; set; }
	}
}
