/*
 * Each frame, finds which IHoverScannable the user is pointing at and drives its begin, stay and
 * end hover callbacks. With keyboard and mouse it raycasts the UI at the mouse position through
 * the event system; with a gamepad it uses the currently selected object. This frame's hits go
 * into newScans. They are matched by scannable against last frame's lastScans to choose between
 * OnStayHover and OnBeginHover, and each match is removed from lastScans. Whatever remains there
 * gets OnEndHover, then the lists are swapped. A scannable that goes away mid-hover calls
 * OnEndHoverPrematurely to drop its entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Welremex.Helpers;
using Welremex.Collections;
using Welremex;

namespace Welremex.UI
{
    [RequireComponent(typeof(GraphicRaycaster))]
    public class HoverScanner : MonoBehaviour
    {
        private PointerEventData pointerEvent = null;
        private EventSystem eventSystem = null;
        private List<RaycastResult> eventRayCastResults = null;

        /// <summary>
        /// lastScans holds the previous frame's hovers with their timers; newScans is empty at the
        /// start of each Update because the cleared list is swapped into it.
        /// </summary>
        private StructList<HoverData> lastScans;
        private StructList<HoverData> newScans; // instanced for optimization to reduce garbage created
        
        /// <summary>
        /// Per-frame hover record; both timers start at zero and are carried forward from the
        /// matching previous-frame entry.
        /// </summary>
        private struct HoverData
        {
            public IHoverScannable scannable;
            public GameObject hitGameObject;
            public float secondsSinceStartHover;
            public float secondsSinceStartHitObject;
            public HoverData(IHoverScannable scannable, GameObject hitGameObject)
            {
                this.scannable = scannable;
                this.hitGameObject = hitGameObject;
                this.secondsSinceStartHover = 0;
                this.secondsSinceStartHitObject = 0;
            }
        }

        private void OnEnable()
        {
            this.FindEventSystem();
            this.eventRayCastResults = new List<RaycastResult>();
            lastScans = new StructList<HoverData>(10);
            newScans = new StructList<HoverData>(10);
        }
        /// <summary>
        /// Lookup order is an EventSystem on this object, then EventSystem.current, then one in the
        /// parents. pointerEvent is created only once a system is found, and Update keeps retrying
        /// until then.
        /// </summary>
        private void FindEventSystem()
        {
            this.eventSystem = GetComponent<EventSystem>();

            if (this.eventSystem == null)
            {
                this.eventSystem = EventSystem.current;

                if (this.eventSystem == null)
                {
                    this.eventSystem = GetComponentInParent<EventSystem>();
                }
            }

            if (this.eventSystem != null)
            {
                this.pointerEvent = new PointerEventData(this.eventSystem);
            }
        }
        private void Update()
        {
            if (this.eventSystem == null)
            {
                this.FindEventSystem();
                if (this.eventSystem == null) return;
            }
            if (InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse)
            {
                this.pointerEvent.position = InputBehaviour.GetMousePosition();
                
                eventRayCastResults.Clear();
                this.eventSystem.RaycastAll(this.pointerEvent, this.eventRayCastResults);
                // Hits are walked in the order RaycastAll returns them. The walk stops at the
                // first hit with a scannable on it or a parent, so the mouse yields at most one
                // scannable per frame.
                for (int i = 0; i < eventRayCastResults.Count; i++)
                {
                    RaycastResult r = eventRayCastResults[i];
                    GameObject g = r.gameObject;

                    var s = g.GetComponentInParent<IHoverScannable>();
                    if (s != null)
                    {
                        newScans.Add(new HoverData(s, g));
                        break;
                    }

                    // An interactable Selectable that has no scannable above it blocks everything
                    // behind it; a non-interactable one lets the walk continue.
                    var selectableElement = g.GetComponent<Selectable>();
                    if (selectableElement != null && selectableElement.IsInteractable())
                        break;
                }
            }
            else if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
            {
                var currentlySelected = this.eventSystem.currentSelectedGameObject;
                if (currentlySelected != null)
                {
                    var s = currentlySelected.GetComponentInParent<IHoverScannable>();
                    if (s != null)
                    {
                        newScans.Add(new HoverData(s, currentlySelected));
                    }
                }
            }
            
            for (int i=0; i<newScans.Count; i++)
            {
                // Taken by ref so the timers written below are stored in newScans and survive the
                // swap into lastScans.
                ref HoverData hoverData = ref newScans.GetAt(i);
                bool wasHovered = false;
                for (int j = 0; j< lastScans.Count; j++)
                {
                    HoverData lastHoverData = lastScans.GetAt(j);
                    if (lastHoverData.scannable == hoverData.scannable)
                    {
                        // Unscaled time keeps the timer running while game time is paused; for
                        // example, 0.5 seconds plus a 0.016 frame gives 0.516.
                        hoverData.secondsSinceStartHover = lastHoverData.secondsSinceStartHover + Time.unscaledDeltaTime;
                        if (hoverData.hitGameObject != lastHoverData.hitGameObject)
                        {
                            // When the hit object changed, hoverData keeps the zero set by its
                            // constructor, so the per-object timer restarts while the overall
                            // hover timer keeps counting.
                            lastHoverData.secondsSinceStartHitObject = 0;
                        }
                        else
                        { 
                            hoverData.secondsSinceStartHitObject = lastHoverData.secondsSinceStartHitObject + Time.unscaledDeltaTime;
                        }
                        hoverData.scannable.OnStayHover(new HoverScannerContext()
                        {
                            HitObject = hoverData.hitGameObject,
                            Scanner = this,
                            SecondsSinceStartHitObject = hoverData.secondsSinceStartHitObject,
                            SecondsSinceStartHover = hoverData.secondsSinceStartHover
                        });

                        // Removing the match marks the scannable as still hovered so it is not
                        // ended below, and it shortens later searches.
                        lastScans.RemoveAt(j);
                        wasHovered = true;
                        break;
                    }
                }
                if (!wasHovered)
                {
                    hoverData.scannable.OnBeginHover(new HoverScannerContext()
                    {
                        HitObject = hoverData.hitGameObject,
                        Scanner = this,
                        SecondsSinceStartHitObject = hoverData.secondsSinceStartHitObject,
                        SecondsSinceStartHover = hoverData.secondsSinceStartHover
                    });
                }
            }
            // Anything left was hovered last frame but not in this one.
            for (int i= 0; i<lastScans.Count; i++)
            {
                var data = lastScans[i];
                if (data.scannable != null)
                {
                    data.scannable.OnEndHover();
                }
            }
            lastScans.Clear();
            // After the clear, the swap makes this frame's results the previous frame and hands
            // back an empty list for the next Update, with no new allocation.
            Helper.Swap(ref lastScans, ref newScans);
        }
        /// <summary>
        /// Ends every current hover so no scannable stays in a hovered state while the scanner is
        /// off; OnEnable builds fresh lists.
        /// </summary>
        private void OnDisable()
        {
            for (int i = 0; i < lastScans.Count; i++)
            {
                var data = lastScans[i];
                if (data.scannable != null)
                {
                    data.scannable.OnEndHover();
                }
            }
            lastScans.Clear();
        }
        /// <summary>
        /// Drops only the first entry for the scannable and sends no callback, because the calling
        /// scannable runs its own OnEndHover.
        /// </summary>
        public void OnEndHoverPrematurely(IHoverScannable scannable)
        {
            for(int i = 0; i<lastScans.Count; i++)
            {
                if (lastScans[i].scannable == scannable)
                {
                    lastScans.RemoveAt(i);
                    return;
                }
            }
        }
    }
}
