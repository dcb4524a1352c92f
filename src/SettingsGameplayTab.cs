/*
 * Backs the gameplay tab of the settings menu. SetActive fills the controls from
 * SavedVariables.Get each time the tab is shown, using without-notify setters so the listeners do
 * not fire. Each listener method writes its change back and serializes it straight away.
 */
using System.Collections.Generic;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SettingsGameplayTab : MonoBehaviour
{
    public Toggle PermanentHighlight;

    public Toggle AdaptiveCrosshair;

    public Toggle EnableDevButtons;

    public Toggle ShowSensitive;

    public TMP_Dropdown CrosshairScale;

    /// <summary>
    /// These are the crosshair scale choices; a dropdown index is a position in this array.
    /// </summary>
    private static readonly int[] CROSS_SIZES = new[] { 0, 25, 50, 75, 100, 150, 200, 250, 300, 400 };

    public void SetActive(bool state)
    {
        if (state)
        {
            SavedVariables.Variables instanceVariables = SavedVariables.Get;

            List<string> readableValues = new List<string>(10);
            // If the saved scale is not one of the listed sizes, index 4 (size 100) is selected; a
            // saved 150 selects index 5.
            int selectedIndex = 4;
            for (int i = 0; i < CROSS_SIZES.Length; i++)
            {
                if (CROSS_SIZES[i] == instanceVariables.CrosshairScale)
                {
                    selectedIndex = i;
                }
                readableValues.Add(Locale.GetTranslation(string.Format("settingsmenu.gameplaymenu.gameplaytab.ratio{0}", CROSS_SIZES[i])));
            }
            // The options are rebuilt on every show, so labels follow the current locale.
            this.CrosshairScale.ClearOptions();
            this.CrosshairScale.AddOptions(readableValues);
            this.CrosshairScale.SetValueWithoutNotify(selectedIndex);

            this.PermanentHighlight.SetIsOnWithoutNotify(instanceVariables.PermanentBlockHighlight);
            this.AdaptiveCrosshair.SetIsOnWithoutNotify(instanceVariables.UseAdaptiveCrosshair);
            this.EnableDevButtons.SetIsOnWithoutNotify(instanceVariables.EnableAdvancedFunctionKeys);
            this.ShowSensitive.SetIsOnWithoutNotify(instanceVariables.ShowSensitiveDataMode);
        }
        this.gameObject.SetActive(state);
    }

    #region Listeners
    
    public void OnSetCrosshairScale(int index)
    {
        // The index maps back through CROSS_SIZES, so it must lie between 0 and 9. The scale is
        // applied to the crosshair at once and then saved.
        int crossScale = CROSS_SIZES[index];
        SavedVariables.Get.CrosshairScale = crossScale;
        CrosshairSwapper.SetCrosshairScale(crossScale);
        SavedVariables.Get.Serialize();
    }

    public void OnSetPermanentHighlight(bool val)
    {
        SavedVariables.Get.PermanentBlockHighlight = val;
        SavedVariables.Get.Serialize();
    }

    public void OnSetAdapativeCrosshair(bool val)
    {
        SavedVariables.Get.UseAdaptiveCrosshair = val;
        SavedVariables.Get.Serialize();
    }

    public void OnSetUseDevButtons(bool val)
    {
        SavedVariables.Get.EnableAdvancedFunctionKeys = val;
        SavedVariables.Get.Serialize();
    }

    public void OnSetShowSensitive(bool val)
    {
        SavedVariables.Get.ShowSensitiveDataMode = val;
        SavedVariables.Get.Serialize();
    }

    #endregion
}
