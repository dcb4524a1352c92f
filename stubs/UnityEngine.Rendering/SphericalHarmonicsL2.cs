// Stand-in for Unity's SphericalHarmonicsL2: nine real SH coefficients per colour channel, evaluated for real.
namespace UnityEngine.Rendering
{
    public unsafe struct SphericalHarmonicsL2
    {
        private const float Y0 = 0.282095f, Y1 = 0.488603f, Y2 = 1.092548f, Y20 = 0.315392f, Y22 = 0.546274f;

        private fixed float c[27];

        /// <summary>Coefficient for channel rgb (0..2) and basis function coefficient (0..8).</summary>
        public float this[int rgb, int coefficient]
        {
            get => c[rgb * 9 + coefficient];
            set => c[rgb * 9 + coefficient] = value;
        }

        /// <summary>Adds light that is the same from every direction.</summary>
        public void AddAmbientLight(Color color)
        {
            this[0, 0] += color.r / Y0;
            this[1, 0] += color.g / Y0;
            this[2, 0] += color.b / Y0;
        }

        public void Evaluate(Vector3[] directions, Color[] results)
        {
            for (int i = 0; i < directions.Length && i < results.Length; i++)
            {
                Vector3 d = directions[i].normalized;
                float[] basis =
                {
                    Y0, Y1 * d.y, Y1 * d.z, Y1 * d.x, Y2 * d.x * d.y, Y2 * d.y * d.z,
                    Y20 * (3f * d.z * d.z - 1f), Y2 * d.x * d.z, Y22 * (d.x * d.x - d.y * d.y),
                };
                float r = 0f, g = 0f, b = 0f;
                for (int k = 0; k < 9; k++)
                {
                    r += this[0, k] * basis[k];
                    g += this[1, k] * basis[k];
                    b += this[2, k] * basis[k];
                }
                results[i] = new Color(r, g, b, 1f);
            }
        }
    }
}
