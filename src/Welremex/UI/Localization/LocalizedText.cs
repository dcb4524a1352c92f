using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace Welremex.UI.Localization
{
    /// <summary>
    /// Text container that uses translation keys to look up values in locale.
    /// </summary>
    public class LocalizedText : MonoBehaviour
    {
        // Inspector values
        public string KeyPhrase;
        /// <summary>
        /// Norse handling applies only when the translated text stays within code points up to 255.
        /// </summary>
        public bool UseNorse;

        /// <summary>
        /// Reference to the previously applied translation version.
        /// </summary>
        private int appliedLocaleVersion = -1;

        /// <summary>
        /// Characters that have already been checked against the font.
        /// </summary>
        private static HashSet<char> PreviousMissingCharacters;

        /// <summary>
        /// Sets the translation key to the given phrase, clearing the text if empty.
        /// </summary>
        public void SetPhrase(string phrase)
        {
            KeyPhrase = phrase;

            // An empty phrase clears the text directly, since UpdateTranslation returns early on
            // an empty key.
            if (string.IsNullOrEmpty(phrase))
            {
                SetText("", false);
                return;
            }

            UpdateTranslation();
        }

        #region Unity Callbacks

        private void Awake()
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
        /// Updates the translation of the current element by looking for the displayed variable
        /// inside of the original input path for this element.
        /// </summary>
        private void UpdateTranslation()
        {
            if (string.IsNullOrEmpty(KeyPhrase) || GameManager.Instance == null)
            {
                return;
            }

            if (!isActiveAndEnabled)
            {
                return;
            }

            string localized = Locale.GetTranslation(KeyPhrase);
            // Any character above 255 turns off the Norse treatment for this text.
            bool altNorsifyWarning = UseNorse;

            if (UseNorse)
            {
                for (int i = 0; i < localized.Length; i++)
                {
                    if (localized[i] > 255)
                    {
                        altNorsifyWarning = false;
                        break;
                    }
                }
            }

            SetText(localized, altNorsifyWarning);
        }

        /// <summary>
        /// Sets the text on this localized object to a new localized value.
        /// </summary>
        private void SetText(string localized, bool useNorseFont)
        {
            var text = GetComponent<Text>();
            if (text != null)
            {
                text.font = GameManager.Instance.AverageSansFont;
                text.text = localized;
            }
            else
            {
                var tmp = GetComponent<TextMeshProUGUI>();
                if (tmp != null)
                {
                    tmp.font = GameManager.Instance.AverageSansTMP;
                    tmp.text = localized;

                    // Without the Norse font, capline alignment is changed to middle; this is
                    // one-way and is not restored if a later text qualifies again.
                    if (!useNorseFont && tmp.verticalAlignment == VerticalAlignmentOptions.Capline)
                    {
                        tmp.verticalAlignment = VerticalAlignmentOptions.Middle;
                    }

                    tmp.enableKerning = Locale.UseKerning;
                    StartCoroutine(VerifyContainsCharacters(tmp.font, localized));
                }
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
                // The shared set is per class, so this component and LocalizedMultiText each check
                // a character once.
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
                Fonts = Font.GetPathsToOSFonts()
                    .Select(str =>
                    {
                        // Same setup as in LocalizedMultiText; each class holds its own list, so
                        // the OS fonts are loaded once for each class.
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
                    Log.WriteWarning($"Missing char [{c}] from font {font.name}; found in {Fonts[i].name}");
                    if (font.fallbackFontAssetTable == null)
                    {
                        font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                    }
                    if (!font.fallbackFontAssetTable.Contains(Fonts[i]))
                    {
                        font.fallbackFontAssetTable.Add(Fonts[i]);
                    }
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
