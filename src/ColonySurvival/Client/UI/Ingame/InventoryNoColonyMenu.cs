/*
 * Shows a server-rendered menu in this panel. Enabling it empties the content, publishes the
 * static Instance and sends a render request. SetMenu deserializes a NetworkMenu, restyles it and
 * spawns it under ContentParent in place of the old content. Disabling it empties the content and
 * clears Instance.
 */
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Welremex.Threading;
using Shared.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryNoColonyMenu : MonoBehaviour
    {
        [SerializeField]
        private RectTransform ContentParent;

        public static InventoryNoColonyMenu Instance;

        private void OnEnable()
        {
            this.ClearChildren();

            Instance = this;

            using (ByteBuilder byteBuilder = ByteBuilder.Get())
            {
                // The request carries the message type followed by the identifier of the menu to
                // render.
                byteBuilder.Write(ServerMessageType.RequestRender);
                byteBuilder.Write("inventory_manage_colony");
                ClientWrapper.Send(byteBuilder);
            }
        }

        private void OnDisable()
        {

            ClearChildren();

            Instance = null;

        }

        private void ClearChildren()
        {

            int i = ContentParent.childCount - 1;
            while (i >= 0)
            {
                UnityEngine.Object.Destroy(ContentParent.GetChild(i--).gameObject);
            }

        }

        public void SetMenu(string identifier, ByteReader reader)
        {
            NetworkMenu networkMenu = NetworkMenu.Deserialize(identifier, reader);
            this.ClearChildren();

            // Overrides the deserialized styling so the menu draws in white with no margins inside
            // ContentParent.
            networkMenu.TextColor = Color.white;

            networkMenu.MarginBottom = 0f;
            networkMenu.MarginLeft = 0f;
            networkMenu.MarginRight = 0f;
            networkMenu.MarginTop = 0f;

            float resultHeight;
            networkMenu.Spawn(this.ContentParent, out resultHeight);

        }

    }

}
