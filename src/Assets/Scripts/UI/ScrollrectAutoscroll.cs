/*
 * Keeps the gamepad-selected element visible in UI mapping. On each selection change it measures
 * the selection against the viewport of its enclosing ScrollRect. If the selection is within a
 * margin of either edge or beyond it, a scroll event is sent to the ScrollRect.
 */
using ModLoaderInterfaces;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.UI
{
    public class ScrollrectAutoscroll : IOnUpdate
    {
        GameObject lastSelected;

        public void OnUpdate()
        {
            if (InputBehaviour.Mapping != InputBehaviour.EActiveMapping.UI || InputBehaviour.Control != InputBehaviour.EActiveControl.Gamepad) return;
            if (EventSystem.current == null) return;
            var current = EventSystem.current.currentSelectedGameObject;
            // Reacts only to changes. lastSelected is updated before the null check, so clearing
            // the selection also counts as a change.
            if (lastSelected==current) { return; }
            lastSelected = current;
            if (current == null) { return; }

            var scroll = current.GetComponentInParent<ScrollRect>();
            if (scroll == null) { return; }
            var sel = current.GetComponent<Selectable>();
            if (sel == null) { return; }

            var vpScale = scroll.viewport.lossyScale.y;
            var vpRect = Unscale(GetRect(scroll.viewport), vpScale);
            // Rects are measured in world space divided by the viewport's vertical world scale,
            // with the selection made relative to the viewport corner. The margin is a quarter of
            // the viewport height, at least 20; a viewport 400 high gives 100.
            var Margin = Mathf.Max(20, 0.25f*vpRect.height);
            var selRect = Sub(Unscale(GetRect(sel.GetComponent<RectTransform>()), vpScale), vpRect);

            // With a viewport height of 400 and a margin of 100, a selection spanning y 350 to 390
            // gives 390 + 100 - 400 = 90, so it scrolls 110.
            var dbottom = selRect.yMax+Margin - vpRect.height;
            var dtop = -selRect.yMin + Margin;
            if (dbottom > 0)
            {
                Scroll(scroll, dbottom + 20);
            }
            else if (dtop > 0)
            {
                Scroll(scroll, -( dtop + 20));
            }
        }

        /// <summary>
        /// Dividing by scrollSensitivity cancels the factor that OnScroll multiplies in.
        /// </summary>
        static void Scroll(ScrollRect scroll,float pixels)
        {
            var data = new PointerEventData(EventSystem.current)
            {
                scrollDelta = Vector2.up*(pixels/scroll.scrollSensitivity)
            };
            scroll.OnScroll(data);
        }

        /// <summary>
        /// Rect with its corners moved to world space, so its size is in world units too.
        /// </summary>
        static Rect GetRect(RectTransform tf)
        {
            var rect = tf.rect;
            Vector2 min = tf.TransformPoint(rect.min);
            Vector2 max = tf.TransformPoint(rect.max);
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        static Rect Unscale(Rect r, float s) => new Rect(r.position / s, r.size / s);

        static Rect Sub(Rect a, Rect b) => new Rect(a.position - b.position, a.size);
    }
}
