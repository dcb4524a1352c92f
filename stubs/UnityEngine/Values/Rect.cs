// Stand-in for Unity's Rect: a 2D rectangle from position (minimum corner) and size.
using System;

namespace UnityEngine
{
    /// <summary>
    /// xMin and yMin setters keep the opposite edge fixed. Contains accepts negative widths and
    /// heights, but Unity's Contains(Vector2) returns false for such rects, handling them only in
    /// Contains(Vector3, true).
    /// </summary>
    public struct Rect : IEquatable<Rect>
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect(Vector2 position, Vector2 size)
            : this(position.x, position.y, size.x, size.y)
        {
        }

        public Vector2 position
        {
            get => new Vector2(x, y);
            set { x = value.x; y = value.y; }
        }

        public Vector2 size
        {
            get => new Vector2(width, height);
            set { width = value.x; height = value.y; }
        }

        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }

        public float xMin
        {
            get => x;
            set { float max = xMax; x = value; width = max - x; }
        }

        public float yMin
        {
            get => y;
            set { float max = yMax; y = value; height = max - y; }
        }

        public float xMax
        {
            get => x + width;
            set => width = value - x;
        }

        public float yMax
        {
            get => y + height;
            set => height = value - y;
        }

        public Vector2 min
        {
            get => new Vector2(xMin, yMin);
            set { xMin = value.x; yMin = value.y; }
        }

        public Vector2 max
        {
            get => new Vector2(xMax, yMax);
            set { xMax = value.x; yMax = value.y; }
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public void Set(float x, float y, float width, float height) => this = new Rect(x, y, width, height);

        /// <summary>True when the point lies inside (max edges excluded); works for negative sizes too.</summary>
        public bool Contains(Vector2 point)
            => point.x >= MathF.Min(xMin, xMax) && point.x < MathF.Max(xMin, xMax) && point.y >= MathF.Min(yMin, yMax) && point.y < MathF.Max(yMin, yMax);

        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }
}
