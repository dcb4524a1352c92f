/*
 * Holds the client's settings, loaded lazily from a JSON file and written back with Serialize. Get
 * returns the cached Variables, or calls Reload to deserialize the file. Reload carries over the
 * in-memory LocaleVersion and VolumeVersion counters and applies the resolved UI scale. Fields
 * carry DefaultValue attributes, and JsonIgnore members are never written. After parsing,
 * PostParse turns a -1 resolution into the main display's system size and switches to fullscreen.
 */
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Welremex;
using Welremex.UI;
using Shared.Options;
using Welremex.UI.SettingsMenu;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Application = UnityEngine.Application;

public static class SavedVariables
{
	private const string SAVE_PATH = "gamedata/savegames/client.json";

	/// <summary>
	/// Stays null until the first Get or Reload.
	/// </summary>
	private static Variables _Instance;

	public static Variables Get
	{
		get
		{
			return _Instance ?? Reload();
		}
	}

	public static Variables Reload()
	{
		Variables v = JSONHelper.Deserialize<Variables>(SAVE_PATH);
		// These counters are JsonIgnore, so they live only in memory. A reload keeps their current
		// values, and the first load starts them at 5.
		v.LocaleVersion = _Instance?.LocaleVersion ?? 5;
		v.VolumeVersion = _Instance?.VolumeVersion ?? 5;
		_Instance = v;
		// Reading UIScalingResolved here can pick and store a ratio the first time, which changes
		// UIScalingRatio and the setup flag.
		UIScaling.Set(v.UIScalingResolved);
		return _Instance;
	}

	/// <summary>
	/// Holds the single-player hosting settings plus one entry per world, keyed by string.
	/// </summary>
	public class SavedHostingCollection
	{
		public HostingSettingsData Singleplayer;
		public Dictionary<string, HostingSettingsData> Worlds;
	}

    public class Variables
    {

        public SavedHostingCollection SavedHostingSettings;
        
        // UI
        [DefaultValue(0.7f)]
        public float ChatboxManualOpenAlpha;
        [DefaultValue(0.35f)]
        public float ChatboxAutoOpenAlpha;
        [DefaultValue(256)]
        public int ChatboxCapacity;
        [DefaultValue(2)]
        public int TorchLightJobsPerCore;
        [DefaultValue(2f)]
        public float TorchLightingDirectionality;
        [DefaultValue(0)]
        public int TextureQuality;
        [DefaultValue(1)]
        public int TorchQuality;
        [DefaultValue(100)]
        public int CrosshairScale;
        [DefaultValue(100)]
        public int UIScalingRatio;
        [DefaultValue(false)]
        public bool UIScalingInitialSetupDone;
        [DefaultValue(true)]
        public bool UseAdaptiveCrosshair;
        [DefaultValue(false)]
        public bool PermanentBlockHighlight;
        [DefaultValue(false)]
        public bool EnableAdvancedFunctionKeys;
        [DefaultValue(false)]
        public bool ShowSensitiveDataMode;
        // Performance
        [DefaultValue(true)]
        public bool ParticleEffects;
        [DefaultValue(true)]
        public bool AnisotropicFiltering;
        // Video
        [DefaultValue(true)]
        public bool FullScreen;
        /// <summary>
        /// -1 in either dimension means unset; PostParse replaces both.
        /// </summary>
        [DefaultValue(-1)]
        public int ResolutionX;
        [DefaultValue(-1)]
        public int ResolutionY;
        [DefaultValue(240)]
        public int RefreshRate;
        [DefaultValue(0)]
        public int ShaderQuality;
        [DefaultValue(0)]
        public int SunShadowDistance;
        [DefaultValue(0)]
        public int SunShadowQuality;
        [DefaultValue(1)]
        public int VSync;
        [DefaultValue(70)]
        public int FieldOfView;
        [DefaultValue(true)]
        public bool LightScattering;
        [DefaultValue(true)]
        public bool AmbientOcclusion;
        [DefaultValue(true)]
        public bool Bloom;
        [DefaultValue(false)]
        public bool DepthOfField;
        [DefaultValue(SettingsVideo.EAntiAliasingType.None)]
        public SettingsVideo.EAntiAliasingType AntiAliasing;
        //Controls
        [DefaultValue(0.5f)]
        public float MouseSensitivity;
        //1f is the default value for the new controller support
        [DefaultValue(1f)]
        public float GamepadSensitivity;
        [DefaultValue(0.03f)]
        public float MouseSmoothing;
        [DefaultValue(false)]
        public bool MouseInvertY;
        [DefaultValue(false)]
        public bool MouseSwapActions;
        //Audio 
        [DefaultValue(0.0f)]
        public float MasterVolume;
        [DefaultValue(0.0f)]
        public float EffectsVolume;
        [DefaultValue(0.0f)]
        public float AmbientVolume;
        [DefaultValue(0.0f)]
        public float TorchVolume;
        [DefaultValue(0.0f)]
        public float MenuVolume;

        [DefaultValue("en-US")]
        public string Localization;

