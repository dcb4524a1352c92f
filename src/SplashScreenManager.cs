/*
 * Runs the startup sequence: a splash image fades in, holds and fades out, then a text screen does
 * the same, and then the main menu scenes are loaded. Start hides both screens, records the start
 * time, turns command-line arguments into queued connection settings on GameManager, and
 * initializes Steam. Update moves the current stage forward by elapsed real time, and OnSkip lets
 * the user jump ahead. Both paths go through GoToTextScreen and GoToMainMenu. These either restart
 * the shared timeStart, or set splashScreenIndex to int.MaxValue so that later frames do nothing.
 */
using System;
using System.Net;
using Chat;
using Welremex.Helpers;
using Welremex.UI.SettingsMenu;
using UnityEngine;
using UnityEngine.UI;

public class SplashScreenManager : MonoBehaviour
{
    [SerializeField] private CanvasScaler Scaler;
    [SerializeField] private RawImage BackgroundImage;
    [SerializeField] private TMPro.TextMeshProUGUI HeaderText, MiscText;
    [SerializeField] private GameObject TextScreenParent;
    [SerializeField] private RawImage SplashImage;

    /// <summary>
    /// Stage timings in seconds. Each stage lasts fade-in plus active plus fade-out, so the splash
    /// runs 4 s (1+2+1) and the text screen 17 s (2+14+1).
    /// </summary>
    private const float TextFadeInTime = 2f;
    private const float TextFadeOutTime = 1f;
    private const float TextActiveTime = 14f;
    private const float SplashFadeInTime = 1f;
    private const float SplashFadeOutTime = 1f;
    private const float SplashActiveTime = 2f;

    /// <summary>
    /// Real-time moment the current stage began; it is reset on each stage change so elapsed time
    /// starts again from zero.
    /// </summary>
    private float timeStart;
    /// <summary>
    /// Current stage: 0 is the splash, 1 is the text screen, and int.MaxValue means the main menu
    /// load has started.
    /// </summary>
    private int splashScreenIndex;

    /// <summary>
    /// Jumps one stage ahead. Any other index, including int.MaxValue after the menu load has
    /// begun, matches no case, so repeated skips never start a second scene swap.
    /// </summary>
    public void OnSkip()
    {
        switch (splashScreenIndex)
        {
            case 0:
                GoToTextScreen();
                break;
            case 1:
                GoToMainMenu();
                break;
        }
    }

    private void Start()
    {
        // Both screens start fully transparent, so nothing shows before the first fade-in frame
        // sets its alpha.
        SetTextScreenAlpha(0f);
        SplashImage.color = new Color(1f, 1f, 1f, 0f);

        // Real time since startup is used for all stage timing, so the sequence doesn't depend on
        // Time.timeScale.
        timeStart = Time.realtimeSinceStartup;
        splashScreenIndex = 0;

        string[] args = Environment.GetCommandLineArgs();

        Welremex.Log.Write("Commandline args: " + string.Join(" ", args));

        // Skip the first. It's the executable itself
        int i = 1;

        // A recognised flag uses up its own slot and the value after it (i += 2). An _ID_ token or
        // an unknown argument uses up one slot.
        while (i < args.Length)
        {

            if (args[i] == "+connect")
            {
                string[] serverIP = args[i + 1].Split(':');

                GameManager.QueuedServerIP = new IPEndPoint(IPAddress.Parse(serverIP[0]), Helper.ParseAs<int>(serverIP[1]));

                Welremex.Log.Write(string.Format("Queued up +connect server IP {0}", GameManager.QueuedServerIP));

                i += 2;
            }
            else if (args[i] == "+password")
            {
                GameManager.QueuedPassword = args[i + 1];
                Welremex.Log.Write("Queued up +password");

                i += 2;
            }
            else if (args[i].StartsWith("_ID_"))
            {
                // An _ID_ token may carry a server ID, an endpoint, or both. A zero ID or a zero
                // port counts as absent, so only the non-zero parts are queued. Because arguments
                // are read in order, an _ID_ endpoint and a +connect endpoint overwrite whichever
                // came earlier.
                if (GameManager.TryParseRichConnect(args[i], out var id, out var ip))
                {
                    if (id != 0)
                    {
                        Welremex.Log.Write(string.Format("Queued up _ID_ server ID {0}", id));
                        GameManager.QueuedServerID = id;
                    }

                    if (ip.Port != 0)
                    {
                        Welremex.Log.Write(string.Format("Queued up _ID_ server IP {0}", ip));
                        GameManager.QueuedServerIP = ip;
                    }
                }
                i++;
            }
            else
            {
                Welremex.Log.Write<string>("Unhandled command line argument: [{0}]", args[i]);
                i++;
            }
        }

        SteamManager.Initialize();
    }

