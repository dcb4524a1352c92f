// Stand-in for the TOD ("Time of Day") sky asset: a sky component whose clock (Cycle.Ticks) moves a sun and moon and picks colours from its gradients; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public class TOD_Sky : MonoBehaviour
{
	private static readonly List<TOD_Sky> instances = new List<TOD_Sky>();

	/// <summary>The most recently enabled sky, null when none is enabled.</summary>
	public static TOD_Sky Instance => instances.Count > 0 ? instances[instances.Count - 1] : null;

	public TOD_CycleParameters Cycle = new TOD_CycleParameters();
	public TOD_AtmosphereParameters Atmosphere = new TOD_AtmosphereParameters();
	public TOD_DayParameters Day = new TOD_DayParameters();
	public TOD_NightParameters Night = new TOD_NightParameters();
	public TOD_AmbientParameters Ambient = new TOD_AmbientParameters();
	public TOD_ReflectionParameters Reflection = new TOD_ReflectionParameters();

	public TOD_Components Components { get; private set; }

	/// <summary>Angle of the sun over the horizon in degrees: 0 at 6:00 and 18:00, 90 at noon, -90 at midnight.</summary>
	public float SunAltitude => MathF.Asin(SunDirection.y) * Mathf.Rad2Deg;

	/// <summary>Unit vector towards the sun; it rises in the east (+x) and sets in the west.</summary>
	public Vector3 SunDirection
	{
		get
		{
			float angle = (Cycle.Hour - 6f) / 12f * MathF.PI;
			return new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0f);
		}
	}

	/// <summary>Unit vector towards the moon, opposite the sun.</summary>
	public Vector3 MoonDirection => -SunDirection;

	/// <summary>0 at night, 1 by day, blended while the sun is within 6 degrees of the horizon.</summary>
	public float LerpValue => Mathf.Clamp01((SunAltitude + 6f) / 12f);

	public bool IsDay => SunAltitude > 0f;

	public Color SunLightColor => Day.LightColor.Evaluate(SunHeight);

	public Color MoonLightColor => Night.LightColor.Evaluate(MoonHeight);

	public Color AmbientColor => Color.Lerp(Night.AmbientColor.Evaluate(MoonHeight), Day.AmbientColor.Evaluate(SunHeight), LerpValue);

	private float SunHeight => Mathf.Clamp01(SunDirection.y);

	private float MoonHeight => Mathf.Clamp01(MoonDirection.y);

	/// <summary>The sky colour above the horizon at the current time.</summary>
	public Color SampleSkyColor()
	{
		return Color.Lerp(Night.SkyColor.Evaluate(MoonHeight), Day.SkyColor.Evaluate(SunHeight), LerpValue);
	}

	/// <summary>Ambient light as a probe: the ambient colour scaled by intensity, with the given saturation.</summary>
	public SphericalHarmonicsL2 RenderToSphericalHarmonics(float intensity, float saturation)
	{
		var sh = new SphericalHarmonicsL2();
		sh.AddAmbientLight(TOD_Util.AdjustRGB(AmbientColor, intensity, saturation));
		return sh;
	}

	private void Awake()
	{
		Components = GetComponent<TOD_Components>();
		if (Components == null)
		{
			Components = gameObject.AddComponent<TOD_Components>();
		}
	}

	private void OnEnable()
	{
		instances.Remove(this);
		instances.Add(this);
	}

	private void OnDisable()
	{
		instances.Remove(this);
	}

	/// <summary>Points the light at the scene from the sun by day and from the moon by night (the sun's path lies across forward, so forward serves as up).</summary>
	private void LateUpdate()
	{
		if (Components != null && Components.LightTransform != null)
		{
			Components.LightTransform.rotation = Quaternion.LookRotation(IsDay ? -SunDirection : -MoonDirection, Vector3.forward);
		}
	}
}

/// <summary>The sky's parts: the light of the sun and moon (made as a child object when the scene has none).</summary>
public class TOD_Components : MonoBehaviour
{
	public Light LightSource;
	public Transform LightTransform;

