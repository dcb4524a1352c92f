/*
 * An integer 2D value with component-wise equality. The hash multiplies x by a constant inside
 * unchecked, so overflow wraps instead of throwing, and then XORs y.
 */
using System;

namespace Welremex
{
    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;

        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);

        public bool Equals(Vector2Int other) => this == other;

        public override bool Equals(object obj) => obj is Vector2Int other && this == other;

        public override int GetHashCode() => unchecked(x * 0x1F1F1F1F ^ y);

        public override string ToString() => $"({x}, {y})";
    }
}
