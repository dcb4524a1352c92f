/*
 * A TMP input field for gamepad use. When it is submitted while not being edited, it opens the
 * Steam gamepad keyboard where possible instead of editing in place. SetTextFromSteam takes text,
 * filters it to the content type and ends the edit. Selecting the field only highlights it, and
 * editing starts from submit. Navigation uses the same Common.FindSelectable scheme as the other
 * Pip controls.
 */
namespace Assets.Scripts.UI.Elements
{
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Welremex;
using Welremex.JSON;
using System.Reflection;
using Steamworks;
using TMPro;
using UnityEngine.InputSystem.UI;

public class PipInputField : TMP_InputField
    {
        /// <summary>
        /// Assigns the filtered text, then fires the end-edit event so listeners react as if typing
        /// had finished.
        /// </summary>
        public void SetTextFromSteam(string str)
        {
            text = FilterString(str);

            SendOnEndEdit();
        }

        /// <summary>
        /// Alphanumeric keeps only ASCII letters and digits, so "ab-1 é" becomes "ab1". Standard
        /// and Password pass through. Any other type is logged as an error and returned unfiltered.
        /// </summary>
        string FilterString(string str)
        {
            switch (contentType)
            {
                case ContentType.Alphanumeric:
                    var sb = new StringBuilder();
                    foreach (var c in str)
                    {
                        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) { sb.Append(c); }
                    }
                    return sb.ToString();
                case ContentType.Standard:
                case ContentType.Password:
                    return str;
                default:
                    Log.WriteError($"Unexpected content type: {contentType} for str {str} on obj {name}");
                    return str;
            }
        }

        public override void OnSubmit(BaseEventData eventData)
        {
            // When the field is not being edited, the Steam keyboard is tried first, with
            // ActivateInputField as the fallback. When it is already being edited, the base submit
            // runs.
            if (!isFocused)
            {
                var im = eventData.currentInputModule as InputSystemUIInputModule;
                // The Steam keyboard is tried only when submit came from an enabled Input System
                // UI module whose submit action is in the Performed phase.
                if (im != null && im.enabled && im.submit.action.phase == UnityEngine.InputSystem.InputActionPhase.Performed)
                {
                    if (SteamManager.IsSteam)
                    {
                        var desc = "";
                        if (contentType == ContentType.Alphanumeric) { desc = Welremex.UI.Localization.Locale.GetTranslation("general.gamepadtextinputalphanumeric"); }
                        // A limit of zero or less means no limit on the field, so 256 is passed to
                        // Steam instead.
                        var charlimit = (uint)(characterLimit <= 0 ? 256 : characterLimit);
                        // Opens single-line, in password mode for Password fields, and pre-filled
                        // with the current text. The description is localized only for
                        // Alphanumeric fields and is empty otherwise.
                        if (SteamUtils.ShowGamepadTextInput(contentType==ContentType.Password?EGamepadTextInputMode.k_EGamepadTextInputModePassword:EGamepadTextInputMode.k_EGamepadTextInputModeNormal, EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine, desc, charlimit, text))
                        {
                            // If the overlay opened, all game input is switched off and the field
                            // stays inactive. If it failed to open, control falls through to
                            // normal activation.
                            InputBehaviour.SetAllInputState(false);
                            return;
                        }
                    }
                }

                ActivateInputField();
            }
            else
            {
                base.OnSubmit(eventData);
            }
        }

        /// <summary>
        /// Replaces the base selection handling. It sets Selectable's non-public hasSelection flag
        /// by reflection and redraws the current state, so the field looks selected without running
        /// the base OnSelect.
        /// </summary>
        public override void OnSelect(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;

            typeof(Selectable).GetProperty("hasSelection", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, true);
            DoStateTransition(currentSelectionState, false);
        }

        public override Selectable FindSelectableOnDown()
        {
            if (navigation.mode == Navigation.Mode.Explicit) { return base.FindSelectableOnDown(); }
            if ((navigation.mode & Navigation.Mode.Vertical) != 0) { return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.down); }

            return null;
        }

        public override Selectable FindSelectableOnLeft()
        {
            if (navigation.mode == Navigation.Mode.Explicit) { return base.FindSelectableOnLeft(); }
            if ((navigation.mode & Navigation.Mode.Horizontal) != 0) { return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.left); }

            return null;
        }

        public override Selectable FindSelectableOnRight()
        {
            if (navigation.mode == Navigation.Mode.Explicit) { return base.FindSelectableOnRight(); }
            if ((navigation.mode & Navigation.Mode.Horizontal) != 0) { return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.right); }

            return null;
        }

        public override Selectable FindSelectableOnUp()
        {
            if (navigation.mode == Navigation.Mode.Explicit) { return base.FindSelectableOnUp(); }
            if ((navigation.mode & Navigation.Mode.Vertical) != 0) { return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.up); }

            return null;
        }
    }
}
