/*
 * Plays a menu browse sound when the attached button is clicked, if the game is focused.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ButtonBrowseOnClick : MonoBehaviour
{
	private void Awake()
	{
		GetComponent<Button>().onClick.AddListener(OnClickBrowse);
	}

	public static void OnClickBrowse()
	{
		if (GameManager.IsFocused)
			AudioManager.PlayRandomMenuBrowseclip();
	}
}
