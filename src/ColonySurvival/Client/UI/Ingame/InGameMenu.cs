/*
 * Switches the in-game UI between first-person play and popups. Awake collects every Popup child,
 * including inactive ones, into a dictionary keyed by identifier. ActivatePopup and TryClosePopups
 * both go through TryDeactivateAll, which asks each popup to close and stops at the first refusal.
 * The state field records first-person, inactive or popup mode; the cursor is unlocked when a
 * popup opens and locked again on return to first person. Update also shows a destruction-progress
 * slider while a hit is in progress.
 */
using UnityEngine;
using System.Collections.Generic;
using BlockTypes;
using Welremex;
using Welremex.Helpers;
using Welremex.UI.DevMenu;
using UnityEngine.UI;
using Welremex.UI.SettingsMenu;
using Welremex.UI.Localization;
using NetworkUI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InGameMenu : MonoBehaviour
    {
        /// <summary>
        /// IsMenu is true for every state except FirstPerson, so Inactive also counts as a menu.
        /// </summary>
        enum State
        {
            Invalid,
            Inactive,
            FirstPerson,
            Popup
        }

        /// <summary>
        /// Keyed by each popup's identifier. RegisterPopup uses Dictionary.Add, so registering a
        /// duplicate identifier throws.
        /// </summary>
        readonly Dictionary<string, Popup> Popups = new Dictionary<string, Popup>();

        State state = State.FirstPerson;

        [SerializeField]
        private GameObject crosshair;
        [SerializeField]
        private SelectionSizeOverlay sizeOverlay;
        [SerializeField]
        private InventoryBarDescription inventoryBarDescription;
        [SerializeField]
        private ChatBox chatBox;
        [SerializeField]
        private Slider destructionProgress;

        private static InGameMenu _instance;

        public static bool HasInstance => _instance != null;

        /// <summary>
        /// Returns the registered instance, or searches the scene when none is set. If nothing is
        /// found it logs an error and returns null.
        /// </summary>
        public static InGameMenu Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<InGameMenu>();
                    if (_instance == null)
                    {
                        Log.WriteError("Getting InGameMenu but it's null?");
                    }
                }
                return _instance;
            }
        }

        public bool IsMenu
        {
            get
            {
                return state != State.FirstPerson;
            }
        }

        public bool IsPopup
        {
            get
            {
                return state == State.Popup;
            }
        }

        [SerializeField]
        private void Awake()
        {
            _instance = this;

            // Passing true includes inactive children, so popups that start hidden are registered
            // too.
            var popups = this.GetComponentsInChildren<Popup>(true);
            for (int i = 0; i < popups.Length; i++)
            {
                RegisterPopup(popups[i].GetPopupIdentifier(), popups[i]);
            }

            this.GetComponentInChildren<InventoryHover>(true).RegisterInstance();
        }

        void Start()
        {
            SettingsVideo.Reload();
            SettingsVideo.Apply();
            // The QuickStart popup opens on start unless a marker file exists in the savegames
            // folder; if the file exists, the menu goes straight to first person.
            if (!System.IO.File.Exists("gamedata/savegames/donotshowquickstart"))
                ActivatePopup("QuickStart");
            else
                TryClosePopups();
        }

        // Update is called once per frame
        void Update()
        {
            // A positive progress value sets the slider and shows it. SetActive is called only
            // when the slider's visibility actually changes.
            float destroy = ToolActionManager.Implementations.OnHit.DestructionProgress;

            if (destroy > 0)
            {
                destructionProgress.value = destroy;
            }
            if (destructionProgress.gameObject.activeSelf != destroy > 0 )
            {
                destructionProgress.gameObject.SetActive(destroy > 0);
            }
        }

        /// <summary>
        /// Closes the inventory first, then every registered popup, which includes the inventory
        /// and the inventory bar. It returns false at the first refusal: state stays unchanged, and
        /// any popups closed before that point stay closed. Once the inventory has agreed, the size
        /// overlay and crosshair are hidden.
        /// </summary>
        bool TryDeactivateAll()
        {
            if (!Popups["Inventory"].TrySetPopupState(false))
                return false;

            sizeOverlay.SetActive(false);
            crosshair.SetActive(false);

            foreach (KeyValuePair<string, Popup> popup in Popups)
            {
                if (!popup.Value.TrySetPopupState(false))
                {
                    Log.Write("Tried to close popup {0} but was refused.", popup.Value.GetPopupIdentifier());
                    return false;
                }
            }

            state = State.Inactive;

            return true;
        }

        /// <summary>
        /// Returns the first registered popup of type T in dictionary enumeration order, or null if
        /// there is none.
        /// </summary>
        public T GetPopup<T>() where T : Popup
        {
            foreach (KeyValuePair<string, Popup> keyValuePair in Popups)
                if (keyValuePair.Value is T casted)
                    return casted;
            return null;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name, as IsActivePopup does.
        /// </summary>
        public Popup GetPopup(string name)
        {
            return Popups[name];
        }

        public bool IsActivePopup(string name)
        {
            return Popups[name].IsActive;
        }

        public void RegisterPopup(string name, Popup popup)
        {
            Popups.Add(name, popup);
        }

        /// <summary>
        /// The result of TryDeactivateAll is not checked: the named popup is opened, state becomes
        /// Popup and the cursor is unlocked whether or not the other popups closed.
        /// </summary>
        public void ActivatePopup(string popupNameA)
        {
            TryDeactivateAll();

            Popups[popupNameA].TrySetPopupState(true);
            
            state = State.Popup;

            CursorWrapper.Unlock();
        }

        public void ActivatePopup(string popupNameA, string popupNameB)
        {
            TryDeactivateAll(); 
            
            Popups[popupNameA].TrySetPopupState(true);
            Popups[popupNameB].TrySetPopupState(true);

            state = State.Popup;

            CursorWrapper.Unlock();
        }

        /// <summary>
        /// Returns to first person once all popups have closed: the inventory bar and crosshair
        /// come back, and the cursor is locked unless lockMouse is false. If any popup refused, it
        /// returns false and does none of this.
        /// </summary>
        public bool TryClosePopups(bool lockMouse = true)
        {
            if (!TryDeactivateAll())
                return false;

            Popups["InventoryBar"].TrySetPopupState(true);
            crosshair.SetActive(true);

            if (lockMouse)
                CursorWrapper.Lock();

            state = State.FirstPerson;

            return true;
        }

        public void ToggleDevMenu()
        {
            // Flips the enabled flag of the ShaderFeatures component on the same object.
            Behaviour UIs = this.GetComponent<ShaderFeatures>();
            UIs.enabled = !UIs.enabled;
        }

        /// <summary>
        /// From first person, opens the inventory on the given tab, and for tab 0 or below also
        /// opens the inventory bar beside it. While the inventory is open, pressing the same tab
        /// closes everything and another tab switches to it. In any other state the call does
        /// nothing.
        /// </summary>
        public void ToggleInventory(int tab)
        {
            InventoryMenu invenPopup = GetPopup<InventoryMenu>();
            if (state == State.FirstPerson)
            {
                invenPopup.SetTabIndex(tab);
                if (tab <= 0)
                    ActivatePopup("Inventory", "InventoryBar");
                else
                    ActivatePopup("Inventory");
            }
            else if (Popups["Inventory"].IsActive)
            {
                if (invenPopup.ActiveTabIndex == tab)//pressing the same key as is open closes the menu
                    TryClosePopups();
                else
                    invenPopup.SetTabIndex(tab);
            }
        }

        public void SetInventoryBarDescription(string text)
        {
            inventoryBarDescription.SetText(text);

        }

        public void ShowSelectionSize(bool state)
        {
            sizeOverlay.SetActive(state);
        }

        public void SetSelectionText(string text)
        {
            sizeOverlay.SetText(text);
        }

        /// <summary>
        /// Returns true when Escape is handled here, either ignored right after the chat box closed
        /// or used to close popups. In first person it returns false so the caller can handle the
        /// key.
        /// </summary>
        public bool OnEscape()
        {
            if (chatBox.ClosedRecently)
                return true;

            if (state == State.Popup)
            {
                TryClosePopups();
                return true;
            }

            return false;
        }

    }
}
