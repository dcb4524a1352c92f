/*
 * Catches pointer presses and raises OnPointerDownEvent only when the press lands outside
 * WhiteListedRect, whose local rect corners are first converted to world space and compared with
 * the press's screen position.
 */
namespace ColonySurvival.Client.UI.Ingame
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.EventSystems;

    public class ChatBoxBlocker : MonoBehaviour, IPointerDownHandler
    {
        public RectTransform WhiteListedRect;
        public UnityEngine.Events.UnityEvent OnPointerDownEvent;

        public void OnPointerDown(PointerEventData eventData)
        {
            Vector2 point = eventData.position;
            Rect rect = this.WhiteListedRect.rect;
            rect.min = this.WhiteListedRect.TransformPoint(rect.min);
            rect.max = this.WhiteListedRect.TransformPoint(rect.max);
            if (!rect.Contains(point))
            {
                OnPointerDownEvent.Invoke();
            }
        }
    }
}
