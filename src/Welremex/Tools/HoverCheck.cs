/*
 * Runs every frame. It raycasts from the player's view, sets crosshair flags from what was hit,
 * and then drives hover previews. While the command tool is held, the target goes to ToolJobs.
 * Otherwise a block hit selects the voxel and may draw a rotation marker, and a controlled mesh
 * hit selects the mesh bounds. Nothing happens until the player body and first-person scene are
 * loaded.
 */
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ModLoaderInterfaces;
using Newtonsoft.Json.Linq;
using Welremex.Collections;
using Shared;
using UnityEngine;

namespace Welremex.Tools
{
    internal class HoverCheck : IOnUpdate, IModCallbackConsumer
    {
        public void OnUpdate()
        {
            if (!PlayerBody.IsLoaded || !GameSceneManager.IsFirstPersonSceneLoaded)
            {
                return;
            }
            // hit is passed to SetCrosshairType even when nothing was hit.
            bool didHit = PlayerBody.TryRaycast(VoxelPhysics.RayCastType.RayCastTest, out var hit);
            SetCrosshairType(didHit, hit);
            // The command tool is handled before the didHit test because it still needs a target
            // when the ray misses.
            if (Inventory.GetSelectedType() == BlockTypes.BuiltinBlocks.Indices.commandtool)
            {
                HandleCommandTool(didHit, hit);
                return;
            }
            if (!didHit)
            {
                return;
            }
            switch (hit.hitType)
            {
                case PlayerClickedData.EHitType.Block:
                    HandleBlockHit(hit);
                    break;
                case PlayerClickedData.EHitType.ControlledMesh:
                    ManagementObject.SetVoxelSelection(hit.meshedHit.MeshInstance.position, hit.meshedHit.MeshBoundsHit);
                    break;
            }
        }

        private static void HandleBlockHit(VoxelPhysics.RayHit hit)
        {
            hit.voxelHit.GetColliderData(out var bounds, out var outVox);
            ManagementObject.SetVoxelSelection(outVox, bounds);
            ushort selectedType = Inventory.GetSelectedType();
            // Only rotatable held items get a placement marker; the voxel selection above is shown
            // for any held item.
            if (!ItemTypesClient.Rotatable[selectedType])
            {
                return;
            }
            ItemTypes.ItemType type = ItemTypes.GetType(selectedType);
            Vector3Int positionBuild = hit.voxelHit.PositionBuild;
            // The build cell must be readable and hold type index 0, or no marker is drawn.
            if (!GameManager.WorldContext.World.TryGetTypeAt(positionBuild, out var type2) || type2 != 0)
            {
                return;
            }
            if (!ItemTypes.GetType(hit.voxelHit.TypeHit).CanBuildUpon)
            {
                return;
            }
            Color color;
            // Items with the client_requirenearwater behaviour read waterDistanceBelow from its
            // data, defaulting to 1, as the downward search depth.
            if (type.HasBehaviour("client_requirenearwater", out var data))
            {
                if (!CheckNeedsBase(positionBuild, type))
                {
                    // The size popup is hidden here so that a water warning from an earlier frame
                    // does not stay on screen.
                    ManagementObject.ShowSelectionSize(show: false);
                    return;
                }
                int waterDistanceBelow = data.GetAsOrDefault("waterDistanceBelow", 1);
                if (CommonCalculations.IsWaterNear(positionBuild, waterDistanceBelow) == ECanPlaceWaterGathererJobResult.Success)
                {
                    color = Color.green;
                    ManagementObject.ShowSelectionSize(show: false);
                }
                else
                {
                    color = Color.red;
                    // A red marker plus popup text shows when no water is near enough.
                    ManagementObject.ShowSelectionSize(show: true);
                    ManagementObject.SetSelectionText(Welremex.UI.Localization.Locale.GetTranslation("popup.tooljob.nowaternearby"));
                }
            }
            else
            {
                if (!CheckNeedsBase(positionBuild, type))
                {
                    return;
                }
                color = Color.green;
            }
            Rotating.OnHoverRotatable(positionBuild, color);
            // Uses the legacy single-base test when that mode is enabled globally or the type
            // lists no attachment requirements. Otherwise each requirement's offset becomes a
            // world position relative to build, and the block there must provide attachment for
            // the requirement box. An unreadable block fails the whole check.
            bool CheckNeedsBase(Vector3Int build, ItemTypes.ItemType itemType)
            {
                if (ItemTypesClient.UseLegacyAttachment)
                {
                    return TestLegacyAttachment();
                }
                StructList<ItemTypes.ItemType.AttachmentRequirementCollider> list = itemType.AttachmentRequirements;
                if (list.Count == 0)
                {
                    return TestLegacyAttachment();
                }
                for (int i = 0; i < list.Count; i++)
                {
                    ItemTypes.ItemType.AttachmentRequirementCollider attachmentRequirementCollider = list[i];
                    Vector3Int position = attachmentRequirementCollider.Offset.ToWorld(build);
                    if (!GameManager.WorldContext.World.TryGetTypeAt(position, out var type3))
                    {
                        return false;
                    }
                    BoundsPip box = attachmentRequirementCollider.Box;
                    // Shifting by the negated offset puts the requirement box in the neighbour
                    // block's own coordinates before ProvidesAttachment tests it.
                    box.Shift(new Vector3(attachmentRequirementCollider.Offset.x * -1, attachmentRequirementCollider.Offset.y * -1, attachmentRequirementCollider.Offset.z * -1));
                    if (!ItemTypes.GetType(type3).ProvidesAttachment(box))
                    {
                        return false;
                    }
                }
                return true;
                bool TestLegacyAttachment()
                {
                    if (!itemType.NeedsBase)
                    {
                        return true;
                    }
                    if (!GameManager.WorldContext.World.TryGetTypeAt(build.Add(0, -1, 0), out var type3))
                    {
                        return false;
                    }
                    // Types that need a base require the block below to provide attachment for a
                    // thin box, y 0.49 to 0.51 and x/z within ±0.49. Types without NeedsBase
                    // always pass.
                    return ItemTypes.GetType(type3).ProvidesAttachment(new BoundsPip(new Vector3(-0.49f, 0.49f, -0.49f), new Vector3(0.49f, 0.51f, 0.49f)));
                }
            }
        }

