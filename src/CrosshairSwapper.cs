/*
 * Switches the on-screen reticle texture to match what the player is aiming at, and keeps its size
 * and filtering in step with the UI scale. StartLoad reads the five reticle images on a worker
 * thread and signals an event when done. The first Start after that waits on the event and decodes
 * the images into shared static textures. Other code writes HitType and calls SetCrosshairScale,
 * and Update applies those values only when they differ from what was last applied.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ModLoader;
using Welremex;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class CrosshairSwapper : MonoBehaviour
{
    public static Texture2D ReticleBanner;
    public static Texture2D ReticleDefault;
    public static Texture2D ReticleJob;
    public static Texture2D ReticleProximity;
    public static Texture2D ReticleNPC;
    /// <summary>
    /// Side length in pixels used until the banner reticle loads; after that, the banner's width is
    /// used.
    /// </summary>
    private static int ReticleSize = 20;
    private static int DesiredCrosshairScale = 100;
    /// <summary>
    /// Created by StartLoad and set when the reads end, even after an error. It becomes null once a
    /// Start has consumed it, so later instances reuse the loaded statics.
    /// </summary>
    private static AutoResetEvent SetupJobComplete;
    private static byte[] fileBanner;
    private static byte[] fileDefault;
    private static byte[] fileJob;
    private static byte[] fileProximity;
    private static byte[] fileNPC;

    [System.Flags]
    public enum EHitType
    {
        None = 0,
        HitsBlock = 1,
        HitsInteractive = 2,
        HitsBanner = 4,
        HitsNPC = 8
    }

    public static void StartLoad ()
    {
        SetupJobComplete = new AutoResetEvent(false);
        Task.Run(() =>
        {
            try
            {
                fileBanner = File.ReadAllBytes("gamedata/textures/reticlebanner.png");
                fileDefault = File.ReadAllBytes("gamedata/textures/reticledefault.png");
                fileJob = File.ReadAllBytes("gamedata/textures/reticlejob.png");
                fileProximity = File.ReadAllBytes("gamedata/textures/reticleproximity.png");
                fileNPC = File.ReadAllBytes("gamedata/textures/reticlenpc.png");
            }
            catch(System.Exception ex)
            {
                Log.WriteException("Exception loading reticles:", ex);
            }
            finally
            {
                SetupJobComplete.Set();
            }
        });
        UIScaling.OnApplyScaling.AddCallback(OnScalingChange, new ModLoader.ModCallbackDescription("Set crosshair filtering"));
    }
    private static void OnScalingChange (int newUIScale)
    {
        if (Instance != null)
        {
            // A value of -1 never matches a real percentage, so the next Update reapplies the
            // scale and recomputes filtering for the new UI scale.
            Instance.appliedCrosshairScale = -1;
        }
    }

    private int appliedCrosshairScale = -1;
    private RawImage img;
    private static CrosshairSwapper Instance;
    public static EHitType HitType;
    private static EHitType HitTypeLast;
    /// <summary>
    /// Takes a percentage, which is only stored here and is applied by the next Update.
    /// </summary>
    public static void SetCrosshairScale(int scale)
    {
        DesiredCrosshairScale = scale;
    }

    private void Start ()
    {
        Instance = this;
        appliedCrosshairScale = DesiredCrosshairScale = SavedVariables.Get.CrosshairScale;
        GetComponentInParent<UIScaling>().SetSecondaryScale(appliedCrosshairScale * 0.01f);
        HitType = EHitType.None;
        if (SetupJobComplete != null)
        {
            // Blocks until the file reads finish, then builds the textures here on the main
            // thread, where Unity texture creation belongs.
            SetupJobComplete.WaitOne();
            SetupJobComplete.Dispose();
            SetupJobComplete = null;
            ReticleBanner = LoadTexture(ref fileBanner);
            ReticleDefault = LoadTexture(ref fileDefault);
            ReticleJob = LoadTexture(ref fileJob);
            ReticleProximity = LoadTexture(ref fileProximity);
            ReticleNPC = LoadTexture(ref fileNPC);
            OnCrosshairSizeChanged();
            // Runs after the textures exist; the RectTransform below is sized from this value.
            ReticleSize = ReticleBanner.width;
        }
        var rt = GetComponent<RectTransform>();
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ReticleSize);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ReticleSize);
        img = GetComponent<RawImage>();
        img.texture = ReticleDefault;
    }

    private void OnCrosshairSizeChanged()
    {
        if (ReticleBanner != null)
        {
            float scaleFactor = GetComponentInParent<UIScaling>().GetScaleFactor();
            // Whole-number scales keep pixel-exact point filtering and other scales blend. A scale
            // of 2.0 gives Point, while 1.5 differs from its rounded value 2 by 0.5 and gives
            // Bilinear.
            var nonIntScaled = Mathf.Abs(scaleFactor - Mathf.RoundToInt(scaleFactor)) > 0.01f ? FilterMode.Bilinear : FilterMode.Point;
            ReticleBanner.filterMode = nonIntScaled;
            ReticleDefault.filterMode = nonIntScaled;
            ReticleJob.filterMode = nonIntScaled;
            ReticleProximity.filterMode = nonIntScaled;
            ReticleNPC.filterMode = nonIntScaled;
        }
    }

    /// <summary>
    /// Decodes PNG bytes into a texture that resizes from its 1x1 start. It then nulls the caller's
    /// array through ref so the raw bytes can be collected.
    /// </summary>
    internal static Texture2D LoadTexture (ref byte[] bytes)
    {
        var tex = new Texture2D(1, 1);
        tex.LoadImage(bytes);
        bytes = null;
        return tex;
    }

    void Update()
    {
        // With the adaptive option off, the reticle stays on the default image.
        if (!(SavedVariables.Get.UseAdaptiveCrosshair))
            HitType = EHitType.None;
        if (DesiredCrosshairScale != appliedCrosshairScale)
        {
            appliedCrosshairScale = DesiredCrosshairScale;
            // A percentage of 150 becomes a secondary scale of 1.5.
            GetComponentInParent<UIScaling>().SetSecondaryScale(appliedCrosshairScale * 0.01f);
            OnCrosshairSizeChanged();
        }

        if (HitTypeLast != HitType)
        {
            // The checks run in priority order when several flags are set. HitsBlock|HitsNPC (9)
            // shows the NPC reticle, and any value that includes HitsBanner shows the banner.
            if ((HitType & EHitType.HitsBanner) != 0)
            {
                img.texture = ReticleBanner;
            }
            else if ((HitType & EHitType.HitsInteractive) != 0)
            {
                img.texture = ReticleJob;
            }
            else if ((HitType & EHitType.HitsNPC) != 0)
            {
                img.texture = ReticleNPC;
            }
            else if ((HitType & EHitType.HitsBlock) != 0)
            {
                img.texture = ReticleProximity;
            }
            else
            {
                img.texture = ReticleDefault;
            }
            HitTypeLast = HitType;
        }
    }
}
