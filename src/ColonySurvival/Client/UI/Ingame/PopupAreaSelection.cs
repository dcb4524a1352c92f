namespace ColonySurvival.Client.UI.Ingame;

using global::Client.NPCs;
using Welremex;
using Welremex.AI.Areas;
using Welremex.UI;
using Welremex.UI.Localization;
using System.Text;
using TMPro;
using UnityEngine;
using Vector3Int = Welremex.Vector3Int;

/// <summary>
/// Shows a popup for the selection of areas, currently highlighted by the player.
/// </summary>
public class PopupAreaSelection : Popup
{
    /// <summary>
    /// Static, so the area set by SetArea before the popup opens is read by whichever instance is
    /// shown; cleared to default after closing or removing.
    /// </summary>
    private static Area activeArea;

    public TextMeshProUGUI TextField;

    public static void SetArea(Area area)
    {
        activeArea = area;
    }

    /// <inheritdoc/>
    public override string GetPopupIdentifier() => "AreaSelection";

    /// <inheritdoc/>
    public override bool TrySetPopupState(bool state)
    {
        bool applied = base.TrySetPopupState(state);

        // The text is only rebuilt when the popup actually opens, not when closing or when the
        // base refused the change.
        if (applied && state)
        {
            StringBuilder stringBuilder = new();
            stringBuilder.AppendLine(Locale.GetTranslation("popup.areaselection.descriptionshort"));

            // The corners are inclusive, so each side is one block more than the box's Size.
            Vector3Int size = activeArea.box.Size.Add(1, 1, 1);
            // Areas one block tall are shown as two dimensions, e.g. a 10 x 1 x 4 box reads "10 x
            // 4".
            if (size.y > 1)
            {
                stringBuilder.AppendLine(Locale.GetTranslationFormat("popup.areaselection.size", $"{size.x} x {size.y} x {size.z}"));
            }
            else
            {
                stringBuilder.AppendLine(Locale.GetTranslationFormat("popup.areaselection.size", $"{size.x} x {size.z}"));
            }

            if (activeArea.AssociatedNPCType.HasValue)
            {
                INPCTypeSettings npcType = NPCType.NPCTypes[activeArea.AssociatedNPCType.Value];

                stringBuilder.AppendLine(Locale.GetTranslationFormat("popup.areaselection.workertype", npcType.LocalizedName));
            }

            TextField.SetText(stringBuilder);
        }

        return applied;
    }

    /// <summary>
    /// Called from the close button of the popup.
    /// </summary>
    public void ClosePopup()
    {
        // An index of zero or less is treated as no highlighted area, so a second call (e.g. from
        // OnDisable after a button already closed it) does not reset anything again.
        if (activeArea.AreaJobIndex > 0)
        {
            AreaTracker.ResetHighlightArea(activeArea.AreaJobIndex);
            activeArea = default;
        }

        Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup(true);
    }

    /// <summary>
    /// Called from a button of the popup. Removes an Area
    /// </summary>
    public void RemoveArea()
    {
        AreaTracker.RemoveArea(activeArea.AreaJobIndex);
        // Cleared so the ClosePopup call reached through OnDisable sees index zero and skips
        // resetting a highlight for an area that was just removed.
        activeArea = default;

        Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup(true);
    }

    /// <summary>
    /// Any way the popup gets hidden still clears the highlight, not only the close button.
    /// </summary>
    private void OnDisable()
    {
        ClosePopup();
    }
}
