namespace ColonySurvival.Client.UI.Ingame
{
    using static Crafting;
    using Welremex;
    using Welremex.Helpers;
    using Welremex.UI;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;
    using Time = UnityEngine.Time;

    public class PopupCraftingLimitItem : HoverScannable
    {
        /// <summary>
        /// Maps slider steps to limits in crafts; the slider max is the last index, whose value
        /// shows as Inf.
        /// </summary>
        private static int[] LookupSliderToValue = new int[] { 0, 1, 2, 3, 4, 5, 7, 10, 15, 20, 35, 50, 75, 100, 150, 200, 300, 500, 750, 1000, 2000, 3000, 5000, 10000, MAX_VALUE };

        public RawImage UsedImage;
        public Slider UsedSlider;
        public TMP_InputField UsedInput;
        public Button Priority1;
        public Button Priority2;
        public Button Priority3;
        public Image UsedSliderFillArea;
        public Color PrioritySelectedColor;
        public Color PriorityNormalColor;

        public Recipe Recipe;
        public int Limit = int.MinValue;
        public int Priority = int.MinValue;
        public const int MAX_VALUE = 2000000000;

        /// <summary>
        /// UpdateSliderColor runs at most once per frame, no matter how many handlers call it.
        /// </summary>
        private int lastUpdateFrame = -1;
        /// <summary>
        /// Set while the code moves the slider, so the slider's change callback into
        /// SetLimit(float) does not send a limit back.
        /// </summary>
        private bool isSelfChange;
        private int? hoverVersion = null;
        private GameObject lastHover = null;

        /// <summary>
        /// Sets the GUI to the given recipe, limit, and priority
        /// </summary>
        /// <param name="recipe"></param>
        /// <param name="limit"></param>
        /// <param name="priority"></param>
        public void SetGUI(Recipe recipe, int limit, int priority)
        {
            // if this is the first setup, set the constants
            if (this.Recipe == null)
            {
                // Only on first setup, since Recipe starts null; the slider then moves in steps
                // over the table indices.
                this.UsedSlider.maxValue = LookupSliderToValue.Length - 1;
            }

            bool recipeChange = recipe != this.Recipe;
            // if the recipe is the same as before, dont bother with sprite/icon
            bool equalRecipe = false;
            if (recipeChange)
            {
                equalRecipe = true;
            }

            // if there is a recipe change, update the recipe, get the icon and apply it
            if (recipeChange)
            {
                this.Recipe = recipe;
                // The icon comes from the first result only.
                this.UsedImage.texture = ItemTypesClient.GetIconByType(recipe.Results[0].Type);
            }

            // if the limit is changed, update the value and slider
            if (this.Limit != limit)
            {
                this.SetSlider(limit);
                this.SetText(limit);
                this.Limit = limit;
            }
            // if the recipe is different and has the same limit
            else if (equalRecipe)
            {
                this.SetText(this.Limit);
            }

            // if the priority is different, set new priority
            if (this.Priority != priority)
            {
                this.SetPriority(priority);
            }

            this.UpdateSliderColor();
        }

        /// <summary>
        /// Colors the slider by how much of the limit is in the stockpile
        /// </summary>
        private void UpdateSliderColor()
        {
            if (this.Recipe == null)
            {
                return;
            }

            if (this.lastUpdateFrame == Time.frameCount)
            {
                return;
            }

            this.lastUpdateFrame = Time.frameCount;

            if (GameManager.WorldContext.ActiveColony is not Colony clientColony)
            {
                return;
            }

            if (clientColony.ColonyGroup?.Stockpile is not Stockpile stockpile)
            {
                return;
            }

            ItemTypes.ItemTypeDrops result = this.Recipe.Results[0];

            int amount = stockpile.GetAmount(result.Type);
            // A limit of zero or less colors as empty; the fallback of 100 just avoids dividing by
            // zero. For the Inf limit the scale grows with the colony, e.g. 100 NPCs gives 50 + 20
            // = 70 items.
            float limit = this.Limit > 0 ? this.Limit : 100;
            if (this.Limit == MAX_VALUE)
            {
                limit = 50 + 0.2f * clientColony.NPCCount;
            }

            float v = this.Limit > 0 ? Mathf.Clamp(amount / limit, 0, 1) : 0;

            // semi arbitrarely adujsted lerp values of hsv
            this.UsedSliderFillArea.color = Color.HSVToRGB(Mathf.Lerp(0f, 0.33f, v), 0.7f, 0.7f);
        }

