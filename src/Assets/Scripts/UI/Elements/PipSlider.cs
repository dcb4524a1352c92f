/*
 * A Slider with a gamepad edit mode that submit toggles. Outside edit mode, moves navigate like
 * the other Pip controls. In edit mode, moves along the slider's axis change its value and all
 * other moves are consumed. Each new selection starts outside edit mode, and the FindSelectableOn*
 * lookups return null while editing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Assets.Scripts.UI.Elements
{
    /// <summary>
    /// ISubmitHandler is declared here because Slider does not handle submit itself.
    /// </summary>
    public class PipSlider : Slider, ISubmitHandler
    {
        bool isCommitting;

        /// <summary>
        /// Clearing the flag before the base selection means arriving on the slider always starts
        /// in navigation mode.
        /// </summary>
        public override void OnSelect(BaseEventData eventData)
        {
            isCommitting = false;
            base.OnSelect(eventData);
            UpdateCommitVisuals();
        }

        /// <summary>
        /// Each submit flips between navigating and adjusting the value.
        /// </summary>
        public void OnSubmit(BaseEventData eventData)
        {
            isCommitting = !isCommitting;
            UpdateCommitVisuals();
        }

        void UpdateCommitVisuals()
        {
        }

        public override void OnMove(AxisEventData eventData)
        {
            // Moves selection only to a target that exists and is active, by setting
            // selectedObject on the event; otherwise the move is dropped.
            void Navigate(AxisEventData d, Selectable sel)
            {
                if (sel!=null && sel.IsActive())
                {
                    d.selectedObject = sel.gameObject;
                }
            }

            var horizontal = (direction == Slider.Direction.LeftToRight || direction == Slider.Direction.RightToLeft);
            // The step is 1 for whole numbers and a tenth of the range otherwise: a 0 to 1 slider
            // steps by 0.1, and 0 to 50 steps by 5.
            var step = wholeNumbers ? 1 : (maxValue - minValue) * .1f;
            // Reversed directions invert the keys. On a RightToLeft whole-number slider at 5,
            // pressing Right sets 4. Set clamps the result to the minimum and maximum.
            var an = (direction == Slider.Direction.RightToLeft || direction == Slider.Direction.TopToBottom);

            if (isCommitting)
            {
                switch (eventData.moveDir)
                {
                    case MoveDirection.Right:
                        // A cross-axis move falls to the return below, so it neither changes the
                        // value nor navigates.
                        if (!horizontal) { break; }
                        Set(an ? value - step : value + step);
                        break;
                    case MoveDirection.Left:
                        if (!horizontal) { break; }
                        Set(an ? value + step : value - step);
                        break;
                    case MoveDirection.Up:
                        if (horizontal) { break; }
                        Set(an ? value - step : value + step);
                        break;
                    case MoveDirection.Down:
                        if (horizontal) { break; }
                        Set(an ? value + step : value - step);
                        break;
                    default:
                        break;
                }
                return;
            }
            switch (eventData.moveDir)
            {
                case MoveDirection.Right:
                    Navigate(eventData, FindSelectableOnRight());
                    break;
                case MoveDirection.Up:
                    Navigate(eventData, FindSelectableOnUp());
                    break;
                case MoveDirection.Left:
                    Navigate(eventData, FindSelectableOnLeft());
                    break;
                case MoveDirection.Down:
                    Navigate(eventData, FindSelectableOnDown());
                    break;
                default:
                    break;
            }
        }

        public override Selectable FindSelectableOnDown()
        {
            // While committing, no neighbour is returned. Explicit has neither axis flag, so
            // checking the flags first gives the same result for it.
            if (!isCommitting)
            {
                if ((navigation.mode & Navigation.Mode.Vertical) != 0) return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.down);
                if (navigation.mode == Navigation.Mode.Explicit) return base.FindSelectableOnDown();
            }
            return null;
        }

        public override Selectable FindSelectableOnLeft()
        {
            if (!isCommitting)
            {
                if ((navigation.mode & Navigation.Mode.Horizontal) != 0) return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.left);
                if (navigation.mode == Navigation.Mode.Explicit) return base.FindSelectableOnLeft();
            }
            return null;
        }

        public override Selectable FindSelectableOnRight()
        {
            if (!isCommitting)
            {
                if ((navigation.mode & Navigation.Mode.Horizontal) != 0) return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.right);
                if (navigation.mode == Navigation.Mode.Explicit) return base.FindSelectableOnRight();
            }
            return null;
        }

        public override Selectable FindSelectableOnUp()
        {
            if (!isCommitting)
            {
                if ((navigation.mode & Navigation.Mode.Vertical) != 0) return Common.FindSelectable(this, s_Selectables, s_SelectableCount, transform.rotation * Vector3.up);
                if (navigation.mode == Navigation.Mode.Explicit) return base.FindSelectableOnUp();
            }
            return null;
        }
    }
}
