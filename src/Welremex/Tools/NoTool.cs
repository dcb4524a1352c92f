/*
 * A tool description whose three keys default to empty strings rather than null.
 */
using NetworkUI.AreaJobs;
using Shared;
using UnityEngine;

namespace Welremex.Tools
{
    public class NoTool : IToolDescription
    {
        public string TranslationKey { get; set; } = string.Empty;

        public string Key { get; set; } = string.Empty;

        public string NPCTypeKey { get; set; } = string.Empty;
    }
}
