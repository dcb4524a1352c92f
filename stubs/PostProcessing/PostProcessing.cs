// Stand-in for Unity's Post Processing v2: volumes, profiles, effect settings and their override parameters keep what is set on them; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
	public abstract class ParameterOverride
	{
		public bool overrideState;
	}

	public class ParameterOverride<T> : ParameterOverride
	{
		public T value;

		/// <summary>Sets the value and marks it as overriding.</summary>
		public void Override(T x)
		{
			overrideState = true;
			value = x;
		}

		public static implicit operator T(ParameterOverride<T> prop) => prop.value;
	}

	public sealed class BoolParameter : ParameterOverride<bool>
	{
	}

	public sealed class FloatParameter : ParameterOverride<float>
	{
	}

	public class PostProcessEffectSettings : ScriptableObject
	{
		public BoolParameter enabled = new BoolParameter { overrideState = true, value = false };
	}

	public sealed class AmbientOcclusion : PostProcessEffectSettings
	{
		public FloatParameter intensity = new FloatParameter { value = 0f };
	}

	public sealed class AutoExposure : PostProcessEffectSettings
	{
	}

	public sealed class Bloom : PostProcessEffectSettings
	{
		public FloatParameter intensity = new FloatParameter { value = 0f };
	}

	public sealed class DepthOfField : PostProcessEffectSettings
	{
		public FloatParameter focusDistance = new FloatParameter { value = 10f };
	}

	public sealed class PostProcessProfile : ScriptableObject
	{
		public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

		/// <summary>Adds a new, enabled effect of type T.</summary>
		public T AddSettings<T>() where T : PostProcessEffectSettings, new()
		{
			T effect = new T();
			effect.name = typeof(T).Name;
			effect.enabled.value = true;
			settings.Add(effect);
			return effect;
		}

		/// <summary>The effect of type T, or null when the profile has none.</summary>
		public T GetSetting<T>() where T : PostProcessEffectSettings
		{
			foreach (PostProcessEffectSettings effect in settings)
			{
				if (effect is T match)
				{
					return match;
				}
			}
			return null;
		}
	}

	public sealed class PostProcessVolume : MonoBehaviour
	{
		private PostProcessProfile m_InternalProfile;

		/// <summary>This volume's own profile, made empty on first use.</summary>
		public PostProcessProfile profile
		{
			get => m_InternalProfile ??= new PostProcessProfile();
			set => m_InternalProfile = value;
		}
	}

	public sealed class PostProcessLayer : MonoBehaviour
	{
		public enum Antialiasing
		{
			None,
			FastApproximateAntialiasing,
			SubpixelMorphologicalAntialiasing
		}

		public Antialiasing antialiasingMode;
		public FastApproximateAntialiasing fastApproximateAntialiasing = new FastApproximateAntialiasing();
		public SubpixelMorphologicalAntialiasing subpixelMorphologicalAntialiasing = new SubpixelMorphologicalAntialiasing();
	}

	public sealed class FastApproximateAntialiasing
	{
		public bool fastMode;
	}

	public sealed class SubpixelMorphologicalAntialiasing
	{
		public enum Quality
		{
			Low,
			Medium,
			High
		}

		public Quality quality = Quality.High;
	}
}
