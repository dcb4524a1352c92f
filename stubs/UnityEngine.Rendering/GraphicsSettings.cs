// Stand-in for Unity's GraphicsSettings: keeps the built-in shader modes that are set.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public sealed class GraphicsSettings : Object
    {
        private static readonly Dictionary<BuiltinShaderType, BuiltinShaderMode> modes = new Dictionary<BuiltinShaderType, BuiltinShaderMode>();

        private GraphicsSettings()
        {
        }

        public static void SetShaderMode(BuiltinShaderType type, BuiltinShaderMode mode)
        {
            lock (modes)
                modes[type] = mode;
        }
    }
}
