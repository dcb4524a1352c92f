/*
 * Tool description that adds a construction kind, which can be read and set.
 */
using Welremex;
using UnityEngine;
using UnityEngine.Events;
using Newtonsoft.Json;

namespace NetworkUI.AreaJobs
{
	public interface IConstructionAreaToolSettings : IToolDescription
	{
		EConstructionKind Kind { get; set; }
	}
}
