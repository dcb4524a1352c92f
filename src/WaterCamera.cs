/*
 * A camera component that, each LateUpdate, pushes server-provided water settings into three
 * materials when their version changes. It also checks the blocks around the camera's near plane
 * for water, rebuilds a command buffer that renders water normals and depth into temporary
 * targets, and draws a quad with either the above-water or under-water copy of ResolveMaterial.
 * Start must run first, because it finds the camera and makes those copies. The first
 * SetupWaterDrawing call also attaches a buffer to the TOD_Sky light that binds its shadow map
 * globally. The buffer from GetLightsBuffer is attached by LateUpdate.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

public class WaterCamera : MonoBehaviour
{
    private Camera mainCamera;
    public Mesh QuadMesh;
    public Material ResolveMaterial;
    public Material UsedMaterialAboveWater;
    public Material UsedMaterialUnderWater;
    /// <summary>
    /// Keeps LateUpdate from adding lightsRender to the camera twice, and tells Dispose whether
    /// there is anything to remove.
    /// </summary>
    private bool lightsRenderAdded = false;
    public CommandBuffer lightsRender;
    public CommandBuffer waterCamSetup;
    public CommandBuffer lightShadowYoinker;

    public void Start()
    {
        lightsRenderAdded = false;
        mainCamera = this.transform.GetComponent<Camera>();
        // The two copies differ only in the _PIP_UNDERWATER keyword, so choosing between them
        // needs no keyword change per frame.
        UsedMaterialAboveWater = new Material(ResolveMaterial);
        UsedMaterialAboveWater.DisableKeyword("_PIP_UNDERWATER");
        UsedMaterialUnderWater = new Material(ResolveMaterial);
        UsedMaterialUnderWater.EnableKeyword("_PIP_UNDERWATER");
    }

    /// <summary>
    /// LateUpdate attaches lightsRender once this has made it, and never rebuilds it.
    /// </summary>
    public CommandBuffer GetLightsBuffer()
    {
        if (lightsRender == null)
        {
            // Later calls clear and re-record the same buffer instead of creating a new one, so
            // the instance already attached to the camera stays current.
            lightsRender = new CommandBuffer();
            lightsRender.name = "WaterLights";
        }
        else
        {
            lightsRender.Clear();
        }

        int RTID = Shader.PropertyToID("_WaterCamEmissive");
        int lightDenominator;
        // TorchQuality 0 or 1 gives full resolution, 2 half and 3 quarter; any other value gives
        // full. At 1920x1080, quality 3 gives a 480x270 target, using integer division.
        switch (SavedVariables.Get.TorchQuality)
        {
            case 0: lightDenominator = 1; break;
            case 1: lightDenominator = 1; break;
            case 2: lightDenominator = 2; break;
            case 3: lightDenominator = 4; break;
            default: lightDenominator = 1; break;
        }
        int denominator = lightDenominator;
        lightsRender.GetTemporaryRT(RTID, Screen.width / denominator, Screen.height / denominator, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
        lightsRender.SetRenderTarget(RTID);
        // Clears color to black and leaves depth untouched.
        lightsRender.ClearRenderTarget(false, true, Color.black);
        return lightsRender;
    }

    private static Color GetColor(float[] array)
    {
        // Fewer than four components log an error and give grey; components beyond four are
        // ignored.
        if (array == null || array.Length < 4)
        {
            Welremex.Log.WriteError("Missing/incorrect format color in serverperclient.json");
            return Color.grey;
        }
        return new Color(array[0], array[1], array[2], array[3]);
    }

    /// <summary>
    /// Starts at 0, so the settings push runs only once the server version differs from 0.
    /// </summary>
    int settingsVersion = 0;

    public void LateUpdate()
    {
        // Does nothing until the root chunk renderer exists.
        if (WorldRenderer.RootChunkRendererObject == null)
        {
            return;
        }

        // Water settings are pushed only when the server settings version changes. ResolveMaterial
        // and the two copies made in Start all receive these values.
        if (ServerProvidedSettings.Instance.VERSION != settingsVersion)
        {
            var settings = ServerProvidedSettings.Instance;
            settingsVersion = settings.VERSION;
            foreach (var mat in new[] { ResolveMaterial, UsedMaterialAboveWater, UsedMaterialUnderWater })
            {
                mat.SetFloat("_Foam_Amount", settings.Water.FoamAmount);
                mat.SetFloat("_Deep_Water", settings.Water.DeepWater);
                mat.SetFloat("_Foam_Speed", settings.Water.FoamSpeed);
                mat.SetFloat("_Foam_Scale", settings.Water.FoamScale);
                mat.SetFloat("_Foam_Cutoff", settings.Water.FoamCutoff);
                mat.SetColor("_Foam_Color", GetColor(settings.Water.FoamColor));
                mat.SetFloat("_Ripple_Speed", settings.Water.RippleSpeed);
                mat.SetFloat("_Ripple_Scale", settings.Water.RippleScale);
                mat.SetFloat("_Ripple_Dissolve", settings.Water.RippleDissolve);
                mat.SetColor("_Ripple_Specular", GetColor(settings.Water.RippleSpecular));
                mat.SetColor("_Ripple_Color", GetColor(settings.Water.RippleColor));
                mat.SetColor("_Water_Color", GetColor(settings.Water.WaterColor));
                mat.SetFloat("_Water_Alpha_Start", settings.Water.WaterAlphaStart);
                mat.SetColor("_Water_SpecColor", GetColor(settings.Water.WaterSpecularColor));
                mat.SetFloat("_WaterOneMinusReflectivity", settings.Water.WaterOneMinusReflectivity);
                mat.SetFloat("_WaterSmoothness", settings.Water.WaterSmoothness);
                mat.SetColor("_Deep_Water_Color", GetColor(settings.Water.DeepWaterColor));
            }
        }

        bool underwater = false;

        if(GameManager.WorldContext.World != null)
        {
            // Builds a cube extending nearClipPlane from the camera along each axis and converts
            // both corners through FloatingOrigin.FakeToReal. Every block in between is then
            // scanned, and any water block counts as underwater. With a near plane of 0.3, the
            // cube spans position ±0.3.
            var pos = mainCamera.transform.position;
            float near = mainCamera.nearClipPlane;
            var camNearMin = pos - near * Vector3.one;
            var camNearMax = pos + near * Vector3.one;
            var nearMin = FloatingOrigin.FakeToReal(new Welremex.Vector3Int(camNearMin));
            var nearMax = FloatingOrigin.FakeToReal(new Welremex.Vector3Int(camNearMax));

            for (int x = nearMin.x; x <= nearMax.x; x++)
            {
                for (int y = nearMin.y; y <= nearMax.y; y++)
                {
                    for (int z = nearMin.z; z <= nearMax.z; z++)
                    {
                        if (GameManager.WorldContext.World.TryGetTypeAt(new Welremex.Vector3Int(x, y, z), out var type))
                        {
                            if (type == BlockTypes.BuiltinBlocks.Indices.water)
                            {
                                underwater = true;
                            }
                        }
                    }
                }

            }
        }


        // Re-recorded every frame with the current screen size, so the temporary targets follow
        // window resizes.
        SetupWaterDrawing(Screen.width, Screen.height);

        // Attaches lightsRender only after GetLightsBuffer has created it.
        if (!lightsRenderAdded && lightsRender != null)
        {
            lightsRenderAdded = true;
            mainCamera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, lightsRender);
        }
        if (!underwater)
        {
            // The quad sits 10 units ahead of the camera on layer 8 and is drawn only for
            // mainCamera; the two branches differ only in which material copy is used.
            Graphics.DrawMesh(QuadMesh, Matrix4x4.TRS(mainCamera.transform.position + mainCamera.transform.forward * 10, Quaternion.identity, Vector3.one), UsedMaterialAboveWater, 8, mainCamera);
        }
        if (underwater)
        {
            Graphics.DrawMesh(QuadMesh, Matrix4x4.TRS(mainCamera.transform.position + mainCamera.transform.forward * 10, Quaternion.identity, Vector3.one), UsedMaterialUnderWater, 8, mainCamera);
        }
    }

    /// <summary>
    /// Reused each frame to avoid allocating a new array.
    /// </summary>
    RenderTargetIdentifier[] renderTargetColors = new RenderTargetIdentifier[2];

    public void SetupWaterDrawing(int width, int height)
    {
        // The first call creates the water buffer and the shadow buffer and attaches both; later
        // calls only clear and re-record the water buffer.
        if (waterCamSetup == null)
        {
            waterCamSetup = new CommandBuffer();
            waterCamSetup.name = "waterCamBuffer";
            mainCamera.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, waterCamSetup);
            var SunlightSource = TOD_Sky.Instance.Components.LightSource;

            lightShadowYoinker = new CommandBuffer();
            lightShadowYoinker.name = "shadowYoinker";
            lightShadowYoinker.BeginSample("shadowyoink");
            // After the light's shadow map is rendered, CurrentActive is that shadow map, and this
            // binds it globally as _ShadowMapTexture.
            lightShadowYoinker.SetGlobalTexture("_ShadowMapTexture", BuiltinRenderTextureType.CurrentActive);
            lightShadowYoinker.EndSample("shadowyoink");
            SunlightSource.AddCommandBuffer(LightEvent.AfterShadowMap, lightShadowYoinker);
        }
        else
        {
            waterCamSetup.Clear();
        }

        int RenderIdentifier = Shader.PropertyToID("_Pip_WaterCamDepthBuffer");
        int NormalBufferID = Shader.PropertyToID("_WaterCamNormals");
        int WaterSoftParticleDepth = Shader.PropertyToID("_WaterCamDepth");
        // A 32-bit depth target. The normal target then takes the first format that supports
        // blending: B5G5R5A1, then A1R5G5B5, then R8G8B8A8.
        waterCamSetup.GetTemporaryRT(RenderIdentifier, width, height, 32, FilterMode.Point, RenderTextureFormat.Depth);
        var VectorNormalMapFormat = GraphicsFormat.B5G5R5A1_UNormPack16;
        if (!SystemInfo.IsFormatSupported(VectorNormalMapFormat, FormatUsage.Blend))
        {
            VectorNormalMapFormat = GraphicsFormat.A1R5G5B5_UNormPack16;
            if (!SystemInfo.IsFormatSupported(VectorNormalMapFormat, FormatUsage.Blend))
            {
                VectorNormalMapFormat = GraphicsFormat.R8G8B8A8_UNorm;
            }
        }
        waterCamSetup.GetTemporaryRT(NormalBufferID, width, height, 0, FilterMode.Bilinear, VectorNormalMapFormat);
        waterCamSetup.GetTemporaryRT(WaterSoftParticleDepth, width, height, 0, FilterMode.Bilinear, RenderTextureFormat.RFloat);

        renderTargetColors[0] = NormalBufferID;
        renderTargetColors[1] = WaterSoftParticleDepth;

        // Two color targets (normals and float depth) share the depth buffer created above.
        waterCamSetup.SetRenderTarget(renderTargetColors, RenderIdentifier);
        waterCamSetup.ClearRenderTarget(RTClearFlags.Color, Color.black, 1f, 0u);
        waterCamSetup.BeginSample("CopyCameraDepth");
        // Camera depth is copied in before the water meshes are drawn, so those meshes are
        // depth-tested against the scene.
        waterCamSetup.DrawMesh(QuadMesh, default(Matrix4x4), GameManager.Instance.CopyCameraDepthMaterial, 0);
        waterCamSetup.EndSample("CopyCameraDepth");
        waterCamSetup.BeginSample("Draw water meshes");
        WaterMeshTracker.GetDraws(waterCamSetup, GameManager.Instance.WaterMaterial);
        waterCamSetup.ReleaseTemporaryRT(RenderIdentifier);
        waterCamSetup.EndSample("Draw water meshes");
    }

    /// <summary>
    /// Acts only if LateUpdate attached the buffer. Setting lightsRender to null makes the next
    /// GetLightsBuffer call create a new one.
    /// </summary>
    public void Dispose()
    {
        if (lightsRenderAdded)
        {
            mainCamera.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, lightsRender);
            lightsRender.Dispose();
            lightsRender = null;
        }
    }

    /// <summary>
    /// Disposes the buffer added to the light in SetupWaterDrawing.
    /// </summary>
    public void OnDestroy()
    {
        if (lightShadowYoinker != null)
        {
            lightShadowYoinker.Dispose();
            lightShadowYoinker = null;
        }
    }
}
