/*
 * Builds a clickable button with a text label. Serialize writes the type tag, sizes, identifier,
 * insets, click action, an optional JSON payload, the label, and then the enabled and hover flags.
 * Deserialize reads them back in the same order, after the tag has been read. Spawn creates the
 * button prefab. When the root menu is interactive, it also attaches a click handler. When an
 * InGameMenu exists, the handler sends a popup event to the server and then applies the click
 * action locally. Otherwise it raises the mod loader's button callback directly.
 */
namespace NetworkUI.Items
{
    using ColonySurvival.Client.UI;
    using ColonySurvival.Client.UI.Ingame;
    using ModLoaderInterfaces;
    using Newtonsoft.Json.Linq;
    using Welremex;
    using Shared;
    using Shared.Networking;
    using UnityEngine;
    using UnityEngine.UI;

    public class ButtonCallback : IItem
    {
        public int Height;
        public int Width;
        public bool Enabled = true;
        public float InsetLeft;
        public float InsetTop;
        public string UniqueIdentifier;
        /// <summary>
        /// This is written last in Serialize. When it is set and the menu is interactive, Spawn
        /// adds a tooltip component keyed by UniqueIdentifier.
        /// </summary>
        public bool TriggerHoverCallback {get; set;}
        public LabelData Text;
        public EOnClickActions OnClickActions;
        public JToken ButtonPayload;
        static GameObject PrefabButton;

        public ButtonCallback() { }
        /// <summary>
        /// Unlike the overload with optional parameters, this one leaves Enabled at its field
        /// default of true and sets both insets to zero.
        /// </summary>
        public ButtonCallback(string uniqueIdentifier, LabelData text, int width, int height, EOnClickActions onClickActions, JToken ButtonPayload)
        {
            this.UniqueIdentifier = uniqueIdentifier;
            this.Text = text;
            this.Width = width;
            this.Height = height;
            this.InsetLeft = 0;
            this.InsetTop = 0;
            this.OnClickActions = onClickActions;
            this.ButtonPayload = ButtonPayload;
        }
        public ButtonCallback(string uniqueIdentifier, LabelData text, int width = -1, int height = 30, EOnClickActions onClickActions = EOnClickActions.None, JToken ButtonPayload = null, float insetLeft = 0, float insetTop = 0, bool isInteractive = true)
        {
            this.UniqueIdentifier = uniqueIdentifier;
            this.Text = text;
            this.Width = width;
            this.Height = height;
            this.InsetLeft = insetLeft;
            this.InsetTop = insetTop;
            this.OnClickActions = onClickActions;
            this.ButtonPayload = ButtonPayload;
            this.Enabled = isInteractive;
        }

        public void Serialize(ByteBuilder b)
        {
            b.Write((byte)ENetworkBlockType.ButtonCallback);
            b.WriteVariable(Height);
            b.WriteVariable(Width);
            b.Write(UniqueIdentifier);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            // The enum is byte-backed, so a single byte holds it. Deserialize reads it back
            // through a byte cast.
            b.Write((byte)OnClickActions);

            // The bool flag tells Deserialize whether a JSON token follows. Without it,
            // Deserialize would not know whether to read a payload before the label.
            if (ButtonPayload != null)
            {
                b.Write(true);
                JSONHelper.SerializeTokenToMemory(b, ButtonPayload);
            }
            else
            {
                b.Write(false);
            }

            Text.WriteTo(b);
            b.Write(Enabled);
            b.Write(TriggerHoverCallback);
        }

        public ButtonCallback Deserialize(ByteReader reader)
        {
            Height = reader.ReadVariableInt();
            Width = reader.ReadVariableInt();
            UniqueIdentifier = reader.ReadString();
            InsetLeft = reader.ReadF32();
            InsetTop = reader.ReadF32();
            OnClickActions = (EOnClickActions)(byte)reader.ReadByte();
            // When the flag is false, ButtonPayload keeps its current value, which is null on a
            // freshly built instance.
            if (reader.ReadBool())
                ButtonPayload = JSONHelper.DeserializeToToken(reader);

            Text = new LabelData(reader);
            Enabled = reader.ReadBool();
            TriggerHoverCallback = reader.ReadBool();

            return this;
        }
        public SpawnResult Spawn(NetworkMenu rootMenu, UnityEngine.RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            if (PrefabButton == null)
                PrefabButton = Resources.Load<GameObject>("NetworkButton");

            insetLeft += InsetLeft;
            insetTop += InsetTop;

            float width = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);

