/*
 * Tabbed inventory window. activeTabIndex selects the visible tab and is -1 while the window is
 * closed. The input actions step it through a fixed cycle, SetTabIndex sets it directly, and
 * UpdateTabs makes the tab panels, the InventoryBar popup, the trash button and the tab buttons
 * match it. Without an active colony, cycling only reaches tab 0, and under keyboard and mouse
 * control the tab buttons are made non-interactable.
 */
namespace ColonySurvival.Client.UI.Ingame {

    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;

    public class InventoryMenu : Popup
    {
        public InputActionReference ToggleInventory;
        public InputActionReference ToggleColonyTab;
        public InputActionReference MenuTabLeft;   
        public InputActionReference MenuTabRight;

        public List<RectTransform> tabParents;

        public RectTransform Tab0IfActiveColony;
        public RectTransform Tab0IfNonActiveColony;

        public List<Button> activeColonyButtons;

        public GameObject inventoryTrashButton;

        public Color TabHighlightedButtonColor;
        public Color TabNeutralButtonColor;

        private int activeTabIndex;

        public int ActiveTabIndex => this.activeTabIndex;

        /// <summary>
        /// Handlers are added here and removed in OnDisable, so each enable subscribes them once.
        /// </summary>
        private void OnEnable()
        {
            ToggleInventory.action.Enable();
            ToggleColonyTab.action.Enable();
            MenuTabLeft.action.started += OnTabLeft;
            MenuTabRight.action.started += OnTabRight;
        }

        private void OnDisable()
        {
            MenuTabLeft.action.started -= OnTabLeft;
            MenuTabRight.action.started -= OnTabRight;
        }

        private void OnTabRight(InputAction.CallbackContext obj)
        {
            // The right cycle is 0 → 1 → 5 → 3 → 2 → 0. Tab 4 is never reached, and any other
            // index, including -1, goes to 0.
            int tab = this.activeTabIndex switch
            {
                0 => 1,
                1 => 5,
                2 => 0,
                3 => 2,
                5 => 3,
                _ => 0,
            };
            if(GameManager.WorldContext.ActiveColony == null) {
                tab = 0;
            }

            SetTabIndex(tab);
        }

        private void OnTabLeft(InputAction.CallbackContext obj)
        {
            // The left cycle is the reverse: 0 → 2 → 3 → 5 → 1 → 0.
            int tab = activeTabIndex switch
            {
                0 => 2,
                1 => 0,
                2 => 3,
                3 => 5,
                5 => 1,
                _ => 0,
            };
            if(GameManager.WorldContext.ActiveColony == null) {
                tab = 0;
            }

            SetTabIndex(tab);
        }

        public void SetTabIndex(int i)
        {
            this.activeTabIndex = i;
            // While the window is hidden only the index is stored; opening keeps it, because
            // TrySetPopupState resets only negative indices to 0.
            if(gameObject.activeInHierarchy)
            {
                UpdateTabs();
            }
        }

        public override string GetPopupIdentifier()
        {
            return "Inventory";
        }

        public override bool TrySetPopupState(bool state)
        {
            if (this.gameObject.activeSelf != state)
            {
                // Closing is refused while tab 0 is shown and the stockpile filter field is
                // selected. The attempt only clears the selection and returns false, so a second
                // attempt closes the window.
                if (!state && this.activeTabIndex == 0 && InventoryStockpileMenu.SelectedFilterField)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                    return false;
                }

                gameObject.SetActive(state);
                if (state)
                {
                    if (this.activeTabIndex < 0)
                    {
                        this.activeTabIndex = 0;
                    }
                }
                else
                {
                    // -1 marks the closed state and makes UpdateTabs hide every tab and the
                    // InventoryBar.
                    this.activeTabIndex = -1;
                }
                UpdateTabs();
            }

            return true;
        }

        private void UpdateTabs()
        {
            InGameMenu.Instance.GetPopup("InventoryBar").TrySetPopupState(this.activeTabIndex == 0);

            inventoryTrashButton.SetActive(this.activeTabIndex == 0);

            // tabParents is indexed by tab number; null entries are skipped.
            for (int i = 0; i < tabParents.Count; i++)
            {
                if (tabParents[i] != null) {
                    tabParents[i].gameObject.SetActive(this.activeTabIndex == i);
                }
            }

            var hasActiveColony = GameManager.WorldContext.ActiveColony != null;

            if (this.activeTabIndex == 0)
            {
                Tab0IfActiveColony.gameObject.SetActive(hasActiveColony);
                Tab0IfNonActiveColony.gameObject.SetActive(!hasActiveColony);
            }

            for(int i = 0; i < activeColonyButtons.Count; i++)
            {
                if (activeColonyButtons[i] != null)
                {
                    // The active button is selected, and interactability is changed, only under
                    // keyboard and mouse; other control modes keep their selection and
                    // interactable state.
                    if (i == this.activeTabIndex && InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse)
                    {
                        activeColonyButtons[i].Select();
                    }

                    var colorBlock = activeColonyButtons[i].colors;
                    colorBlock.normalColor = i == this.activeTabIndex ? TabHighlightedButtonColor : TabNeutralButtonColor;
                    activeColonyButtons[i].colors = colorBlock;

                    if (InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse)
                    {
                        activeColonyButtons[i].interactable = hasActiveColony;
                    }
                    // The active tab uses an inset of -3 and a height of 40 from the bottom edge,
                    // the others 0 and 37. Both tops sit at 37, so the active tab extends 3 units
                    // further down.
                    activeColonyButtons[i].GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, this.activeTabIndex == i ? -3f : 0f, this.activeTabIndex == i ? 40f : 37f);
                }
            }
        }
    }
}