	private void Awake()
	{
		if (LightSource == null)
		{
			var lightObject = new GameObject("Light");
			lightObject.transform.SetParent(transform, false);
			LightSource = lightObject.AddComponent<Light>();
		}
		LightTransform = LightSource.transform;
	}
}

[Serializable]
public class TOD_CycleParameters
{
	/// <summary>The sky's date and time in DateTime ticks; starts at noon.</summary>
	public long Ticks = new DateTime(2000, 1, 1, 12, 0, 0).Ticks;

	/// <summary>Hour of the day, 0 to 24, from Ticks.</summary>
	public float Hour
	{
		get
		{
			long ofDay = (Ticks % TimeSpan.TicksPerDay + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay;
			return (float)((double)ofDay / TimeSpan.TicksPerHour);
		}
	}
}

[Serializable]
public class TOD_AtmosphereParameters
{
	public ColorGradient RayleighMultiplierGradient = new ColorGradient();
	public ColorGradient HeightFogStrength = new ColorGradient();
}

[Serializable]
public class TOD_DayParameters
{
	public ColorGradient SunColor = new ColorGradient();
	public ColorGradient LightColor = new ColorGradient();
	public ColorGradient RayColor = new ColorGradient();
	public ColorGradient SkyColor = new ColorGradient();
	public ColorGradient CloudColor = new ColorGradient();
	public ColorGradient FogColor = new ColorGradient();
	public ColorGradient AmbientColor = new ColorGradient();
	public float LightIntensity = 1f;
	public float AmbientMultiplier = 1f;
}

[Serializable]
public class TOD_NightParameters
{
	public ColorGradient MoonColor = new ColorGradient();
	public ColorGradient LightColor = new ColorGradient();
	public ColorGradient RayColor = new ColorGradient();
	public ColorGradient SkyColor = new ColorGradient();
	public ColorGradient CloudColor = new ColorGradient();
	public ColorGradient FogColor = new ColorGradient();
	public ColorGradient AmbientColor = new ColorGradient();
	public float LightIntensity = 0.1f;
	public float AmbientMultiplier = 1f;
}

[Serializable]
public class TOD_AmbientParameters
{
	public float Saturation = 1f;
}

[Serializable]
public class TOD_ReflectionParameters
{
	public TOD_ReflectionType Mode = TOD_ReflectionType.None;
}

public enum TOD_ReflectionType
{
	None
}

/// <summary>A colour ramp sampled at evenly spaced points from t = 0 to t = 1.</summary>
[Serializable]
public class ColorGradient
{
	public Color[] Colors = { Color.white };

	/// <summary>The colour at t (0..1), blended linearly between neighbouring samples; white when empty.</summary>
	public Color Evaluate(float t)
	{
		if (Colors == null || Colors.Length == 0)
		{
			return Color.white;
		}
		float position = Mathf.Clamp01(t) * (Colors.Length - 1);
		int index = Math.Min((int)position, Colors.Length - 2);
		return index < 0 ? Colors[0] : Color.Lerp(Colors[index], Colors[index + 1], position - index);
	}
}

public class TOD_Scattering : MonoBehaviour
{
	/// <summary>Height of the floating origin, so fog heights stay in world space.</summary>
	public static float FLOATING_ORIGIN_Y;

	public float GlobalDensity = 1f;
	public float ZeroLevel;
}

public class TOD_Animation : MonoBehaviour
{
	/// <summary>The floating origin last set, so cloud movement stays in world space.</summary>
	public static Vector3 LastOrigin;
}

public static class TOD_Util
{
	/// <summary>The colour with its saturation scaled (0 grey, 1 unchanged) and its RGB multiplied by brightness; alpha kept.</summary>
	public static Color AdjustRGB(Color color, float brightness, float saturation)
	{
		float grey = 0.2126f * color.r + 0.7152f * color.g + 0.0722f * color.b;
		return new Color(
			brightness * (grey + (color.r - grey) * saturation),
			brightness * (grey + (color.g - grey) * saturation),
			brightness * (grey + (color.b - grey) * saturation),
			color.a);
	}
}
