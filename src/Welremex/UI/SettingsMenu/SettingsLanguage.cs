/*
 * Language picker that lists the locale files found on disk and stores the chosen locale in
 * SavedVariables. The pending choice is held in a static field and only takes effect when Apply
 * runs. The static Instance lets the static Reload and Apply methods update the panel's dropdown
 * and coverage text.
 */
using System.Collections.Generic;
using System.IO;
using Welremex.Helpers;
using Welremex.UI.Localization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI.SettingsMenu
{
    public class SettingsLanguage : MonoBehaviour
    {
        [SerializeField]
        private Dropdown languages;

        public TextMeshProUGUI coverageText;

        private List<string> locales;
        private static string chosenLocale;
        private static SettingsLanguage Instance;

        void LoadLocales()
        {
            // The list is built once for each component, so locale files added later are not
            // picked up until a new instance is created.
            if (locales == null)
            {
                IOHelper.CreateDirectoryFromFile("gamedata/localization/");
                // The options are file names without extensions, matched by "*-*.json", so
                // "en-US.json" becomes "en-US". Dropdown indexes match this list's indexes.
                locales = Directory.GetFiles("gamedata/localization/", "*-*.json")
                    .Select(dir => Path.GetFileNameWithoutExtension(dir)).ToList();
            
                languages.ClearOptions();
                languages.AddOptions(locales);
            }

        }

        public void SetActive(bool state)
        {
            // Set on every call so the static methods always reach the panel that was shown most
            // recently.
            Instance = this;
            if (gameObject.activeSelf != state)
                gameObject.SetActive(state);

            // Runs on hide as well as show, so any unapplied choice is replaced by the saved
            // locale.
            Reload();
        }

        public void ResetButton()
        {
            // Unlike SetIndex, a reset takes effect and is saved immediately.
            chosenLocale = "en-US";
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

        public void SetIndex(int i)
        {
            // Only records the choice; nothing changes until Apply is called.
            chosenLocale = locales[i];
        }

        void UpdateUI()
        {
            // If the chosen locale has no file in the list, the dropdown falls back to the first
            // entry.
            var index = 0;
            for (int i = 0; i < locales.Count; i++)
            {
                if (locales[i] == chosenLocale)
                {
                    index = i;
                    break;
                }
            }
            languages.value = index;
            coverageText.text = string.Format(Locale.GetTranslation("settingsmenu.languagemenu.coverage"), Locale.Coverage);
        }

        public static void Reload()
        {
            chosenLocale = SavedVariables.Reload().Localization;

            if (Instance != null)
            {
                Instance.LoadLocales();
                Instance.UpdateUI();
            }
        }

        public static void Apply()
        {
            var sv = SavedVariables.Get;
            // Does nothing when the locale is unchanged. Otherwise it increments LocaleVersion,
            // reloads the strings from the server when the client is alive or from disk if not,
            // and then saves.
            if (sv.Localization != chosenLocale)
            {
                Log.Write("Set locale to {0}", chosenLocale);
                sv.Localization = chosenLocale;
                sv.LocaleVersion++;
                if (ClientWrapper.IsAlive)
                {
                    Locale.RefreshLocaleFromServer();
                }
                else
                {
                    Locale.RefreshLocaleFromDisk();
                }
                sv.Serialize();
                Instance.UpdateUI();
            }
        }
    }
}
