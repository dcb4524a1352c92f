using System;
using System.Globalization;
using UnityEngine;

namespace Welremex.Helpers
{
    public static class Helper
    {
        public static void Swap<T>(ref T a, ref T b)
        {
            T temp = a;
            a = b;
            b = temp;
        }

        /// <summary>
        /// Parses with the invariant culture; enums by name or number. Throws on bad input.
        /// </summary>
        public static T ParseAs<T>(string text)
        {
            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), text, true);
            }
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public static void SetShaderKeyword(string keyword, bool enabled)
        {
            if (enabled)
            {
                Shader.EnableKeyword(keyword);
            }
            else
            {
                Shader.DisableKeyword(keyword);
            }
        }

        /// <summary>
        /// Whether obj is parent itself or somewhere below it in the hierarchy.
        /// </summary>
        public static bool IsOrIsChild(this GameObject obj, GameObject parent)
        {
            if (obj == null || parent == null)
            {
                return false;
            }
            for (Transform t = obj.transform; t != null; t = t.parent)
            {
                if (t == parent.transform)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A full blocking collection, including objects freed by finalizers.
        /// </summary>
        public static void ForceGarbageCollect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