        private static void HandleCommandTool(bool didHit, VoxelPhysics.RayHit hit)
        {
            if (didHit)
            {
                if (hit.hitType == PlayerClickedData.EHitType.Block)
                {
                    ToolJobs.OnHover(hit.voxelHit.PositionBuild, hit.voxelHit.BlockHit);
                }
                else
                {
                    // For a non-block hit, the target is the cell at the hit distance along the
                    // view direction from the camera.
                    Vector3Int toolTarget = new Vector3Int(PlayerBody.Forward * hit.GetDistance() + PlayerBody.PositionRealCamera);
                    ToolJobs.OnHover(toolTarget, toolTarget, false);
                }
            }
            else
            {
                // On a miss, the target is placed at the server's build distance along the view
                // direction.
                Vector3Int toolTarget2 = new Vector3Int(PlayerBody.Forward * ServerProvidedSettings.Instance.BuildDistance + PlayerBody.PositionRealCamera);
                ToolJobs.OnHover(toolTarget2, toolTarget2, false);
            }
        }

        private static void SetCrosshairType(bool didHit, VoxelPhysics.RayHit hit)
        {
            // Flags build up: HitsBlock for any hit, banner and interactive flags for block hits,
            // and HitsNPC for NPC hits.
            CrosshairSwapper.EHitType eHitType = CrosshairSwapper.EHitType.None;
            if (didHit)
            {
                eHitType |= CrosshairSwapper.EHitType.HitsBlock;
            }
            switch (hit.hitType)
            {
                case PlayerClickedData.EHitType.Block:
                    {
                        if (ItemTypes.GetType(hit.voxelHit.TypeHit).HasBehaviour("banner"))
                        {
                            eHitType |= CrosshairSwapper.EHitType.HitsBanner;
                        }
                        if (ToolActionManager.HasOnHitAction(hit.voxelHit.TypeHit))
                        {
                            eHitType |= CrosshairSwapper.EHitType.HitsInteractive;
                        }
                        break;
                    }
                case PlayerClickedData.EHitType.NPC:
                    eHitType |= CrosshairSwapper.EHitType.HitsNPC;
                    break;
            }
            CrosshairSwapper.HitType = eHitType;
        }
    }
}
