/*
 * Defines two dropdown items whose selected index is stored as an int in the root menu's
 * LocalStorage under StorageIndexer. DropDown is a legacy form. Its Serialize writes nothing, and
 * it spawns as a HorizontalRow of a Label and a DropDownNoLabel. DropDownNoLabel is the form that
 * goes over the network: it is serialized with its own type tag and spawned from a TMP_Dropdown
 * prefab. A user's choice updates storage and marks it dirty only when the index differs.
 */
namespace NetworkUI.Items
{
    using ModLoaderInterfaces;
    using Welremex;
    using System.Collections.Generic;
    using UnityEngine;

    public class DropDown : IItem
    {
        public List<string> Options;
        public LabelData Label;
        public string StorageIndexer;
        public int Height;
        public int MarginHorizontal;
        public int MarginVertical;

        /// <summary>
        /// This static flag is shared by all DropDown instances, so the deprecation warning is
        /// logged at most once.
        /// </summary>
        static bool warnedObsolete;

        public DropDown()
        {
            // The parameterless constructor creates the list so that AddOption and AddOptions can
            // be used right away.
            Options = new List<string>();
            if (!warnedObsolete)
            {
                warnedObsolete = true;
                Log.WriteWarning("Using legacy API: DropDown is deprecated and emulated using DropDownNoLabel");
            }
        }
        /// <summary>
        /// A plain string label is wrapped with default alignment, font size 16 and Sentence
        /// localization.
        /// </summary>
        public DropDown(string label, string storageIndexer, List<string> options) : this(new LabelData(label, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), storageIndexer, options, 30, 4, 2)
        { }
        public DropDown(LabelData label, string storageIndexer, List<string> options, int height = 30, int marginHorizontal = 4, int marginVertical = 2)
        {
            this.Label = label;
            this.StorageIndexer = storageIndexer;
            // The caller's list is stored as it is, so AddOption later adds to that same list.
            this.Options = options;
            this.Height = height;
            this.MarginHorizontal = marginHorizontal;
            this.MarginVertical = marginVertical;

            if (!warnedObsolete)
            {
                warnedObsolete = true;
                Log.WriteWarning("Using legacy API: DropDown is deprecated and emulated using DropDownNoLabel");
            }
        }

        public DropDown SetHeight(int height)
        {
            Height = height;
            return this;
        }

        public DropDown SetLabel(string label)
        {
            this.Label = new LabelData(label, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence);
            return this;
        }

        public DropDown SetLabel(LabelData label)
        {
            this.Label = label;
            return this;
        }

        public DropDown AddOption(string option)
        {
            Options.Add(option);
            return this;
        }

        public DropDown AddOptions(IList<string> options)
        {
            Options.AddRange(options);
            return this;
        }

        public DropDown AddOptions(params string[] options)
        {
            Options.AddRange(options);
            return this;
        }

        public DropDown SetStorageIndexer(string storageIndexer)
        {
            StorageIndexer = storageIndexer;
            return this;
        }

        public void Serialize(ByteBuilder b)
        {
        }

        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            // Both the label and the dropdown get a width of 100.
            var row = new List<(IItem, int)>(2) { (new Label(Label, Height), 100), (new DropDownNoLabel(StorageIndexer, Options, Height), 100) };
            // The row gets no left inset. MarginVertical becomes the row's top inset and
            // MarginHorizontal the gap between the two items.
            return new HorizontalRow(row, Height, 0f, MarginVertical, MarginHorizontal).Spawn(rootMenu, parent, insetTop, insetLeft, maxWidth);
        }
    }

    public class DropDownNoLabel : IItem
    {
        public List<string> Options;
        public string StorageIndexer;
        public int Height;
        public float Width;
        public float InsetLeft;
        public float InsetTop;
        public bool Enabled = true;

        static GameObject PrefabDropDown;

        public DropDownNoLabel()
        {
            Options = new List<string>();
        }

        /// <summary>
        /// Uses width 100 with no insets.
        /// </summary>
        public DropDownNoLabel(string storageIndexer, List<string> options, int height) : this(storageIndexer, options, height, 100, 0, 0) {}
        public DropDownNoLabel(string storageIndexer, List<string> options, int height = 30, float width = 100, float insetLeft = 0, float insetTop = 0)
        {
            Height = height;
            StorageIndexer = storageIndexer;
            Options = options;
            Width = width;
            InsetLeft = insetLeft;
            InsetTop = insetTop;
        }

        public void Serialize(ByteBuilder b)
        {
            b.Write((byte)ENetworkBlockType.DropdownNoLabel);
            b.WriteVariable(Height);
            b.Write(StorageIndexer);
            b.Write(Width);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            // The option count is written first so that Deserialize knows how many strings follow.
            b.WriteVariable((uint)Options.Count);
            for (int i = 0; i < Options.Count; i++)
                b.Write(Options[i]);
            b.Write(Enabled);
        }

        public DropDownNoLabel Deserialize(ByteReader reader)
        {
            Height = reader.ReadVariableInt();
            StorageIndexer = reader.ReadString();
            Width = reader.ReadF32();
            InsetLeft = reader.ReadF32();
            InsetTop = reader.ReadF32();

            int oCount = (int)reader.ReadVariableUInt();
            // The list is cleared before it is refilled, so reading into an existing instance does
            // not keep its old options.
            Options.Clear();
            for (int i = 0; i < oCount; i++)
            {
                Options.Add(reader.ReadString());
            }
            Enabled = reader.ReadBool();
            return this;
        }

        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            if (PrefabDropDown == null)
                PrefabDropDown = Resources.Load<GameObject>("NetworkDropdown");

            insetLeft += InsetLeft;
            insetTop += InsetTop;
            maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);

            GameObject instance = GameObject.Instantiate(PrefabDropDown, parent);
            RectTransform rect = instance.GetComponent<RectTransform>();
            CommonMethods.SetInsetAndSize(rect, insetLeft, insetTop, maxWidth, Height);
            TMPro.TMP_Dropdown dropdown = instance.GetComponent<TMPro.TMP_Dropdown>();
            dropdown.interactable = Enabled;
            // Each option is translated with Locale when spawned. Storage holds the selected
            // index, not the text.
            dropdown.options = Options.ConvertAll<TMPro.TMP_Dropdown.OptionData>(str => new TMPro.TMP_Dropdown.OptionData(Welremex.UI.Localization.Locale.GetTranslation(str)));

            // The index is set before the listener is attached, so the initial selection does not
            // write back to storage.
            dropdown.value = rootMenu.LocalStorage.Value<int>(StorageIndexer);
            if (rootMenu.IsInteractive)
            {
                dropdown.onValueChanged.AddListener(delegate (int index) {
                    if (rootMenu.LocalStorage.Value<int>(StorageIndexer) != index)
                    {
                        rootMenu.LocalStorage.SetAs(StorageIndexer, index);
                        rootMenu.SetLocalStorageDirty();
                    }
                });
            }

            // The reported height includes this item's InsetTop.
            return new SpawnResult(Height + InsetTop);
        }
    }
}
