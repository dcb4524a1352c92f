/*
 * Holds the shared video settings, lets the settings menu edit them, and pushes them to the
 * camera, quality settings, shaders, post-processing and sky. Small per-option components read and
 * write the static ActiveSettings and the screen fields every frame, and those edits stay in
 * memory until Apply runs. Apply copies everything into SavedVariables through Export, serializes
 * it, and then drives the render setup. Reload goes the other way, reading saved values back
 * through Import. SettingsCombination can also build a full set of values from a quality preset.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.UI.Elements;
using Cinemachine;
using Welremex;
using Welremex.Helpers;
using Welremex.UI.DevMenu;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
	public class SettingsVideo : MonoBehaviour
	{
		/// <summary>
		/// FXAALow, FXAAMedium and FXAAHigh share the value 1 with FXAA, and TAA and LAST_VALID
		/// share 2 with SMAA. Apply's comparisons therefore treat each of these names exactly like
		/// FXAA or SMAA.
		/// </summary>
		public enum EAntiAliasingType
		{
			None,
			FXAA,
			SMAA,
			LAST_VALID = 2,
			FXAALow = 1,
			FXAAMedium = 1,
			FXAAHigh = 1,
			TAA = 2
		}

		/// <summary>
		/// In this enum and the other quality enums below, 0 is the best quality and larger values
		/// are cheaper.
		/// </summary>
		public enum ETextureQuality
		{
			Maximum,
			High,
			Medium,
			Low,
			Minimum
		}

		public enum ERagdoll
		{
			VeryHigh,
			High,
			Medium,
			Low,
			VeryLow,
			Minimum
		}

		/// <summary>
		/// SetTorchQuality relies on this order: Maximum and High are the values at or below High.
		/// </summary>
		public enum ETorchQuality
		{
			Maximum,
			High,
			Medium,
			Low
		}

		/// <summary>
		/// Used for both shadow quality and shadow distance levels. Off, the last value, makes
		/// SetShadowLevels turn sun shadows off entirely.
		/// </summary>
		public enum ESunShadowQuality
		{
			Maximum,
			VeryHigh,
			High,
			Medium,
			Low,
			VeryLow,
			Off
		}

		public enum EShaderQuality
		{
			NormalsHeight,
			Normals,
			None
		}

		/// <summary>
		/// One complete set of video choices. It can be built from a preset, or copied to and from
		/// SavedVariables.Variables through Import and Export.
		/// </summary>
		public struct SettingsCombination
		{
			/// <summary>
			/// Unlike the quality enums, this order runs from cheapest to best, so the constructor
			/// turns features on with preset &gt;= checks.
			/// </summary>
			public enum EPreset
			{
				Custom,
				Minimum,
				VeryLow,
				Low,
				Medium,
				High,
				VeryHigh,
				Maximum
			}

			/// <summary>
			/// Apply's fog switch only knows the values 32 through 8192 in powers of two. Any other
			/// value logs a warning.
			/// </summary>
			public int DrawDistance;

			public bool ParticleEffects;

			public bool AnisotropicFiltering;

			public EShaderQuality ShaderQuality;

			public ETorchQuality TorchQuality;

			public ESunShadowQuality SunShadowQuality;

			/// <summary>
			/// Reuses the shadow enum as a distance level, which SetShadowLevels maps to a shadow
			/// distance in world units.
			/// </summary>
			public ESunShadowQuality SunShadowDistance;

			public bool LightScattering;

			public bool DepthOfField;

			public bool AmbientOcclusion;

			public bool Bloom;

			public EAntiAliasingType AntiAliasing;

			public ERagdoll Ragdoll;

			public ETextureQuality TextureQuality;

			/// <summary>
			/// Example: High gives anisotropic filtering, scattering, ambient occlusion and bloom,
			/// but no depth of field. AA is None, and draw distance is 512.
			/// </summary>
			public SettingsCombination(EPreset preset)
			{
				AnisotropicFiltering = preset >= EPreset.Low;
				LightScattering = preset >= EPreset.Medium;
				DepthOfField = preset >= EPreset.VeryHigh;
				AmbientOcclusion = preset >= EPreset.Medium;
				Bloom = preset >= EPreset.Low;
				ParticleEffects = true;
				// Only VeryHigh and Maximum get SMAA. Every lower preset, including Custom, gets
				// no anti-aliasing.
				if (preset >= EPreset.VeryHigh)
				{
					AntiAliasing = EAntiAliasingType.SMAA;
				}
				else
				{
					AntiAliasing = EAntiAliasingType.None;
				}
				switch (preset)
				{
				// Custom and Medium both fall through to this branch and get the same middle
				// values.
				default:
					DrawDistance = 256;
					ShaderQuality = EShaderQuality.NormalsHeight;
					SunShadowQuality = ESunShadowQuality.VeryHigh;
					SunShadowDistance = ESunShadowQuality.High;
					Ragdoll = ERagdoll.Medium;
					TextureQuality = ETextureQuality.Medium;
					TorchQuality = ETorchQuality.Medium;
					break;
				case EPreset.Minimum:
					DrawDistance = 128;
					ShaderQuality = EShaderQuality.None;
					SunShadowQuality = ESunShadowQuality.Off;
					SunShadowDistance = ESunShadowQuality.Off;
					Ragdoll = ERagdoll.Minimum;
					TextureQuality = ETextureQuality.Minimum;
					TorchQuality = ETorchQuality.Low;
					break;
				case EPreset.VeryLow:
					DrawDistance = 128;
					ShaderQuality = EShaderQuality.Normals;
					SunShadowQuality = ESunShadowQuality.Low;
					SunShadowDistance = ESunShadowQuality.Low;
					Ragdoll = ERagdoll.VeryLow;
					TextureQuality = ETextureQuality.Minimum;
					TorchQuality = ETorchQuality.Low;
					break;
				case EPreset.Low:
					DrawDistance = 256;
					ShaderQuality = EShaderQuality.Normals;
					SunShadowQuality = ESunShadowQuality.Medium;
					SunShadowDistance = ESunShadowQuality.Medium;
					TorchQuality = ETorchQuality.Low;
					Ragdoll = ERagdoll.Low;
					TextureQuality = ETextureQuality.Low;
					break;
				case EPreset.High:
					DrawDistance = 512;
					ShaderQuality = EShaderQuality.NormalsHeight;
					SunShadowQuality = ESunShadowQuality.Maximum;
					SunShadowDistance = ESunShadowQuality.VeryHigh;
					Ragdoll = ERagdoll.Medium;
					TextureQuality = ETextureQuality.High;
					TorchQuality = ETorchQuality.High;
					break;
				case EPreset.VeryHigh:
					DrawDistance = 512;
					ShaderQuality = EShaderQuality.NormalsHeight;
					SunShadowQuality = ESunShadowQuality.Maximum;
					SunShadowDistance = ESunShadowQuality.VeryHigh;
					Ragdoll = ERagdoll.High;
					TextureQuality = ETextureQuality.Maximum;
					TorchQuality = ETorchQuality.High;
					break;
				case EPreset.Maximum:
					DrawDistance = 1024;
					ShaderQuality = EShaderQuality.NormalsHeight;
					SunShadowQuality = ESunShadowQuality.Maximum;
					SunShadowDistance = ESunShadowQuality.Maximum;
					Ragdoll = ERagdoll.High;
					TextureQuality = ETextureQuality.Maximum;
					TorchQuality = ETorchQuality.Maximum;
					break;
				}
			}

			/// <summary>
			/// Stored ints are cast straight to the enums with no range check, so the saved ints
			/// must use the enum values above.
			/// </summary>
			public void Import(SavedVariables.Variables variables)
			{
				TorchQuality = (ETorchQuality)variables.TorchQuality;
				DrawDistance = variables.DrawDistance;
				AmbientOcclusion = variables.AmbientOcclusion;
				Bloom = variables.Bloom;
				AnisotropicFiltering = variables.AnisotropicFiltering;
				ParticleEffects = variables.ParticleEffects;
				ShaderQuality = (EShaderQuality)variables.ShaderQuality;
				SunShadowDistance = (ESunShadowQuality)variables.SunShadowDistance;
				SunShadowQuality = (ESunShadowQuality)variables.SunShadowQuality;
				LightScattering = variables.LightScattering;
				AntiAliasing = variables.AntiAliasing;
				DepthOfField = variables.DepthOfField;
				Ragdoll = (ERagdoll)variables.Ragdoll;
				TextureQuality = (ETextureQuality)variables.TextureQuality;
			}

			/// <summary>
			/// Writes exactly the fields that Import reads, so Import after Export restores the
			/// same combination.
			/// </summary>
			public void Export(SavedVariables.Variables variables)
			{
				variables.TorchQuality = (int)TorchQuality;
				variables.AmbientOcclusion = AmbientOcclusion;
				variables.Bloom = Bloom;
				variables.ParticleEffects = ParticleEffects;
				variables.AnisotropicFiltering = AnisotropicFiltering;
				variables.ShaderQuality = (int)ShaderQuality;
				variables.SunShadowDistance = (int)SunShadowDistance;
				variables.SunShadowQuality = (int)SunShadowQuality;
				variables.LightScattering = LightScattering;
				variables.AntiAliasing = AntiAliasing;
				variables.DepthOfField = DepthOfField;
				variables.DrawDistance = DrawDistance;
				variables.Ragdoll = (int)Ragdoll;
				variables.TextureQuality = (int)TextureQuality;
			}
		}

		/// <summary>
		/// A static mutable struct field. Components assign its members in place, for example
		/// SettingsVideo.ActiveSettings.Bloom = value, and those changes persist because a field,
		/// not a copy, is assigned.
		/// </summary>
		public static SettingsCombination ActiveSettings;

		/// <summary>
		/// These screen and camera values live outside SettingsCombination. Reload fills them, the
		/// menu components edit them, and Apply saves them.
		/// </summary>
		public static bool FullScreen;

		public static Vector2Int ScreenResolution;

		public static int VSync;

		public static int FieldOfView;

		public TMP_Dropdown UIScale;

		public PipDropdown TextureQualityUI;

		/// <summary>
		/// Ratios in the same order as the UIScale dropdown options, so a dropdown index maps
		/// straight to a ratio. It starts as {100} until SetActive rebuilds it.
		/// </summary>
		private List<int> lastUIRatios = new List<int> { 100 };

		/// <summary>
		/// Re-syncs the texture dropdown each frame, so a change to ActiveSettings made elsewhere
		/// shows up in the menu.
		/// </summary>
		private void Update()
		{
			if (TextureQualityUI.value != (int)ActiveSettings.TextureQuality)
			{
				TextureQualityUI.value = (int)ActiveSettings.TextureQuality;
			}
		}

		/// <summary>
		/// Changes only the in-memory value. It is written to SavedVariables when Apply calls
		/// Export.
		/// </summary>
		public void SetTextureQuality(int idx)
		{
			ActiveSettings.TextureQuality = (ETextureQuality)idx;
		}

		/// <summary>
		/// Unlike the other video options, the UI scale takes effect and is saved at once, without
		/// waiting for Apply.
		/// </summary>
		public void OnSetUIScale(int index)
		{
			SavedVariables.Get.UIScalingRatio = lastUIRatios[index];
			UIScaling.Set(lastUIRatios[index]);
			SavedVariables.Get.Serialize();
		}

		/// <summary>
		/// Deactivating only hides the object. Activating also reloads the saved settings, which
		/// drops unapplied edits, and rebuilds the UI scale options.
		/// </summary>
		public void SetActive(bool state)
		{
			if (base.gameObject.activeSelf != state)
			{
				base.gameObject.SetActive(state);
			}
			if (!state)
			{
				return;
			}
			Reload();
			UIScaling.AfterResolutionChange(Screen.width, Screen.height);
			int uIScalingResolved = SavedVariables.Get.UIScalingResolved;
			List<string> ratioLabels = new List<string>(10);
			lastUIRatios.Clear();
			float widthFactor = Screen.width / 1024f;
			float heightFactor = Screen.height / 720f;
			// Example: at 1920x1080 the factors are 1.875 and 1.5, so ratioMax is 150. A screen
			// smaller than 1024x720 still gets at least 100.
			int ratioMax = Math.Max(100, Mathf.RoundToInt(Mathf.Min(widthFactor, heightFactor) * 100f));
			int value = 2;
			for (int i = 0; i < UIScaling.RATIOS.Length; i++)
			{
				int ratio = UIScaling.RATIOS[i];
				// Only ratios up to ratioMax are offered. If none matches the resolved ratio, the
				// dropdown shows entry 2.
				if (ratioMax >= ratio)
				{
					if (ratio == uIScalingResolved)
					{
						value = i;
					}
					ratioLabels.Add(Locale.GetTranslation($"settingsmenu.gameplaymenu.gameplaytab.ratio{ratio}"));
					lastUIRatios.Add(ratio);
				}
			}
			UIScale.ClearOptions();
			UIScale.AddOptions(ratioLabels);
			UIScale.SetValueWithoutNotify(value);
		}

		public void Clear()
		{
			// Destroys the whole GameObject this component sits on, not just the component.
			UnityEngine.Object.Destroy(base.gameObject);
		}

		public void InstanceApply()
		{
			Apply();
		}

		/// <summary>
		/// Fullscreen comes from the current window state rather than the saved value, and that
		/// state is written into the loaded variables.
		/// </summary>
		public static void Reload()
		{
			SavedVariables.Variables variables = SavedVariables.Reload();
			variables.FullScreen = (FullScreen = Screen.fullScreen);
			ScreenResolution.x = variables.ResolutionX;
			ScreenResolution.y = variables.ResolutionY;
			VSync = variables.VSync;
			FieldOfView = variables.FieldOfView;
			ActiveSettings.Import(variables);
		}

		public static void ApplyResolution()
		{
			SavedVariables.Variables variables = SavedVariables.Get;
			RefreshRate refreshRate = default(RefreshRate);
			// The saved refresh rate is used as a whole number of hertz, for example 144 becomes
			// 144/1.
			refreshRate.numerator = (uint)variables.RefreshRate;
			refreshRate.denominator = 1u;
			RefreshRate refreshRate2 = refreshRate;
			// In fullscreen the chosen resolution is used. In windowed mode the current window
			// size is kept and only the mode and refresh rate change.
			if (FullScreen)
			{
				Screen.SetResolution(ScreenResolution.x, ScreenResolution.y, FullScreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, refreshRate2);
				UIScaling.AfterResolutionChange(ScreenResolution.x, ScreenResolution.y);
			}
			else
			{
				Screen.SetResolution(Screen.width, Screen.height, FullScreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, refreshRate2);
				UIScaling.AfterResolutionChange(Screen.width, Screen.height);
			}
		}

		/// <summary>
		/// Needs a Camera.main that has a CinemachineVirtualCamera and a PostProcessLayer.
		/// Scattering, the post-process volume and the sky are each optional.
		/// </summary>
		public static void Apply()
		{
			Camera main = Camera.main;
			SavedVariables.Variables variables = SavedVariables.Get;
			// The previous resolution is read before it is overwritten, so UIScaling below
			// receives both the old and the new size.
			int resolutionX = variables.ResolutionX;
			int resolutionY = variables.ResolutionY;
			variables.FullScreen = FullScreen;
			variables.ResolutionX = ScreenResolution.x;
			variables.ResolutionY = ScreenResolution.y;
			variables.VSync = VSync;
			variables.FieldOfView = FieldOfView;
			ActiveSettings.Export(variables);
			float globalDensity;
			// Chooses the scattering fog density for the draw distance: nearer distances get
			// denser fog.
			switch (variables.DrawDistance)
			{
			default:
				Log.WriteWarning("Unexpected draw distance: {0}", variables.DrawDistance);
				globalDensity = 0.0035f;
				break;
			case 32:
			case 64:
			case 128:
				globalDensity = 0.005f;
				break;
			case 256:
				globalDensity = 0.0035f;
				break;
			case 512:
				globalDensity = 0.0025f;
				break;
			case 1024:
			case 2048:
			case 4096:
			case 8192:
				globalDensity = 0.002f;
				break;
			}
			// The far plane is about 1.817 times the draw distance, for example 256 gives roughly
			// 465.
			main.farClipPlane = Math.Sqrt(1.1f * variables.DrawDistance * variables.DrawDistance * 3f);
			QualitySettings.anisotropicFiltering = (ActiveSettings.AnisotropicFiltering ? AnisotropicFiltering.Enable : AnisotropicFiltering.Disable);
			ApplyResolution();
			UIScaling.AfterResolutionChange(resolutionX, resolutionY, variables.ResolutionX, variables.ResolutionY);
			// Saved before shaders and post-processing are touched, so the stored values are
			// written even if a later step fails.
			variables.Serialize();
			SetShaderQuality(ActiveSettings.ShaderQuality);
			SetShadowLevels(ActiveSettings.SunShadowDistance, ActiveSettings.SunShadowQuality);
			SetTorchQuality(ActiveSettings.TorchQuality);
			// In the main menu VSync is forced to at least 1, while in game the chosen value,
			// including 0, is used.
			QualitySettings.vSyncCount = (GameSceneManager.IsMainMenuLoaded ? Math.Max(1, VSync) : VSync);
			main.fieldOfView = FieldOfView;
			// The virtual camera lens gets the same field of view, with fixed remaining values
			// that do not follow the draw distance.
			main.GetComponent<CinemachineVirtualCamera>().m_Lens = new LensSettings(FieldOfView, 1f, 0.1f, 1800f, 0f);
			TOD_Scattering scattering = main.GetComponent<TOD_Scattering>();
			if (scattering != null)
			{
				scattering.enabled = ActiveSettings.LightScattering;
				scattering.GlobalDensity = globalDensity;
			}
			// The shader keyword follows the setting even when the camera has no TOD_Scattering
			// component.
			if (ActiveSettings.LightScattering)
			{
				Shader.EnableKeyword("_PipScatter");
			}
			else
			{
				Shader.DisableKeyword("_PipScatter");
			}
			Transform parent = main.transform.parent;
			if (parent != null)
			{
				PostProcessVolume volume = parent.GetComponentInChildren<PostProcessVolume>();
				if (volume != null)
				{
					PostProcessProfile profile = volume.profile;
					AmbientOcclusion ambientOcclusion = profile.GetSetting<AmbientOcclusion>();
					ambientOcclusion.enabled.Override(ActiveSettings.AmbientOcclusion);
					ambientOcclusion.intensity.Override(GameManager.Instance.ClientSettings.AdvancedVideo.AmbientOcclusionIntensity);
					// Auto exposure is always disabled, whatever the other settings are.
					profile.GetSetting<AutoExposure>().enabled.Override(false);
					Bloom bloom = profile.GetSetting<Bloom>();
					bloom.enabled.Override(ActiveSettings.Bloom);
					bloom.intensity.Override(GameManager.Instance.ClientSettings.AdvancedVideo.BloomIntensity);
					profile.GetSetting<DepthOfField>().enabled.Override(ActiveSettings.DepthOfField);
					PostProcessLayer postProcessLayer = main.GetComponent<PostProcessLayer>();
					// FXAA and its aliases use full-quality FXAA, and SMAA or TAA (both 2) use
					// high-quality SMAA.
					if (ActiveSettings.AntiAliasing == EAntiAliasingType.FXAA)
					{
						postProcessLayer.antialiasingMode = PostProcessLayer.Antialiasing.FastApproximateAntialiasing;
						postProcessLayer.fastApproximateAntialiasing.fastMode = false;
					}
					else if (ActiveSettings.AntiAliasing == EAntiAliasingType.SMAA)
					{
						postProcessLayer.antialiasingMode = PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing;
						postProcessLayer.subpixelMorphologicalAntialiasing.quality = SubpixelMorphologicalAntialiasing.Quality.High;
					}
					else
					{
						postProcessLayer.antialiasingMode = PostProcessLayer.Antialiasing.None;
					}
				}
			}
			// Falls back to a scene search when TOD_Sky.Instance is not set.
			TOD_Sky sky = TOD_Sky.Instance;
			if (sky == null)
			{
				sky = UnityEngine.Object.FindObjectOfType<TOD_Sky>();
			}
			if (sky != null)
			{
				// Keeps the sky just inside the far plane, for example 465 gives a scale of 460.
				sky.transform.localScale = Vector3.one * (main.farClipPlane - 5f);
				GraphicsSettings.SetShaderMode(BuiltinShaderType.DeferredReflections, BuiltinShaderMode.Disabled);
				sky.Reflection.Mode = TOD_ReflectionType.None;
			}
		}

		/// <summary>
		/// Sets the global shadow distance from one level and the bias, cascades, resolution and
		/// shadow type from the other.
		/// </summary>
		private static void SetShadowLevels(ESunShadowQuality distanceLevel, ESunShadowQuality qualityLevel)
		{
			// If either level is Off, both are forced to Off, so the distance and quality switches
			// below use their Off branches.
			if (distanceLevel == ESunShadowQuality.Off || qualityLevel == ESunShadowQuality.Off)
			{
				distanceLevel = (qualityLevel = ESunShadowQuality.Off);
				Shader.EnableKeyword("PIP_NO_SUN_SHADOW");
			}
			else
			{
				Shader.DisableKeyword("PIP_NO_SUN_SHADOW");
			}
			switch (distanceLevel)
			{
			case ESunShadowQuality.Maximum:
				QualitySettings.shadowDistance = 445f;
				break;
			case ESunShadowQuality.VeryHigh:
				QualitySettings.shadowDistance = 356f;
				break;
			case ESunShadowQuality.High:
				QualitySettings.shadowDistance = 220f;
				break;
			case ESunShadowQuality.Medium:
				QualitySettings.shadowDistance = 136f;
				break;
			case ESunShadowQuality.Low:
				QualitySettings.shadowDistance = 84f;
				break;
			case ESunShadowQuality.VeryLow:
				QualitySettings.shadowDistance = 52f;
				break;
			case ESunShadowQuality.Off:
				// Even with shadows off, the distance is set to 32 rather than 0.
				QualitySettings.shadowDistance = 32f;
				break;
			}
			// The top three levels use 4 cascades and soft shadows. Medium and Low use 2 cascades
			// with hard shadows, and VeryLow and Off use none.
			switch (qualityLevel)
			{
			case ESunShadowQuality.Maximum:
				SetBias(0.1f);
				SetCascades(0.056f, 0.1459f, 0.38f);
				TimeManager.SetShadowResolution(LightShadowResolution.VeryHigh);
				TimeManager.SetShadows(LightShadows.Soft);
				break;
			case ESunShadowQuality.VeryHigh:
				SetBias(0.15f);
				SetCascades(0.056f, 0.1459f, 0.38f);
				TimeManager.SetShadowResolution(LightShadowResolution.High);
				TimeManager.SetShadows(LightShadows.Soft);
				break;
			case ESunShadowQuality.High:
				SetBias(0.2f);
				SetCascades(0.056f, 0.1459f, 0.38f);
				TimeManager.SetShadowResolution(LightShadowResolution.Medium);
				TimeManager.SetShadows(LightShadows.Soft);
				break;
			case ESunShadowQuality.Medium:
				SetBias(0.1f);
				SetCascades(0.38f);
				TimeManager.SetShadowResolution(LightShadowResolution.Medium);
				TimeManager.SetShadows(LightShadows.Hard);
				break;
			case ESunShadowQuality.Low:
				SetBias(0.1f);
				SetCascades(0.38f);
				TimeManager.SetShadowResolution(LightShadowResolution.Low);
				TimeManager.SetShadows(LightShadows.Hard);
				break;
			case ESunShadowQuality.VeryLow:
				SetBias(0.1f);
				SetCascades();
				TimeManager.SetShadowResolution(LightShadowResolution.Low);
				TimeManager.SetShadows(LightShadows.Hard);
				break;
			case ESunShadowQuality.Off:
				SetBias(0.1f);
				SetCascades();
				TimeManager.SetShadowResolution(LightShadowResolution.Low);
				TimeManager.SetShadows(LightShadows.None);
				break;
			}
		}

		/// <summary>
		/// Maximum enables both keywords, High enables only full resolution, and Medium and Low
		/// disable both.
		/// </summary>
		private static void SetTorchQuality(ETorchQuality level)
		{
			Helper.SetShaderKeyword("PIP_FULL_BRDF", level == ETorchQuality.Maximum);
			Helper.SetShaderKeyword("PIP_FULL_RES", level <= ETorchQuality.High);
		}

		/// <summary>
		/// None disables normals and heights, Normals enables only normals, and NormalsHeight
		/// enables both.
		/// </summary>
		private static void SetShaderQuality(EShaderQuality level)
		{
			ShaderFeatures.SetNormals(level != EShaderQuality.None);
			ShaderFeatures.SetHeights(level == EShaderQuality.NormalsHeight);
		}

		private static void SetBias(float bias)
		{
			TimeManager.SetShadowBias(bias);
		}

		/// <summary>
		/// The overloads pick the cascade count: no split sets 0, one split sets 2, and three
		/// splits set 4 cascades.
		/// </summary>
		private static void SetCascades()
		{
			QualitySettings.shadowCascades = 0;
		}

		private static void SetCascades(float split)
		{
			QualitySettings.shadowCascades = 2;
			QualitySettings.shadowCascade2Split = split;
		}

		private static void SetCascades(float firstSplit, float secondSplit, float thirdSplit)
		{
			QualitySettings.shadowCascades = 4;
			QualitySettings.shadowCascade4Split = new Vector3(firstSplit, secondSplit, thirdSplit);
		}
	}
}
