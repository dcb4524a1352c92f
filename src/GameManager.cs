/*
 * Bootstraps the game client and runs its frame loop. Start fixes the working directory, starts a
 * background log writer, loads client settings on a task while mods initialize, builds runtime
 * fonts, then opens the splash scene. Update and LateUpdate handle queued quits, fullscreen
 * changes, mod update callbacks, deferred reloads to the main menu and screenshot requests. Static
 * helpers start a local server process whose options go through a JSON file, parse rich-presence
 * connect strings and apply server heartbeats. A reload moves through the states None, Queued and
 * InProgress, using static fields that Update reads every frame.
 */
using ModLoader;
using Newtonsoft.Json;
using Welremex;
using Welremex.Collections;
using Welremex.Helpers;
using Scenes.ConnectionScreen;
using Steamworks;
using SQLitePCL;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TMPro;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using Debug = UnityEngine.Debug;

[ModManager]
public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Works as a one-shot request: LateUpdate clears it before capturing, so setting it once
    /// produces exactly one screenshot.
    /// </summary>
    public static bool TakeScreenShot = false;

    /// <summary>
    /// Set in Start. The static helpers below (StartNetworking, StartServer) use it, so they need
    /// Start to have run first.
    /// </summary>
    public static GameManager Instance;

    public static IPEndPoint QueuedServerIP;
    public static ulong QueuedServerID;
    public static Shared.Options.NewWorldOptions QueuedNewOptions;
    public static Shared.Options.LoadWorldOptions QueuedLoadOptions;
    public static Shared.Options.WorkshopWorldOptions QueuedWorkshopOptions;
    public static Shared.Options.HostingSettingsData QueuedHostOptions;
    public static string QueuedPassword;

    /// <summary>
    /// Shared world state. ReloadToMainMenu and Dispose clear it, and the main-menu callback
    /// reinitializes it.
    /// </summary>
    public static WorldContext WorldContext;

    #region Panels

    #region Material

    public GameObject PrefabNameText;
    public GameObject PrefabSignText;
    public GameObject PrefabChunkRenderer;

    #endregion

    #region Component

    public DevConsole Console;

    #endregion

    #endregion

    #region Light volume vars

    public Material LightMaterialClose;
    public Material WaterLightMaterialClose;

    public Material LightMaterialFar;
    public Material WaterLightMaterialFar;

    public Mesh LightMesh;

    public static float ScreenshotMultiplier = 2f;

    #endregion

    public static int StockCrateSize = 50;
    public static int StockInitSize = 100;

    public Material WaterMaterial;
    public Material CopyCameraDepthMaterial;
    public Material TorchesBlitMaterial;

    public Mesh RotationMesh;

    public Material AreaRenderingStandard;
    public Material AreaRenderingTransparent;

    public Material PBSSimpleStandard;
    public Material PBSSimpleTransparent;

    public Material BannerRenderingMaterial;
    public Material AreaHighlightMaterial;

    public Material UIDefault;
    public Material UIGrayScale;

    public ClientSettingsData ClientSettings;

    public Material NPCIndicator;

    public TextMeshProUGUI VersionText;

    public Mesh UnitySphere;
    public Mesh UnityCube;

    #region Fonts

    public Font AverageSansFont;
    public Font BackupFont;
    public Shader AvereageSansShader;

    public Material AverageSansTMPThick;

    public TMP_FontAsset AverageSansTMP;
    public TMP_FontAsset BackupFontsTMP;

    #endregion

    /// <summary>
    /// Created lazily on the log thread the first time that thread runs, so only that thread writes
    /// to it.
    /// </summary>
    private static System.IO.StreamWriter logWriter;

    [UnityEngine.SerializeField]
    private void Start()
    {
        // Seeds the fullscreen tracker so the first Update does not treat the starting mode as a
        // change and reset the resolution.
        wasFullscreen = UnityEngine.Screen.fullScreen;
        Instance = this;

        // Must run before anything that compares against the main thread.
        ThreadManager.SetMainThread();
        // Runs before any relative path is used (logs, settings, fonts, savegames), because they
        // all resolve against the working directory.
        FixWorkingDirectory();
        
        // this registers the native batteries for SQLite
        Batteries.Init();

        // The log handler can fire on any thread, so the lines are queued concurrently and only
        // the background thread writes them to disk. These system lines are queued before the
        // thread exists and go out on its first drain.
        var logs = new ConcurrentQueue<string>();
        logs.Enqueue("Unity version: " + UnityEngine.Application.unityVersion);
        logs.Enqueue(string.Format("Renderer: {0}:{1} ({2}) running {3}", new object[]
        {
            SystemInfo.graphicsDeviceVendorID,
            SystemInfo.graphicsDeviceID,
            SystemInfo.graphicsDeviceName,
            SystemInfo.graphicsDeviceType
        }));
        logs.Enqueue(string.Format("Driver version {0}, vram {1} MB, shader level {2}", new object[]
        {
            SystemInfo.graphicsDeviceVersion,
            SystemInfo.graphicsMemorySize,
            SystemInfo.graphicsShaderLevel
        }));
        logs.Enqueue(string.Format("OS: {0} ({1})", SystemInfo.operatingSystem, SystemInfo.operatingSystemFamily));
        logs.Enqueue(string.Format("CPU: {0} ({1} x {2} Mhz)", new object[]
        {
            SystemInfo.processorType,
            SystemInfo.processorCount,
            SystemInfo.processorFrequency
        }));
        logs.Enqueue(string.Format("RAM: {0} MB", SystemInfo.systemMemorySize));
        logs.Enqueue("Commandline: " + Environment.CommandLine);
        logs.Enqueue("CurrentDirectory: " + Environment.CurrentDirectory);
        // The delegate returns true after each drain. The wrapper is built with a manual quit
        // type, and the OnQuit handler below Joins it.
        var thread = new Welremex.Threading.ThreadSafeQuitWrapper("log", (thisThread) =>
            {
                // Creating the writer here keeps file I/O off the main thread. Each client run
                // gets its own file named by a full timestamp under gamedata/logs/client.
                if (logWriter == null)
                {
                    string path = string.Format("gamedata/logs/client/{0}.txt", Welremex.Time.FullTimeStamp());
                    IOHelper.CreateDirectoryFromFile(path);
                    logWriter = new System.IO.StreamWriter(path);
                    Console.ClientLogPath = path;
                }
                // The thread waits until the log handler signals that new text has arrived, and
                // then the queue is drained completely before the flush, so the Join at quit still
                // writes what came before it. Blank entries are dropped.
                thisThread.AutoResetEvent.WaitOne();
                while (logs.TryDequeue(out var text))
                {
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        logWriter.WriteLine(text);
                    }
                }
                logWriter.Flush();
                return true;
            }, Welremex.Threading.ThreadSafeQuitWrapper.EQuitType.Manual, System.Threading.ThreadPriority.BelowNormal);
        
        // Adds every Unity log message to the queue. Exceptions and asserts also get their stack
        // trace as a separate entry. Setting the event wakes the writer thread.
        UnityEngine.Application.logMessageReceivedThreaded += ((string str, string stackTrace, LogType type) =>
            {
                logs.Enqueue(str);
                if (type == LogType.Exception || type == LogType.Assert)
                {
                    logs.Enqueue(stackTrace);
                }
                thread.AutoResetEvent.Set();
            });
        // Joining at quit lets the writer finish the lines still queued before the process ends.
        Welremex.Application.OnQuit(500000, delegate
        {
            thread.Join();
        }, "Quit logging");

        Welremex.LZ4.LZ4Codec.Initialize();

        // Load & wait for settings with a separate thread
        var settingsTask = System.Threading.Tasks.Task.Run(() =>
        {
            var settingsData = JSONHelper.Deserialize<ClientSettingsData>("gamedata/settings/client.json");

            return settingsData;
        });

        // These run while the settings task reads client.json, so the file read overlaps with mod
        // loader startup.
        CrosshairSwapper.StartLoad();
        VersionTrackerClient.CheckVersion();

        Welremex.Application.OnQuit(0, () => ModLoader.Callbacks.OnQuit.Invoke(), "OnQuit");
        ModLoader.ModLoader.Initialize();
        Welremex.Application.OnQuit(-1000000, () => ThreadPhase.StartCleanupPhase(), "Start cleanup phase");

        // Blocks until the settings task finishes. If deserialization threw, Result rethrows it
        // here and the rest of Start is skipped.
        ClientSettings = settingsTask.Result;
        UnsafeUtility.SetLeakDetectionMode(ClientSettings.LeakDetectionMode);
        // The enum is compared by order, so only modes ordered after Enabled (the stack-trace
        // modes) also get a leak count logged at quit.
        if (ClientSettings.LeakDetectionMode > NativeLeakDetectionMode.Enabled)
        {
            Welremex.Application.OnQuit(40_0000, () => Log.Write($"Found {UnsafeUtility.CheckForLeaks()} leaks"), "Checking for leaks");
        }
        // Zero or more sets the job worker count exactly. A negative value such as -1 restores
        // Unity's default count.
        if (ClientSettings.MaxWorkerThreads >= 0)
        {
            JobsUtility.JobWorkerCount = ClientSettings.MaxWorkerThreads;
        }
        else
        {
            JobsUtility.ResetJobWorkerCount();
        }

        // Needs ClientSettings, so it has to come after the settings Result above.
        FontConstructor();

        // Loading the splash scene is the last step, once logging, settings, mods and fonts are
        // ready.
        GameSceneManager.TryLoadSceneHelper(GameSceneManager.EScene.SplashScreens, null, true);
    }

    /// <summary>
    /// Builds the TextMeshPro fonts. Each FallbackFonts entry contributes at most one installed OS
    /// font. The first font found becomes BackupFontsTMP, and later ones go into its fallback
    /// table. AverageSansTMP is then created from AverageSansFont with BackupFontsTMP as its only
    /// fallback. Any exception is logged, which can leave the fonts partly built.
    /// </summary>
    private void FontConstructor()
    {
        try
        {
            // Load fallback fonts
            if (ClientSettings.FallbackFonts != null)
            {
                // Fetched once and reused for every setting. Names are matched by substring
                // against full OS font paths.
                string[] pathsToOSFonts = Font.GetPathsToOSFonts();
                foreach (ClientSettingsData.FontSetting f in ClientSettings.FallbackFonts)
                {
                    bool foundAFont = false;
                    foreach (string fontName in f.names)
                    {
                        foreach (string path in pathsToOSFonts)
                        {
                            // A path matches if it contains the listed name anywhere. Names are
                            // tried in the order listed, so the first name with a loadable file
                            // wins.
                            if (path.Contains(fontName))
                            {
                                try
                                {
                                    var osFont = new Font(path) { name = path };
                                    // The first OS font loaded becomes the plain Unity fallback
                                    // font if none was assigned.
                                    if (BackupFont == null)
                                        BackupFont = osFont;
                                    var newFont = TMP_FontAsset.CreateFontAsset(osFont, f.points, f.padding, GlyphRenderMode.SDFAA, f.size, f.size, AtlasPopulationMode.Dynamic);
                                    foundAFont = true;
                                    // Chains the fonts. Setting 1's font becomes the head asset,
                                    // and fonts from settings 2 and 3 are appended to its fallback
                                    // table in order.
                                    if (BackupFontsTMP == null)
                                    {
                                        BackupFontsTMP = newFont;
                                    }
                                    else
                                    {
                                        if (BackupFontsTMP.fallbackFontAssetTable == null)
                                        {
                                            BackupFontsTMP.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>();
                                        }
                                        BackupFontsTMP.fallbackFontAssetTable.Add(newFont);
                                    }
                                    Log.Write("Loaded font " + path);

                                    // Only one font load per settings font listing
                                    break;
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        // Once a name has produced a font, stops trying the remaining names for
                        // this setting.
                        if (foundAFont)
                        {
                            break;
                        }
                    }
                    // Reaching this point means every name failed, either because no path matched
                    // or because every matching font threw during creation, which the empty catch
                    // swallows.
                    if (!foundAFont)
                    {
                        Log.WriteWarning("Could not find one of these fonts: " + string.Join(", ", f.names));
                    }
                }
            }
            else
            {
                Log.WriteWarning("Missing fallback font settings!");
            }

            // Generate font
            AverageSansTMP = TMP_FontAsset.CreateFontAsset(AverageSansFont,
                                                                    32,
                                                                    3,
                                                                    GlyphRenderMode.SDFAA,
                                                                    512,
                                                                    512,
                                                                    AtlasPopulationMode.Dynamic);
            // The atlas is 512x512, sampled at 32 points with padding 3, and filled dynamically as
            // glyphs are used.
            AverageSansTMP.name = "AverageSans TMP (runtime)";

            AverageSansTMP.boldSpacing = 0.0f;
            AverageSansTMP.italicStyle = 25;

            // If no fallback font loaded, BackupFontsTMP is still null and becomes the single
            // entry in this list.
            AverageSansTMP.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>()
            {
                BackupFontsTMP
            };

            // Generate material for thicker edges
            AverageSansTMPThick = new Material(AverageSansTMP.material);

            // The copy leaves the base material unchanged, and only this one gets the outline
            // width, face dilate and outline keyword.
            AverageSansTMPThick.SetFloat("_OutlineWidth", 1);
            AverageSansTMPThick.SetFloat("_FaceDilate", 1);
            AverageSansTMPThick.EnableKeyword("OUTLINE_ON");
        }
        catch (Exception e)
        {
            Log.WriteException("Exception loading fonts:", e);
        }
    }

    /// <summary>
    /// Deletes the whole pip_cs_cache folder under the system temp path at quit, including
    /// subfolders. GetTempPath ends in a separator, so plain concatenation gives a valid path.
    /// </summary>
    [ModCallback(EModCallbackType.OnQuit, "Clear temp file cache")]
    private static void ClearCache()
    {
        string path = System.IO.Path.GetTempPath() + "pip_cs_cache";
        if (System.IO.Directory.Exists(path))
        {
            System.IO.Directory.Delete(path, true);
        }
    }

    /// <summary>
    /// Points the working directory at the install folder so that relative paths such as gamedata
    /// resolve, whatever directory the player was launched from. Launches through Unity.exe and
    /// unlisted platforms leave the directory unchanged.
    /// </summary>
    private static void FixWorkingDirectory()
    {
        // args[0] is the launch path. It can be relative to the current directory, so it is
        // combined with it below.
        var args = Environment.GetCommandLineArgs();
        Debug.LogFormat("Current directory: {0}, launch arg: {1}", new object[] { Environment.CurrentDirectory, args[0] });

        // Lets at least prevent it from crashing.
        if (args[0].Contains("Unity.exe"))
        {
            Debug.Log("Contains unity.exe, skipping fix working directory");
            return;
        }

        // If args[0] is already absolute, Path.Combine returns it unchanged.
        string executablePath = System.IO.Path.Combine(Environment.CurrentDirectory, args[0]);
        string newWorkingDirectory;
        switch (UnityEngine.Application.platform)
        {
            case RuntimePlatform.OSXPlayer:
                // On macOS the binary sits in Name.app/Contents/MacOS. The first parent is MacOS,
                // and three more steps go up through Contents and the bundle to the folder that
                // holds the .app.
                newWorkingDirectory = Directory.GetParent(executablePath).Parent.Parent.Parent.FullName;
                break;
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.WindowsPlayer:
                // On Windows and Linux the folder that holds the executable becomes the working
                // directory.
                newWorkingDirectory = Directory.GetParent(executablePath).FullName;
                break;
            default:
                Log.WriteWarning("Unexpected platform: {0}", UnityEngine.Application.platform);
                return;
        }
        Environment.CurrentDirectory = newWorkingDirectory;
        Debug.LogFormat("New current directory: {0}", newWorkingDirectory);
    }

    /// <summary>
    /// Updated by Unity's focus callback and read elsewhere. It starts as true until the first
    /// focus event arrives.
    /// </summary>
    public static bool IsFocused = true;

    private void OnApplicationFocus(bool focus)
    {
        IsFocused = focus;
    }

    /// <summary>
    /// Fullscreen state from the last frame. Update compares it with the current state to detect a
    /// toggle.
    /// </summary>
    private bool wasFullscreen = false;

    [UnityEngine.SerializeField]
    private void OnApplicationQuit()
    {
        // Makes sure the Welremex application is marked dead when Unity quits on its own, for
        // example when the window is closed.
        Welremex.Application.Kill();
    }

    [UnityEngine.SerializeField]
    private void Update()
    {
        // A quit queued through Welremex is acted on here on the main thread. IsAlive keeps Kill
        // from running twice. The early return skips all mod update callbacks on that frame.
        if (Welremex.Application.IsQuitQueued && Welremex.Application.IsAlive)
        {
            Welremex.Application.Kill();
            UnityEngine.Application.Quit();
            return;
        }

        // Reacts only on the frame when the mode changes, not on every frame spent in fullscreen.
        bool fullscreen = Screen.fullScreen;
        if (wasFullscreen != fullscreen)
        {
            wasFullscreen = fullscreen;
            if (fullscreen)
            {
                // Entering fullscreen reapplies the saved resolution and refresh rate (as a
                // whole-number rate over 1), then rescales the UI to match.
                var variables = SavedVariables.Get;

                Screen.SetResolution(variables.ResolutionX, variables.ResolutionY, FullScreenMode.FullScreenWindow, new RefreshRate { numerator = (uint)variables.RefreshRate, denominator = 1 });

                UIScaling.AfterResolutionChange(variables.ResolutionX, variables.ResolutionY);
            }
            else
            {
                // Leaving fullscreen keeps whatever window size Unity reports and only rescales
                // the UI to it.
                UIScaling.AfterResolutionChange(Screen.width, Screen.height);
            }
        }

        // The reload check sits between OnUpdateStart and OnUpdate, so a reload that fires this
        // frame runs before the mods' OnUpdate.
        ModLoader.Callbacks.OnUpdateStart.Invoke();
        // Fires only from the Queued state, once the frame time passes the target. The no-delay
        // overload sets the target to 0, so it fires on the next Update. InProgress blocks this
        // check from firing again during the scene swap.
        if (QueueMainMenuReload == EMainReloadState.Queued && Welremex.Time.SecondsSinceStartDoubleThisFrame > QueueMainMenuReloadTime)
        {
            ReloadToMainMenu();
        }

        ModLoader.Callbacks.OnUpdate.Invoke();
        ModLoader.Callbacks.OnUpdateEnd.Invoke();
    }

    [UnityEngine.SerializeField]
    private void FixedUpdate()
    {
        // Collider generation is driven at the physics step rate instead of the render frame rate.
        ColonySurvival.Client.Physics.ColliderGeneration.Update();
    }
    
    [UnityEngine.SerializeField]
    private void LateUpdate()
    {
        ModLoader.Callbacks.OnLateUpdate.Invoke();


        // Capturing happens after the mods' late update, so everything they changed this frame is
        // included.
        if (TakeScreenShot)
        {
            TakeScreenShot = false;
            IOHelper.CreateDirectoryFromFile("gamedata/screenshots/");

            // With the interface included, Unity captures the whole screen scaled by the
            // multiplier. A multiplier of 2 on a 1920x1080 window gives a 3840x2160 PNG.
            if (ClientSettings.Screenshots.CaptureInterface)
            {
                string path = string.Format("gamedata/screenshots/screen_{0}.png", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                ScreenCapture.CaptureScreenshot(path, ClientSettings.Screenshots.CaptureInterfaceSizeMultiplier);
                Log.Write("Captured screenshot with interface: {0}", path);
            }
            else
            {
                // Without the interface, only Camera.main is rendered offscreen at the configured
                // size, so screen-space UI that this camera does not draw is left out.
                int resX = ClientSettings.Screenshots.NoInterfaceResolutionX;
                int resY = ClientSettings.Screenshots.NoInterfaceResolutionY;
                string path = string.Format("gamedata/screenshots/screen_{0}.{1}", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), ClientSettings.Screenshots.NoInterfaceFileType);
                // The water camera gets the same size before Render so that water drawing matches
                // the offscreen target.
                RenderTexture temporary = RenderTexture.GetTemporary(resX, resY);
                Camera.main.targetTexture = temporary;
                Camera.main.GetComponent<WaterCamera>().SetupWaterDrawing(resX, resY);
                Camera.main.Render();
                // ReadPixels copies from the active render texture, so the temporary texture has
                // to be made active before reading.
                RenderTexture.active = temporary;
                var tex = new Texture2D(resX, resY, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, resX, resY), 0, 0);
                // The camera goes back to rendering to the screen before the temporary texture is
                // released.
                Camera.main.targetTexture = null;
                RenderTexture.ReleaseTemporary(temporary);

                byte[] data = null;
                // Only png and jpg are written. Any other type logs a warning and writes no file,
                // but the texture is still destroyed.
                if (ClientSettings.Screenshots.NoInterfaceFileType == "png")
                {
                    data = tex.EncodeToPNG();
                }
                else if (ClientSettings.Screenshots.NoInterfaceFileType == "jpg")
                {
                    data = tex.EncodeToJPG(ClientSettings.Screenshots.NoInterfaceJPGQuality);
                }
                else
                {
                    Log.WriteWarning("Unknown screenshot type: {0}, available are [png, jpg]", ClientSettings.Screenshots.NoInterfaceFileType);
                }

                Destroy(tex);

                // The file gets the configured extension, and is written only when encoding
                // produced bytes.
                if (data != null)
                {
                    System.IO.File.WriteAllBytes(path, data);

                    Log.Write("Captured screenshot without interface: {0}", path);
                }
            }
        }
    }

    /// <summary>
    /// Fills the version label with the game version, any Steam problems, missing GPU features, the
    /// graphics API version and the platform, one item per line, then shows the label. It does
    /// nothing if no label is assigned.
    /// </summary>
    public void SetVersionToAPI()
    {
        if (VersionText == null)
        {
            return;
        }

        var stringBuilder = new StringBuilder();
        stringBuilder.AppendLine($"{VersionTrackerClient.CurrentVersion}");
        // Steam checks are made only when Steam is loaded. Otherwise a single line reports that it
        // is absent.
        if (!SteamManager.IsSteam)
        {
            stringBuilder.AppendLine("Steam not loaded");
        }
        else
        {
            if (!SteamUtils.IsOverlayEnabled())
            {
                stringBuilder.AppendLine("Steam overlay not active");
            }
            SteamManager.ESteamConnectionState steamState = SteamManager.SteamState;
            if ((uint)steamState > 1u && steamState == SteamManager.ESteamConnectionState.Disconnected)
            {
                stringBuilder.AppendLine("Not connected to steam");
            }
        }
        // Each missing GPU capability adds its own line, so a fully capable system adds none of
        // these.
        if (!SystemInfo.supports2DArrayTextures)
        {
            stringBuilder.AppendLine("No support for 2DArrayTextures");
        }
        if (!SystemInfo.supports3DTextures)
        {
            stringBuilder.AppendLine("No support for 3DTextures");
        }
        if (!SystemInfo.supportsComputeShaders)
        {
            stringBuilder.AppendLine("No support for ComputeShaders");
        }
        if (!SystemInfo.supportsInstancing)
        {
            stringBuilder.AppendLine("No support for Instancing");
        }

        stringBuilder.AppendLine(SystemInfo.graphicsDeviceVersion);
        stringBuilder.Append(UnityEngine.Application.platform.ToString());

        VersionText.fontSize = 18;
        VersionText.color = Color.white;
        VersionText.text = stringBuilder.ToString();
        VersionText.gameObject.SetActive(true);
    }

    /// <summary>
    /// Empties and hides the version label. StartNetworking calls this when the scene swap
    /// completes.
    /// </summary>
    public void ClearVersion()
    {
        if (VersionText != null)
        {
            VersionText.text = "";
            VersionText.gameObject.SetActive(false);
        }
    }

    #region Reloading stuff

    /// <summary>
    /// Requests a reload on the next Update. It returns true only when this call moved the state
    /// out of None. Either way the target time becomes 0, which also cancels any delay set by the
    /// other overload.
    /// </summary>
    public static bool QueueReloadToMainMenu()
    {
        bool isFirst = QueueMainMenuReload == EMainReloadState.None;
        if (isFirst)
        {
            Log.Write("Queued reload to main menu");
            QueueMainMenuReload = EMainReloadState.Queued;
        }
        QueueMainMenuReloadTime = 0;
        return isFirst;
    }

    /// <summary>
    /// Requests a reload after the given delay. Repeated calls keep the earliest target: a call at
    /// 10s with delay 5 sets 15, and a call at 11s with delay 2 lowers it to 13.
    /// </summary>
    public static void QueueReloadToMainMenu(double delay)
    {
        double time = Welremex.Time.SecondsSinceStartDoubleThisFrame + delay;
        if (QueueMainMenuReload == EMainReloadState.None)
        {
            Log.Write("Queued reload to main menu");
            QueueMainMenuReload = EMainReloadState.Queued;
            QueueMainMenuReloadTime = time;
        }
        else
        {
            // This also runs while a reload is InProgress. The time is stored, but Update acts
            // only on the Queued state.
            QueueMainMenuReloadTime = Welremex.Math.Min(QueueMainMenuReloadTime, time);
        }
    }

    /// <summary>
    /// None means idle, Queued means Update is waiting for the target time, and InProgress lasts
    /// from the start of ReloadToMainMenu until its scene-swap callback.
    /// </summary>
    private enum EMainReloadState
    {
        None, Queued, InProgress
    }
    /// <summary>
    /// An absolute time in seconds since start, compared in Update with the frame's time.
    /// </summary>
    private static double QueueMainMenuReloadTime = 0;
    private static EMainReloadState QueueMainMenuReload = EMainReloadState.None;

    /// <summary>
    /// Marks the reload InProgress, resets chunks and world state, then swaps to the main-menu
    /// scenes. The state returns to None only in the swap callback, so new reload requests are held
    /// off until then.
    /// </summary>
    public static void ReloadToMainMenu()
    {
        QueueMainMenuReload = EMainReloadState.InProgress;
        ChunkManager.Reset();
        WorldContext.Clear();
        GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_MAIN, GameSceneManager.SCENES_TO_LOAD_TO_MAIN, () =>
        {
            QueueMainMenuReload = EMainReloadState.None;
            Log.Write("MainMenu reload done");
        });
    }


    /// <summary>
    /// Clears the shared world context at quit.
    /// </summary>
    [ModCallback(EModCallbackType.OnQuit, "dispose gamemanager")]
    private static void Dispose()
    {
        WorldContext.Clear();
    }

    #endregion

    /// <summary>
    /// Switches to the connection scenes and sets the connection type only if SwapScenes accepts
    /// the swap. The completion callback hides the version label.
    /// </summary>
    public static void StartNetworking(EConnectionType type)
    {
        if (GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_CONNECTING, GameSceneManager.SCENES_TO_LOAD_TO_CONNECTING, () =>
        {
            Instance.ClearVersion();
        }))
        {
            ConnectionScreenManager.SetConnection(type);
        }
    }

    // true: success
    // false: failed; sometimes just preventable
    public static bool StartServer(EConnectionType type,
        Shared.Options.NewWorldOptions newOptions,
        Shared.Options.LoadWorldOptions loadOptions,
        Shared.Options.WorkshopWorldOptions workshopOptions,
        Shared.Options.HostingSettingsData hostSettings)
    {
        // A workshop world is loaded by name through plain load options, which replace any
        // loadOptions passed in.
        if (workshopOptions != null)
        {
            loadOptions = new Shared.Options.LoadWorldOptions() { WorldName = workshopOptions.WorldName };
        }

        var startInfo = new ProcessStartInfo();

        // Chooses the server executable by platform, as a relative path that is made absolute
        // against the working directory further down. On Linux the 64-bit binary is preferred when
        // it exists.
        switch (UnityEngine.Application.platform)
        {
            case RuntimePlatform.LinuxPlayer:
            case RuntimePlatform.LinuxEditor:
                if (File.Exists("colonyserver.x86_64"))
                {
                    startInfo.FileName = "colonyserver.x86_64";
                }
                else
                {
                    startInfo.FileName = "colonyserver.x86";
                }
                break;
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                startInfo.FileName = "colonyserver.app/Contents/MacOS/colonyserver";
                break;
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                startInfo.FileName = "colonyserver.exe";
                break;
            default:
                Log.WriteWarning("Unsupported platform: {0}", UnityEngine.Application.platform);
                return false;
        }

        // This old trick is still how we detect whether another instance has a specific file buffer open
        {
            // Opening with FileShare.None throws an IOException while another process holds the
            // file, which signals a running server. The stream is closed at once, since the open
            // only serves as a test.
            FileStream stream = null;
            try
            {
                IOHelper.CreateDirectoryFromFile("gamedata/savegames/serverlock");
                stream = File.Open("gamedata/savegames/serverLock", FileMode.OpenOrCreate, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                Log.WriteWarning("Server already running (serverLock locked)");
                return false;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        // The server gets this client's process ID as its parent.
        int pid;
        using (var process = Process.GetCurrentProcess())
        {
            pid = process.Id;
        }
        var arguments = new Shared.Options.ServerLaunchArguments()
        {
            AutoLaunchArguments = new Shared.Options.ServerLaunchArguments.AutoLaunchArgs()
            {
                ParentProcessID = pid
            },

            ServerSettings = hostSettings,

            NewOptions = newOptions,
            LoadOptions = loadOptions
        };

        // Only Singleplayer and SteamListen set a local port and a network type. Other connection
        // types keep the hosting settings as passed.
        switch (type)
        {
            case EConnectionType.Singleplayer:
                arguments.AutoLaunchArguments.SinglePlayerPort = ClientWrapper.SinglePlayerPort;
                arguments.ServerSettings.NetworkType = Shared.Options.EServerNetworkType.Singleplayer;
                break;
            case EConnectionType.SteamListen:
                arguments.AutoLaunchArguments.SinglePlayerPort = ConnectionScreenSteamListen.SinglePlayerPort;
                arguments.ServerSettings.NetworkType = Shared.Options.EServerNetworkType.SteamListen;
                break;
        }

        // Passes the Steam workshop folders to the server, which receives them as mod locations.
        arguments.ModLocations = SteamManager.GetWorkshopFolders();

        // The server reads its options from this JSON file, which the +server.config argument
        // below points to. Each launch overwrites the file.
        JSONHelper.Serialize("gamedata/savegames/last_launch_options.json", arguments);

        var stringBuilder = new StringBuilder(256);
        // Run the (batchmode) server process without a graphical window
        stringBuilder.Append("-batchmode -nographics ");
        // The quoted relative path resolves because the working directory is set to the same
        // current directory.
        stringBuilder.Append("+server.config \"gamedata/savegames/last_launch_options.json\"");

        // Goes through the shell only when the current directory contains an apostrophe.
        startInfo.UseShellExecute = Environment.CurrentDirectory.Contains("'");// Linux really does not like apostrophe's in the path
        // Resolves the chosen executable against the current directory, which FixWorkingDirectory
        // set to the install folder.
        startInfo.FileName = Path.Combine(Environment.CurrentDirectory, startInfo.FileName);
        startInfo.WorkingDirectory = Environment.CurrentDirectory;
        startInfo.Arguments = stringBuilder.ToString();
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        Log.Write("Launching: {0}", startInfo.FileName);
        Log.Write("Args: {0}", startInfo.Arguments);
        Instance.Console.OnStartListeningForServer();
        // The process handle is released right away. Monitoring goes through the console, which
        // started listening just above.
        try
        {
            Process.Start(startInfo).Dispose();
        }
        catch (Exception exception)
        {
            Log.WriteException(exception);
            // A launch failure ends in this exception, which names the executable and working
            // directory, instead of a false result. False is returned only for an unsupported
            // platform or a held lock.
            throw new FileNotFoundException("fileName: " + startInfo.FileName + ", workingDir: " + startInfo.WorkingDirectory);
        }
        return true;
    }

    /// <summary>
    /// Parses strings of the form _ID_value_IP_value_P_value. All three markers must be present.
    /// Keys and values are read alternately. Succeeds when there is a nonzero Steam ID, or when
    /// both address and port are nonzero. For example, ID 42 with no usable address still returns
    /// true.
    /// </summary>
    public static bool TryParseRichConnect(string str, out ulong steamID, out IPEndPoint ip)
    {
        ip = new IPEndPoint(0, 0);
        steamID = 0;
        // A null string or any missing marker returns false before any parsing, leaving the
        // default endpoint and an ID of 0.
        if (str == null || !str.Contains("_ID_") || !str.Contains("_IP_") || !str.Contains("_P_"))
        {
            return false;
        }
        // Splitting on '_' and dropping empties turns _ID_42_P_7 into [ID, 42, P, 7], so even
        // indexes hold keys and odd ones their values.
        string[] parts = str.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // Unknown keys are skipped. A key with no value after it makes parts[i + 1] throw, and
            // a bad number, address or out-of-range port throws too. The catch logs each case and
            // returns false.
            for (int i = 0; i < parts.Length; i += 2)
            {
                switch (parts[i])
                {
                    case "ID":
                        steamID = Helper.ParseAs<ulong>(parts[i + 1]);
                        break;
                    case "IP":
                        ip.Address = IPAddress.Parse(parts[i + 1]);
                        break;
                    case "P":
                        ip.Port = Helper.ParseAs<int>(parts[i + 1]);
                        break;
                }
            }
        }
        catch (Exception exception)
        {
            Log.WriteException(exception);
            return false;
        }
        // Because of the OR, a valid Steam ID is enough to succeed, and the endpoint may still be
        // zero.
        if (steamID != 0UL || (!ip.Address.Equals(new IPAddress(0)) && ip.Port != 0))
        {
            return true;
        }
        return false;
    }


    /// <summary>
    /// The fields are read in a fixed order: a double for congestion tracking, a variable-length
    /// time, a variable-length jump, and the flight flag. This order has to match what the sender
    /// writes.
    /// </summary>
    public static void ReceiveHeartbeat(ByteReader data)
    {
        CongestionTracker.ReceivedHeartbeat(data.ReadF64());
        long longTime = data.ReadVariableLong();
        int jump = data.ReadVariableInt();
        PlayerController.AllowsFlight = data.ReadBool();

        // Applies the server time and jump to the shared world clock after the congestion and
        // flight values have been taken.
        WorldContext.Time.UpdateTime(longTime, jump);
    }

    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.refreshlocale")]
    private static void RefreshLocale()
    {
        Welremex.UI.Localization.Locale.RefreshLocaleFromDisk();
    }

    /// <summary>
    /// Runs each time the main menu loads. It releases all per-world client registries and
    /// renderers, then rebuilds an empty world context for the next session.
    /// </summary>
    [ModCallback(EModCallbackType.OnMainMenuLoaded, "welremex.client.gamemanagerclear")]
    private static void OnMainMenuLoaded()
    {
        ItemTypesClient.Clear();
        Client.NPCs.NPCType.Reset();
        GameAction.Reset();
        NetworkBody.Clear();
        ClientWrapper.Release();
        NPC.NPCManager.Release();
        Welremex.AI.Areas.AreaTracker.Release();
        WorldRenderer.Dispose();
        ToolActionManager.Clear();
        WorldContext.Reinitialize();
    }

    /// <summary>
    /// Client options deserialized from gamedata/settings/client.json on a background task in
    /// Start.
    /// </summary>
    public class ClientSettingsData
    {
        /// <summary>
        /// A negative value keeps Unity's default worker count, and zero or more sets the count
        /// exactly.
        /// </summary>
        [DefaultValue(-1)]
        public int MaxWorkerThreads;

        public AdvancedVideoSettings AdvancedVideo;
        public MouseLookSettings MouseLook;
        public ScreenshotSettings Screenshots;

        /// <summary>
        /// Each entry lists alternative OS font names. At most one is loaded per entry, using that
        /// entry's size, points and padding.
        /// </summary>
        public FontSetting[] FallbackFonts;

        /// <summary>
        /// Passed to Unity's leak detection in Start. Modes ordered after Enabled also log a leak
        /// count at quit.
        /// </summary>
        [DefaultValue(NativeLeakDetectionMode.Enabled)]
        public NativeLeakDetectionMode LeakDetectionMode;

        public NetworkSettingsData NetworkSettings;

        public class NetworkSettingsData
        {
            [DefaultValue(true)]
            public bool AllowDirectConnectionLocal;
            [DefaultValue(true)]
            public bool AllowDirectConnectionOnline;
            
            [DefaultValue(0)]
            public int SteamNetworkingLogLevel;
        }

        public class AdvancedVideoSettings
        {
            /// <summary>
            /// Per-level texture settings stored as parallel arrays. Each getter replaces its whole
            /// array with eight defaults when the array is missing or the index is past its end, so
            /// after a reset only indexes 0 to 7 are valid.
            /// </summary>
            public class TextureQualityDescription
            {
                [JsonProperty] FilterMode[] FilterModes;
                [JsonProperty] int[] ResolutionPowers;
                [JsonProperty] bool[] MipMaps;

                public struct SettingCombo
                {
                    public FilterMode Filter;
                    public int Resolution;
                    public bool MipMaps;
                }

                /// <summary>
                /// The default filter for all eight levels is trilinear.
                /// </summary>
                public FilterMode GetMode(int idx)
                {
                    if (FilterModes == null || idx >= FilterModes.Length)
                    {
                        FilterModes = Enumerable.Repeat(FilterMode.Trilinear, 8).ToArray();
                    }
                    return FilterModes[idx];
                }

                public int GetResolutionPower(int idx)
                {
                    if (ResolutionPowers == null || idx >= ResolutionPowers.Length)
                    {
                        // The defaults are seven levels of power 8 followed by one of power 11.
                        // For example, GetResolutionPower(7) on a missing array returns 11.
                        ResolutionPowers = Enumerable.Repeat(8, 7).Concat(Enumerable.Repeat(11, 1)).ToArray();
                    }
                    return ResolutionPowers[idx];
                }

                public bool GetMipMaps(int idx)
                {
                    if (MipMaps == null || idx >= MipMaps.Length)
                    {
                        MipMaps = Enumerable.Repeat(true, 8).ToArray();
                    }
                    return MipMaps[idx];
                }

                /// <summary>
                /// Combines the three getters for one level, and each getter may reset its own
                /// array.
                /// </summary>
                public SettingCombo GetCombo(int idx)
                {
                    return new SettingCombo() { Filter = GetMode(idx), MipMaps = GetMipMaps(idx), Resolution = GetResolutionPower(idx) };
                }
            }

            public float AmbientOcclusionIntensity;
            public float BloomIntensity;
            public TextureQualityDescription[] TextureQualities;
        }

        public class MouseLookSettings
        {
            public float SpecialSensitivityX;
            public float SpecialSensitivityY;
            public float SpecialSmoothingX;
            public float SpecialSmoothingY;
        }

        public class ScreenshotSettings
        {
            public bool CaptureInterface;
            /// <summary>
            /// Passed as the size multiplier when the screenshot includes the interface.
            /// </summary>
            public int CaptureInterfaceSizeMultiplier;
            public string NoInterfaceFileType;
            public int NoInterfaceJPGQuality;
            public int NoInterfaceResolutionX;
            public int NoInterfaceResolutionY;
        }

        /// <summary>
        /// One fallback-font entry: candidate names, the atlas size used for both width and height,
        /// sampling points and padding.
        /// </summary>
        public struct FontSetting
        {
            public string[] names;
            public int size;
            public int points;
            public int padding;
        }
    }
}
