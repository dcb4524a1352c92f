/*
 * Provides shared helpers that items use to create and place UI elements. Placement uses a
 * top-left anchor and pivot, so x grows to the right and y is an inset measured downward. The
 * toggle, input field and label prefabs are loaded from Resources on first use and cached in
 * static fields. Toggles read their state from the root menu's LocalStorage and write changes
 * back, marking it dirty. Input fields only take their initial text from it and pass edits to a
 * handler the caller supplies.
 */
namespace NetworkUI.Items
{
    using ModLoaderInterfaces;
    using Newtonsoft.Json.Linq;
    using Welremex;
    using Welremex.UI.Localization;
    using Shared;
    using TMPro;
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public static class CommonMethods
    {
        static GameObject PrefabToggle;
        static GameObject PrefabInputfield;
        static GameObject PrefabLabel;
        public static RectTransform CreateContainer(string name, RectTransform parent, float insetLeft, float insetTop, float width, float height)
        {
            // A width of zero or less fills the rest of the parent. For example, a 300-wide parent
            // with insetLeft 10 gives 290.
            if (width <= 0)
                width = parent.rect.width - insetLeft;

            RectTransform container = new GameObject(name, typeof(RectTransform))
                .GetComponent<RectTransform>();
            // Passing false keeps the local values, so SetInsetAndSize positions the container
            // relative to the parent.
            container.SetParent(parent, false);
            SetInsetAndSize(container, insetLeft, insetTop, width, height);
            return container;
        }

        public static void CreateToggle(NetworkMenu rootMenu, string StorageIndexer, float marginLeft, float marginTop, float size, RectTransform parent)
        {
            if (PrefabToggle == null)
                PrefabToggle = Resources.Load<GameObject>("NetworkToggle");

            GameObject instance = GameObject.Instantiate(PrefabToggle, parent);

            RectTransform RectTF = instance.GetComponent<RectTransform>();
            // size is used for both width and height, so the toggle is square, placed marginLeft
            // from the left and marginTop from the top.
            RectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, size);
            RectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, marginTop, size);

