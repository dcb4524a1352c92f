/*
 * Gathers scalar helpers, color parsing and camera frustum culling. PlanesFromMatrix pulls frustum
 * planes from a world-to-clip matrix and MakePlane normalizes them. CalculateFrustumPlanes writes
 * them into native arrays, while BorrowMainCameraFrameFrustrumPlanes caches them once per frame
 * for the main camera. TestPlanesAABB checks boxes against any such set through TestPlane.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Welremex.Collections.Native;

namespace Welremex
{
    /// <summary>
    /// Numeric helpers. Lerp and InverseLerp are unclamped: values outside 0..1 extrapolate.
    /// </summary>
    public static class Math
    {
        /// <summary>
        /// Cache for BorrowMainCameraFrameFrustrumPlanes, valid for the frame stored beside it; -1
        /// matches no frame, so the first call always computes.
        /// </summary>
        static Plane[] mainCameraPlanes;
        static int mainCameraPlanesFrame = -1;

        public static float Abs(float value) => System.Math.Abs(value);

        public static float Sqrt(float value) => System.MathF.Sqrt(value);

        /// <summary>
        /// Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static int RoundToInt(float value) => (int)System.Math.Round(value);

        /// <summary>
        /// A power of two has exactly one set bit, which value &amp; (value - 1) clears: 8 &amp; 7
        /// is 0, but 6 &amp; 5 is 4. Zero and negatives give false.
        /// </summary>
        public static bool IsPowerOfTwo(int value) => value > 0 && (value & (value - 1)) == 0;

        public static int Min(int a, int b) => a < b ? a : b;

        public static int Min(int a, int b, int c) => Min(Min(a, b), c);

        public static long Min(long a, long b) => a < b ? a : b;

        /// <summary>
        /// With NaN the comparison is false and b is returned, so Min(NaN, 1) is 1 but Min(1, NaN)
        /// is NaN; the other Min and Max overloads of this form behave the same way.
        /// </summary>
        public static float Min(float a, float b) => a < b ? a : b;

        public static double Min(double a, double b) => a < b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static long Max(long a, long b) => a > b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;

        public static double Max(double a, double b) => a > b ? a : b;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * t;

        public static double Lerp(double a, double b, double t) => a + (b - a) * t;

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

        /// <summary>
        /// Where value lies from a (0) to b (1); 0 when a equals b.
        /// </summary>
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : (value - a) / (b - a);

        /// <summary>
        /// Parses "#RRGGBB" or "#RRGGBBAA" (the '#' is optional); false and opaque black otherwise.
        /// </summary>
        public static bool TryParseColor(string text, out Color32 color)
        {
            color = new Color32(0, 0, 0, 255);
            if (text == null)
            {
                return false;
            }
            // Whitespace around the text is dropped before the optional '#' is removed.
            text = text.Trim();
            if (text.StartsWith("#"))
            {
                text = text.Substring(1);
            }
            if ((text.Length != 6 && text.Length != 8)
                || !uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }
            if (text.Length == 6)
            {
                // Six digits get full alpha appended: "FF8000" becomes 0xFF8000FF, giving r 255, g
                // 128, b 0, a 255.
                value = (value << 8) | 0xFF;
            }
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }

        /// <summary>
        /// The six frustum planes (left, right, bottom, top, near, far) of a world-to-clip matrix,
        /// normals pointing inward.
        /// </summary>
        static void PlanesFromMatrix(Matrix4x4 m, System.Span<Plane> planes)
        {
            // A clip-space coordinate is inside when it lies between -w and w, so each plane is
            // the fourth row plus or minus one of the first three.
            Vector4 r0 = m.GetRow(0);
            Vector4 r1 = m.GetRow(1);
            Vector4 r2 = m.GetRow(2);
            Vector4 r3 = m.GetRow(3);
            planes[0] = MakePlane(r3 + r0);
            planes[1] = MakePlane(r3 - r0);
            planes[2] = MakePlane(r3 + r1);
            planes[3] = MakePlane(r3 - r1);
            // Using r3 + r2 as the near plane fits a depth range of -w to w, as in Unity's
            // projectionMatrix.
            planes[4] = MakePlane(r3 + r2);
            planes[5] = MakePlane(r3 - r2);
        }

        static Plane MakePlane(Vector4 p)
        {
            float length = new Vector3(p.x, p.y, p.z).magnitude;
            // Dividing by the normal's length puts distances in world units; a zero normal gives a
            // plane that every point lies in front of.
            return length > 0f ? new Plane(new Vector3(p.x, p.y, p.z) / length, p.w / length) : new Plane(Vector3.up, float.MaxValue);
        }

        /// <summary>
        /// Projection comes after view, so the view matrix is applied to a point first.
        /// </summary>
        static Matrix4x4 WorldToClip(Camera camera) => camera.projectionMatrix * camera.worldToCameraMatrix;

        public static void CalculateFrustumPlanes(UnsafeNativeArray<Plane, UnsafePersistentAllocator> planes, Matrix4x4 worldToClip)
        {
            // Six planes are built on the stack and then copied, so planes must hold at least six
            // entries.
            System.Span<Plane> temp = stackalloc Plane[6];
            PlanesFromMatrix(worldToClip, temp);
            for (int i = 0; i < 6; i++)
            {
                planes[i] = temp[i];
            }
        }

        public static void CalculateFrustumPlanes(UnsafeNativeArray<Plane, UnsafePersistentAllocator> planes, Camera camera)
        {
            CalculateFrustumPlanes(planes, WorldToClip(camera));
        }

        /// <summary>
        /// Planes of the main camera; without one, planes that let everything through.
        /// </summary>
        public static void CalculateFrustumPlanes(UnsafeNativeArray<Plane, UnsafePersistentAllocator> planes)
        {
            Camera camera = Camera.main;
            if (camera != null)
            {
                CalculateFrustumPlanes(planes, camera);
                return;
            }
            for (int i = 0; i < 6; i++)
            {
                planes[i] = new Plane(Vector3.up, float.MaxValue);
            }
        }

        /// <summary>
        /// The main camera's planes, computed once per frame into a shared array that callers
        /// must not keep or change; null when there is no main camera.
        /// </summary>
        public static Plane[] BorrowMainCameraFrameFrustrumPlanes()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return null;
            }
            // Recomputed only on the first call of each frame; camera changes later in the same
            // frame are not seen until the next one.
            if (mainCameraPlanes == null || mainCameraPlanesFrame != UnityEngine.Time.frameCount)
            {
                mainCameraPlanes ??= new Plane[6];
                PlanesFromMatrix(WorldToClip(camera), mainCameraPlanes);
                mainCameraPlanesFrame = UnityEngine.Time.frameCount;
            }
            return mainCameraPlanes;
        }

        /// <summary>
        /// False only when the box lies wholly behind one plane (its most inward corner is outside).
        /// </summary>
        static bool TestPlane(Plane plane, float3 min, float3 max)
        {
            Vector3 n = plane.normal;
            // Picks the corner farthest along the normal; if even that corner is behind the plane,
            // the whole box is. Example: for the plane x = 5 facing +x and a box from x 0 to 3,
            // the corner is at x 3, the distance is -2, and the result is false.
            Vector3 corner = new Vector3(n.x >= 0f ? max.x : min.x, n.y >= 0f ? max.y : min.y, n.z >= 0f ? max.z : min.z);
            // A box that crosses a plane counts as inside, so some boxes outside the frustum near
            // its edges still pass.
            return plane.GetDistanceToPoint(corner) >= 0f;
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            float3 min = bounds.min;
            float3 max = bounds.max;
            // An empty plane array lets every box through.
            for (int i = 0; i < planes.Length; i++)
            {
                if (!TestPlane(planes[i], min, max))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool TestPlanesAABB(UnsafeNativeArray<Plane, UnsafePersistentAllocator> planes, float3 min, float3 max)
        {
            for (int i = 0; i < planes.Length; i++)
            {
                if (!TestPlane(planes[i], min, max))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool TestPlanesAABB(NativeArray<Plane> planes, float3 min, float3 max)
        {
            for (int i = 0; i < planes.Length; i++)
            {
                if (!TestPlane(planes[i], min, max))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
