/*
 * A legend entry that shows one graph series' icon, line colour and optional label, and forwards
 * hover and toggle input to the parent InventoryStatistics menu. The input handlers all read the
 * data and legend index saved by SetData. Pointer and keyboard paths mirror each other. Enter and
 * select begin a hover highlight. Exit and deselect end it only while this identifier is the
 * highlighted one. Click and submit flip IsEnabled and report it by legend index. The same
 * component serves both the pooled scrollview legend and the side legend, and isSide decides
 * whether the entry is reordered to draw on top.
 */
using Assets.Scripts.UI.Elements;
using Welremex;
using Welremex.UI.Localization;
using Shared.Stats;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Legend item, used for both the scrollview legend and the side legend.
/// </summary>
public class InventoryStatisticsLegendItem : PipButton
{
    /// <summary>
    /// A reference to the parent menu for figuring out selected/highlighted
    /// </summary>
    public InventoryStatistics ParentMenu;

    /// <summary>
    /// Saved data
    /// </summary>
    private InventoryStatisticsScrollview.GraphLegendItem data;
    /// <summary>
    /// The index of this item in its legend.
    /// </summary>
    private int legendIndex;
    /// <summary>
    /// Whether this item is used for the side legend.
    /// </summary>
    private bool isSide;
    protected override void OnDestroy()
    {
        base.OnDestroy();
    }
    protected override void OnDisable()
    {
        base.OnDisable();
    }
    #region UIHandlers
    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        // Side entries move to the end of the sibling list so the selected one draws over
        // overlapping neighbours, then the menu starts highlighting this series.
        if (isSide) transform.SetAsLastSibling();
        ParentMenu.SetBeginHover(data.Identifier);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);

        // Ending the hover only when this identifier is highlighted keeps leaving one entry from
        // cancelling a highlight another entry started.
        if (ParentMenu.IsHighlighted(data.Identifier))
        {
            ParentMenu.SetEndHover(data.Identifier);
        }
    }

    public override void OnSubmit(BaseEventData eventData)
    {
        // Only an unused event toggles, and marking it used stops the same event from toggling
        // twice; the base handler still runs either way.
        if (eventData.used == false)
        {
            eventData.Use();
            // data is a struct held by value, so this flips only this item's copy; SetEnabled
            // hands the new state and legend index to the menu, and the next SetData overwrites
            // the copy.
            data.IsEnabled = !data.IsEnabled;
            ParentMenu.SetEnabled(legendIndex, data.Identifier, data.IsEnabled);
            // After a toggle, a highlighted side entry drops its hover highlight.
            if (this.isSide && ParentMenu.IsHighlighted(data.Identifier))
            {
                ParentMenu.SetEndHover(data.Identifier);
            }
        }
        base.OnSubmit(eventData);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        // legend sides should always get on top
        if (isSide) transform.SetAsLastSibling();

        ParentMenu.SetBeginHover(data.Identifier);
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);

        if (ParentMenu.IsHighlighted(data.Identifier))
        {
            ParentMenu.SetEndHover(data.Identifier);
        }
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.used == false)
        {
            eventData.Use();
            data.IsEnabled = !data.IsEnabled;
            ParentMenu.SetEnabled(legendIndex, data.Identifier, data.IsEnabled);
            if (this.isSide && ParentMenu.IsHighlighted(data.Identifier))
            {
                ParentMenu.SetEndHover(data.Identifier);
            }
        }
        base.OnPointerClick(eventData);
    }
    #endregion

    public void ClearData()
    {
        // Called when the pooled scrollview resets a row; it ends the hover for the stored
        // identifier without checking whether it is highlighted.
        ParentMenu.SetEndHover(data.Identifier);
    }

    /// <summary>
    /// Applies the given data to this menu item's text and images
    /// </summary>
    /// <param name="data"></param>
    public void SetData(int legendIndex, bool isSide, InventoryStatisticsScrollview.GraphLegendItem data)
    {
        // If the incoming identifier is highlighted but this instance previously showed a
        // different index, icon type or highlight data, the hover is ended so a recycled instance
        // does not carry highlight state into new data.
        if (ParentMenu.IsHighlighted(data.Identifier))
        {
            if (legendIndex != this.legendIndex || data.IconType != this.data.IconType || data.UniqueHighlightData != this.data.UniqueHighlightData)
            {
                ParentMenu.SetEndHover(data.Identifier);
            }
        }
        this.isSide = isSide;
        this.legendIndex = legendIndex;
        this.data = data;

        // Highlighted side entries are raised above their neighbours as soon as they are bound.
        if (isSide && data.HasHighlight) transform.SetAsLastSibling();

        var childTransform = transform;

        var IconColor = Color.white;
        // Disabled series render at half alpha; the colour swatch and the label text below use the
        // same rule.
        IconColor.a = data.IsEnabled ? 1f : 0.5f;

        var icon = childTransform.GetChild(0).GetComponent<RawImage>();
        _ = GameManager.WorldContext;
        icon.texture = ItemTypesClient.GetIconByType(data.IconType);
        icon.color = IconColor;

        var colorOfLine = (Color)data.GraphColor;
        colorOfLine.a = data.IsEnabled ? 1f : 0.5f;
        // Child 1 is the colour swatch, tinted with the series' graph colour.
        var colorImage = childTransform.GetChild(1).GetComponent<RawImage>();
        colorImage.color = colorOfLine;

        //Note: the legend expects there to be two children (above), the text child is optional
        if (childTransform.childCount > 2)
        {
            var textChild = childTransform.GetChild(2).GetComponent<TextMeshProUGUI>();
            if (textChild != null)
            {
                Color textColor = Color.black;
                textColor.a = data.IsEnabled ? 1f : 0.5f;

                textChild.color = textColor;
                textChild.text = data.GetText();
                textChild.enableKerning = Locale.UseKerning;
            }
        }

        // The background shows faint white (alpha 0.33) when the entry has a highlight and is
        // fully transparent otherwise.
        var image = this.GetComponent<Image>();
        Color color = Color.white;
        if (data.HasHighlight)
        {
            color.a = (0.33f);
        }
        else
        {
            color.a = 0;
        }
        image.color = color;
    }
}
