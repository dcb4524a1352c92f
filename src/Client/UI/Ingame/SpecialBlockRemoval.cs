/*
 * Confirmation popup for removing one chosen block. SetBlock stores the block position and type in
 * static fields and marks them dirty. The popup's Update then fills the description from the
 * type's translation, or closes the popup if the position is invalid. DoRemove replays the removal
 * as a synthetic left click on that block through ItemTypesClient.OnDestroy on the main thread,
 * and it always closes the popup.
 */
using BlockTypes;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using ColonySurvival.Client.UI.Ingame;
using Welremex;
using Welremex.UI.Localization;
using Shared;
using UnityEngine;
using UnityEngine.UI;
using Vector3Int = Welremex.Vector3Int;

namespace Client.UI.Ingame
{
	public class SpecialBlockRemoval : Popup
	{
		private static Vector3Int selectedBlock;
		private static ushort selectedType;
		/// <summary>
		/// Static, so SetBlock works even before the popup object exists; the next Update of an
		/// open popup consumes the flag.
		/// </summary>
		private static bool isDirty = false;

		[SerializeField]
		private Text description;

		public override string GetPopupIdentifier() => "SpecialBlockRemoval";

		public static void SetBlock(Vector3Int position, ushort type)
		{
			selectedBlock = position;
			selectedType  = type;
			isDirty       = true;
		}

		private void Update()
		{
			if (isDirty)
			{
				isDirty = false;
				if (selectedBlock == Vector3Int.invalidPos)
				{
					ManagementObject.ClosePopup(true);
					return;
				}

				description.text = string.Format(Locale.GetTranslation("popup.specialblockremoval.description"), Locale.GetTypeTranslation(selectedType));
			}
		}

		public void ClosePopup() => ManagementObject.ClosePopup(true);

		public void DoRemove()
		{
			if (selectedBlock != Vector3Int.invalidPos && GameAction.HasActionQueued == false)
			{
				// The lambda reads the static selectedBlock when it runs, not when it is queued.
				ThreadManager.InvokeOnMainThread(() =>
				{
					// Acts only when the block's type can be read from the world; the hit carries
					// that current type, not selectedType.
					if (GameManager.WorldContext.World.TryGetTypeAt(selectedBlock, out ushort selected))
					{
						PlayerClickedData data = PlayerClickedData.PoolGet();
						data.HitType         = PlayerClickedData.EHitType.Block;
						data.ClickType       = PlayerClickedData.EClickType.Left;
						data.ConsumedType    = PlayerClickedData.EConsumedType.Not;
						data.IsHoldingButton = false;
						data.OnBuildCooldown = false;
						data.PlayerAimDirection = PlayerBody.Forward;
						data.PlayerEyePosition = PlayerBody.PositionRealCamera;
						data.TypeSelected = 0;
						data.TypeToBuild = 0;

						PlayerClickedData.VoxelHit hit = PlayerClickedData.PoolGet<PlayerClickedData.VoxelHit>();
						hit.SetData(1000f, selectedBlock, VoxelSide.None, selected, -1);
						data.SetHit(hit);

						ItemTypesClient.OnDestroy(data);
						PlayerClickedData.PoolReturn(data);
						// Clearing the selection makes a second DoRemove do nothing until SetBlock
						// runs again.
						selectedBlock = Vector3Int.invalidPos;
					}
					else Log.Write("Removing special block that isn't loaded @ {0}", selectedBlock);
				});
			}
			ManagementObject.ClosePopup(true);
		}
	}
}
