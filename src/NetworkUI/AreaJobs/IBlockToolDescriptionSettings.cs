/*
 * Tool description that adds a settable hover type for block tools.
 */
using Welremex;
using UnityEngine;
using Newtonsoft.Json;

namespace NetworkUI.AreaJobs
{
	public interface IBlockToolDescriptionSettings : IToolDescription
	{
		EBlockToolHoverType HoverType { get; set; }
	}
}
