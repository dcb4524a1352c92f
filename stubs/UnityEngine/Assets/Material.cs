// Stand-in for Unity's Shader, Material and MaterialPropertyBlock: they keep names, property values and keywords; nothing is compiled or drawn.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Material and MaterialPropertyBlock setters turn each name into an id through
    /// Shader.PropertyToID. They store the value under that id in a PropertySheet dictionary, so a
    /// name and its id reach the same entry. Property ids, named shaders, global keywords and
    /// global floats live in static collections shared by the whole program. Ids and named shaders
    /// are never removed once added.
    /// </summary>
    public sealed class Shader : Object
    {
        private static int lastId;
        private static readonly ConcurrentDictionary<string, int> ids = new ConcurrentDictionary<string, int>();
        private static readonly ConcurrentDictionary<string, Shader> shaders = new ConcurrentDictionary<string, Shader>();
        private static readonly HashSet<string> globalKeywords = new HashSet<string>();
        private static readonly ConcurrentDictionary<int, float> globalFloats = new ConcurrentDictionary<int, float>();

        private Shader()
        {
        }

        /// <summary>The one shader of that name (made on first use), or null for a null or empty name.</summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : shaders.GetOrAdd(name, n => new Shader { name = n });

        /// <summary>The same id for the same name, for the life of the program.</summary>
        public static int PropertyToID(string name) => ids.GetOrAdd(name ?? "", _ => System.Threading.Interlocked.Increment(ref lastId));

        public static void EnableKeyword(string keyword)
        {
            lock (globalKeywords)
                globalKeywords.Add(keyword);
        }

        public static void DisableKeyword(string keyword)
        {
            lock (globalKeywords)
                globalKeywords.Remove(keyword);
        }

        public static bool IsKeywordEnabled(string keyword)
        {
            lock (globalKeywords)
                return globalKeywords.Contains(keyword);
        }

        public static void SetGlobalFloat(string name, float value) => globalFloats[PropertyToID(name)] = value;
    }

    /// <summary>Property values by property id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        internal void Set(int id, object value) => values[id] = value;
    }

    public class Material : Object
    {
        private readonly PropertySheet sheet = new PropertySheet();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        /// <summary>A copy of the source's shader, properties, keywords and render queue.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            foreach (KeyValuePair<int, object> p in source.sheet.values)
                sheet.values[p.Key] = p.Value is System.Array a ? a.Clone() : p.Value;
            keywords.UnionWith(source.keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void SetFloat(string name, float value) => sheet.Set(Shader.PropertyToID(name), value);
        public void SetColor(string name, Color value) => sheet.Set(Shader.PropertyToID(name), value);
        public Color GetColor(string name) => sheet.values.TryGetValue(Shader.PropertyToID(name), out object value) ? (Color)value : default;
        public void SetTexture(string name, Texture value) => sheet.Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => sheet.Set(nameID, value);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly PropertySheet sheet = new PropertySheet();

        public void Clear() => sheet.values.Clear();

        public void SetFloat(string name, float value) => sheet.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => sheet.Set(nameID, value);
        public void SetColor(string name, Color value) => sheet.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => sheet.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => sheet.Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => sheet.Set(nameID, value);
        public void SetTexture(int nameID, Texture value) => sheet.Set(nameID, value);
        public void SetFloatArray(int nameID, float[] values) => sheet.Set(nameID, (float[])values.Clone());
        public void SetVectorArray(string name, Vector4[] values) => sheet.Set(Shader.PropertyToID(name), (Vector4[])values.Clone());
        public void SetVectorArray(int nameID, Vector4[] values) => sheet.Set(nameID, (Vector4[])values.Clone());
    }
}
