/*
 * Replaces the options of a legacy Unity Dropdown and/or a TextMeshPro dropdown on this object
 * with translations of the keys in Options. Update polls the saved locale version each frame and
 * rebuilds only when it differs from the last applied one, which Locale bumps after loading server
 * locale data.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Newtonsoft.Json.Linq;
using Welremex.UI.Localization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Welremex.UI.Localization
{
    /// <summary>
    /// Translates options on a given Unity Dropdown menu.
    /// </summary>
    public class LocalizedDropdown : MonoBehaviour
    {
        // Inspector values
        public List<string> Options;

        /// <summary>
        /// Reference to the previously applied translation version.
        /// </summary>
        private int appliedLocaleVersion = -1;

        private void Update()
        {
            if (appliedLocaleVersion != SavedVariables.Get.LocaleVersion)
            {
                // Recorded before rebuilding, so a lookup that throws is not retried every frame.
                appliedLocaleVersion = SavedVariables.Get.LocaleVersion;

                Dropdown oldVersion = GetComponent<Dropdown>();
                if (oldVersion != null)
                {
                    var options = new List<Dropdown.OptionData>(Options.Count);
                    for (int i = 0; i < Options.Count; i++)
                    {
                        // Keys missing from the locale come back unchanged, so the raw key is
                        // shown.
                        options.Add(new Dropdown.OptionData(Locale.GetTranslation(Options[i])));
                    }

                    oldVersion.options = options;
                }

                // Checked separately from the legacy dropdown, so an object with both gets both
                // lists replaced.
                TMP_Dropdown newVersion = GetComponent<TMP_Dropdown>();
                if (newVersion != null)
                {
                    newVersion.options = Options.Select(str => new TMP_Dropdown.OptionData(Locale.GetTranslation(str))).ToList();
                }
            }
        }
    }
}
