/*
 * A clickable, gamepad-selectable UI cell that shows one research item. Update polls the item's
 * state and the global selection each frame, then restyles the outline, the icon material and the
 * icon texture only when something changed. The tooltip is opened and closed through
 * InventoryHover. A single static highlight object is moved between cells under gamepad control.
 * Click and submit both report the item to ScienceManager. ResearchableUI pairs an item with its
 * optional cell and sorts empty entries last.
 */
using Client.Science;
using ColonySurvival.Client.UI.Ingame;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Client.UI.Science
{
  public class ResearchableBehaviour : Selectable,
    IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
    ISubmitHandler, ISelectHandler, IDeselectHandler, IMoveHandler
  {
    /// <summary>
    /// Holds the token returned by InventoryHover.SetResearchable; non-null means this cell opened
    /// the tooltip and must hand the token back to ResetHover.
    /// </summary>
    private int? hoverVersion;
    private Researchable researchable;
    private Texture2D iconUsed;
    private bool lastSelected;
    private RawImage image_cached, outline_cached;
    private EResearchableState lastState; //we set this to invalid on purpose, since it can't be contaminated after a clear
    public GameObject SelectionHightlightObjectPrefab;//prefab for gamepad moving over values
    /// <summary>
    /// Static, so every cell shares one highlight object that OnSelect moves to whichever cell has
    /// gamepad focus.
    /// </summary>
    public static GameObject SelectionHightlightInstance;//instance
    /// <summary>
    /// Kept across disable so a cell that had gamepad focus can take it back when it is enabled
    /// again.
    /// </summary>
    private static ResearchableBehaviour lastNavigated;

    /// <summary>
    /// Image is the icon's RawImage on the first child, and Outline is the RawImage on this object;
    /// both are looked up on first use and cached.
    /// </summary>
    private RawImage Image
    {
      get
      {
        if (image_cached == null)
        {
          image_cached = transform.GetChild(0).GetComponent<RawImage>();
        }
        return image_cached;
      }
    }

    private RawImage Outline
    {
      get
      {
        if (outline_cached == null)
        {
          outline_cached = GetComponent<RawImage>();
        }
        return outline_cached;
      }
    }

    protected override void OnEnable()
    {
      base.OnEnable();

      //so if the previous selectableNeighbor is now active negotiate that
      if (lastNavigated == this && InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
      {
        Select();
      }
    }

    public Researchable UsedResearchable => researchable;

    /// <summary>
    /// Should be called when the ClientContext.CurrentResearchState is received
    /// This is because the server can change it at any time,
    /// a UpdateResearchRequest will be sent when you request it anyway but it might be old (with you still own it)
    /// </summary>
    /// <param name="researchable"></param>
    public void Set(Researchable researchable)
    {
      this.researchable = researchable;
      // Clearing the icon and forcing lastState to Invalid makes the next Update reload the icon
      // and restyle for the new item.
      iconUsed = null;
      this.gameObject.SetActive(researchable != null);
      lastState = EResearchableState.Invalid;

      // If a tooltip is still open, exit and re-enter so it shows the new item; with a null item
      // OnPointerEnter returns early and no tooltip reopens.
      if (hoverVersion != null)
      {
        OnPointerExit(null);
        OnPointerEnter(null);
      }
    }

    private void Update()
    {
      if (researchable != null)
      {
        var selected = ScienceManager.SelectedResearchable == researchable;
        // Acts only when selection changes: gaining it paints the outline cyan and takes UI focus
        // if interactable, while losing it forces the state branch below to run and clear the
        // outline.
        if (selected != lastSelected)
        {
          lastSelected = selected;
          if (selected)
          {
            Outline.color = Color.cyan;
            if (IsInteractable())
              Select();
          }
          else
          {
            lastState = EResearchableState.Invalid;//updates the color below
          }
        }
        // Complete and Available items draw in full colour; every other state uses the grayscale
        // material. The outline is cleared only while the cell is not selected.
        if (researchable.State != lastState)
        {
          lastState = researchable.State;
          if (!lastSelected)
          {
            Outline.color = Color.clear;
          }

          switch (lastState)
          {
            case EResearchableState.Complete:
            case EResearchableState.Available:
              Image.material = GameManager.Instance.UIDefault;
              break;
            default:
              Image.material = GameManager.Instance.UIGrayScale;
              break;
          }
        }

        // The icon is fetched once after each Set rather than every frame.
        if (iconUsed == null)
        {
          Image.texture = iconUsed = ItemTypesClient.GetIconByFileID(researchable.Icon);
        }
      }
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
      // Empty cells neither open tooltips nor run base hover handling.
      if (researchable == null) return;
      base.OnPointerEnter(eventData);
      OnTooltip();
    }

    public override void OnDeselect(BaseEventData eventData)
    {
      if (researchable == null) return;
      base.OnDeselect(eventData);
      //get rid of the prefab that highlights a gamepad select
      if (SelectionHightlightInstance != null)
        SelectionHightlightInstance.gameObject.SetActive(false);
      OnEndTooltip();
    }

    public override void OnSelect(BaseEventData eventData)
    {
      if (researchable == null) return;
      base.OnSelect(eventData);
      OnTooltip();

      if (InputBehaviour.Control == InputBehaviour.EActiveControl.Gamepad)
      {
        lastNavigated = this;
        if (SelectionHightlightInstance == null)
        {
          // Without a prefab there is no highlight, but the tooltip opened above stays.
          if (SelectionHightlightObjectPrefab == null)
            return;

          SelectionHightlightInstance = Instantiate(SelectionHightlightObjectPrefab);
        }
        SelectionHightlightInstance.gameObject.SetActive(true);
        RectTransform theNewGuy = SelectionHightlightInstance.GetComponent<RectTransform>();
        // SetParent keeps world scale by default, so scale is reset to one after copying the
        // cell's local position within the same parent.
        theNewGuy.SetParent(transform.parent);
        theNewGuy.localPosition = transform.localPosition;
        theNewGuy.localScale = Vector3.one;
      }
      else
      {
        if (SelectionHightlightInstance != null)
          SelectionHightlightInstance.gameObject.SetActive(false);
      }

    }

    private void OnTooltip()
    {
      hoverVersion = InventoryHover.SetResearchable(researchable);
    }

    private void OnEndTooltip()
    {
      if (hoverVersion != null)
      {
        InventoryHover.ResetHover(hoverVersion);
        hoverVersion = null;
      }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
      // No null guard here, so the tooltip is closed even after the item was cleared.
      base.OnPointerExit(eventData);
      OnEndTooltip();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
      if (eventData.used) return;
      if (researchable != null)
      {
        ScienceManager.SetClicked(researchable);
      }
    }

    protected override void OnDisable()
    {
      base.OnDisable();
      // Ensures a hidden cell never leaves its tooltip open.
      OnEndTooltip();
    }

    public void OnSubmit(BaseEventData eventData)
    {
      if (eventData.used) return;
      // Marks the submit as used so other handlers that check used skip it.
      eventData.Use();

      //click
      if (researchable != null)
      {
        ScienceManager.SetClicked(researchable);
      }
    }
  }

  /// <summary>
  /// A value type, so MakeObject stores the new cell only in the instance it is called on.
  /// </summary>
  public struct ResearchableUI : IComparable<ResearchableUI>
  {
    private Researchable researchable;

    private ResearchableBehaviour behaviour;

    public bool HasGameObject => behaviour != null;

    public Researchable Researchable => researchable;

    public ResearchableUI(Researchable researchable)
    {
      this.researchable = researchable;
      this.behaviour = null;
    }

    /// <summary>
    /// Requires MakeObject to have run first, since behaviour is null before that.
    /// </summary>
    public void SetActive(bool state)
    {
      behaviour.gameObject.SetActive(state);
    }

    public void SetIndex(UnityEngine.Transform transform, int i)
    {
      if (behaviour != null)
      {
        behaviour.transform.SetParent(transform);
        behaviour.transform.SetSiblingIndex(i);
      }
    }

    public void MakeObject(GameObject prototype, Transform parent)
    {
      // The cell is activated because the prototype may be inactive; Set then deactivates it again
      // if the item is null.
      var ob = UnityEngine.Object.Instantiate(prototype, parent);
      ob.SetActive(true);
      behaviour = ob.GetComponent<ResearchableBehaviour>();
      behaviour.Set(researchable);
    }

    /// <summary>
    /// Null items sort after all others: sorting [null, A] gives [A, null].
    /// </summary>
    public int CompareTo(ResearchableUI other)
    {
      if (researchable == null)
      {
        if (other.researchable == null) return 0;

        return 1;
      }

      if (other.researchable == null) return -1;

      return researchable.CompareTo(other.researchable);
    }
  }
}
