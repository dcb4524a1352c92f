using Welremex;
using NetworkUI.AreaJobs;
using UnityEngine;
using Newtonsoft.Json;

namespace Welremex.Tools
{
	public interface IBlockTool : IBlockToolDescriptionSettings, IToolDescription
	{
		/// <summary>
		/// Inside namespace Welremex, Vector3Int resolves to Welremex.Vector3Int before the using
		/// directives.
		/// </summary>
		bool OnHover(Vector3Int location);
	}
}
