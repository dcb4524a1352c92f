/*
 * Shows a selection-size text and skips assignments when the text is unchanged; it refuses to
 * appear while a first-person popup is open, though hiding is always allowed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ColonySurvival.Client.UI.Ingame
{
  public class SelectionSizeOverlay : MonoBehaviour
  {
    [SerializeField]
    private Text textField;
    private string lastText = "";

    public void SetText(string text)
    {
      if (string.Equals(text, this.lastText))
        return;
      this.lastText = text;
      this.textField.text = text;
    }

    public void SetActive(bool state)
    {
      if (this.gameObject.activeSelf == state || state && GameSceneManager.IsFirstPersonScenePopup)
        return;
      this.gameObject.SetActive(state);
    }
  }
}
