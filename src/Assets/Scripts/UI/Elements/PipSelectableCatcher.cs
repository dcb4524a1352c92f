/*
 * A Selectable that forwards focus to PassthroughTarget on the Update after it is selected. Each
 * frame it also copies whether the target is active and interactable, so navigation skips it while
 * the target is unusable.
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

public class PipSelectableCatcher : Selectable
    {
        public Selectable PassthroughTarget;

        private bool gotSelected;

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            gotSelected = true;
        }
        public override void OnDeselect(BaseEventData eventData)
        {
            gotSelected = false;
            base.OnDeselect(eventData);
        }

        /// <summary>
        /// The hand-off waits for Update because EventSystem rejects a new selection while it is
        /// still handling one. OnDeselect clears the flag, which cancels a pending forward.
        /// </summary>
        void Update()
        {
            if (gotSelected)
            {
                gotSelected = false;
                EventSystem.current.SetSelectedGameObject(PassthroughTarget.gameObject);
            }
            interactable = PassthroughTarget.isActiveAndEnabled && PassthroughTarget.IsInteractable();
        }
    }
}
