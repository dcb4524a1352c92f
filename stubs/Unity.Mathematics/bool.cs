// Stand-in for Unity.Mathematics' bool3/bool4: the component-wise results of vector comparisons.
namespace Unity.Mathematics
{
    public struct bool3
    {
        public bool x, y, z;

        public bool3(bool x, bool y, bool z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static bool3 operator &(bool3 a, bool3 b) => new bool3(a.x & b.x, a.y & b.y, a.z & b.z);
        public static bool3 operator |(bool3 a, bool3 b) => new bool3(a.x | b.x, a.y | b.y, a.z | b.z);

        public override string ToString() => $"bool3({x}, {y}, {z})";
    }

    /// <summary>
    /// Unlike Unity.Mathematics, this bool4 defines no &amp; or | operators.
    /// </summary>
    public struct bool4
    {
        public bool x, y, z, w;

        public bool4(bool x, bool y, bool z, bool w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public override string ToString() => $"bool4({x}, {y}, {z}, {w})";
    }
}
