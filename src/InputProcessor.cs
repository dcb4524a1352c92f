/*
 * Turns raw input into game actions: scrolling and number keys change the selected inventory slot,
 * clicks are packed into a pooled PlayerClickedData and passed to ToolActionManager, and Escape
 * goes to whichever scene is loaded. The static fields carry state between calls so that a click
 * on the frame right after the previous one counts as held.
 */
using ColonySurvival.Client;
using ColonySurvival.Client.Scenes.Ingame.FirstPerson;
using Welremex;
using Shared;
using Time = Welremex.Time;
using UnityEngine;

public static class InputProcessor
{
	/// <summary>
	/// Game time of the last right click that was not on cooldown; the auto-build cooldown is
	/// measured from it.
	/// </summary>
	private static double LastClickSecondary;

	/// <summary>
	/// Frame of the previous call; a call on the very next frame marks the click as a held button.
	/// </summary>
	private static int LastClickPrimaryFrame;

	private static int LastClickSecondaryFrame;

	public static void ScrollUp()
	{
		if (GameSceneManager.IsFirstPersonSceneNoPopup && !ManagementObject.IsMenu)
		{
			Inventory.ScrollUp();
		}
	}

	public static void ScrollDown()
	{
		if (GameSceneManager.IsFirstPersonSceneNoPopup && !ManagementObject.IsMenu)
		{
			Inventory.ScrollDown();
		}
	}

	public static void OnAlpha(int index)
	{
		if (GameSceneManager.IsFirstPersonSceneNoPopup && !ManagementObject.IsMenu)
		{
			Inventory.Select(index);
			ManagementObject.GetInventoryBar().SetIndex(index);
		}
	}

	public static void OnSecondaryClick()
	{
		if (!GameSceneManager.IsFirstPersonSceneNoPopup)
		{
			return;
		}
		PlayerClickedData playerClickedData = PlayerClickedData.PoolGet();
		if (LastClickSecondaryFrame == UnityEngine.Time.frameCount - 1)
		{
			playerClickedData.IsHoldingButton = true;
			// A held click is throttled when auto-build is off or too little time has passed: with
			// cooldown 0.25 and the last accepted click at 10.0, a click at 10.1 is on cooldown
			// and one at 10.3 is not. A fresh press is never on cooldown.
			if (!ServerProvidedSettings.Instance.AutoBuildEnabled || Time.SecondsSinceStartDoubleThisFrame - LastClickSecondary < (double)ServerProvidedSettings.Instance.AutoBuildCooldown)
			{
				playerClickedData.OnBuildCooldown = true;
			}
			else
			{
				playerClickedData.OnBuildCooldown = false;
			}
		}
		else
		{
			playerClickedData.IsHoldingButton = false;
			playerClickedData.OnBuildCooldown = false;
		}
		LastClickSecondaryFrame = UnityEngine.Time.frameCount;
		// Only accepted clicks move the timestamp, so throttled frames don't keep pushing the
		// cooldown back.
		if (!playerClickedData.OnBuildCooldown)
		{
			LastClickSecondary = Time.SecondsSinceStartDoubleThisFrame;
		}
		playerClickedData.ClickType = PlayerClickedData.EClickType.Right;
		playerClickedData.ConsumedType = PlayerClickedData.EConsumedType.Not;
		// Missed is the default, and SetHit replaces the hit data only when the build ray hits
		// something.
		playerClickedData.HitType = PlayerClickedData.EHitType.Missed;
		playerClickedData.PlayerEyePosition = PlayerBody.PositionRealCamera;
		playerClickedData.PlayerAimDirection = PlayerBody.Forward;
		playerClickedData.TypeSelected = (playerClickedData.TypeToBuild = Inventory.GetSelectedType());
		if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.BUILD_RAY, out var rayHit))
		{
			playerClickedData.SetHit(rayHit.GetClickedHitData(playerClickedData.PlayerEyePosition, playerClickedData.PlayerAimDirection));
		}
		ToolActionManager.ProcessBlockBuild(playerClickedData);
		// The data object goes back to the pool as soon as processing returns, so a later click
		// can reuse it.
		PlayerClickedData.PoolReturn(playerClickedData);
	}

	public static void OnPrimaryClick()
	{
		// Left clicks need a locked cursor and a loaded world instead of the popup-free scene
		// check, and they have no cooldown.
		if (!CursorWrapper.IsLocked || GameManager.WorldContext.World == null)
		{
			return;
		}
		PlayerClickedData playerClickedData = PlayerClickedData.PoolGet();
		playerClickedData.OnBuildCooldown = false;
		playerClickedData.IsHoldingButton = LastClickPrimaryFrame == UnityEngine.Time.frameCount - 1;
		LastClickPrimaryFrame = UnityEngine.Time.frameCount;
		playerClickedData.ClickType = PlayerClickedData.EClickType.Left;
		playerClickedData.ConsumedType = PlayerClickedData.EConsumedType.Not;
		playerClickedData.HitType = PlayerClickedData.EHitType.Missed;
		playerClickedData.PlayerEyePosition = PlayerBody.PositionRealCamera;
		playerClickedData.PlayerAimDirection = PlayerBody.Forward;
		playerClickedData.TypeSelected = (playerClickedData.TypeToBuild = Inventory.GetSelectedType());
		if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.BUILD_RAY, out var rayHit))
		{
			playerClickedData.SetHit(rayHit.GetClickedHitData(playerClickedData.PlayerEyePosition, playerClickedData.PlayerAimDirection));
		}
		ToolActionManager.ProcessBlockHit(playerClickedData);
		PlayerClickedData.PoolReturn(playerClickedData);
	}

	public static void OnEscape()
	{
		if (GameSceneManager.IsFirstPersonSceneLoaded)
		{
			ManagementObject.OnEscape();
		}
		else if (GameSceneManager.IsMainMenuLoaded)
		{
			ColonySurvival.Client.Scenes.MainMenu.Base.ManagementObject.OnEscape();
		}
	}
}
