/*
 * Drives one row of the load list. SetData fills in the text and reparents the row, UpdateColors
 * shows loadability and selection, the static comparers serve LoadingMenu's sort methods, and
 * clicks or submits report the row to SetNewSelectedItem.
 */
using Welremex.UI.Localization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using LoadType = LoadingMenu.ELoadWorldState;

public class LoadingMenuItem : Selectable, IPointerClickHandler, ISubmitHandler
{
	public ColorBlock AvailableColor;
	public ColorBlock UnavailableColor;

	private LoadingMenu loadMenu;
	private TextMeshProUGUI worldName;
	private TextMeshProUGUI worldDate;
	private bool isSelectedWorld;

	private string lastEditDate;
	public LoadType WorldState { get; private set; }
	public string Path { get; private set; }

	private bool isCloudSync;
	public bool IsCloudSync { get { return isCloudSync; } }

	/// <summary>
	/// The first two children must carry TextMeshProUGUI labels. Folder and LegacyWorld rows show
	/// status text, but their date string is still stored for sorting. The menu is looked up only
	/// after reparenting, because it is found among the new ancestors.
	/// </summary>
	public void SetData(string path, string date, LoadType loadWorldState, RectTransform transf)
	{
		this.Path = path;
		this.isCloudSync = path.StartsWith("gamedata/savegames/_cloud/");
		this.worldName = base.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
		this.worldDate = base.transform.GetChild(1).GetComponent<TextMeshProUGUI>();
		this.worldName.text = System.IO.Path.GetFileName(path);
		this.lastEditDate = date;
		this.WorldState = loadWorldState;
		this.worldDate.text = loadWorldState
			switch {
				LoadType.Folder		=> Locale.GetTranslation("singleplayermenu", "world_folder"),
				LoadType.LegacyWorld	=> Locale.GetTranslation("singleplayermenu", "world_outdated"),
				_					=> date
			}
		;

		this.UpdateColors();
		base.transform.SetParent(transf);
		base.transform.localScale = Vector3.one;
		base.gameObject.SetActive(true);
		this.loadMenu = base.GetComponentInParent<LoadingMenu>(true);
	}

	public void OnResetSelection() {
		this.isSelectedWorld = false;
		this.UpdateColors();
	}

	public void OnSetSelection() {
		this.isSelectedWorld = true;
		this.UpdateColors();
	}

	/// <summary>
	/// ColorBlock is a struct, so this edits only a copy. Showing the selected colour as the normal
	/// colour keeps the chosen row highlighted after focus moves away.
	/// </summary>
	void UpdateColors() {
		ColorBlock colors = (this.WorldState.IsLoadable())
			? this.AvailableColor
			: this.UnavailableColor;

		colors.normalColor = this.isSelectedWorld
			? colors.selectedColor
			: colors.normalColor;

		this.colors = colors;
	}

	/// <summary>
	/// The dates are year-first and zero-padded, so text order follows time order. This comparer
	/// puts the earlier edit first, and the Ascending comparer negates it.
	/// </summary>
	public static int CompareByDateDescending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return string.Compare(a.lastEditDate, b.lastEditDate);
	}

	public static int CompareByDateAscending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return -string.Compare(a.lastEditDate, b.lastEditDate);
	}

	public static int CompareByNameDescending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return string.Compare(a.worldName.text, b.worldName.text);
	}

	public static int CompareByNameAscending(LoadingMenuItem a, LoadingMenuItem b)
	{
		return -string.Compare(a.worldName.text, b.worldName.text);
	}

	public void SetIndex(int i)
	{
		base.transform.SetSiblingIndex(i);
	}

	public override void OnSelect(BaseEventData eventData)
	{
		base.OnSelect(eventData);
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		this.loadMenu.SetNewSelectedItem(this, this.Path);
	}

	public void OnSubmit(BaseEventData eventData)
	{
		this.loadMenu.SetNewSelectedItem(this, this.Path);
	}

	/// <summary>
	/// Gamepad only. Moves focus to the load button matching the world's type, and Mixed worlds
	/// keep their focus.
	/// </summary>
	public void SwapSelectionOnSubmit()
	{
		if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
		{
			switch (this.WorldState)
			{
				case LoadType.Singleplayer:		this.loadMenu.ButtonLoadSingleplayer.Select();	break;
				case LoadType.Coop:				this.loadMenu.ButtonLoadMultiplayer.Select();	break;
			}
		}
	}
}