            // the child element also needs size and offsets set correctly otherwise the inner part only displays on mouse hover
            RectTransform childRectTF = RectTF.GetChild(0).GetComponent<RectTransform>();
            childRectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, size);
            childRectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, size);

            UnityEngine.UI.Toggle toggle = instance.GetComponent<UnityEngine.UI.Toggle>();
            // isOn is set before the listener is attached, so the initial state does not write
            // back to storage.
            toggle.isOn = rootMenu.LocalStorage.Value<bool>(StorageIndexer);
            if (rootMenu.IsInteractive)
            {
                toggle.onValueChanged.AddListener(delegate (bool state) {
                    // Storage is written and marked dirty only when the value really changes.
                    if (rootMenu.LocalStorage.Value<bool>(StorageIndexer) != state)
                    {
                        rootMenu.LocalStorage[StorageIndexer] = state;
                        rootMenu.SetLocalStorageDirty();
                    }
                });
            }
        }

        public static void CreateInputfield(NetworkMenu rootMenu, string UniqueIdentifier, float marginLeft, float marginRight, float marginVertical, float width, float height, UnityEngine.RectTransform parent, UnityEngine.Events.UnityAction<string> onClick)
        {
            if (PrefabInputfield == null)
                PrefabInputfield = Resources.Load<GameObject>("NetworkInputfield");

            GameObject instance = GameObject.Instantiate(PrefabInputfield, parent);

            RectTransform RectTF = instance.GetComponent<RectTransform>();
            // The field fills the width less both side margins. For example, width 200 with
            // margins 4 and 4 gives 192.
            float netWidth = width - marginLeft - marginRight;

            RectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, netWidth);
            // marginVertical is used only as the top inset. The field's height is the separate
            // height argument.
            RectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, marginVertical, height);

            TMP_InputField inputField = instance.GetComponent<TMP_InputField>();
            JToken previous;
            if (rootMenu.LocalStorage.TryGetValue(UniqueIdentifier, out previous))
                inputField.text = previous.Value<string>();

            if (rootMenu.IsInteractive) {
                // Unlike the toggle, nothing here writes LocalStorage. Storing the edited text is
                // left to the supplied handler.
                inputField.onEndEdit.AddListener(onClick);
            }
        }

        public static (RectTransform RectTF, SpawnResult height) CreateLabel(NetworkMenu menu, LabelData labelData, UnityEngine.RectTransform parent, float insetTop, float insetSide, float height, float width, bool allowShrinking)
        {
            // Forwards the menu's TextColor as the fallback color.
            return CreateLabel(menu.TextColor, labelData, parent, insetTop, insetSide, height, width, allowShrinking);
        }
        public static (RectTransform RectTF, SpawnResult height) CreateLabel(Color fallbackTextColor, LabelData labelData, UnityEngine.RectTransform parent, float insetTop, float insetSide, float height, float width, bool allowShrinking)
        {
            if (PrefabLabel == null)
                PrefabLabel = Resources.Load<GameObject>("NetworkLabel");
            GameObject instance = GameObject.Instantiate(PrefabLabel, parent);

            RectTransform RectTF = instance.GetComponent<RectTransform>();
            RectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, insetSide, width);


            TextMeshProUGUI label = instance.GetComponent<TextMeshProUGUI>();
            label.color = labelData.color.a < 0 ? fallbackTextColor : labelData.color;
            label.alignment = labelData.ProAlignment;
            // Auto sizing scales the text between 8 and the label's maxFontSize to fit the rect.
            label.fontSizeMin = 8;
            label.fontSizeMax = labelData.maxFontSize;
            label.enableAutoSizing = true;
            label.font = GameManager.Instance.AverageSansTMP;
            label.enableKerning = Locale.UseKerning;
            label.text = labelData.GetLocalizedText();

            // The text is assigned first so that preferredHeight reflects it. A height of zero or
            // less then sizes the label to its text.
            if (height <= 0)
                height = label.preferredHeight;
            RectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, insetTop, height);

            // Shrink the width to fit the text
            if (allowShrinking)
            {
                float prefWidth = label.preferredWidth;
                // The label only shrinks to its preferred width and never grows past the given
                // width.
                if (prefWidth >= 0 && prefWidth < width)
                    RectTF.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, insetSide, prefWidth);
            }

            return (RectTF, new SpawnResult(height));
        }

        public static float GetWidthInternal(RectTransform rectTF)
        {
            // Returns the rect's width minus the horizontal padding of a VerticalLayoutGroup on
            // it, if there is one.
            float maxWidth = rectTF.rect.width;
            VerticalLayoutGroup layout = rectTF.GetComponent<VerticalLayoutGroup>();
            if (layout != null)
                return maxWidth - layout.padding.horizontal;
            return maxWidth;
        }

        public static float GetAdjustedWidth(RectTransform parent, float boundingWidth, float desiredElementWidth)
        {
            // The smaller positive width wins. For example, bounding 300 and desired 100 gives
            // 100. Bounding 0 and desired 100 gives 100. Bounding 300 and desired -1 gives 300.
            // When both are zero or less, the result falls back to the parent's internal width.
            if (boundingWidth <= 0)
                boundingWidth = desiredElementWidth;
            if (desiredElementWidth > 0)
                boundingWidth = Mathf.Min(boundingWidth, desiredElementWidth);
            if (boundingWidth <= 0)
                boundingWidth = GetWidthInternal(parent);
            return boundingWidth;
        }



        public static void SetInsetAndSize(RectTransform rect, float x, float y, float width, float height)
        {
            // The pivot and both anchors sit at the top-left corner. y is negated, so a positive
            // inset moves the element down from the parent's top edge.
            rect.pivot = new Vector2(0, 1);
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(0, 1);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
        }

        public static void SetHeight(RectTransform rect, float height)
        {
            // Only the height changes. Because the pivot is at the top, the rect grows downward
            // and its top position stays fixed.
            Vector2 sizeDelta = rect.sizeDelta;
            sizeDelta.y = height;
            rect.sizeDelta = sizeDelta;
        }
    }
}
