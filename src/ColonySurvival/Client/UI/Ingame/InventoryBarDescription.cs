/*
 * Shows a short item description that stays fully visible for three seconds after SetText, fades
 * out over the next second and then deactivates its object.
 */
using Welremex;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryBarDescription : MonoBehaviour
    {
        [SerializeField]
        private Text descriptionText;
        [SerializeField]
        private Image descriptionImage;

        private double TimeEnabled;

        private const float VisualTime = 3f; // seconds
        private const float FadeOutTime = 1f; // sec
        private const float VisualTotalTime = VisualTime + FadeOutTime; //sec


        public void SetText(string text)
        {
            if (text == null)
            {
                // A null text moves the start time back so the fade begins now, but never later
                // than a fade already under way. For example, if the text was shown 1 s ago, the
                // start moves 2 s earlier so the elapsed time reads 3 s.
                TimeEnabled = System.Math.Min(Welremex.Time.SecondsSinceStartDoubleThisFrame - VisualTime, TimeEnabled); // allow instant fade out
                return;
            }

            gameObject.SetActive(true);
            descriptionText.text = text;
            TimeEnabled = Welremex.Time.SecondsSinceStartDoubleThisFrame;
            SetAlpha(1f);
        }

        private void SetAlpha(float alpha)
        {
            descriptionText.color = new Color(1f, 1f, 1f, alpha);
            // The background is black at 70% of the text's alpha.
            descriptionImage.color = new Color(0f, 0f, 0f, alpha * .7f);
        }

        // Update is called once per frame
        [SerializeField]
        private void Update()
        {
            // For example, 3.5 s after SetText the alpha is 1 - 0.5/1 = 0.5, and from 4 s on the
            // object is hidden.
            var timeEnabled = (float)(Welremex.Time.SecondsSinceStartDoubleThisFrame - TimeEnabled);
            if (timeEnabled < VisualTime)
                return;

            if (timeEnabled < VisualTotalTime)
            {
                SetAlpha(1f - (timeEnabled - VisualTime) / FadeOutTime);
                return;
            }

            gameObject.SetActive(false);
        }

    }

}
