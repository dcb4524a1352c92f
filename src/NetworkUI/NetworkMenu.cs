/*
 * Describes a server-built menu as a list of items plus layout settings and a JSON storage object.
 * It turns the menu into bytes and back, and builds its Unity UI under a parent transform.
 * Serialize writes a fixed header followed by tagged blocks, storage first and then each item, and
 * closes with an End tag. Deserialize reads the header and then dispatches on each block's tag
 * through DeserializeItem. Spawn lays the items out top to bottom and reports the total height,
 * while SerializeStorage sends only the storage for a menu already known by its Identifier.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;
using ModLoader;
using NetworkUI.Items;
using Shared;
using Shared.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Toggle = NetworkUI.Items.Toggle;

namespace NetworkUI
{
    public class NetworkMenu
    {
        /// <summary>
        /// Replaced wholesale when a LocalStorage block is deserialized; edits made in place raise
        /// nothing until SetLocalStorageDirty is called.
        /// </summary>
        public JObject LocalStorage { get; private set; }
        public bool IsInteractive { get; set; }
        public UnityEvent OnLocalStorageChanged { get; } = new UnityEvent();
        [ModDocumentation("Used by the client to know which tooltip request was responded to")]
        public int Version { get; set; }
        public string Identifier { get; set; }
        public List<IItem> Items { get; } = new List<IItem>();
        [ModDocumentation("Used only for server_popup menu for now; <= 0 for auto")]
        public int Height { get; set; } = -1;
        [ModDocumentation("Used only for server_popup menu for now; <= 0 for auto")]
        public int Width { get; set; } = -1;
        public Color TextColor { get; set; }
        public RectTransform UIParent { get; set; }
        public Vector2 LastSelectionMid;
        public string LastSelectionName;

        public float MarginLeft = 4f;
        public float MarginTop = 4f;
        public float MarginRight = 4f;
        public float MarginBottom = 4f;
        public float SpacingBetweenItems = 2f;
        public bool ForceClosePopups { get; set; }
        
        public NetworkMenu()
        {
            IsInteractive = true;
            TextColor = Color.white;
            LocalStorage = new JObject();
        }

        /// <summary>
        /// Keeps the given object itself as storage, so changes made through either reference are
        /// shared.
        /// </summary>
        public NetworkMenu(JObject startStorage)
        {
            IsInteractive = true;
            TextColor = Color.white;
            LocalStorage = startStorage;
        }

        public void SetLocalStorageDirty()
        {
            OnLocalStorageChanged.Invoke();
        }

        public void Spawn(RectTransform parent, out float height)
        {
            // Children already under parent are counted first, so the height sum below covers only
            // what this call adds.
            int childcount = parent.childCount;
            // Requires a VerticalLayoutGroup on parent; that group stacks the containers created
            // below and applies the spacing between them.
            parent.GetComponent<VerticalLayoutGroup>().spacing = SpacingBetweenItems;
            this.UIParent = parent;
            float width = parent.rect.width;
            if(MarginTop > 0f)
                NetworkUI.Items.CommonMethods.CreateContainer("padding-top", parent, 0f, 0f, width, MarginTop);
            float widthAfterMargin = width - MarginLeft - MarginRight;
            for(int i = 0; i < Items.Count; i++)
            {
                // Each item gets its own full-width container with a provisional height of 10. The
                // item is drawn inside at left inset MarginLeft with the width minus both side
                // margins; for example, 200 wide with margins of 4 and 4 leaves 192.
                RectTransform blockrt = NetworkUI.Items.CommonMethods.CreateContainer("table-item", parent, 0f, 0f, width, 10f);
                SpawnResult result = Items[i].Spawn(this, blockrt, 0f, MarginLeft, widthAfterMargin);
                // The container takes the height the item reports, set both on the rect and as the
                // layout element's preferred height so the layout group keeps it.
                blockrt.sizeDelta = new Vector2(blockrt.sizeDelta.x, result.Height);
                blockrt.gameObject.AddComponent<LayoutElement>().preferredHeight = result.Height;
            }
            if(MarginBottom > 0f)
                NetworkUI.Items.CommonMethods.CreateContainer("padding-bottom", parent, 0f, 0f, width, MarginBottom);
            // Sums the rect heights of the padding and item containers added above, skipping any
            // marked ignoreLayout. For example, top and bottom margins of 4 with items of 20 and
            // 30 give 58.
            height = 0f;
            for(int i = childcount; i < parent.childCount; i++)
            {
                RectTransform child = parent.GetChild(i).GetComponent<RectTransform>();
                
                // Fix weird behaviour where child items would spawn zoomed
                child.localScale = Vector3.one;
                
                LayoutElement layoutElement = child.GetComponent<LayoutElement>();
                if(layoutElement == null || !layoutElement.ignoreLayout)
                    height += child.rect.height;
            }
        }

        /// <summary>
        /// The Identifier is written first but not read back by Deserialize, which takes it as a
        /// parameter, so a reader must take that string off the stream before the call. The field
        /// order here, including the margins as top, right, left, bottom, must match Deserialize.
        /// </summary>
        public void Serialize(ByteBuilder c)
        {
            c.Write(Identifier);
            c.WriteVariable(Height);
            c.WriteVariable(Width);
            c.WriteVariable(Version);
            c.Write(MarginTop);
            c.Write(MarginRight);
            c.Write(MarginLeft);
            c.Write(MarginBottom);
            c.Write(SpacingBetweenItems);
            c.Write(TextColor.r);
            c.Write(TextColor.g);
            c.Write(TextColor.b);
            c.Write(TextColor.a);
            c.Write(ForceClosePopups);

            // Storage and items are tagged blocks. Each item's own Serialize has to begin with its
            // ENetworkBlockType byte, since Deserialize reads that byte to choose the item class.
            c.Write((byte) ENetworkBlockType.LocalStorage);
            JSONHelper.SerializeTokenToMemory(c, LocalStorage);
            
            for (int i = 0; i < Items.Count; i++) 
                Items[i].Serialize(c);

            // The End tag is what stops the block loop in Deserialize.
            c.Write((byte)ENetworkBlockType.End);
        }

        public void SerializeStorage(ByteBuilder b)
        {
            // Carries the message type, Identifier and storage only, with no items or layout.
            b.Write(ServerMessageType.UpdateMenuStorage);
            b.Write(Identifier);
            JSONHelper.SerializeTokenToMemory(b,  LocalStorage);
        }

        public static NetworkMenu Deserialize(string identifier, ByteReader reader)
        {
            NetworkMenu menu = new NetworkMenu();
            menu.Identifier = identifier;
            menu.Height = reader.ReadVariableInt();
            menu.Width = reader.ReadVariableInt();
            menu.Version = reader.ReadVariableInt();
            menu.MarginTop = reader.ReadF32();
            menu.MarginRight = reader.ReadF32();
            menu.MarginLeft = reader.ReadF32();
            menu.MarginBottom = reader.ReadF32();
            menu.SpacingBetweenItems = reader.ReadF32();
            menu.TextColor = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
            menu.ForceClosePopups = reader.ReadBool();
            // Reads tagged blocks until End or the end of the data. A storage block may appear
            // anywhere, and one whose token isn't a JSON object leaves LocalStorage null through
            // the as-cast.
            while (!reader.AtEnd)
            {
                ENetworkBlockType blockType = (ENetworkBlockType)reader.ReadU8();
                try
                {
                    switch(blockType)
                    {
                        case ENetworkBlockType.End:
                            return menu;
                        case ENetworkBlockType.LocalStorage:
                            menu.LocalStorage = JSONHelper.DeserializeToToken(reader) as JObject;
                            break;
                        default:
                            IItem item = DeserializeItem(blockType, reader);
                            if (item != null)
                                menu.Items.Add(item);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failure in one block is logged with its type, and the loop goes on to read
                    // the next tag byte.
                    Log.WriteException("Exception deserializing networkmenu item type {0}", ex, blockType);
                }
            }
            return menu;
        }

        /// <summary>
        /// Creates an empty item of the tagged class and lets it read its own fields, returning
        /// whatever that item's Deserialize returns.
        /// </summary>
        public static IItem DeserializeItem(ENetworkBlockType blockType, ByteReader reader)
        {
            switch(blockType)
            {
                case ENetworkBlockType.Label:
                    {
                        Label labelitem = new Label();
                        return labelitem.Deserialize(reader);
                    }
                case ENetworkBlockType.Toggle:
                    {
                        Toggle toggleItem = new Toggle();
                        return toggleItem.Deserialize(reader);
                    }
                case ENetworkBlockType.EmptySpace:
                    {
                        EmptySpace emptyspaceitem = new EmptySpace();
                        return emptyspaceitem.Deserialize(reader);
                    }
                case ENetworkBlockType.Line:
                    {
                        Line lineitem = new Line();
                        return lineitem.Deserialize(reader);
                    }
                case ENetworkBlockType.DropdownNoLabel:
                    {
                        DropDownNoLabel dropdownitem = new DropDownNoLabel();
                        return dropdownitem.Deserialize(reader);
                    }
                case ENetworkBlockType.ToggleNoLabel:
                    {
                        ToggleNoLabel toggleItem = new ToggleNoLabel();
                        return toggleItem.Deserialize(reader);
                    }
                case ENetworkBlockType.ItemIcon:
                    {
                        ItemIcon iconitem = new ItemIcon();
                        return iconitem.Deserialize(reader);
                    }
                case ENetworkBlockType.HorizontalRow:
                    {
                        HorizontalRow row = new HorizontalRow();
                        return row.Deserialize(reader);
                    }
                case ENetworkBlockType.ButtonCallback:
                    {
                        ButtonCallback buttoncallback = new ButtonCallback();
                        return buttoncallback.Deserialize(reader);
                    }
                case ENetworkBlockType.InputField:
                    {
                        InputField inputfield = new InputField();
                        return inputfield.Deserialize(reader);
                    }
                case ENetworkBlockType.Table:
                    {
                        Table table = new Table(1, 1);
                        return table.Deserialize(reader);
                    }
                case ENetworkBlockType.BackgroundColor:
                    {
                        BackgroundColor bgColor = new BackgroundColor();
                        return bgColor.Deserialize(reader);
                    }
                case ENetworkBlockType.SliderInt:
                    {
                        SliderInt sliderInt = new SliderInt();
                        return sliderInt.Deserialize(reader);
                    }
                default:
                    Log.WriteWarning("Unexpected ENetworkBlockType: {0}", blockType);
                    // Unknown block types give null, which Deserialize leaves out of Items.
                    return null;
            }
        }
    }
}
