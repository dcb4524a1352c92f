/*
 * Shows the death popup, which opens through the generic popup state call but refuses to close
 * through it, so the popup stays until DoRespawn sends the respawn request to the server and hides
 * it.
 */
using Welremex;
using Shared.Networking;

namespace ColonySurvival.Client.UI.Ingame
{
    public class PopupDeath : Popup
    {
        public override string GetPopupIdentifier()
        {
            return "Death";
        }

        public override bool TrySetPopupState(bool state)
        {
            // A request for the state it already has counts as success, so reopening an open popup
            // or closing a hidden one returns true.
            if (state == gameObject.activeSelf)
            {
                return true;
            }

            if (state)
            {
                gameObject.SetActive(true);
                return true;
            }
            else
            {
                return false;
            }
        }

        public void DoRespawn()
        {
            using (ByteBuilder bb = ByteBuilder.Get())
            {
                bb.Write(ServerMessageType.RespawnPlayer);
                ClientWrapper.Send(bb);
            }

            gameObject.SetActive(false);

            ColonySurvival.Client.Scenes.Ingame.FirstPerson.ManagementObject.ClosePopup(true);
        }
    }
}
