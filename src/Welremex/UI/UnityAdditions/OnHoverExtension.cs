/*
 * Exposes UI pointer enter and exit as UnityEvents assigned in the inspector, so hover reactions
 * are wired in the editor; each event is invoked only when it is not null.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace Welremex.UI.UnityAdditions
{
    public class OnHoverExtension : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public UnityEvent onPointerEnter;
        public UnityEvent onPointerExit;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (this.onPointerEnter != null)
            {
                this.onPointerEnter.Invoke();
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (this.onPointerExit != null)
            {
                this.onPointerExit.Invoke();
            }
        }
    }
}
