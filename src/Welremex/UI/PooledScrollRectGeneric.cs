/*
 * Virtualised vertical list for a ScrollRect. Every data entry and its measured height live in a
 * deque, but GameObjects exist only for the contiguous run of entries overlapping the viewport,
 * and hidden ones are reused from a pool. The TSizer measures heights and fills and resets
 * instances, while the sum of heights and margins sets the content height. Scrolling marks the
 * list dirty, and LateUpdate calls CheckMinMax to grow and shrink the spawned range at both ends.
 * The two MonoBehaviours at the end bind it to TextMeshPro or uGUI Text prototypes and forward
 * Unity's lifecycle calls.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI
{
    public class PooledScrollRectGeneric<TData, TSizer> : IScrollRectNoSizer<TData> where TSizer : IScrollRectDataSizer<TData>
    {
        /// <summary>
        /// An empty range is stored as min int.MaxValue and max int.MinValue; otherwise the range
        /// is inclusive, so min 3 and max 7 gives 5 spawned entries.
        /// </summary>
        private int SpawnedEntriesCount { get { return _minSpawnedEntry == int.MaxValue ? 0 : _maxSpawnedEntry - _minSpawnedEntry + 1; } }

        private struct DataEntry
        {
            public TData Data;
            public float ItemHeight;

            public GameObject GameObject;
            /// <summary>
            /// Instances are placed with SetInsetAndSizeFromParentEdge from the top, which stores
            /// the inset as a negative offsetMax.y; the negation turns it back into the distance
            /// from the content top.
            /// </summary>
            public float GameObjectOffset { get { return -GameObject.GetComponent<RectTransform>().offsetMax.y; } }
        }

        private readonly GameObject ProtoType;
        private readonly TSizer DataSizer;
        private readonly ScrollRect _scrollRect;

        private readonly Welremex.Collections.Deque<DataEntry> _items = new Welremex.Collections.Deque<DataEntry>();

        /// <summary>
        /// int.MaxValue means no limit on the number of entries.
        /// </summary>
        private int _capacity;
        private float _prototypeWidth;
        private int _maxSpawnedEntry = int.MinValue;
        private int _minSpawnedEntry = int.MaxValue;

        private float _totalHeight;

        private Vector3[] _viewPortCorners = new Vector3[4];
        private Vector3[] _contentCorners = new Vector3[4];
        
        private bool _hasWorldCorners;
        /// <summary>
        /// _isDirtied is set by scrolling, appending and resizing and handled once per frame in
        /// LateUpdate; _hasWorldCorners lets CheckOverlap reuse the cached corners until the next
        /// pass.
        /// </summary>
        private bool _isDirtied;

        /// <summary>
        /// Deactivated instances waiting to be reused by SpawnEntry.
        /// </summary>
        private Stack<GameObject> _objectPool = new Stack<GameObject>();

        private int marginBetweenItems;

        public PooledScrollRectGeneric(ScrollRect scrollRect, GameObject protoType, TSizer sizer, int capacity = 0, int marginBetweenItems = 0)
        {
            this.ProtoType = protoType;
            this.DataSizer = sizer;

            this._scrollRect = scrollRect;
            // A capacity of 1 or less here means unlimited.
            this._capacity = capacity > 1 ? capacity : int.MaxValue;
            UpdatePrototypeWidth();
            this.marginBetweenItems = marginBetweenItems;
        }

        /// <summary>
        /// This width is passed to the sizer for every height measurement; without a RectTransform
        /// on the prototype the viewport width is used.
        /// </summary>
        private void UpdatePrototypeWidth()
        {
            var prototypeRT = ProtoType.GetComponent<RectTransform>();
            if (prototypeRT != null)
                _prototypeWidth = prototypeRT.rect.width;
            else
                _prototypeWidth = _scrollRect.viewport.rect.width;
        }

        /// <summary>
        /// Non-positive means unlimited. Lowering the limit drops the oldest entries through
        /// RemoveAt(0), so heights, the spawned range and scroll position are updated as for any
        /// removal.
        /// </summary>
        public void SetCapacity(int capacity)
        {
            if (capacity <= 0)
                capacity = int.MaxValue;

            if (_capacity == capacity)
                return;

            if (capacity != int.MaxValue)
                _items.EnsureCapacity(capacity);
            if (capacity < _capacity)
            {
                while (_items.Count > capacity)
                    this.RemoveAt(0);
            }
            _capacity = capacity;
        }

        public void OnEnable()
        {
            _scrollRect.onValueChanged.AddListener(OnScrollMoved);

            // Resizes the content so its height matches entries added while disabled.
            AdjustContentSize();
        }

        public void OnDisable()
        {
            _scrollRect.onValueChanged.RemoveListener(OnScrollMoved);
        }

        /// <summary>
        /// Spawned instances go back to the pool before the data is dropped, and the range is reset
        /// to empty.
        /// </summary>
        public void Clear()
        {
            for (int e = 0; e < _items.Count; e++)
            {
                ref DataEntry entry = ref _items.GetAt(e);

                if (entry.GameObject != null)
                    DeleteInstance(e, ref entry);

                entry.Data = default;
            }

            _items.Clear(true);

            _maxSpawnedEntry = int.MinValue;
            _minSpawnedEntry = int.MaxValue;
            _totalHeight = 0;

            AdjustContentSize();
        }

        private void OnScrollMoved(Vector2 delta)
        {
            _isDirtied = true;
        }

        public void LateUpdate()
        {
            if (_isDirtied)
            {
                _hasWorldCorners = false;
                _isDirtied = false;
                
                this.CheckMinMax();
            }
        }

        /// <summary>
        /// A width change alters every measured height, so all instances are returned, each height
        /// is remeasured, and the normalized position is restored so the same relative point stays
        /// in view. The dirty flag makes the next LateUpdate respawn the visible rows.
        /// </summary>
        public void OnResize()
        {
            _hasWorldCorners = false;

            float normalizedPosition = _scrollRect.verticalNormalizedPosition;

            for (int e = _minSpawnedEntry; e <= _maxSpawnedEntry; e++)
                DeleteInstance(e, ref _items.GetAt(e));

            _minSpawnedEntry = int.MaxValue;
            _maxSpawnedEntry = int.MinValue;

            int count = _items.Count;
            UpdatePrototypeWidth();

            _totalHeight = 0;
            for (int e = 0; e < count; e++)
            {
                ref var entry = ref _items.GetAt(e);
                entry.ItemHeight = DataSizer.GetHeight(entry.Data, _prototypeWidth);
                _totalHeight += entry.ItemHeight;

                // Margins are counted only between items, so n items add n-1 margins; heights 20,
                // 30 and 10 with margin 5 give 70.
                if(e>0)
                    _totalHeight += marginBetweenItems;
            }

            AdjustContentSize();

            _scrollRect.verticalNormalizedPosition = normalizedPosition;

            _isDirtied = true;
        }

        public int GetEntryCount()
        {
            return _items.Count;
        }

        [UsedImplicitly]
        public void ScrollToTop()
        {
            _scrollRect.verticalNormalizedPosition = 1f;
        }

        public void AppendEntry(TData data)
        {
            // At capacity the oldest entry is dropped first.
            if (_items.Count >= _capacity)
                this.RemoveAt(0);

            var entry = new DataEntry { Data = data };
            entry.ItemHeight = DataSizer.GetHeight(data, _prototypeWidth);
            _items.Enqueue(entry);
            _totalHeight += entry.ItemHeight;

            if(_items.Count > 1)
                _totalHeight += marginBetweenItems;

            // Read before the content grows. If the view was at the bottom, it is pinned there
            // afterwards so appended lines stay visible; otherwise the view keeps its position.
            bool atBottom = _scrollRect.verticalNormalizedPosition < 0.0001f;

            AdjustContentSize();

            if (atBottom)
                _scrollRect.verticalNormalizedPosition = 0f;

            _isDirtied = true;
        }

        /// <summary>
        /// The returned ref edits the stored data in place. EntryFinishEdit must follow to push the
        /// change to a spawned instance, and the height is not remeasured.
        /// </summary>
        public ref TData EntryStartEdit(int idx)
        {
            return ref _items.GetAt(idx).Data;
        }

        public void EntryFinishEdit(int idx)
        {
            ref var entry = ref _items.GetAt(idx);

            if (entry.GameObject != null)
                DataSizer.ApplyData(entry.GameObject, idx, entry.Data);
        }

        public void RemoveAt(int idx)
        {
            ref var entry = ref _items.GetAt(idx);
            var originalHeight = entry.ItemHeight;

            float? moveAfterRemove = null;
            
            if (this.SpawnedEntriesCount > 0) // only handle "reflowing" the GOs if we have some GO's spawned
            {
                // Removing an entry above the view shrinks the content. The position is rescaled
                // so the visible rows stay in place. For example, position 0.5 with a hidden length
                // of 200 that shrinks by 40 gives 0.625.
                if (idx < _minSpawnedEntry)
                {
                    // hiddenBefore is the scrollable length, the part of the content that does not
                    // fit in the viewport.
                    float hiddenBefore = _totalHeight - _scrollRect.viewport.rect.height;
                    float hiddenAfter = hiddenBefore - originalHeight - marginBetweenItems;
                    if (hiddenAfter > 0)
                        moveAfterRemove = _scrollRect.verticalNormalizedPosition * hiddenBefore / hiddenAfter;
                }

                for (int e = _minSpawnedEntry; e <= _maxSpawnedEntry; e++)
                {
                    // Rows below the removed one shift up by its height plus the margin between
                    // items.
                    if (e > idx)
                    {
                        var entryToBeMoved = _items[e];
                        entryToBeMoved.GameObject.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, entryToBeMoved.GameObjectOffset - originalHeight - marginBetweenItems, entryToBeMoved.ItemHeight);
                    }
                }

                if (entry.GameObject != null)
                    DeleteInstance(idx, ref entry);

                // If the removed entry was the only spawned one, the range becomes empty.
                // Otherwise every index after idx shifts down by one, so min moves when idx lies
                // before it and max when idx is at or before it.
                if (_minSpawnedEntry == _maxSpawnedEntry && _minSpawnedEntry == idx)
                {
                    _minSpawnedEntry = int.MaxValue;
                    _maxSpawnedEntry = int.MinValue;
                }
                else
                {
                    if (_minSpawnedEntry > idx)
                        _minSpawnedEntry--;

                    if (_maxSpawnedEntry >= idx)
                        _maxSpawnedEntry--;
                }
            }

            // The deque removal comes after the range adjustment, which already accounts for the
            // shifted indices.
            _items.RemoveAt(idx);
            _totalHeight -= originalHeight;

            // The margin is subtracted only while items remain, keeping the n-1 margin count.
            if(_items.Count > 0)
                _totalHeight -= marginBetweenItems;

            AdjustContentSize();
            if (moveAfterRemove.HasValue)
                _scrollRect.verticalNormalizedPosition = moveAfterRemove.Value;
        }

        /// <summary>
        /// Steps run in order: a full pass when nothing is spawned, then growing the range downward
        /// and upward while neighbours overlap the viewport, then trimming both ends. At least one
        /// instance is kept while trimming so GetOffsetHeight has a placed anchor to measure from.
        /// </summary>
        private void CheckMinMax()
        {
            int elementCount = _items.Count;

            if (SpawnedEntriesCount == 0)
            {
                if (elementCount > 0)
                {
                    // the initial spawn portion
                    float heightOffset = 0;
                    // With nothing spawned, offsets are summed from the top and each overlapping
                    // entry is spawned; SpawnEntry widens the range to cover them.
                    for (int e = 0; e < elementCount; e++)
                    {
                        ref var entry = ref _items.GetAt(e);

                        if (CheckOverlap(heightOffset, entry.ItemHeight))
                            SpawnEntry(ref entry, e, heightOffset);

                        heightOffset += entry.ItemHeight;
                        heightOffset += marginBetweenItems;
                    }
                }

                // only list without entry, nothing todo
                return;
            }

            // attempt to add new entries

            // after _lastSpawnedEntry
            while (true)
            {
                int nextEntryIdx = _maxSpawnedEntry + 1;
                if (nextEntryIdx >= elementCount) break;

                ref var entry = ref _items.GetAt(nextEntryIdx);
                // The offset is derived from the nearest spawned instance rather than summed from
                // the top.
                float heightOffset = GetOffsetHeight(nextEntryIdx);

                if (CheckOverlap(heightOffset, entry.ItemHeight))
                    SpawnEntry(ref entry, nextEntryIdx, heightOffset);
                else
                    break;
            }

            // before _firstSpawnedEntry
            while (true)
            {
                int nextEntryIdx = _minSpawnedEntry - 1;
                if (nextEntryIdx < 0) break;

                ref var entry = ref _items.GetAt(nextEntryIdx);
                float heightOffset = GetOffsetHeight(nextEntryIdx);

                if (CheckOverlap(heightOffset, entry.ItemHeight))
                    SpawnEntry(ref entry, nextEntryIdx, heightOffset);
                else
                    break;
            }

            // shrink from the _firstSpawnedEntry
            while (SpawnedEntriesCount > 1)
            {
                ref var entry = ref _items.GetAt(_minSpawnedEntry);

                if (CheckOverlap(entry.GameObjectOffset, entry.ItemHeight))
                    break;

                DeleteInstance(_minSpawnedEntry, ref entry);
                _minSpawnedEntry++;
            }

            // shrink from the _lastSpawnedEntry
            while (SpawnedEntriesCount > 1)
            {
                ref var entry = ref _items.GetAt(_maxSpawnedEntry);

                if (CheckOverlap(entry.GameObjectOffset, entry.ItemHeight))
                    break;

                DeleteInstance(_maxSpawnedEntry, ref entry);
                _maxSpawnedEntry--;
            }

            // from full to empty
            if (SpawnedEntriesCount == 1)
            {
                ref var entry = ref _items.GetAt(_maxSpawnedEntry);

                if (!CheckOverlap(entry.GameObjectOffset, entry.ItemHeight))
                {
                    DeleteInstance(_maxSpawnedEntry, ref entry);

                    _maxSpawnedEntry = int.MinValue;
                    _minSpawnedEntry = int.MaxValue;

                    // in case there is new stuff in the queue, jump to the "initial" part
                    CheckMinMax();
                }
            }
        }

        /// <summary>
        /// Resets the instance through the sizer, hides it and pools it; the spawned range is left
        /// for the caller to adjust.
        /// </summary>
        private void DeleteInstance(int index, ref DataEntry entry)
        {
            this.DataSizer.Reset(entry.GameObject, index, entry.Data);
            entry.GameObject.SetActive(false);
            this._objectPool.Push(entry.GameObject);
            entry.GameObject = null;
        }

        /// <summary>
        /// Reuses a pooled instance when one exists, otherwise clones the prototype under the
        /// content. The instance is placed by its top inset and height, and the range is widened to
        /// include idx.
        /// </summary>
        private void SpawnEntry(ref DataEntry entry, int idx, float offsetHeight)
        {
            GameObject go;
            if (this._objectPool.Count > 0)
                go = this._objectPool.Pop();
            else
                go = UnityEngine.GameObject.Instantiate(ProtoType.gameObject, _scrollRect.content);

            go.SetActive(true);

            DataSizer.ApplyData(go, idx, entry.Data);

            go.GetComponent<RectTransform>().SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, offsetHeight, entry.ItemHeight);

            entry.GameObject = go;
            _minSpawnedEntry = Mathf.Min(idx, _minSpawnedEntry);
            _maxSpawnedEntry = Mathf.Max(idx, _maxSpawnedEntry);
        }
        
        /// <summary>
        /// Builds the row rectangle spanning the content's width, from the content top minus the
        /// offset down by the height. With a content top at y 500, offset 40 and height 20, the row
        /// spans y 440 to 460 and is tested against the viewport rectangle.
        /// </summary>
        private bool CheckOverlap(float heightOffset, float height)
        {
            if (!_hasWorldCorners)
            {
                _scrollRect.viewport.GetWorldCorners(_viewPortCorners);
                _scrollRect.content.GetWorldCorners(_contentCorners);

                var scaler = _scrollRect.GetComponentInParent<CanvasScaler>(); // since this is not necessarily the root object of this UI (that would be a canvas)

                if (scaler != null && scaler.scaleFactor != 1.0f) // fix for resolution scaling
                {
                    float recipScale = 1 / scaler.scaleFactor;
                    for (int i = 0; i < _viewPortCorners.Length; ++i)
                    {
                        _viewPortCorners[i] *= recipScale;
                        _contentCorners[i] *= recipScale;
                    }
                }

                _hasWorldCorners = true;
            }

            var viewPort = new Rect { min = _viewPortCorners[0], max = _viewPortCorners[2] };

            var content = new Rect();
            content.Set(_contentCorners[0].x, _contentCorners[2].y - heightOffset - height, _contentCorners[2].x - _contentCorners[0].x, height);

            return viewPort.Overlaps(content);
        }

        /// <summary>
        /// Only the height of the content changes; its width is kept.
        /// </summary>
        private void AdjustContentSize()
        {
            var size = _scrollRect.content.sizeDelta;
            size.y = _totalHeight;
            _scrollRect.content.sizeDelta = size;
        }

        /// <summary>
        /// A spawned entry reports its real offset. Otherwise heights plus margins are added or
        /// subtracted, starting from the nearer end of the spawned range. For example, with max 5
        /// at offset 200, entry 5 height 30 and margin 4, index 6 gives 234. With nothing spawned
        /// the result is 0.
        /// </summary>
        private float GetOffsetHeight(int idx)
        {
            var spawnedElementToUse = _items[idx];

            if (spawnedElementToUse.GameObject != null)
                return spawnedElementToUse.GameObjectOffset;

            if (this.SpawnedEntriesCount == 0)
                return 0;

            var distanceToMinSpawned = Mathf.Abs(_minSpawnedEntry - idx);
            var distanceToMaxSpawned = Mathf.Abs(_maxSpawnedEntry - idx);

            int currentIndex;
            if (distanceToMinSpawned < distanceToMaxSpawned)
                currentIndex = _minSpawnedEntry;
            else
                currentIndex = _maxSpawnedEntry;

            var offset = _items[currentIndex].GameObjectOffset;

            if (currentIndex > idx)
            {
                while (currentIndex != idx)
                {
                    offset -= _items[--currentIndex].ItemHeight;
                    offset -= marginBetweenItems;
                }
            }
            else
            {
                while (currentIndex != idx)
                {
                    offset += _items[currentIndex++].ItemHeight;
                    offset += marginBetweenItems;
                }
            }

            return offset;
        }
    }

    [RequireComponent(typeof(ScrollRect))]
    public class PooledScrollRectText : MonoBehaviour
    {
        /// <summary>
        /// Measures strings with the prototype's TMP_Text, so font and style come from the
        /// prototype; the height is the preferred height at the given width.
        /// </summary>
        public class Sizer : IScrollRectDataSizer<string>
        {
            private TMPro.TMP_Text sizer;

            public Sizer(TMPro.TMP_Text sizer)
            {
                this.sizer = sizer;
            }

            public void ApplyData(GameObject instance, int dataIndex, string data)
            {
                var text = instance.GetComponent<TMPro.TMP_Text>();
                text.SetText(data);
            }

            public float GetHeight(string data, float width)
            {
                return sizer.GetPreferredValues(data, width, 25f).y;
            }

            public void Reset(GameObject instance, int dataIndex, string data) { }
        }

        public GameObject Prototype;
        public int Capacity;

        private PooledScrollRectGeneric<string, Sizer> implementation;

        public PooledScrollRectGeneric<string, Sizer> Implementation { get { return implementation; } }

        /// <summary>
        /// Capacity 0 from the inspector becomes an unlimited list.
        /// </summary>
        private void Awake()
        {
            implementation = new PooledScrollRectGeneric<string, Sizer>(GetComponent<ScrollRect>(), Prototype, new Sizer(Prototype.GetComponent<TMPro.TMP_Text>()), this.Capacity);
        }

        private void OnEnable()
        {
            implementation.OnEnable();
        }

        private void OnDisable()
        {
            implementation.OnDisable();
        }

        private void LateUpdate()
        {
            implementation.LateUpdate();
        }

        /// <summary>
        /// Skips the resize while implementation is still null.
        /// </summary>
        private void OnRectTransformDimensionsChange()
        {
            implementation?.OnResize();
        }
    }

    [RequireComponent(typeof(ScrollRect))]
    public class PooledScrollRectTextUGUI : MonoBehaviour
    {
        /// <summary>
        /// Measures with the prototype Text's layout generator, using its settings at the given
        /// width.
        /// </summary>
        public class Sizer : IScrollRectDataSizer<string>
        {
            private Text sizer;

            public Sizer(Text sizer)
            {
                this.sizer = sizer;
            }

            public void ApplyData(GameObject instance, int dataIndex, string data)
            {
                var text = instance.GetComponent<Text>();
                text.text = data;
            }

            public float GetHeight(string data, float width)
            {
                return sizer.cachedTextGeneratorForLayout.GetPreferredHeight(data, sizer.GetGenerationSettings(new Vector2(width, 25f)));
            }

            public void Reset(GameObject instance, int dataIndex, string data) { }
        }

        public GameObject Prototype;
        public int Capacity;

        private PooledScrollRectGeneric<string, Sizer> implementation;

        public PooledScrollRectGeneric<string, Sizer> Implementation { get { return implementation; } }

        private void Awake()
        {
            implementation = new PooledScrollRectGeneric<string, Sizer>(GetComponent<ScrollRect>(), Prototype, new Sizer(Prototype.GetComponent<Text>()), this.Capacity);
        }

        private void OnEnable()
        {
            implementation.OnEnable();
        }

        private void OnDisable()
        {
            implementation.OnDisable();
        }

        private void LateUpdate()
        {
            implementation.LateUpdate();
        }

        private void OnRectTransformDimensionsChange()
        {
            implementation?.OnResize();
        }
    }
}
