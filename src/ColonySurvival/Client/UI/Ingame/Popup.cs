/*
 * Base class for in-game popups: a string identifier plus a default TrySetPopupState that toggles
 * the GameObject and always reports success. Subclasses override it to refuse a change or add side
 * effects.
 */
namespace ColonySurvival.Client.UI.Ingame
{
    using UnityEngine;

    public abstract class Popup : MonoBehaviour
    {
        public abstract string GetPopupIdentifier();
        public virtual bool TrySetPopupState(bool state)
        {
            if (this.gameObject.activeSelf != state)
            {
                this.gameObject.SetActive(state);
            }
            return true;
        }
        public virtual bool IsActive => this.gameObject.activeSelf;
    }
}
