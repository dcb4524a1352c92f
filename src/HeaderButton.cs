/*
 * Keeps one header sorted at a time: clicking clears the arrows on the previously active header
 * (static ActiveButton), then flips this header's arrows and passes OnSort true when the up arrow
 * becomes shown.
 */
using UnityEngine;
using UnityEngine.Events;

public class HeaderButton : MonoBehaviour
{
    [System.Serializable]
    public class SetSortEvent : UnityEvent<bool>
    {
    }

    public GameObject ImageUp;
    public GameObject ImageDown;

    public SetSortEvent OnSort;

    public static HeaderButton ActiveButton;

    public void OnButtonClicked()
    {
        if(ActiveButton != null && ActiveButton != this)
        {
            ActiveButton.ImageUp.SetActive(false);
            ActiveButton.ImageDown.SetActive(false);
        }
        ActiveButton = this;
        var isUp = ImageUp.activeSelf;
        OnSort.Invoke(!isUp);
        ImageUp.SetActive(!isUp);
        ImageDown.SetActive(isUp);
    }
}
