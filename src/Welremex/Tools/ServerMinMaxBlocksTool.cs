/*
 * Settings for a generic command tool, filled from a server byte stream. Fields are read in a
 * fixed order that differs from the property order: 2D counts come before 3D counts, then height
 * limits, the one-area flag and the NPC type key. A trailing flag marks optional JSON data.
 */
using NetworkUI.AreaJobs;
using Newtonsoft.Json.Linq;
using Shared;

namespace Welremex.Tools
{
    public class ServerMinMaxBlocksTool : IGenericCommandToolSettings, IToolDescription
    {
        public string TranslationKey { get; set; }
        public string Key { get; set; }
        public int Minimum3DBlockCount { get; set; }
        public int Maximum3DBlockCount { get; set; }
        public int Minimum2DBlockCount { get; set; }
        public int Maximum2DBlockCount { get; set; }
        public int MinimumHeight { get; set; }
        public int MaximumHeight { get; set; }
        public bool OneAreaOnly { get; set; }
        public JObject JSONData { get; set; }
        public string NPCTypeKey { get; set; }

        public ServerMinMaxBlocksTool(ByteReader data)
        {
            TranslationKey = data.ReadString();
            Key = data.ReadString();
            Minimum2DBlockCount = data.ReadVariableInt();
            Maximum2DBlockCount = data.ReadVariableInt();
            Minimum3DBlockCount = data.ReadVariableInt();
            Maximum3DBlockCount = data.ReadVariableInt();
            MinimumHeight = data.ReadVariableInt();
            MaximumHeight = data.ReadVariableInt();
            OneAreaOnly = data.ReadBool();
            NPCTypeKey = data.ReadString();
            // The JSON part is optional: an exhausted stream or a false flag leaves JSONData null.
            if (!data.AtEnd && data.ReadBool())
            {
                // A token that is not a JSON object also results in null because of the as cast.
                JSONData = (JSONHelper.DeserializeToToken(data) as JObject);
            }
            else
            {
                JSONData = null;
            }
        }
    }
}
