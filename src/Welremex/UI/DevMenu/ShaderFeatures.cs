/*
 * A developer panel drawn with Unity's immediate-mode GUI inside a fixed screen area. It offers
 * toggles for three shader keywords, lighting overrides kept in public static fields, sky texture
 * swapping, world remeshing, torch recalculation, debug dumps, profiler control and camera
 * tracking. Toggle results are read during layout but applied only after the area is closed, so
 * the static flags keep their previous values for the rest of the frame's drawing. The nested
 * tracker switches the main camera between mouse look and Cinemachine following a player body or
 * an aim point, and its callback consumer moves that aim point when the world origin shifts.
 */
using System.Diagnostics;
using Assets.Scripts;
using Cinemachine;
using ModLoader;
using ModLoaderInterfaces;
using Welremex;
using Welremex.Helpers;
using Steamworks;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

namespace Welremex.UI.DevMenu {

    public class ShaderFeatures : MonoBehaviour {
        /// <summary>
        /// These flags mirror the shader keyword state shown by the toggles; they reach the shaders
        /// only through the setters below, and only when a toggle's value differs from the flag.
        /// </summary>
        static bool Height = true;
        static bool Normal = true;
        static bool NiceTorches = true;
        /// <summary>
        /// The override values are seeded from the live lighting visibilities or torch strength on
        /// the frame their toggle turns on, then edited by sliders.
        /// </summary>
        public static bool OverrideAmbient;
        public static float OverrideSunVisibility;
        public static float OverrideSkyVisibility;
        public static bool OverrideTorchStrength;
        public static float OverrideTorchStrengthValue;
        /// <summary>
        /// Each setter stores the flag first and then pushes the matching global keyword, so the
        /// flag and the keyword stay in step.
        /// </summary>
        public static void SetNormals(bool val) {
            Normal = val;
            Helper.SetShaderKeyword("PIP_NORMALMAP", Normal);
        }

        public static void SetHeights(bool val) {
            Height = val;
            Helper.SetShaderKeyword("PIP_HEIGHTMAP", Height);
        }

        public static void SetTorchHigh(bool val) {
            NiceTorches = val;
            Helper.SetShaderKeyword("PIP_FULL_BRDF", val);
        }

        /// <summary>
        /// Created lazily in OnGUI the first time the panel is drawn.
        /// </summary>
        public CinemachineTracker tracker;

        public class CinemachineTracker {
            /// <summary>
            /// Static so the nested Callbacks class, which holds no tracker instance, can reach it;
            /// it is set only by the aim-position button and is destroyed when tracking stops.
            /// </summary>
            public static Transform FixedTrack;

            public void OnGUI() {
                UnityEngine.Camera cam = Camera.main;

                if (cam == null) {
                    return;
                }

                var brain = cam.GetComponent<CinemachineBrain>();

                var vcam = cam.GetComponent<CinemachineVirtualCamera>();

                var smoothen = cam.GetComponent<SmoothMouseLook>();

                // While Cinemachine is driving the camera, only the stop button is shown and the
                // method returns early. Stopping disables both Cinemachine components and
                // re-enables SmoothMouseLook.
                if(brain.enabled) {
                    if(GUILayout.Button("Stop cinemachine tracking")) {
                        vcam.enabled = false;
                        brain.enabled = false;
                        smoothen.enabled = true;
                        if(FixedTrack != null) {
                            UnityEngine.Object.Destroy(FixedTrack.gameObject);
                            FixedTrack = null;
                        }
                    }

                    return;
                }

                // One button per active body; entries that are null or have no Body are skipped. A
                // player without a registered name is labelled by its PlayerIDShort number.
                // Returning after a click keeps a single target per frame.
                foreach (NetworkBody body in NetworkBody.ActiveBodies) {
                    if(body == null || body.Body == null) continue;

                    if(!NetworkBody.ActiveNames.TryGetValue(body.PlayerIDShort, out var name)) {
                        name = body.PlayerIDShort.ToString();
                    }

                    if(GUILayout.Button("Cam-track " + name)) {
                        brain.enabled = true;
                        vcam.enabled = true;
                        smoothen.enabled = false;
                        vcam.LookAt = body.Body.transform;
                        return;
                    }
                }

                // The target is placed at the player's position plus the hit distance along the
                // forward vector, up to 800 units; for example, a hit 30 units away puts the
                // target 30 units straight ahead.
                if (PlayerBody.TryRaycast(VoxelPhysics.RayCastType.All, 800f, out var hit)) {
                    if(GUILayout.Button("Cam-track aim pos")) {
                        FixedTrack = new GameObject().transform;
                        FixedTrack.name = "cam-track aim";
                        FixedTrack.position = PlayerBody.PositionFake + hit.GetDistance() * PlayerBody.Forward;
                        brain.enabled = true;
                        vcam.enabled = true;
                        smoothen.enabled = false;
                        vcam.LookAt = FixedTrack;
                        return;
                    }
                }

            }
            /// <summary>
            /// Moves FixedTrack opposite to each origin shift, so the tracked point stays at the
            /// same spot in the world after the coordinates move.
            /// </summary>
            private class Callbacks : IOnOriginShift, IModCallbackConsumer {
                public void OnOriginShift(Vector3Int shift) {
                    if (FixedTrack != null) {
                        FixedTrack.Translate(-shift.Vector);
                    }
                }
            }
        }
 