    private void Update()
    {
        // Once GoToMainMenu has run, the stage index is int.MaxValue and frames stop touching the
        // UI while the scenes swap.
        if (splashScreenIndex == int.MaxValue)
        {
            return;
        }

        float time = Time.realtimeSinceStartup;

        switch (splashScreenIndex)
        {
            //SplashScreen
            case 0:
                float splashTimeElapsed = time - timeStart;
                float splashImageAlpha;
                // Piecewise alpha. At 0.5 s alpha is 0.5, from 1 s to 3 s it is 1, at 3.5 s it is
                // 1 - (3.5 - 3) / 1 = 0.5, and from 4 s on the text screen takes over.
                if (splashTimeElapsed < SplashFadeInTime)
                {
                    splashImageAlpha = splashTimeElapsed / SplashFadeInTime;
                }
                else if (splashTimeElapsed < SplashFadeInTime + SplashActiveTime)
                {
                    splashImageAlpha = 1;
                }
                else if (splashTimeElapsed < SplashFadeInTime + SplashActiveTime + SplashFadeOutTime)
                {
                    splashImageAlpha = 1 - (splashTimeElapsed - (SplashFadeInTime + SplashActiveTime)) / SplashFadeOutTime;
                }
                else
                {
                    GoToTextScreen();
                    // Returns so the splash colour isn't written after GoToTextScreen has hidden
                    // it.
                    return;
                }

                SplashImage.color = new Color(1f, 1f, 1f, splashImageAlpha);
                break;

            //Text Screen
            case 1:

                // Checked on every frame of the text stage, so a resolution change while it shows
                // switches the mode. Above 1080 pixels of height the canvas scales with screen
                // size; otherwise UI elements keep a constant pixel size.
                if (Screen.height > 1080) // Scale for >1080p monitors
                {
                    Scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    Scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
                }
                else // Native resolution
                {
                    Scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                }
                float textTimeElapsed = time - timeStart;
                float textAlpha;
                // Same curve as the splash but with the text timings. At 1 s alpha is 0.5, it is
                // full from 2 s to 16 s, it is 0.5 at 16.5 s, and at 17 s the main menu load
                // begins.
                if (textTimeElapsed < TextFadeInTime)
                {
                    textAlpha = textTimeElapsed / TextFadeInTime;
                }
                else if (textTimeElapsed < TextFadeInTime + TextActiveTime)
                {
                    textAlpha = 1;
                }
                else if (textTimeElapsed < TextFadeInTime + TextActiveTime + TextFadeOutTime)
                {
                    textAlpha = 1 - (textTimeElapsed - (TextFadeInTime + TextActiveTime)) / TextFadeOutTime;
                }
                else
                {
                    GoToMainMenu();
                    return;
                }

                SetTextScreenAlpha(textAlpha);
                break;
        }
    }

    /// <summary>
    /// Hides the splash and shows the text screen parent, which is still transparent from Start.
    /// The timer restarts so the text fade-in begins at zero.
    /// </summary>
    private void GoToTextScreen()
    {
        SplashImage.gameObject.SetActive(false);
        TextScreenParent.SetActive(true);
        splashScreenIndex = 1;
        timeStart = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Blanks the text screen and sets the final index before asking for the scene swap, so neither
    /// Update nor OnSkip acts again. The callback given to SwapScenes reloads video settings,
    /// applies the resolution and starts chat.
    /// </summary>
    private void GoToMainMenu()
    {
        SetTextScreenAlpha(0f);
        splashScreenIndex = int.MaxValue;
        GameSceneManager.SwapScenes(GameSceneManager.SCENES_TO_CLEAR_TO_MAIN, GameSceneManager.SCENES_TO_LOAD_TO_MAIN, () =>
        {
            SettingsVideo.Reload();
            SettingsVideo.ApplyResolution();

            Chat.Chat.Initialize();
        });
    }

    /// <summary>
    /// Fades the background and both text fields together. Here val runs from 0 (hidden) to 1
    /// (opaque).
    /// </summary>
    private void SetTextScreenAlpha(float val)
    {
        BackgroundImage.color = new Color(1f, 1f, 1f, val);
        HeaderText.alpha = val;
        MiscText.alpha = val;
    }
}
