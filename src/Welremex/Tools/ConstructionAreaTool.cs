/*
 * Describes a player-selected box for a dig or build construction job. OnHover colours the 3D
 * selection red or green by checking overlap with existing areas and the colony's voxel limit for
 * this kind. GetRelevantLocation picks which raycast voxel anchors the box, and GetJobJSON builds
 * the payload sent for the job. The settings constructor also copies NPCTypeKey, but the
 * three-argument one leaves it null.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using NetworkUI.AreaJobs;
using Newtonsoft.Json.Linq;
using Welremex.AI.Areas;
using Shared;
using System;
using UnityEngine;

namespace Welremex.Tools
{
    public class ConstructionAreaTool : IConstructionAreaTool, IConstructionAreaToolSettings, IToolDescription
    {
        public string TranslationKey { get; set; }
        public string Key { get; set; }
        public EConstructionKind Kind { get; set; }

        public string NPCTypeKey { get; set; }

        public ConstructionAreaTool(ConstructionAreaToolSettings settings)
        {
            TranslationKey = settings.TranslationKey;
            Kind = settings.Kind;
            Key = settings.Key;
            NPCTypeKey = settings.NPCTypeKey;
        }

        /// <summary>
        /// NPCTypeKey is not set here and stays null.
        /// </summary>
        public ConstructionAreaTool(string translationKey, string constructionType, EConstructionKind kind)
        {
            TranslationKey = translationKey;
            Kind = kind;
            Key = constructionType;
        }
        
        public bool OnHover(BoundsInt box)
        {
            // Stays 0 for kinds that are neither digger nor builder kinds, so every box of such a
            // kind fails the size check below.
            int maxVoxels = 0;
            ColonyGroup activeGroup = GameManager.WorldContext.GetActiveGroup();
            // With no active group, the largest limit over all colony groups is used, so the
            // preview follows the most capable group.
            if (activeGroup == null)
            {
                for (int i = 0; i < GameManager.WorldContext.ColonyGroups.Count; i++)
                {
                    ref ColonyGroup reference = ref GameManager.WorldContext.ColonyGroups.GetAt(i);
                    // Digger kinds use DiggerVoxelLimit, Builder and BuilderReplace use
                    // BuilderVoxelLimit, and any other kind gets 0.
                    int b = ((Kind == EConstructionKind.Digger || Kind == EConstructionKind.DiggerSpecial) ? reference.DiggerVoxelLimit : ((Kind != EConstructionKind.Builder && Kind != EConstructionKind.BuilderReplace) ? 0 : reference.BuilderVoxelLimit));
                    maxVoxels = Math.Max(maxVoxels, b);
                }
            }
            else
            {
                maxVoxels = ((Kind == EConstructionKind.Digger || Kind == EConstructionKind.DiggerSpecial) ? activeGroup.DiggerVoxelLimit : ((Kind != EConstructionKind.Builder && Kind != EConstructionKind.BuilderReplace) ? 0 : activeGroup.BuilderVoxelLimit));
            }
            // Overlap is tested before size, so an overlapping box that is also too large shows
            // the overlap message.
            if (AreaTracker.Intersects(box, EAreaOverlapType.Job, EAreaOverlapType.Construction))
            {
                ToolJobs.SetSelection3D(Color.red, box.Size.x + 1, box.Size.y + 1, box.Size.z + 1, Welremex.UI.Localization.Locale.GetTranslation("popup.tooljob.coversarea"));
                return false;
            }
            // box.Size is max minus min, so 1 is added per axis to count blocks inclusively. A
            // size of (4,1,4) gives 5*2*5 = 50 voxels, which must not exceed maxVoxels.
            if ((box.Size.x + 1) * (box.Size.y + 1) * (box.Size.z + 1) > maxVoxels)
            {
                ToolJobs.SetSelection3D(Color.red, box.Size.x + 1, box.Size.y + 1, box.Size.z + 1, Welremex.UI.Localization.Locale.GetTranslation("popup.tooljob.toolarge"));
                return false;
            }
            ToolJobs.SetSelection3D(Color.green, box.Size.x + 1, box.Size.y + 1, box.Size.z + 1, "");
            return true;
        }

        public Vector3Int GetRelevantLocation(Vector3Int buildLocation, Vector3Int hitLocation)
        {
            // Digger and replace kinds work on the block being looked at. Other kinds use
            // buildLocation, the cell the raycast would build into.
            switch (Kind)
            {
                case EConstructionKind.Digger:
                case EConstructionKind.DiggerSpecial:
                case EConstructionKind.BuilderReplace:
                    return hitLocation;
                default:
                    return buildLocation;
            }
        }

        public JObject GetJobJSON()
        {
            JObject result = new JObject
            {
                { "constructionType", Key }
            };
            // selectedTypes is only added when ToolJobs has selections, so otherwise the payload
            // holds constructionType alone.
            if (ToolJobs.SelectedItems.Count > 0)
            {
                JArray jArray = new JArray();
                foreach (ushort selectedItem in ToolJobs.SelectedItems)
                {
                    jArray.Add(new JValue(selectedItem));
                }
                result.SetAs("selectedTypes", jArray);
            }
            return result;
        }
    }
}
