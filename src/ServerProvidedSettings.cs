/*
 * Holds gameplay, movement and water rendering values sent by the server, replaced as a whole on
 * each Initialize. Initialize reads a compressed block, parses its JSON into a new object, and
 * stamps VERSION one higher than the previous object's, starting at 1. Code that caches derived
 * values can spot a new payload by comparing VERSION. Instance is null until the first Initialize.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine.Rendering;

public class ServerProvidedSettings
{
	public struct WaterSettings
	{
		[DefaultValue(0.82f)]
		public float FoamAmount;
		[DefaultValue(6f)]
		public float DeepWater;
		[DefaultValue(0.48f)]
		public float FoamSpeed;
		[DefaultValue(7.37f)]
		public float FoamScale;
		[DefaultValue(0.22f)]
		public float FoamCutoff;
		/// <summary>
		/// Each colour array holds four float components.
		/// </summary>
		[DefaultValue(new[] { 0.3924f, 0.4705f, 0.566f, 1f })]
		public float[] FoamColor;
		[DefaultValue(0.9f)]
		public float RippleSpeed;
		[DefaultValue(7.29f)]
		public float RippleScale;
		[DefaultValue(7.48f)]
		public float RippleDissolve;
		[DefaultValue(new[] { 0.887f, 0.887f, 0.887f, 1f })]
		public float[] RippleSpecular;
		[DefaultValue(new[] { 0.348f , 0.436f , 0.717f , 1f})]
		public float[] RippleColor;
		[DefaultValue(new[] { 0.373f, 0.439f, 0.49f, 1f })]
		public float[] WaterColor;
		[DefaultValue(0.02f)]
		public float WaterAlphaStart;
		[DefaultValue(new[] { 0.54f, 0.54f, 0.54f, 1f })]
		public float[] WaterSpecularColor;
		[DefaultValue(0.3f)]
		public float WaterOneMinusReflectivity;
		[DefaultValue(0.3f)]
		public float WaterSmoothness;
		[DefaultValue(new[] { 0.227f, 0.301f, 0.411f, 1f })]
		public float[] DeepWaterColor;
	}

	/// <summary>
	/// Set locally after parsing, so any value in the payload is overwritten.
	/// </summary>
	public int VERSION;

	public bool AutoBuildEnabled;
	public float AutoBuildCooldown;
	public float BuildDistance;
	public float FallDamageSafeSpeed;
	public float FallDamageBaseDamage;
	public float FallDamagePerUnit;
	public float FlySpeedBase;
	public float FlySpeedBoost;
	public float FlySpeedSlower;
	public float FootStepCooldown;
	public float Gravity;
	public double JumpCooldown;
	public float JumpPower;
	public float MovePower;
	public float MovePowerCrouch;
	public float MovePowerSprint;
	public WaterSettings Water;
	[DefaultValue(200f)]
	public float FogZeroLevel;

	private static ServerProvidedSettings instance;

	public static ServerProvidedSettings Instance
	{
		get
		{
			return instance;
		}
	}

	public static void Initialize(ByteReader raw)
    {
		// Must be read before the instance is replaced, since it depends on the old VERSION.
		int nextVersion = instance != null ? instance.VERSION + 1 : 1;
		using (ByteReader reader = raw.ReadCompressed())
		{
			// The compressed reader is disposed before the instance is stamped.
			instance = JSONHelper.ToObject<ServerProvidedSettings>(JSONHelper.DeserializeToToken(reader));
		}
		instance.VERSION = nextVersion; 
	}
}
