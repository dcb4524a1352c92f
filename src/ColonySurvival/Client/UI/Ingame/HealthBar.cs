/*
 * Draws the player's health from two static values set by other code, showing "current / max" text
 * and a fill whose width follows the percentage.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class HealthBar : MonoBehaviour
    {

        [SerializeField]
        private Text percentageText;
        [SerializeField]
        private RectTransform existingHealth;

        /// <summary>
        /// Starts at float.MaxValue so the first Update always differs from it and draws the bar.
        /// </summary>
        private float activePercentage = float.MaxValue;

        public static float Health, HealthMax;

        // Update is called once per frame
        [SerializeField]
        private void Update()
        {
            if (HealthMax == 0)
                return;
            // The percentage is clamped to 0–100, and the fill's right offset is 1.25 per percent:
            // full health gives 125 and half health gives 62.5. Update returns early while
            // HealthMax is 0.
            var percentage = Mathf.Clamp(Health / HealthMax * 100f, 0f, 100f);
            if (activePercentage != percentage)
            {
                activePercentage = percentage;
                percentageText.text = string.Format("{0:F0} / {1:F0}", Health, HealthMax);
                existingHealth.offsetMax = new Vector2(activePercentage * 1.25f, 0f);
            }
        }
    }
}
