/*
 * Plays a menu browse sound when a UI element is pointed at with keyboard and mouse, or selected
 * with a gamepad. Either way, the game must be focused.
 */
using UnityEngine.EventSystems;
using UnityEngine;

public class ButtonBrowseOnHover : MonoBehaviour, IPointerEnterHandler, ISelectHandler
{
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (InputBehaviour.Control == InputBehaviour.EActiveControl.KeyboardMouse && GameManager.IsFocused)
            PlayClip();
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad && GameManager.IsFocused)
            PlayClip();
    }

    private static void PlayClip()
    {
        AudioManager.PlayRandomMenuBrowseclip();
    }
}
