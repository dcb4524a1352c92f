/*
 * Hosts a server-built colony management menu inside the inventory. Enabling it clears old content
 * and asks the server for the "inventory_manage_colony" UI. The reply comes in through SetMenu on
 * the static Instance, which rebuilds the content under ContentParent. Storage edits made in the
 * menu only mark it dirty, and the storage is sent back to the server when the menu is replaced or
 * the component is disabled.
 */
using UnityEngine;
using Shared.Networking;
using NetworkUI;
using UnityEngine.EventSystems;
using Welremex.Helpers;
using BlockTypes;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryColonyMenu : MonoBehaviour
    {
        public static InventoryColonyMenu Instance;

        public RectTransform ContentParent;

        /// <summary>
        /// Set by the menu's storage-changed event; Cleanup sends the storage only while this is
        /// set, then clears it.
        /// </summary>
        private bool storageDirtied;
        private NetworkMenu menu;

        private void OnEnable()
        {
            ClearChildren();
            Instance = this;
            using (var builder = Welremex.ByteBuilder.Get())
            {
                builder.Write(ServerMessageType.ColonyUIGet);
                builder.Write("inventory_manage_colony");

                ClientWrapper.Send(builder);
            }
        }

        private void OnDisable()
        {
            Cleanup();
            Instance = null;
        }

        /// <summary>
        /// Sends pending storage changes before detaching listeners and destroying the spawned
        /// content, so edits reach the server before the menu is dropped.
        /// </summary>
        private void Cleanup()
        {
            if (storageDirtied && menu != null)
            {
                storageDirtied = false;
                using (var builder = Welremex.ByteBuilder.Get())
                {
                    menu.SerializeStorage(builder);
                    ClientWrapper.Send(builder);
                }
            }
            menu?.OnLocalStorageChanged.RemoveAllListeners();
            menu = null;
            ClearChildren();
        }

        private void ClearChildren()
        {
            for (int i = ContentParent.childCount - 1; i >= 0;)
                GameObject.Destroy(ContentParent.GetChild(i--).gameObject);
        }

        /// <summary>
        /// The order matters: the current selection is recorded while the old menu still exists,
        /// then the old menu is flushed and cleared, and only then is the new one deserialized,
        /// spawned with white text and wired to the dirty flag.
        /// </summary>
        public void SetMenu(string identifier, Welremex.ByteReader reader)
        {
            CaptureSelection();

            Cleanup();
            menu = NetworkMenu.Deserialize(identifier, reader);
            menu.TextColor = Color.white;
            menu.Spawn(ContentParent, out _);
            menu.OnLocalStorageChanged.AddListener(OnStorageDirtied);
        }

        /// <summary>
        /// Queues a reselection keyed by the selected element's world-space centre and name, so
        /// focus can return to it after the rebuild. When nothing is selected, it uses the menu's
        /// last recorded selection instead. Selections outside ContentParent or without a
        /// RectTransform are ignored, and a non-interactive menu queues nothing.
        /// </summary>
        private void CaptureSelection()
        {
            if (menu != null && !menu.IsInteractive) return;

            var go = EventSystem.current.currentSelectedGameObject;
            if (go == null)
            {
                if (menu != null && menu.LastSelectionName != null)
                {
                    InputBehaviour.QueuedReselectionData.Add(
                        new InputBehaviour.QueuedSelectionData(ContentParent.gameObject, menu.LastSelectionMid, menu.LastSelectionName));
                }
                return;
            };
            if (!Welremex.Helpers.Helper.IsOrIsChild(go.gameObject, ContentParent.gameObject)) return;
            var rectTransform = go.GetComponent<RectTransform>();
            if (rectTransform == null) return;
            Vector2 mid = rectTransform.TransformPoint(rectTransform.rect.center);
            string name = rectTransform.name;

            InputBehaviour.QueuedReselectionData.Add(
                new InputBehaviour.QueuedSelectionData(ContentParent.gameObject, mid, name));
        }

        private void OnStorageDirtied()
        {
            storageDirtied = true;
        }
    }
}
