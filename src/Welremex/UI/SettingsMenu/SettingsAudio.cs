/*
 * Audio settings panel: five sliders map to volumes kept in decibels in static fields shared by
 * every instance. Slider callbacks only convert and store the value. Apply copies the volumes into
 * SavedVariables, increments VolumeVersion and serializes. Reload rereads the saved values and
 * refreshes the sliders of the last awakened instance, discarding edits that were not applied.
 */
using System;
using Welremex.Helpers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsAudio : MonoBehaviour
    {
        [SerializeField] private Slider masterVolume;
        [SerializeField] private Slider effectsVolume;
        [SerializeField] private Slider ambientVolume;
        [SerializeField] private Slider torchVolume;
        [SerializeField] private Slider menuVolume;

        private static float MasterVolume;
        private static float EffectsVolume;
        private static float AmbientVolume;
        private static float TorchVolume;
        private static float MenuVolume;
        /// <summary>
        /// Set in Awake so the static Reload can refresh the visible sliders.
        /// </summary>
        private static SettingsAudio Instance;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Reloads whether showing or hiding, so edits that were not applied are discarded.
        /// </summary>
        public void SetActive(bool state)
        {
            if (gameObject.activeSelf != state)
                gameObject.SetActive(state);

            Reload();
            if (state)
                UpdateUI();
        }

        /// <summary>
        /// 0 dB is the slider's top position, so every slider moves to full, and the values are
        /// saved at once.
        /// </summary>
        public void Reset()
        {
            MasterVolume = 0f;
            EffectsVolume = 0f;
            AmbientVolume = 0f;
            TorchVolume = 0f;
            MenuVolume = 0f;
            Apply();
            UpdateUI();
        }

        public void Clear()
        {
            Destroy(gameObject);
        }

        public void InstanceApply()
        {
            Apply();
        }

        private void UpdateUI()
        {
            masterVolume.value = TranslateDecibelToSlider(MasterVolume);
            effectsVolume.value = TranslateDecibelToSlider(EffectsVolume);
            ambientVolume.value = TranslateDecibelToSlider(AmbientVolume);
            torchVolume.value = TranslateDecibelToSlider(TorchVolume);
            menuVolume.value = TranslateDecibelToSlider(MenuVolume);
        }
        
        /// <summary>
        /// Takes the square root and maps 0..1 to -80..0 dB; a slider at 0.25 gives sqrt 0.5, so
        /// -40 dB, and 0 gives -80.
        /// </summary>
        private static float TranslateSliderToDecibel(float s)
        {
            s = Mathf.Sqrt(Math.Clamp(s, 0f, 1f));
            return s * 80f - 80f;
        }

        /// <summary>
        /// Inverse mapping: -40 dB gives 0.5, and squaring gives 0.25 again; values outside -80..0
        /// are clamped first.
        /// </summary>
        private static float TranslateDecibelToSlider(float d)
        {
            d = (Math.Clamp(d, -80f, 0f) + 80f) / 80f;
            return d * d;
        }

        public void SetMenuVolume(float f) {
            MenuVolume = TranslateSliderToDecibel(f);
        }
        
        public void SetMasterVolume(float f)
        {
            MasterVolume = TranslateSliderToDecibel(f);
        }

        public void SetEffectsVolume(float f)
        {
            EffectsVolume = TranslateSliderToDecibel(f);
        }

        public void SetAmbientVolume(float f)
        {
            AmbientVolume = TranslateSliderToDecibel(f);
        }

        public void SetTorchVolume(float f)
        {
            TorchVolume = TranslateSliderToDecibel(f);
        }

        public static void Reload()
        {
            var variables = SavedVariables.Reload();
            MasterVolume = variables.MasterVolume;
            EffectsVolume = variables.EffectsVolume;
            AmbientVolume = variables.AmbientVolume;
            TorchVolume = variables.TorchVolume;
            MenuVolume = variables.MenuVolume;

            if (Instance != null)
                Instance.UpdateUI();
        }

        public static void Apply()
        {
            var variables = SavedVariables.Get;
            variables.MasterVolume = MasterVolume;
            variables.EffectsVolume = EffectsVolume;
            variables.AmbientVolume = AmbientVolume;
            variables.TorchVolume = TorchVolume;
            variables.MenuVolume = MenuVolume;
            // Incremented on every Apply before the settings are serialized.
            variables.VolumeVersion++;

            variables.Serialize();
        }
    }
}
