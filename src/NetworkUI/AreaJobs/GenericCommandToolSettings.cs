/*
 * Holds the limits for a generic command tool: minimum and maximum block counts in two and three
 * dimensions, a height range, a one-area flag and free-form JSON data, plus the shared description
 * keys.
 */
using Newtonsoft.Json.Linq;
using Welremex;

namespace NetworkUI.AreaJobs
{
	public class GenericCommandToolSettings : IGenericCommandToolSettings, IToolDescription
	{
		public int Minimum3DBlockCount { get; set; }
		public int Maximum3DBlockCount { get; set; }
		public int Minimum2DBlockCount { get; set; }
		public int Maximum2DBlockCount { get; set; }
		public int MinimumHeight { get; set; }
		public int MaximumHeight { get; set; }
		public bool OneAreaOnly { get; set; }
		public JObject JSONData { get; set; }

		public string TranslationKey { get; set; }
		public string Key { get; set; }
		public string NPCTypeKey { get; set; }

		public GenericCommandToolSettings() { }
	}
}
