using System;
using System.Collections;
using System.Runtime.InteropServices;
using Welremex.UI.Localization;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace Welremex.UI.Localization
{
    /// <summary>
    /// Localized multi text that allows flexible selection of strings based on the current control scheme.
    /// </summary>
    public class LocalizedMultiText : MonoBehaviour
    {
        // Inspector Members
        [Serializable]
        public struct TextEntry
        {
            public InputBehaviour.EActiveControl Type;
            public string KeyPhrase;
        }

        public List<TextEntry> Entries;

        /// <summary>
        /// Reference to the previously applied translation version.
        /// </summary>
        private int appliedLocaleVersion = -1;

        /// <summary>
        /// Characters that have already been checked against the font.
        /// </summary>
        private static HashSet<char> PreviousMissingCharacters;

        #region Unity Callbacks

        /// <summary>
        /// Text is set once at start; later updates come from locale version changes and control
        /// scheme changes.
        /// </summary>
        private void Awake()
        {
            UpdateTranslation();
        }

        private void OnEnable()
        {
            // The subscription lasts only while enabled, so a disabled object misses control
            // changes until the next locale bump or Awake.
            InputBehaviour.OnActiveControlChanged += OnControlChanged;
        }

        private void OnDisable()
        {
            InputBehaviour.OnActiveControlChanged -= OnControlChanged;
        }

        private void OnControlChanged()
        {
            UpdateTranslation();
        }

        private void Update()
        {
            if (appliedLocaleVersion != SavedVariables.Get.LocaleVersion)
            {
                appliedLocaleVersion = SavedVariables.Get.LocaleVersion;
                UpdateTranslation();
            }
        }

        #endregion

        /// <summary>
        /// Updates the translation of the current element by looking for the displayed variable, and finding the correct entry.
        /// </summary>
        private void UpdateTranslation()
        {
            if (Entries == null || Entries.Count == 0 || GameManager.Instance == null)
            {
                return;
            }

            // Inactive objects keep stale text; the check matters because StartCoroutine in
            // SetText fails on inactive objects.
            if (!isActiveAndEnabled)
            {
                return;
            }

            var active = InputBehaviour.Control;
            for (int i = 0; i < Entries.Count; i++)
            {
                // The first entry matching the active control wins; with no match the text is
                // cleared.
                if (Entries[i].Type == active)
                {
                    SetText(Locale.GetTranslation(Entries[i].KeyPhrase));
                    return;
                }
            }

            SetText(string.Empty);
        }

        /// <summary>
        /// Sets the text on this localized object to a new localized value.
        /// </summary>
        private void SetText(string localized)
        {
            if (TryGetComponent(out Text text))
            {
                text.font = GameManager.Instance.AverageSansFont;
                text.text = localized;
            }
            else if (TryGetComponent(out TextMeshProUGUI tmp))
            {
                tmp.font = GameManager.Instance.AverageSansTMP;
                tmp.text = localized;
                tmp.enableKerning = Locale.UseKerning;

                // Deferred so the character check runs after the frame ends, not in the middle of
                // the update.
                StartCoroutine(VerifyContainsCharacters(tmp.font, localized));
            }
        }

        /// <summary>
        /// After the frame ends, checks the text for characters missing from the font and looks them up in OS fonts.
        /// </summary>
        private IEnumerator VerifyContainsCharacters(TMP_FontAsset font, string text)
        {
            yield return new WaitForEndOfFrame();

            if (PreviousMissingCharacters == null)
            {
                PreviousMissingCharacters = new HashSet<char>();
            }

            for (int i = 0; i < text.Length; i++)
            {
                // Add returns false for any character already seen, so each character is checked
                // against a font once per session, shared across all instances.
                if (PreviousMissingCharacters.Add(text[i]) && !font.HasCharacter(text[i], true, true))
                {
                    AddCharacterFromOs(text[i], ref font);
                }
            }
        }

        /// <summary>
        /// List of fonts activated from the OS.
        /// </summary>
        private static List<TMP_FontAsset> Fonts;

        /// <summary>
        /// Adds a character from OS fonts into TMP fonts.
        /// </summary>
        private static void AddCharacterFromOs(char c, ref TMP_FontAsset font)
        {
            if (Fonts == null)
            {
                // All OS fonts are wrapped once as dynamic TMP assets on the first missing
                // character, which can be slow with many installed fonts.
                Fonts = Font.GetPathsToOSFonts()
                    .Select(str =>
                    {
                        var asset = TMP_FontAsset.CreateFontAsset(new Font(str), 32, 3, GlyphRenderMode.SDFAA, 512, 512, AtlasPopulationMode.Dynamic, true);
                        asset.name = str;
                        return asset;
                    }).ToList();
            }

            var charText = c.ToString();
            int count = 0;
            for (int i = 0; i < Fonts.Count; i++)
            {
                if (Fonts[i].TryAddCharacters(charText, out _))
                {
                    if (font.fallbackFontAssetTable == null)
                    {
                        font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    }

                    if (!font.fallbackFontAssetTable.Contains(Fonts[i]))
                    {
                        font.fallbackFontAssetTable.Add(Fonts[i]);
                    }

                    Log.WriteWarning($"Missing char [{c}] from font {font.name}; found in {Fonts[i].name}");
                    count++;
                    break;
                }
            }

            if (count == 0)
            {
                Log.WriteWarning($"Couldn't find char [{c}] in any OS font");
            }
        }
    }
}
