/*
 * Manages one category section of the stockpile grid. MakeTile places a new tile from the menu's
 * prototype, ordered by Stockpile.SpotSorter, and OnMadeTile registers it. Changes only set a
 * dirty flag; CheckDirties later recounts the visible tiles, pads the last row with pooled spare
 * tiles and hides an empty section. Initialise must run before CheckDirties creates spares.
 * CheckClosestTile searches both real and spare tiles.
 */
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Welremex.Collections;
using Welremex.Threading;
using Shared;
using Shared.Networking;
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ModLoaderInterfaces;
using TMPro;

namespace ColonySurvival.Client.UI.Ingame
{
    public class InventoryStockpileCategory : MonoBehaviour
    {

        public const int COLUMN_COUNT = 11;

        public Transform ItemsContentParent;

        public TextMeshProUGUI CategoryText;

        /// <summary>
        /// Real item tiles are added only through OnMadeTile. Spares are kept apart: ActiveSpares
        /// holds those shown, and InActiveSpares holds hidden ones waiting for reuse.
        /// </summary>
        private List<StockpileItem> Items;
        private Deque<StockpileItem> ActiveSpares;
        private Queue<StockpileItem> InActiveSpares;

        public string Category
        {
            get { return category; }
        }

        private InventoryStockpileMenu menuParent;

        private string category;

        /// <summary>
        /// MakeTile and OnChangedChildItem set this and CheckDirties clears it, so several changes
        /// lead to a single recount.
        /// </summary>
        private bool isDirtied;

        private void Awake()
        {
            this.Items = new List<StockpileItem>();

            this.ActiveSpares = new Deque<StockpileItem>();
            this.InActiveSpares = new Queue<StockpileItem>();
        }

