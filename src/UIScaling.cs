/*
 * Scales the UI of every canvas that has this component by a user-chosen percentage. The
 * percentage and a version counter are static and shared by all instances. Set changes the
 * percentage and bumps the counter, and each instance's Update then reapplies it once. The two
 * AfterResolutionChange overloads pick a step from RATIOS that fits the new screen size, save it
 * to SavedVariables, and route it through Set.
 */
using Welremex;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasScaler))]
public class UIScaling : MonoBehaviour
{
	/// <summary>
	/// Ascending order matters, because Where(...).Last() takes the largest step not above a
	/// computed maximum.
	/// </summary>
	public static readonly int[] RATIOS =  { 50, 62, 75, 87, 100, 125, 150, 175, 200, 250, 300, 400, 500, 600, 700, 800 };

	private static int ScalingRatio = 100;
	/// <summary>
	/// ValueVersion starts at 1 and AppliedValueVersion at 0, so the first Update call (made from
	/// Start) always applies the scale.
	/// </summary>
	private static int ValueVersion = 1;
	private int AppliedValueVersion = 0;
	
	private CanvasScaler scaler;
	/// <summary>
	/// Holds the scaler's own factor as captured in Start. Every later result is multiplied from
	/// this base, so repeated changes don't compound.
	/// </summary>
	private float canvasScale;

	private float secondaryScale = 1f;
	public static ModLoader.ModCallbackHandler<int> OnApplyScaling = new ModLoader.ModCallbackHandler<int>("ApplyUIScaling");

	void Start()
	{
		scaler = GetComponent<CanvasScaler>();
		canvasScale = scaler.scaleFactor;
		Update();
	}

	void Update()
	{
		if (AppliedValueVersion != ValueVersion)
		{
			AppliedValueVersion = ValueVersion;

			// For example, a ratio of 150 with canvasScale 1 and secondaryScale 1 gives a scale
			// factor of 1.5.
			scaler.scaleFactor = ScalingRatio * 0.01f * canvasScale * secondaryScale;
		}
	}

	public float GetScaleFactor ()
	{
		if (scaler != null)
		{
			return scaler.scaleFactor;
		}
		// Without a cached scaler, it computes the same product that Update would assign.
		return ScalingRatio * 0.01f * canvasScale * secondaryScale;
	}

	public void SetSecondaryScale (float scale)
	{
		secondaryScale = scale;
		if (scaler != null)
		{
			// Marks the current version as applied so the next Update doesn't recompute the same
			// value.
			AppliedValueVersion = ValueVersion;

			scaler.scaleFactor = ScalingRatio * 0.01f * canvasScale * secondaryScale;
		}
	}

	public static int GetRatio ()
	{
		return ScalingRatio;
	}

	public static void Set(int scale)
	{
		ScalingRatio = scale;
		// Every instance compares against this counter, so each one reapplies the scale on its
		// next Update.
		ValueVersion++;

		OnApplyScaling.Invoke(scale);
	}

	public static void AfterResolutionChange (int newWidth, int newHeight)
	{
		float widthFactor = newWidth / 1024f;
		float heightFactor = newHeight / 720f;
		// For example, at 1920x1080 the factors are 1.875 and 1.5, so ratioMax is 150. A current
		// ratio of 200 then drops to 150.
		var ratioMax = Mathf.RoundToInt(Mathf.Min(widthFactor, heightFactor) * 100);

		// This overload only scales down. A ratio that already fits is left unchanged.
		if (ratioMax < ScalingRatio)
		{
			var newScalingRatio = RATIOS.Where(i => i <= ratioMax).Last();
			Log.Write("Scaling down UI from {0} to {1} because the max allowed is {2} to not go outside of {3} x {4}", ScalingRatio, newScalingRatio, ratioMax, newWidth, newHeight);
			
			SavedVariables.Get.UIScalingRatio = newScalingRatio;
			SavedVariables.Get.Serialize();
			Set(newScalingRatio);
		}		
	}

	public static void AfterResolutionChange (int oldWidth, int oldHeight, int newWidth, int newHeight)
	{
		if(oldWidth == newWidth && oldHeight == newHeight)
		{
			return;
		}

		// For example, going from 1280x720 to 2560x1440 gives a multiplier of 2, so a ratio of 100
		// becomes 200.
		var widthFactor = (float)newWidth / oldWidth;
		var heightFactor = (float)newHeight / oldHeight;
		var multplier = Mathf.Min(widthFactor, heightFactor);
		// Shrinking, or growing only one axis, is ignored here. This overload only scales up.
		if(multplier <= 1)
		{
			return;
		}
		
		var newRatioMax = Mathf.RoundToInt(ScalingRatio * multplier);
		var newScalingRatio = RATIOS.Where(i => i <= newRatioMax).Last();
		if (newScalingRatio == ScalingRatio)
		{
			return;
		}

		Log.Write("Scaling up UI from {0} to {1} because resolution is increased from {2} x {3} to {4} x {5}", ScalingRatio, newScalingRatio, oldWidth, oldHeight, newWidth, newHeight);

		SavedVariables.Get.UIScalingRatio = newScalingRatio;
		SavedVariables.Get.Serialize();
		Set(newScalingRatio);			
	}
}
