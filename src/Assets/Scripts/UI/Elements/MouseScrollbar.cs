/*
 * Makes its Scrollbar interactable only under keyboard and mouse control. The first frame seeds
 * the cache from the current value, and later writes happen only when the control mode flips.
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

[RequireComponent(typeof(Scrollbar))]
    public class MouseScrollbar : UnityEngine.MonoBehaviour
    {
        bool? lastState;
        private void Update()
        {
            if (!lastState.HasValue) { lastState = GetComponent<Scrollbar>().interactable; }

            var mkb = InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse;

            if (mkb != lastState)
            {
                lastState = mkb;
                GetComponent<Scrollbar>().interactable = mkb;
            }
        }
    }
}
