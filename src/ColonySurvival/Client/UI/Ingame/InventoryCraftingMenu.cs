/*
 * Lays out the player's recipes in two pooled grids and rebuilds them only when marked dirty.
 * SetDirty, callable from anywhere, flags the last registered instance; the rebuild happens on the
 * next Update, or at once when SetActive(true) opens the menu. Each grid keeps a list of
 * CraftingObject wrappers that is filled front to back and grows only when more slots are needed.
 * Slots left over are cleared and hidden rather than destroyed.
 */
using BlockTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    /// <summary>
    /// Recipe grid that reuses pooled slots. Researched recipes whose requirements the stockpile holds go
    /// to the active list; the others, and locked ones, go to the inactive list.
    /// </summary>
    public class InventoryCraftingMenu : MonoBehaviour
    {
        /// <summary>
        /// Static so the CraftingObject constructor can reach the prototype and SetDirty can reach
        /// the menu; set in Awake and again in SetActive.
        /// </summary>
        private static InventoryCraftingMenu instance;
        private List<CraftingObject> activeChildren = new List<CraftingObject>(10);
        private List<CraftingObject> inactiveChildren = new List<CraftingObject>(10);
        [SerializeField]
        private GameObject prototype;
        /// <summary>
        /// Starts true so the first Update or SetActive(true) builds the grids.
        /// </summary>
        private bool isDirty = true;

        [SerializeField]
        private GameObject hoverMenu;

        [SerializeField]
        private RectTransform activeCraftParent;
        [SerializeField]
        private RectTransform inactiveCraftParent;

        [SerializeField]
        private Scrollbar craftSlider;

        void Awake()
        {
            instance = this;
        }

        private void OnDisable()
        {
            InventoryHover.ResetHover();
        }

        // Update is called once per frame
        void Update()
        {
            if (isDirty)
            {
                isDirty = false;
                InstanceRefresh();
            }
        }

        /// <summary>
        /// One pooled slot cloned from the prototype. Its StockpileItem gets a reference back to
        /// this wrapper, from which the recipe and the craftable flag can be read.
        /// </summary>
        public class CraftingObject
        {
            readonly GameObject gameObject;
            Crafting.Recipe recipe;
            public bool IsCraftable;

            public CraftingObject(RectTransform parent)
            {
                // Cloned under the given grid parent with its scale reset to one.
                gameObject = Instantiate(instance.prototype, parent: parent);
                gameObject.transform.localScale = Vector3.one;
            }

            public void SetRecipe(Crafting.Recipe recipe, Material material, bool isCraftable)
            {
                this.IsCraftable = isCraftable;

                gameObject.SetActive(true);

                gameObject.GetComponent<StockpileItem>().SetTypePlayerRecipe(this);

                // Only the first result is displayed. A type of 0 leaves the icon and count empty.
                // Amounts of 100,000 or more show whole thousands, so 250,000 shows "250K", and
                // negative amounts show no text.
                ItemTypes.ItemTypeDrops product = recipe.Results[0];

                gameObject.GetComponent<RawImage>().material = material;

                Texture2D txt = null;
                string txt2 = null;
                if (product.Type != 0)
                {
                    txt = ItemTypesClient.GetIconByType(product.Type);
                    if (product.Amount >= 100_000)
                        txt2 = $"{product.Amount / 1_000}K";
                    else
                        txt2 = product.Amount >= 0 ? product.Amount.ToString() : null;
                }

                gameObject.GetComponent<RawImage>().texture = txt;
                gameObject.GetComponentInChildren<Text>().text = txt2;
                this.recipe = recipe;
            }

            public Vector3 Position { get => gameObject.transform.position; }

            public Crafting.Recipe GetRecipe()
            {
                return recipe;
            }

            public void Clear()
            {
                // Skips the component calls for slots that are already hidden.
                if (gameObject.activeSelf)//do not want to call set active everywhere
                {
                    gameObject.GetComponent<RawImage>().texture = null;
                    gameObject.GetComponentInChildren<Text>().text = null;
                    gameObject.SetActive(false);
                }
                this.recipe = null;
            }
        }

        private void InstanceRefresh()
        {
            // The prototype is active only during the rebuild and is hidden again at the end.
            prototype.SetActive(true);

            // max and inactiveMax are the pool sizes at the start of the pass; stopIndex and
            // inactiveStop count how many slots each grid has used so far.
            var max = activeChildren.Count;
            var stopIndex = 0;
            var inactiveMax = inactiveChildren.Count;
            var inactiveStop = 0;

            for (var recipeInTabOr = 0; recipeInTabOr < Crafting.PlayerRecipes.Count; recipeInTabOr++)
            {
                RecipeKey recipeKey = Crafting.PlayerRecipes[recipeInTabOr];
                Crafting.Recipe recipe = Crafting.All[recipeKey];
                // A recipe that needs research and is not unlocked takes an inactive slot, but the
                // slot is cleared, so it shows nothing.
                if (recipe.RequiredResearchCount != 0 && !Crafting.Unlocked.Contains(recipeKey))
                {
                    CraftingObject inactiveChild;
                    if (inactiveStop < inactiveMax)
                        inactiveChild = inactiveChildren[inactiveStop];
                    else
                    {
                        inactiveChild = new CraftingObject(inactiveCraftParent);
                        inactiveChildren.Add(inactiveChild);
                    }
                    inactiveChild.Clear();
                    inactiveStop++;
                    continue;
                }
                // Unlocked recipes with HasRequirements true go to the active grid with the
                // default material and are marked craftable. The rest go to the inactive grid in
                // grayscale. For example, with 5 active and 3 inactive slots pooled, 4 active
                // recipes and 6 inactive ones reuse 4 active slots, and the 3 inactive slots plus
                // 3 new ones.
                if (Crafting.All[recipeKey].HasRequirements)
                {
                    CraftingObject player;
                    if (stopIndex < max)
                        player = activeChildren[stopIndex];
                    else
                    {
                        player = new CraftingObject(activeCraftParent);
                        activeChildren.Add(player);
                    }
                    player.SetRecipe(recipe, GameManager.Instance.UIDefault, true);
                    stopIndex++;
                }
                else
                {
                    CraftingObject inactiveChild;
                    if (inactiveStop < inactiveMax)
                        inactiveChild = inactiveChildren[inactiveStop];
                    else
                    {
                        inactiveChild = new CraftingObject(inactiveCraftParent);
                        inactiveChildren.Add(inactiveChild);
                    }
                    inactiveChild.SetRecipe(recipe, GameManager.Instance.UIGrayScale, false);
                    inactiveStop++;
                }
            }
            // Slots left over from a larger earlier pass are cleared: if 7 active slots exist and
            // 4 were used, slots 4 to 6 are hidden.
            for (; stopIndex < max; stopIndex++)
            {
                activeChildren[stopIndex].Clear();
            }
            for (; inactiveStop < inactiveMax; ++inactiveStop)
            {
                inactiveChildren[inactiveStop].Clear();
            }
            prototype.SetActive(false);
        }

        /// <summary>
        /// Called when the tab is shown or hidden, and resets the scrollbar to 1 either way.
        /// Showing rebuilds the grids if they are dirty; hiding hides the hover menu.
        /// </summary>
        public void SetActive(bool state)
        {
            instance = this;
            craftSlider.value = 1;

            if (state)
            {
                if (isDirty)
                {
                    isDirty = false;
                    InstanceRefresh();
                }
            }
            else
            {
                instance.hoverMenu.SetActive(false);
                return;
            }
        }

        /// <summary>
        /// Only sets the flag, and does nothing if no instance has registered yet.
        /// </summary>
        public static void SetDirty()
        {
            if (instance != null)
                instance.isDirty = true;
        }
    }
}
