/*
 * A TMP dropdown whose directional neighbours come from Common.FindSelectable, with the direction
 * rotated into the dropdown's frame. Explicit navigation is still resolved by the base class from
 * its assigned targets.
 */
namespace Assets.Scripts.UI.Elements
{
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Welremex;
using Welremex.JSON;
using Steamworks;
using TMPro;

public class PipDropdown : TMP_Dropdown
    {
        /// <summary>
        /// Searches when the mode has the Vertical flag, which covers Vertical and Automatic.
        /// Horizontal and None return null, so the move is dropped.
        /// </summary>
        public override Selectable FindSelectableOnDown()
        {
            if (navigation.mode == Navigation.Mode.Explicit) { return base.FindSelectableOnDown(); }
            if ((navigation.mode & Navigation.Mode.Vertical) != 0) { return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.down); }

            return null;
        }

        /// <summary>
        /// Searches only when the mode has the Horizontal flag. Explicit carries neither axis flag,
        /// which is why it is checked separately first.
        /// </summary>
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
