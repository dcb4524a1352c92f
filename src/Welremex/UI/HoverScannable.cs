/*
 * Base behaviour for UI parts that react to a HoverScanner. It remembers which scanner is hovering
 * it, and if it is disabled or destroyed mid-hover it tells that scanner to drop it before running
 * its own end-hover logic. HoverMultiScannable also tracks which child object is under the
 * pointer. It raises OnChangedHoverObject on begin, again whenever the hit object differs during a
 * stay, and with null on end.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Welremex.Helpers;
using Welremex.Collections;

namespace Welremex.UI
{
    public abstract class HoverScannable : MonoBehaviour, IHoverScannable
    {
        /// <summary>
        /// Nonnull when <see cref="ScanHover"/> has succeeded.<br/>
        /// After scanning the hover, stored for future use.
        /// </summary>
        protected HoverScanner currentHoverScanner = null;

        public virtual void OnDestroy()
        {
            OnEndHoverPrematurely();
        }
        public virtual void OnDisable()
        {
            OnEndHoverPrematurely();
        }
        public virtual void OnBeginHover(HoverScannerContext context)
        {
            this.currentHoverScanner = context.Scanner;
        }
        public virtual void OnEndHover()
        {
            this.currentHoverScanner = null;
        }
        public virtual void OnStayHover(HoverScannerContext context) { }
        /// <summary>
        /// The scanner is told first so it removes this entry from its previous-frame list and
        /// won't send its own OnEndHover next frame; OnEndHover then runs here instead. Nothing
        /// happens when no scanner is set.
        /// </summary>
        public virtual void OnEndHoverPrematurely()
        {
            if (currentHoverScanner != null)
            {
                this.currentHoverScanner.OnEndHoverPrematurely(this);
                OnEndHover();
            }
        }
    }

    public abstract class HoverMultiScannable : HoverScannable
    {
        protected GameObject currentHoverObject = null;
        public override void OnBeginHover(HoverScannerContext context)
        {
            base.OnBeginHover(context);
            OnChangedHoverObject(currentHoverObject, context.HitObject);
        }
        public override void OnStayHover(HoverScannerContext context)
        {
            base.OnStayHover(context);
            if (this.currentHoverObject != context.HitObject)
            {
                OnChangedHoverObject(currentHoverObject, context.HitObject);
            }
        }
        public override void OnEndHover()
        {
            // Passing null as the next object lets subclasses treat the end of hover as the
            // pointer leaving the last hit object.
            OnChangedHoverObject(currentHoverObject, null);
        }
        public virtual void OnChangedHoverObject(GameObject previous, GameObject next)
        {
            this.currentHoverObject = next;
        }
    }
}