        void OnGUI() {
            // The panel occupies a 200 by 700 area starting at x 15, y 175.
            GUILayout.BeginArea(new Rect(15, 175, 200, 700), "Dev features");
            GUILayout.BeginVertical();

            GUILayout.Space(25);

            // The && short-circuits, so the reset button is drawn only on Steam.
            if (SteamManager.IsSteam && GUILayout.Button("Reset achievements")) {
                SteamUserStats.ResetAllStats(true);
            }

            bool newHeight = GUILayout.Toggle(Height, "Heightmapping");
            bool newNormal = GUILayout.Toggle(Normal, "Normalmapping");
            bool newTorch = GUILayout.Toggle(NiceTorches, "Nice Torches");



            if(GameManager.WorldContext.World != null) {
                GameManager.WorldContext.World.LightingManager.DoRenderTorches = GUILayout.Toggle(GameManager.WorldContext.World.LightingManager.DoRenderTorches, "Enable Torches");
                TOD_Sky.Instance.Components.LightSource.enabled = GUILayout.Toggle(TOD_Sky.Instance.Components.LightSource.enabled, "Enable sun");

                bool active = GUILayout.Toggle(OverrideAmbient, "Override ambient");
                // Seeding happens only on the off-to-on edge. For example, if the running sun
                // visibility is 0.7, the slider starts at 0.7 instead of a stale value.
                if (!OverrideAmbient & active) {
                    var running = GameManager.WorldContext.World.LightingManager.RunningLightVisibilities;
                    OverrideSunVisibility = running.sun;
                    OverrideSkyVisibility = running.sky;
                }

                OverrideAmbient = active;

                if (OverrideAmbient) {
                    OverrideSunVisibility = GUILayout.HorizontalSlider(OverrideSunVisibility, 0f, 1f, GUILayout.Width(150));
                    // A single slider drives both values, so sky visibility always equals sun
                    // visibility while overriding.
                    OverrideSkyVisibility = OverrideSunVisibility;
                } else {
                    var running = GameManager.WorldContext.World.LightingManager.RunningLightVisibilities;
                    // Display only: the slider results are discarded, so these bars just show the
                    // live values.
                    GUILayout.HorizontalSlider(running.sun, 0f, 1f, GUILayout.Width(150));
                    GUILayout.HorizontalSlider(running.sky, 0f, 1f, GUILayout.Width(150));
                }

                GUILayout.Label("Ambient strength:");
                GUILayout.HorizontalSlider(GameManager.WorldContext.World.LightingManager.ProcessThread.AmbientBrightness, 0f, 1f);

                GUILayout.Label("Torch dimming effect strength:");

                var variables = SavedVariables.Get;
                // The slider shows the pending changed value if there is one, otherwise the saved
                // value. A new pending value is stored only when the result differs from the saved
                // strength.
                float value = GUILayout.HorizontalSlider(variables.TorchDimmingEffectStrengthChanged ?? variables.TorchDimmingEffectStrength, 0f, 1f);
                if(value != variables.TorchDimmingEffectStrength) {
                    variables.TorchDimmingEffectStrengthChanged = value;
                }

                bool active2 = GUILayout.Toggle(OverrideTorchStrength, "Override torches");
                // The same off-to-on seeding as the ambient override, using the current torch
                // strength.
                if (!OverrideTorchStrength & active2) {
                    OverrideTorchStrengthValue = GameManager.WorldContext.World.LightingManager.ProcessThread.TorchStrength;
                }

                OverrideTorchStrength = active2;
                if (OverrideTorchStrength) {
                    OverrideTorchStrengthValue = GUILayout.HorizontalSlider(OverrideTorchStrengthValue, 0f, 1f, GUILayout.Width(150));
                } else {
                    GUILayout.HorizontalSlider(GameManager.WorldContext.World.LightingManager.ProcessThread.TorchStrength, 0f, 1f, GUILayout.Width(150));
                }


                if (GUILayout.Button(SkySettingsManager.UsingSecond ? "Swap to main lighting texture" : "Swap to 2nd lighting texture")) {
                    SkySettingsManager.ToggleUseSecondFile();
                }

                if (GUILayout.Button("Remesh world")) {
                    // The remesh is queued to run through ThreadManager on the main thread rather
                    // than being called directly.
                    ThreadManager.InvokeOnMainThread(() => GameManager.WorldContext.World.RemeshWorld());
                }
            }
          

            if (GUILayout.Button("Recalculate all torches")) {
                // The null-conditional lets this button sit outside the world check; with no world
                // loaded it does nothing.
                GameManager.WorldContext.World?.LightingManager.RecalculateAll();
            }

            if (GUILayout.Button("Dump Types to debug/types.json")) {
                JSONHelper.Serialize("debug/types_client.json", ItemTypes._TypeByUShort);
            }

            if (GUILayout.Button("Dump memory to file")) {
                MelroRia.UnityHeapDump.Create();
            }

            if (GUILayout.Button("Create callbacks doc")) {
                Callbacks.GenerateDocumentation();
            }

            // Profiler buttons appear only when profiling is supported. Starting names the log
            // file with a timestamp and enables the binary log before the profiler itself.
            if (Profiler.supported) {
                if (Profiler.enabled) {
                    if (GUILayout.Button("Stop profiling")) {
                        Profiler.enableBinaryLog = false;
                        Profiler.enabled = false;
                    }
                } else {
                    if (GUILayout.Button("Start profiling")) {
                        Profiler.logFile = "profile_" + Time.FullTimeStamp();
                        Profiler.enableBinaryLog = true;
                        Profiler.enabled = true;
                    }
                }
            }

            if(tracker == null) {
                tracker = new CinemachineTracker();
            }

            tracker.OnGUI();

            GUILayout.EndVertical();
            GUILayout.EndArea();


            // Keyword changes are applied after EndArea, so the setters run once the layout for
            // this frame is finished.
            if (newHeight != Height) {
                SetHeights(newHeight);
            }

            if (newNormal != Normal) {
                SetNormals(newNormal);
            }

            if (newTorch != NiceTorches) {
                SetTorchHigh(newTorch);
            }
        }
    }
}