            GameObject instance = GameObject.Instantiate(PrefabButton, parent);
            RectTransform rect = instance.GetComponent<RectTransform>();
            CommonMethods.SetInsetAndSize(rect, insetLeft, insetTop, width, Height);

            Button button = instance.GetComponent<Button>();
            // In a non-interactive menu no listener is attached. interactable, the tooltip and
            // Enabled are not applied, so the button keeps its prefab defaults.
            if (rootMenu.IsInteractive)
            {
                button.interactable = Enabled;
                if (TriggerHoverCallback)
                {
                    NetworkUITooltip networkUiToolTip = instance.AddComponent<NetworkUITooltip>();
                    networkUiToolTip.Id = UniqueIdentifier;
                    networkUiToolTip.TooltipHoverType = ETooltipHoverType.NetworkUiButton;
                }
                button.onClick.AddListener(delegate {
                    // The button's world-space center and object name are stored on the root menu
                    // before any message is sent.
                    rootMenu.LastSelectionMid = rect.TransformPoint(rect.rect.center);
                    rootMenu.LastSelectionName = instance.name;
                    if (InGameMenu.HasInstance)
                    { // Client
                        using (ByteBuilder buffer = ByteBuilder.Get())
                        {
                            buffer.Write(ServerMessageType.NetworkPopupEvents);
                            buffer.Write((byte)ENetworkPopupAction.ButtonClick);
                            buffer.Write(UniqueIdentifier);
                            // The whole LocalStorage object goes with every click. The receiver
                            // therefore gets the current values that toggles, dropdowns and input
                            // fields stored under their keys.
                            JSONHelper.SerializeTokenToMemory(buffer, rootMenu.LocalStorage);

                            if (ButtonPayload != null)
                            {
                                buffer.Write(true);
                                JSONHelper.SerializeTokenToMemory(buffer, ButtonPayload);
                            }
                            else
                            {
                                buffer.Write(false);
                            }

                            ClientWrapper.Send(buffer);
                        }

                        // Only ClosePopup and DisableAllInteractive do anything locally. None and
                        // SendBackSlider fall through.
                        switch (OnClickActions)
                        {
                            case EOnClickActions.ClosePopup:
                                InGameMenu inGameMenuInstance = InGameMenu.Instance;
                                // Popups close only when the active popup is the one named
                                // "Server".
                                if (inGameMenuInstance != null && inGameMenuInstance.IsActivePopup("Server"))
                                    inGameMenuInstance.TryClosePopups(true);
                                break;
                            case EOnClickActions.DisableAllInteractive:
                                // Passing true includes inactive objects. Every Selectable under
                                // the menu's UI parent is disabled, this button included, so no
                                // second click can be sent.
                                foreach (Selectable selectable in rootMenu.UIParent.GetComponentsInChildren<Selectable>(true))
                                {
                                    selectable.interactable = false;
                                }
                                break;
                        }
                    }
                    else
                    { // Server
                        // This branch passes the identifier and payload straight to the mod
                        // callbacks. LocalStorage is not included.
                        ModLoader.Callbacks.OnNetworkButtonPress.Invoke(UniqueIdentifier, ButtonPayload);
                        if (OnClickActions == EOnClickActions.DisableAllInteractive)
                        {
                            foreach (Selectable selectable in rootMenu.UIParent.GetComponentsInChildren<Selectable>(true))
                            {
                                selectable.interactable = false;
                            }
                        }
                    }
                });
            }

            LabelData labelData = Text;
            // A label color with alpha zero or less is drawn white, and a Default alignment is
            // centered, so an unstyled LabelData still reads well on the button.
            if (labelData.color.a <= 0)
                labelData.color = Color.white;

            if (labelData.alignment == ELabelAlignment.Default)
                labelData.alignment = ELabelAlignment.MiddleCenter;

            // The label sits 2 from the top and 4 from each side, with height Height - 4 and width
            // width - 8. For example, a 100 by 30 button gets a 92 by 26 label. Shrinking is off.
            CommonMethods.CreateLabel(rootMenu.TextColor, labelData, rect, 2, 4, Height - 4, width - 8, false);

            // The reported height includes this item's own InsetTop but not the insetTop passed in
            // by the caller.
            return new SpawnResult(Height + InsetTop);
        }

        public enum EOnClickActions : byte
        { 
            None = 0, 
            ClosePopup = 1,
            DisableAllInteractive = 2,
            SendBackSlider = 3,
        }
    }
}
