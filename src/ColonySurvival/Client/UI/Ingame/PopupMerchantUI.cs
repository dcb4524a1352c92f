/*
 * Runs the merchant screen, where colony points are traded: buy recipes require points and sell
 * recipes produce them. When the popup opens, OnSetActive builds one entry for each usable point
 * recipe in the buy and sell lists, ordered by SortWeight, and selects the first recipe it finds,
 * looking in the buy list first. Choosing a recipe through OnClicked shows the buy or sell panel.
 * Each frame, Update refreshes the points text and the selected recipe's text and buttons from
 * GetCraftingCount. Do1, Do5 and Do25 send a MerchantUIDo message with the recipe index and a
 * count clamped to what GetCraftingCount allows. Disabling the popup clears the selection and
 * destroys all entries, so each opening rebuilds them.
 */
using System.Linq;
using System.Text;
using Welremex;
using Welremex.UI.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupMerchantUI : Popup
    {
        /// <summary>
        /// Static and shared by all instances; it is cleared before each use in
        /// UpdateSelectedRecipeText.
        /// </summary>
        private static StringBuilder stringBuilder = new StringBuilder();

        public RectTransform BuyContentParent;

        public RectTransform SellContentParent;

        public GameObject RecipeIconPrototype;

        public TextMeshProUGUI CurrentPointsText;

        public GameObject ParentBuyMenu;

        public GameObject ParentSellMenu;

        public GameObject ParentSelectedRecipe;

        /// <summary>
        /// All buttons in these three arrays are enabled or disabled together by UpdateButtons.
        /// </summary>
        public Button[] Button1;

        public Button[] Button5;

        public Button[] Button25;

        public PopupMerchantUIEntry SelectedRecipeIcon;

        public TextMeshProUGUI SelectedRecipeText;

        /// <summary>
        /// The points and cap last written to CurrentPointsText; null forces the next
        /// UpdateCurrentPoints to rewrite the text.
        /// </summary>
        private (long currentPoints, long currentPointsCapacity)? AssignedCurrentPoints;

        /// <summary>
        /// While this is null no recipe panel is filled in and the Do methods send nothing.
        /// </summary>
        private Crafting.Recipe SelectedRecipe;

        private void OnDisable()
        {
            InventoryHover.ResetHover();
            AssignedCurrentPoints = null;
            SelectedRecipe = null;
            // The entries are destroyed so the next opening's OnSetActive builds them again from
            // the current unlocks.
            for (int i = BuyContentParent.childCount - 1; i >= 0; i--)
            {
                Destroy(BuyContentParent.GetChild(i).gameObject);
            }

            for (int i = SellContentParent.childCount - 1; i >= 0; i--)
            {
                Destroy(SellContentParent.GetChild(i).gameObject);
            }
        }


        private void Update()
        {
            UpdateCurrentPoints();
            UpdateSelectedRecipeText();
        }

        public override string GetPopupIdentifier()
        {
            return "MerchantUI";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (gameObject.activeSelf == state)
            {
                return true;
            }

            // Opening clears the selection before activating, then OnSetActive rebuilds the lists;
            // closing only deactivates, and OnDisable does the cleanup.
            if (!gameObject.activeSelf)
            {
                SelectedRecipe = null;
                gameObject.SetActive(state);
                OnSetActive();
            }
            else
            {
                gameObject.SetActive(state);
            }
            return true;
        }

        private void UpdateCurrentPoints()
        {
            Colony activeColony = GameManager.WorldContext.ActiveColony;
            if (activeColony == null)
            {
                return;
            }

            ColonyGroup colonyGroup = activeColony.ColonyGroup;
            if (colonyGroup == null)
            {
                return;
            }

            long colonyPoints = colonyGroup.ColonyPoints;
            long colonyPointsCap = colonyGroup.ColonyPointsCap;
            // The text is rebuilt only when either the points or the cap differ from the values
            // last shown.
            if (!AssignedCurrentPoints.HasValue || AssignedCurrentPoints.Value.currentPoints != colonyPoints
                    || AssignedCurrentPoints.Value.currentPointsCapacity != colonyPointsCap)
            {
                AssignedCurrentPoints = (currentPoints: colonyPoints, currentPointsCapacity: colonyPointsCap);
                CurrentPointsText.SetText(Locale.GetTranslationFormat("popup.merchantui.currentpoints", colonyPoints, colonyPointsCap));
            }
        }

        public void OnClicked(ColonyGroup activeGroup, Crafting.Recipe recipe)
        {
            SelectedRecipe = recipe;
            // The buy check comes first, so a recipe that both requires and yields points is
            // treated as a buy; with neither, the selection is stored but no panel changes.
            if (recipe.HasRequirement(BlockTypes.BuiltinBlocks.Indices.points, out var _))
            {
                ActivateBuyMenu(activeGroup);
            }
            else if (recipe.HasResult(BlockTypes.BuiltinBlocks.Indices.points, out var _))
            {
                ActivateSellMenu(activeGroup);
            }
        }

        public void Do1()
        {
            if (SelectedRecipe != null)
            {
                int pointCost;
                int craftingCount = GetCraftingCount(SelectedRecipe, out pointCost);
                // The count is clamped to what GetCraftingCount allows. Example: if 3 crafts are
                // possible, Do5 and Do25 both send 3.
                SendDo(SelectedRecipe, Mathf.Min(craftingCount, 1));
            }
        }

        public void Do5()
        {
            if (SelectedRecipe != null)
            {
                int pointCost;
                int craftingCount = GetCraftingCount(SelectedRecipe, out pointCost);
                SendDo(SelectedRecipe, Mathf.Min(craftingCount, 5));
            }
        }

        public void Do25()
        {
            if (SelectedRecipe != null)
            {
                int pointCost;
                int craftingCount = GetCraftingCount(SelectedRecipe, out pointCost);
                SendDo(SelectedRecipe, Mathf.Min(craftingCount, 25));
            }
        }

        private void ActivateBuyMenu(ColonyGroup activeGroup)
        {
            ParentBuyMenu.SetActive(true);
            ParentSelectedRecipe.SetActive(true);
            ParentSellMenu.SetActive(false);
            SelectedRecipeIcon.Set(activeGroup, SelectedRecipe);
            UpdateSelectedRecipeText();
        }

        private void UpdateSelectedRecipeText()
        {
            if (SelectedRecipe != null)
            {
                Colony activeColony = GameManager.WorldContext.ActiveColony;
                if (activeColony != null && activeColony.ColonyGroup != null)
                {
                    int pointCost;
                    int recipeCraftings = GetCraftingCount(SelectedRecipe, out pointCost);
                    UpdateButtons(recipeCraftings);
                    stringBuilder.Clear();
                    if (SelectedRecipe.HasRequirement(BlockTypes.BuiltinBlocks.Indices.points, out var _))
                    {
                        // Buy text names the first result and the point cost; sell text names the
                        // first requirement.
                        stringBuilder.AppendLine(Locale.GetTranslationFormat("popup.merchantui.buytext", GetTypeString(SelectedRecipe.Results[0]), pointCost));
                        stringBuilder.AppendLine(Locale.GetTranslationFormat("popup.merchantui.buytext2", recipeCraftings));
                    }
                    else if (SelectedRecipe.HasResult(BlockTypes.BuiltinBlocks.Indices.points, out var _))
                    {
                        stringBuilder.AppendLine(Locale.GetTranslationFormat("popup.merchantui.selltext", GetTypeString(SelectedRecipe.Requirements[0]), pointCost));
                        stringBuilder.AppendLine(Locale.GetTranslationFormat("popup.merchantui.selltext2", recipeCraftings));
                    }

                    // If there is no active colony or group, the text keeps its last content.
                    SelectedRecipeText.SetText(stringBuilder);
                }
            }
        }

        private int GetCraftingCount(Crafting.Recipe recipe, out int pointCost)
        {
            pointCost = 0;
            if (recipe == null)
            {
                return 0;
            }

            Colony activeColony = GameManager.WorldContext.ActiveColony;
            if (activeColony == null)
            {
                return 0;
            }

            ColonyGroup colonyGroup = activeColony.ColonyGroup;
            if (colonyGroup == null)
            {
                return 0;
            }

            if (recipe.HasRequirement(BlockTypes.BuiltinBlocks.Indices.points, out pointCost))
            {
                // Buying is limited by whole purchases the points can pay for, rounded down.
                // Example: 250 points at a cost of 40 gives 6.
                return (int)(colonyGroup.ColonyPoints / pointCost);
            }

            if (SelectedRecipe.HasResult(BlockTypes.BuiltinBlocks.Indices.points, out pointCost))
            {
                long colonyPoints = colonyGroup.ColonyPoints;
                long capacityLeft = colonyGroup.ColonyPointsCap - colonyPoints;
                // Sales left by capacity are rounded up, so the last sale may pass the cap.
                // Example: cap 1000, points 930, 25 points per sale gives 70 / 25 = 2 with
                // remainder 20, so 3.
                int salesByCapacity = (int)(capacityLeft / pointCost + ((capacityLeft % pointCost == 0L) ? 0 : 1));
                // Also limited by how many whole sales of the sold item the stockpile holds.
                int salesByStock = colonyGroup.Stockpile.GetAmount(SelectedRecipe.Requirements[0].Type) / SelectedRecipe.Requirements[0].Amount;
                // Example: 17 items in stock at 5 per sale gives 3, so min(3, 3) = 3 sales.
                return Mathf.Min(salesByCapacity, salesByStock);
            }

            return 0;
        }

        private void UpdateButtons(int recipeCraftings)
        {
            // All three groups use the same threshold of 1; Do5 and Do25 stay usable with fewer
            // crafts because the Do methods clamp the count.
            UpdateButtons(Button1, recipeCraftings >= 1);
            UpdateButtons(Button5, recipeCraftings >= 1);
            UpdateButtons(Button25, recipeCraftings >= 1);
        }

        private void UpdateButtons(Button[] buttons, bool state)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i].interactable = state;
            }
        }

        private void ActivateSellMenu(ColonyGroup activeGroup)
        {
            ParentBuyMenu.SetActive(false);
            ParentSelectedRecipe.SetActive(true);
            ParentSellMenu.SetActive(true);
            SelectedRecipeIcon.Set(activeGroup, SelectedRecipe);
            UpdateSelectedRecipeText();
        }

        private static string GetTypeString(ItemTypes.ItemTypeDrops drop)
        {
            ItemTypes.ItemType type = ItemTypes.GetType(drop.Type);
            // Amounts above 1 are added in brackets, for example "Bread (3)"; an amount of 1 shows
            // the name alone.
            if (drop.Amount > 1)
            {
                return $"{Locale.GetTypeTranslation(type)} ({drop.Amount})";
            }

            return Locale.GetTypeTranslation(type);
        }

        private static string GetTypeString(InventoryItem drop)
        {
            ItemTypes.ItemType type = ItemTypes.GetType(drop.Type);
            if (drop.Amount > 1)
            {
                return $"{Locale.GetTypeTranslation(type)} ({drop.Amount})";
            }

            return Locale.GetTypeTranslation(type);
        }

        private void OnSetActive()
        {
            // All panels are hidden first; with no active colony or group the method returns and
            // leaves both lists empty.
            ParentBuyMenu.SetActive(false);
            ParentSelectedRecipe.SetActive(false);
            ParentSellMenu.SetActive(false);
            Colony activeColony = GameManager.WorldContext.ActiveColony;
            if (activeColony == null)
            {
                return;
            }

            ColonyGroup colonyGroup = activeColony.ColonyGroup;
            if (colonyGroup == null)
            {
                return;
            }

            UpdateCurrentPoints();
            // The prototype is active only while entries are cloned, so the clones start active.
            RecipeIconPrototype.SetActive(true);
            Crafting.Recipe recipe = null;
            // Point recipe keys are looked up in Crafting.All, narrowed to recipes that require
            // points, and ordered by SortWeight.
            foreach (Crafting.Recipe buyRecipe in Crafting.PointRecipes.Select((RecipeKey key) => Crafting.All[key])
                                              .Where((Crafting.Recipe candidate) => candidate.HasRequirement(BlockTypes.BuiltinBlocks.Indices.points, out _))
                                              .OrderBy((Crafting.Recipe candidate) => candidate.SortWeight))
            {
                // A recipe is listed if it needs no research or is unlocked; recipes with no
                // results or no requirements are skipped, because the entries and texts read index
                // 0 of both.
                if (buyRecipe.RequiredResearchCount <= 0 || Crafting.Unlocked.Contains(buyRecipe.Key))
                {
                    if (buyRecipe.Results.Count <= 0 || buyRecipe.Requirements.Count <= 0)
                    {
                        continue;
                    }

                    // The first buy recipe becomes the default selection; a sell recipe is chosen
                    // only if no buy recipe was listed.
                    if (recipe == null)
                    {
                        recipe = buyRecipe;
                    }

                    GameObject buyEntry = Instantiate(RecipeIconPrototype, BuyContentParent);
                    buyEntry.GetComponent<PopupMerchantUIEntry>().Set(colonyGroup, buyRecipe);
                }
            }

            foreach (Crafting.Recipe sellRecipe in Crafting.PointRecipes.Select((RecipeKey key) => Crafting.All[key])
                                               .Where((Crafting.Recipe candidate) => candidate.HasResult(BlockTypes.BuiltinBlocks.Indices.points, out _))
                                               .OrderBy((Crafting.Recipe candidate) => candidate.SortWeight))
            {
                if (sellRecipe.RequiredResearchCount <= 0 || Crafting.Unlocked.Contains(sellRecipe.Key))
                {
                    if (sellRecipe.Results.Count <= 0 || sellRecipe.Requirements.Count <= 0)
                    {
                        continue;
                    }

                    if (recipe == null)
                    {
                        recipe = sellRecipe;
                    }

                    GameObject sellEntry = Instantiate(RecipeIconPrototype, SellContentParent);
                    sellEntry.GetComponent<PopupMerchantUIEntry>().Set(colonyGroup, sellRecipe);
                }
            }
            RecipeIconPrototype.SetActive(false);
            if (recipe != null)
            {
                // Selecting the default opens its buy or sell panel right away.
                OnClicked(colonyGroup, recipe);
            }
        }

        public void ClosePopup()
        {
            SelectedRecipe = null;
            ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup(true);
        }

        private static void SendDo(Crafting.Recipe recipe, int amount)
        {
            using (ByteBuilder bb = ByteBuilder.Get())
            {
                bb.Write(Shared.Networking.ServerMessageType.MerchantUIDo);

                // Sent as the message type, then the recipe key index and the amount as
                // variable-length values.
                bb.WriteVariable(recipe.Key.Index);
                bb.WriteVariable(amount);
                ClientWrapper.Send(bb);
            }
        }
    }
}
