/*
 * Switches an info menu between its main buttons and three submenus, with at most one shown at a
 * time, chosen by index.
 */
using UnityEngine;

public class InfoMenuManager : MonoBehaviour
{
	[SerializeField]
	private GameObject MainButtons;
	[SerializeField]
	private GameObject QuickStartMenu;
	[SerializeField]
	private GameObject CreditsMenu;
	[SerializeField]
	private GameObject ChangelogMenu;

	/// <summary>
	/// Read once by Start to open a submenu directly, then reset to -1.
	/// </summary>
	public static int QueuedOpen = -1;

	private void Start()
	{
		SetIndex(QueuedOpen);
		QueuedOpen = -1;
    }

	private void Update()
	{
		// If every panel ends up hidden, the main buttons are shown again.
		if (!MainButtons.activeSelf && !QuickStartMenu.activeSelf && !CreditsMenu.activeSelf && !ChangelogMenu.activeSelf)
			SetIndex(-1);
    }

	/// <summary>
	/// -1 shows the main buttons, 0 quick start, 1 credits and 2 changelog. Any other value hides
	/// all four until the next Update.
	/// </summary>
	public void SetIndex(int i)
	{
		MainButtons.SetActive(i == -1);
		QuickStartMenu.SetActive(i == 0);
		CreditsMenu.SetActive(i == 1);
        ChangelogMenu.SetActive(i == 2);
    }

	public static bool TryConsumeEscape()
	{
        var main = FindObjectOfType<InfoMenuManager>();
        if (main == null) return false;
        if (main.MainButtons.activeSelf) return false;
        if (main.QuickStartMenu.activeSelf || main.CreditsMenu.activeSelf || main.ChangelogMenu.activeSelf)
        {
            main.SetIndex(-1);
            return true;
        }
        return false;
    }
}
