/*
 * Draws one row of the multiplayer server list and keeps its background colour in step with the
 * menu's single selection. SetData replaces the row's server entry and AddData merges new data
 * into it; both redraw the labels. MultiplayerMenu.Instance holds which row is selected. Hover and
 * focus changes recolour only rows that are not selected, and a click or submit moves the selected
 * colour from the previous row to this one.
 */
using Assets.Scripts.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ServerMenuItem : PipButton
{
    //set from the inspector
    public GameObject passwordIcon;

    public GameObject moddedIcon;

    public TextMeshProUGUI serverPing;

    public TextMeshProUGUI serverPlayers;

    public TextMeshProUGUI serverVersion;

    public TextMeshProUGUI serverName;

    private Image img;

    public MultiplayerMenu.GameServerItem ServerItem;

    /// <summary>
    /// The default colour has zero alpha, so an idle row shows no background, while the hover and
    /// selected colours are opaque.
    /// </summary>
    private static readonly Color ColorDefault = new Color(1f, 1f, 1f, 0f);
    private static readonly Color ColorHover = new Color(0.30196078f, 0.22352941f, 0.18823529f, 1f);
    private static readonly Color ColorSelected = new Color(0.23529412f, 0.12941177f, 0.08235294f, 1f);

    protected override void Start()
    {
        base.Start();
        // Every hover, focus and click handler recolours this Image, so all of them rely on Start
        // having run first.
        this.img = base.GetComponent<Image>();
        this.img.color = ColorDefault;
    }

    public void AddData(MultiplayerMenu.GameServerItem item)
    {
        this.ServerItem.AddData(item);
        this.OnChangedItem();
    }

    public void SetData(MultiplayerMenu.GameServerItem item)
    {
        this.ServerItem = item;
        this.OnChangedItem();
    }

    private void OnChangedItem()
    {
        this.serverName.text = this.ServerItem.ServerName;
        // Without a successful ping, both icons are hidden and the ping, player and version labels
        // show "???".
        if (this.ServerItem.SuccesfullPing)
        {
            this.passwordIcon.SetActive(this.ServerItem.HasPassword);
            this.moddedIcon.SetActive(this.ServerItem.IsMarkedModded);
            this.serverPing.text = this.ServerItem.PingMS.ToString();
            this.serverPlayers.text = string.Format("{0} / {1}", this.ServerItem.PlayersConnected, this.ServerItem.PlayersMax);
            this.serverVersion.text = this.ServerItem.ServerVersion.ToString();
        }
        else
        {
            this.passwordIcon.SetActive(false);
            this.moddedIcon.SetActive(false);
            this.serverPing.text = "???";
            this.serverPlayers.text = "???";
            this.serverVersion.text = "???";
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        // The selected row keeps its selected colour; only other rows switch to the hover colour.
        if (MultiplayerMenu.Instance.GetSelected() != this)
        {
            this.img.color = ColorHover;
        }
        base.OnSelect(eventData);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        if (MultiplayerMenu.Instance.GetSelected() != this)
        {
            this.img.color = ColorDefault;
        }
        base.OnDeselect(eventData);
    }

    public override void OnPointerEnter(PointerEventData data)
    {
        if (MultiplayerMenu.Instance.GetSelected() != this)
        {
            this.img.color = ColorHover;
        }
        base.OnPointerEnter(data);
    }

    public override void OnPointerExit(PointerEventData data)
    {
        if (MultiplayerMenu.Instance.GetSelected() != this)
        {
            this.img.color = ColorDefault;
        }
        base.OnPointerExit(data);
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        // Clicking the row that is already selected returns early, so the base click handler is
        // not run again for it.
        if (MultiplayerMenu.Instance.GetSelected() == this)
        {
            return;
        }

        // The previous selection is reset to the default colour before this row takes over, so
        // only one row shows the selected colour.
        if (MultiplayerMenu.Instance.GetSelected() != null)
        {
            MultiplayerMenu.Instance.GetSelected().img.color = ColorDefault;
        }

        this.img.color = ColorSelected;
        MultiplayerMenu.Instance.SetSelected(this);

        base.OnPointerClick(eventData);
    }

    public override void OnSubmit(BaseEventData eventData)
    {
        // Keyboard or controller submit follows the same path as a click, including the early
        // return for the selected row.
        if (MultiplayerMenu.Instance.GetSelected() == this)
        {
            return;
        }

        if (MultiplayerMenu.Instance.GetSelected() != null)
        {
            MultiplayerMenu.Instance.GetSelected().img.color = ColorDefault;
        }

        this.img.color = ColorSelected;
        MultiplayerMenu.Instance.SetSelected(this);

        base.OnSubmit(eventData);
    }
}