        [DefaultValue(2d)]
        public double VoxelSelectionShowTime;
        [DefaultValue(32)]
        public int TorchClosePassOptimizationCount;
        [DefaultValue(15)]
        public int TorchUpdatesPerFrameMax;
        [DefaultValue(0.5f)]
        public float AutoClimbStepSize;
        [DefaultValue(16)]
        public int AnimationFPS;
        [DefaultValue(2)]
        public int Ragdoll;
        [DefaultValue(512)]
        public int DrawDistance;
        [DefaultValue(0.7f)]
        public float TorchDimmingEffectStrength;

        [DefaultValue(10000000)]
        public int DetailRenderCount;
        /// <summary>
        /// Any negative value means the distance comes from SunShadowDistance (see
        /// ResolveDetailShadowDistance).
        /// </summary>
        [DefaultValue(-1)]
        public int DetailShadowDistance2;

        // local only values

        [Newtonsoft.Json.JsonIgnore]
        public float? TorchDimmingEffectStrengthChanged;

        // versions
        [Newtonsoft.Json.JsonIgnore]
        public int VolumeVersion;

        [Newtonsoft.Json.JsonIgnore]
        public int LocaleVersion;

        [Newtonsoft.Json.JsonIgnore]
        public int UIScalingResolved
        {
            // Runs the auto-pick once, and only if the ratio is still the default 100. The flag is
            // set first, so a later Serialize keeps the choice.
            get
            {
                if (!UIScalingInitialSetupDone)
                {
                    UIScalingInitialSetupDone = true;
                    if (UIScalingRatio == 100)
                    {
                        var x = Screen.width / 1024f;
                        var y = Screen.height / 720f;
                        var ratio = Mathf.Min(x, y) * 100f;
                        // Above 100 the ratio is lowered by 40 but not below 100. At 1920x1080, x
                        // is 1.875 and y is 1.5, so the raw ratio of 150 becomes 110. At 800x600
                        // the raw ratio of 78.125 stays and rounds to 78.
                        var ratioTweaked = ratio > 100f ? Mathf.Max(100f, ratio - 40f) : ratio;
                        var ratioInt = Mathf.RoundToInt(ratioTweaked);
                        // Picks the last entry of UIScaling.RATIOS that is no larger than the
                        // rounded ratio.
                        var currentRatio = UIScaling.RATIOS.Where(i => i <= ratioInt).Last();
                        Welremex.Log.Write($"Choose UI Scaling ratio {currentRatio} for screen {Screen.width} x {Screen.height} (raw ratio: {ratio}, tweaked: {ratioInt})");
                        UIScalingRatio = currentRatio;
                    }
                }
                return UIScalingRatio;
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public float ResolveDetailShadowDistance {
            get {
                // An explicit non-negative distance overrides the quality table.
                if (DetailShadowDistance2 >= 0) { return DetailShadowDistance2; }
                // SunShadowDistance is read as an ESunShadowQuality level; Off and any unlisted
                // value give 0.
                switch ((SettingsVideo.ESunShadowQuality) SunShadowDistance)
                {
                    case SettingsVideo.ESunShadowQuality.Maximum:
                        return 150f;
                    case SettingsVideo.ESunShadowQuality.VeryHigh:
                        return 120f;
                    case SettingsVideo.ESunShadowQuality.High:
                        return 85f;
                    case SettingsVideo.ESunShadowQuality.Medium:
                        return 48f;
                    case SettingsVideo.ESunShadowQuality.Low:
                        return 32f;
                    case SettingsVideo.ESunShadowQuality.VeryLow:
                        return 24f;
                    case SettingsVideo.ESunShadowQuality.Off:
                    default:
                        return 0f;
                }
            }
        }

        public GameManager.ClientSettingsData.AdvancedVideoSettings.TextureQualityDescription GetTextureQuality()
        {
            return GameManager.Instance.ClientSettings.AdvancedVideo.TextureQualities[this.TextureQuality];
        }

        public bool AreAdvancedFunctionKeysEnabled()
        {
            // Always true in the editor and in debug builds, whatever the saved flag says.
            return this.EnableAdvancedFunctionKeys || Application.isEditor || Debug.isDebugBuild;
        }

        /// <summary>
        /// Called by Newtonsoft after the fields are filled from JSON.
        /// </summary>
        [OnDeserialized]
        internal void PostParse(StreamingContext context)
        {
            if (ResolutionX == -1 || ResolutionY == -1)
            {
                ResolutionX = Display.main.systemWidth;
                ResolutionY = Display.main.systemHeight;
                Welremex.Log.Write("Set resolution to {0} x {1} (was -1, this is \"SystemWidth/Height\"", ResolutionX, ResolutionY);
                FullScreen = true;
            }
        }

        public void Serialize()
        {
            // Writes to the same path Reload reads from, using a writer named for pretty-printing
            // with defaults written out.
            JSONHelper.Serialize(SAVE_PATH, this, JSONHelper.DefaultSerializerPrettyPrintWriteDefaults);
        }
    }
}