        /// <summary>
        /// This only lowers the caller's closestDist and replaces closest when it finds a nearer
        /// tile, so calling it on each category in turn leaves the nearest tile overall.
        /// closestDist is a squared distance, so the caller should seed it with a large value in
        /// those units.
        /// </summary>
        public void CheckClosestTile(Vector2 desired, ref float closestDist, ref StockpileItem closest)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (StockpileItem item in Items)
            {
                if (item.gameObject.activeInHierarchy && !item.gameObject.GetComponent<RawImage>().canvasRenderer.cull)
                {
                    Rect bounds = item.gameObject.GetComponent<RectTransform>().rect;
                    // The rect centre is local to the tile, so TransformPoint moves it into world
                    // space before it is compared with desired.
                    var dist = Vector2.SqrMagnitude((Vector2)item.transform.TransformPoint(bounds.center) - desired);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closest = item;
                    }
                }
            }
            for (int i = 0; i < ActiveSpares.Count; i++)
            {
                var item = ActiveSpares[i];
                if (item.gameObject.activeInHierarchy && !item.gameObject.GetComponent<RawImage>().canvasRenderer.cull)
                {
                    Rect bounds = item.gameObject.GetComponent<RectTransform>().rect;
                    var dist = Vector2.SqrMagnitude((Vector2)item.transform.TransformPoint(bounds.center) - desired);
                    if (dist < closestDist)
                    {
                        closestDist = dist;
                        closest = item;
                    }
                }
            }
        }

        /// <summary>
        /// MakeTile does not add the tile to Items. Only tiles passed here are counted by
        /// CheckDirties and searched by CheckClosestTile.
        /// </summary>
        public void OnMadeTile(StockpileItem item)
        {

            this.Items.Add(item);
            
        }

        public void OnChangedChildItem()
        {
            if (!base.gameObject.activeSelf)
            {
                base.gameObject.SetActive(true);
            }
            this.isDirtied = true;
        }

        public StockpileItem MakeTile(InventoryStockpileMenu menu, ItemTypes.ItemType itemType)
        {
            this.isDirtied = true;
            GameObject newPrototypeItemObject = UnityEngine.Object.Instantiate(menu.prototypeItem, ItemsContentParent);
            newPrototypeItemObject.transform.localScale = Vector3.one;
            newPrototypeItemObject.SetActive(true);

            StockpileItem newPrototypeItemScript = newPrototypeItemObject.GetComponent<StockpileItem>();
            newPrototypeItemScript.SetType(itemType.ItemIndex, StockpileItem.StockPileItemType.Stockpile);
            newPrototypeItemScript.GetComponent<RawImage>().texture = ItemTypesClient.GetIconByType(itemType);

            // The position starts at the registered tile count. It moves left past tiles the new
            // one sorts before and right past tiles it sorts after. With tiles A, B and C at
            // sibling indices 0 to 2 and a new tile sorting between A and B: A gives max(3, 0) =
            // 3, B gives min(3, 1) = 1 and C gives min(1, 2) = 1, so the tile lands at index 1.
            int maximumInsertionPosition = Items.Count;

            for (int i = 0; i < Items.Count; i++)
            {
                ushort otherItemOnList = Items[i].GetItemType();
                int result = Stockpile.SpotSorter(itemType.ItemIndex, otherItemOnList);
                int siblingIndex = Items[i].transform.GetSiblingIndex();

                if(result < 0 )
                {
                    maximumInsertionPosition = System.Math.Min(maximumInsertionPosition, siblingIndex);
                }else if(result == 0)
                {
                    maximumInsertionPosition = siblingIndex;
                }
                else
                {
                    maximumInsertionPosition = System.Math.Max(maximumInsertionPosition, siblingIndex);
                }
            }

            newPrototypeItemScript.transform.SetSiblingIndex(maximumInsertionPosition);

            return newPrototypeItemScript;

        }

        public void CheckDirties()
        {
            if (!this.isDirtied)
            {
                return;
            }
            this.isDirtied = false;
            int visibleCount = 0;
            for (int i = 0; i < this.Items.Count; i++)
            {
                if (this.Items[i].gameObject.activeSelf)
                {
                    visibleCount++;
                }
            }
            // Counts the empty slots left in the last row. 23 visible tiles give 22 + 11 - 23 = 10
            // spares. 22 tiles give 11, which means the row is full, so it becomes 0, as it also
            // does for 0 tiles.
            int spareCount = visibleCount / COLUMN_COUNT * COLUMN_COUNT + COLUMN_COUNT - visibleCount;
            if (spareCount == COLUMN_COUNT)
            {
                spareCount = 0;
            }
            while (this.ActiveSpares.Count > spareCount)
            {
                StockpileItem stockpileItem = this.ActiveSpares.Dequeue();
                stockpileItem.gameObject.SetActive(false);
                this.InActiveSpares.Enqueue(stockpileItem);
            }
            while (this.ActiveSpares.Count < spareCount)
            {
                StockpileItem item;
                // Pooled spares are reused before a new one is instantiated from the prototype of
                // the menu stored by Initialise.
                if (this.InActiveSpares.Count > 0)
                {
                    item = this.InActiveSpares.Dequeue();
                }
                else
                {
                    GameObject spareObject = UnityEngine.Object.Instantiate(this.menuParent.prototypeItem, this.ItemsContentParent);
                    item = spareObject.GetComponent<StockpileItem>();
                    spareObject.transform.localScale = UnityEngine.Vector3.one;
                    // New spares go to the end of the children, with type 0, index -1 and 30%
                    // alpha, so they draw as faded empty slots.
                    spareObject.transform.SetAsLastSibling();
                    item.SetType(0, StockpileItem.StockPileItemType.Stockpile);
                    item.SetIndex(-1);
                    spareObject.GetComponent<RawImage>().color = new Color(1f, 1f, 1f, 0.3f);
                }
                item.gameObject.SetActive(true);
                this.ActiveSpares.Enqueue(item);
            }
            // The section stays visible only while it has at least one visible tile.
            bool hasVisibleItems = visibleCount > 0;
            if (hasVisibleItems != this.gameObject.activeSelf)
            {
                this.gameObject.SetActive(hasVisibleItems);
            }
        }

        public void Initialise(InventoryStockpileMenu menu, string firstCategory)
        {
            this.menuParent = menu;
            this.category = firstCategory;
            // The label is the translation of "category." plus the name; for example, "tools"
            // gives the key "category.tools".
            this.CategoryText.SetText(Welremex.UI.Localization.Locale.GetTranslation(string.Format("category.{0}", firstCategory)));
        }


    }

}
