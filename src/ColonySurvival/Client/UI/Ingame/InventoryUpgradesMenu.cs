/*
 * Requests the "points_upgrades" network menu from the server when enabled and shows the reply
 * under ContentParent. Replies are accepted only for the state last requested, and each accepted
 * reply replaces the previous content. While that menu is shown it is requested again every 10
 * seconds. Local storage changes in the spawned menu are serialized and sent to the server, and
 * disabling clears the content.
 */
using UnityEngine.InputSystem;
using UnityEngine;
using Shared;
using Shared.Networking;
using UnityEngine.UI;
using NetworkUI;
using Welremex;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryUpgradesMenu : MonoBehaviour
    {
        public enum EMenuState
        {
            None = -1,
            Upgrades = 0
        }
        [SerializeField, Header("Unity")]
        public RectTransform ContentParent;

        /// <summary>
        /// Set only by ReceiveMenu and cleared by ClearMenu, so storage changes are sent only while
        /// a menu is spawned.
        /// </summary>
        NetworkUI.NetworkMenu spawnedMenu;
        EMenuState SpawnedMenuState;
        EMenuState RequestedMenuState;
        const int REFRESH_TIMER_MS = 10000;
        ServerTimeStamp refreshTime;

        public static InventoryUpgradesMenu Instance;

        private void OnEnable()
        {
            Instance = this;
            // RequestedMenuState is reset to None first so TrySetState always sends a fresh
            // request on each enable.
            this.refreshTime = ServerTimeStamp.Now.Add(REFRESH_TIMER_MS);
            SpawnedMenuState = EMenuState.None;
            RequestedMenuState = EMenuState.None;
            TrySetState(EMenuState.Upgrades);
        }

        private void OnDisable()
        {
            Instance = null;
            ClearMenu();
        }

        private void Update()
        {
            // Refreshes start only after a reply has spawned the upgrades menu, and each resend
            // pushes the timer another 10000 ms out.
            if (this.refreshTime.IsPassed && SpawnedMenuState == EMenuState.Upgrades)
            {
                RequestState(SpawnedMenuState);
                this.refreshTime = ServerTimeStamp.Now.Add(REFRESH_TIMER_MS);
            }
        }

        public void ReceiveMenu(string type, ByteReader reader)
        {
            EMenuState nextType;
            switch (type)
            {
                case "points_upgrades":
                    nextType = EMenuState.Upgrades;
                    break;
                default:
                    return;
            }
            // Replies of any other type, or ones that no longer match the requested state, are
            // dropped without touching the current content.
            if (nextType != RequestedMenuState)
                return;

            this.refreshTime = ServerTimeStamp.Now.Add(REFRESH_TIMER_MS);
            ClearMenu();
            SpawnedMenuState = nextType;
            spawnedMenu = NetworkMenu.Deserialize(type, reader);
            spawnedMenu.Spawn(this.ContentParent, out _);
            spawnedMenu.OnLocalStorageChanged.AddListener(OnStorageChanged);
        }

        void OnStorageChanged()
        {
            if (this.spawnedMenu != null)
            {
                using (ByteBuilder bb = ByteBuilder.Get())
                {
                    this.spawnedMenu.SerializeStorage(bb);
                    ClientWrapper.Send(bb);
                }
            }
        }

        /// <summary>
        /// Sends a request only when the state changes, and returns whether it did.
        /// </summary>
        bool TrySetState(EMenuState state)
        {
            if (this.RequestedMenuState != state)
            {
                this.RequestedMenuState = state;
                RequestState(state);
                return true;
            }
            return false;
        }

        static void RequestState(EMenuState state)
        {
            switch (state)
            {
                case EMenuState.Upgrades:
                    using (ByteBuilder bb = ByteBuilder.Get())
                    {
                        bb.Write(ServerMessageType.NetworkMenu_RequestState);
                        bb.Write("points_upgrades");
                        ClientWrapper.Send(bb);
                    }
                    break;
                default:
                    break;
            }
        }

        void ClearMenu()
        {
            for (int i = this.ContentParent.childCount - 1; i >= 0; i--)
                GameObject.Destroy(this.ContentParent.GetChild(i).gameObject);
            this.spawnedMenu = null;
        }
    }
}