        /// <summary>
        /// Same as SetPriority, but also sends the change to the server.
        /// </summary>
        public void SetPriorityU(int priority)
        {
            UpdateSliderColor();

            // if same, no need to set anything else
            if (this.Priority == priority)
            {
                return;
            }

            this.Priority = priority;
            // Any negative value selects the first button, zero the second, any positive value the
            // third.
            SetPriorityColors(priority < 0, this.Priority1);
            SetPriorityColors(priority == 0, this.Priority2);
            SetPriorityColors(priority > 0, this.Priority3);

            PopupCraftingLimit.SendNewPriority(this.Recipe, this.Priority);
        }

        /// <summary>
        /// Sets the priority and changes the color of the buttons (-1 0 1), returns true if different from before
        /// </summary>
        /// <param name="priority"></param>
        public bool SetPriority(int priority)
        {
            UpdateSliderColor();

            // if same, no need to set anything else
            if (this.Priority == priority)
            {
                return false;
            }

            this.Priority = priority;
            SetPriorityColors(priority < 0, this.Priority1);
            SetPriorityColors(priority == 0, this.Priority2);
            SetPriorityColors(priority > 0, this.Priority3);

            return true;
        }

        private void SetPriorityColors(bool isSelected, Button image)
        {
            ColorBlock colors = image.colors;

            colors.normalColor = isSelected ? this.PrioritySelectedColor : this.PriorityNormalColor;

            image.colors = colors;
        }

        /// <summary>
        /// Sets the limit from the floating point
        /// </summary>
        /// <param name="amount"></param>
        public void SetLimit(float amount)
        {
            // if the input was set by internal, no need to send a change to the server
            if (this.isSelfChange)
            {
                return;
            }

            // The slider position maps to a table entry, e.g. step 7 becomes a limit of 10.
            this.Limit = SliderToValue(amount);
            this.SetText(this.Limit);

            this.ApplyLimit();
        }

        /// <summary>
        /// Sets the limit from the text input, or shows what is the max if the input is not a valid integer
        /// </summary>
        /// <param name="amount"></param>
        public void SetLimit(string amount)
        {
            // if the amount can't be parsed show the current limit again instead of what is written
            if (int.TryParse(amount, out int value))
            {
                if (value < 0)
                {
                    value = 0;
                }
                else if (value > MAX_VALUE)
                {
                    value = MAX_VALUE;
                }

                // if there is a change, set and send new limit to server
                if (value != this.Limit)
                {
                    this.SetSlider(value);
                    this.SetText(value);
                    this.Limit = value;

                    this.ApplyLimit();
                }
            }
            else if (amount.ToLower().StartsWith("inf"))
            {
                // if there is a change, set and send new limit to server
                if (this.Limit != MAX_VALUE)
                {
                    this.SetSlider(MAX_VALUE);
                    this.SetText(MAX_VALUE);
                    this.Limit = MAX_VALUE;

                    this.ApplyLimit();
                }
            }
            else
            {
                // show the limit as before the write even if it did not change
                this.SetText(this.Limit);
            }
        }

