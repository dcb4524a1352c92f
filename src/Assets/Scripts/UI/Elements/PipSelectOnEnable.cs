/*
 * When enabled while a gamepad is the active control, selects the Selectable on the same object if
 * there is one. Under keyboard and mouse control it does nothing.
 */
namespace Assets.Scripts.UI.Elements
{
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Welremex;
using Welremex.JSON;
using Steamworks;
using TMPro;

public class PipSelectOnEnable : UnityEngine.MonoBehaviour
    {
        void OnEnable()
        {
            if (InputBehaviour.Control != InputBehaviour.EActiveControl.Gamepad) { return; }
            var sel = GetComponent<Selectable>();
            if (sel == null) { return; }
            sel.Select();
        }
    }
}