        /// <summary>
        /// Sets the limit, links the input and limit, sends the result
        /// </summary>
        /// <param name="amountInt"/>
        public void SetLimit(int amountInt)
        {
            // Converts an item amount to crafts, rounding up, e.g. 10 items at 3 per craft gives 4
            // crafts.
            SetLimitCrafts(Mathf.CeilToInt(Math.Max(0, amountInt) / (float)this.Recipe.Results[0].Amount));
        }

        /// <summary>
        /// Sets the limit, links the input and limit, sends the result
        /// </summary>
        /// <param name="amountInt"/>
        public void SetLimitCrafts(int amountInt)
        {
            // if there is a change, set the slider, the text and send new limit to server
            if (amountInt != this.Limit)
            {
                this.SetSlider(amountInt);
                this.SetText(amountInt);
                this.Limit = amountInt;

                this.ApplyLimit();
            }
        }

        /// send new limit to backend, is equal between all usages
        private void ApplyLimit()
        {
            UpdateSliderColor();

            if (this.hoverVersion.HasValue)
            {
                this.UpdateHover();
            }

            PopupCraftingLimit.SendNewLimit(this.Recipe, this.Limit);
        }

        /// <summary>
        /// Sets the Slider, and marks all changes to not send a new limit to backend server
        /// </summary>
        /// <param name="amount"/>
        private void SetSlider(int amount)
        {
            this.isSelfChange = true;
            this.UsedSlider.value = ValueToSlider(amount);
            this.isSelfChange = false;
        }

        /// <summary>
        /// Sets the text, but shows Inf if its greater than equal to max 
        /// </summary>
        /// <param name="amount"></param>
        private void SetText(int amount)
        {
            if (amount >= MAX_VALUE)
            {
                this.UsedInput.text = "Inf";
            }
            else
            {
                this.UsedInput.text = amount.ToString();
            }
        }

        /// <summary>
        /// table representative of slider value to real value in crafting amounts
        /// </summary>
        /// <param name="v"/>
        private static int SliderToValue(float v)
        {
            return LookupSliderToValue[Math.Clamp(Math.RoundToInt(v), 0, LookupSliderToValue.Length - 1)];
        }

        /// <summary>
        /// slider value of a certain value in crafting amounts
        /// </summary>
        private static float ValueToSlider(int v)
        {
            if (v < 0)
            {
                return 0;
            }

            for (int i = 0; i < LookupSliderToValue.Length; i++)
            {
                if (LookupSliderToValue[i] >= v)
                {
                    return i;
                }
            }

            return LookupSliderToValue.Length - 1;
        }

        public override void OnBeginHover(HoverScannerContext context)
        {
            this.lastHover = context.HitObject;
            base.OnBeginHover(context);

            UpdateHover();
            UpdateSliderColor();
        }

        public override void OnStayHover(HoverScannerContext context)
        {
            if (this.lastHover != context.HitObject)
            {
                this.lastHover = context.HitObject;
                UpdateHover();
            }
            base.OnStayHover(context);
        }

        private void UpdateHover()
        {
            // Pointing at the icon, input or slider shows the recipe details; anywhere else on the
            // row shows priority help.
            if (this.lastHover == this.UsedImage.gameObject || Helper.IsOrIsChild(this.lastHover, this.UsedInput.gameObject) || Helper.IsOrIsChild(this.lastHover, this.UsedSlider.gameObject))
            {
                this.hoverVersion = InventoryHover.SetRecipeWithLimit(this.Recipe, PopupCraftingLimit.GetHoverToolData());
            }
            else
            {
                this.hoverVersion = InventoryHover.SetLocalOnly(
                    "popup.limits.hoverpriority.a",
                    "popup.limits.hoverpriority.b");
            }
        }

        public override void OnEndHover()
        {
            base.OnEndHover();
            this.lastHover = null;
            UpdateSliderColor();
            // The hover is only reset if this item set it, using the version it got back.
            if (this.hoverVersion.HasValue)
            {
                InventoryHover.ResetHover(this.hoverVersion);
                this.hoverVersion = null;
            }
        }
    }
}
