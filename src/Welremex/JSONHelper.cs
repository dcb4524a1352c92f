using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Welremex.Helpers;

namespace Welremex
{
    /// <summary>
    /// JSON files and JSON in packets, through Newtonsoft.Json. Reading fills members missing from the JSON
    /// with their [DefaultValue]; writing leaves out members at their default unless the settings say
    /// otherwise. In packets a JSON value is a string (variable-length byte count, then UTF-8).
    /// </summary>
    public static class JSONHelper
    {
        static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.Populate
        };

        static readonly JsonSerializerSettings WriteSettings = new JsonSerializerSettings
        {
            DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate
        };

        static readonly JsonSerializer Reader = JsonSerializer.Create(ReadSettings);

        /// <summary>
        /// Indented, and members at their default are written too, so the file lists every option.
        /// </summary>
        public static JsonSerializerSettings DefaultSerializerPrettyPrintWriteDefaults { get; } = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DefaultValueHandling = DefaultValueHandling.Include
        };

        /// <summary>
        /// A missing or unreadable file gives a new T with its defaults (an empty collection for
        /// collections), so callers always get an object.
        /// </summary>
        public static T Deserialize<T>(string path)
        {
            return Deserialize(path, out T result) ? result : CreateDefault<T>();
        }

        /// <summary>
        /// False (and result default) when the file is missing or not valid JSON for T.
        /// </summary>
        public static bool Deserialize<T>(string path, out T result)
        {
            result = default;
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                result = JsonConvert.DeserializeObject<T>(File.ReadAllText(path), ReadSettings);
                return result != null;
            }
            catch (Exception e)
            {
                Log.WriteException("Exception reading json file " + path, e);
                return false;
            }
        }

        public static T DeserializeFromString<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, ReadSettings);
        }

        public static T DeserializeFromMemory<T>(ByteReader reader)
        {
            return DeserializeFromString<T>(reader.ReadString());
        }

        public static JToken DeserializeToToken(ByteReader reader)
        {
            return JToken.Parse(reader.ReadString());
        }

        /// <summary>
        /// Null (logged) when the file is missing or not valid JSON.
        /// </summary>
        public static JToken DeserializeToToken(string path)
        {
            try
            {
                return JToken.Parse(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Log.WriteException("Exception reading json file " + path, e);
                return null;
            }
        }

        public static T ToObject<T>(JToken token)
        {
            return token == null ? default : token.ToObject<T>(Reader);
        }

        public static void Serialize(string path, object value, JsonSerializerSettings settings = null)
        {
            IOHelper.CreateDirectoryFromFile(path);
            File.WriteAllText(path, JsonConvert.SerializeObject(value, settings ?? WriteSettings));
        }

        public static void SerializeToken(string path, JToken token)
        {
            IOHelper.CreateDirectoryFromFile(path);
            File.WriteAllText(path, token.ToString(Formatting.Indented));
        }

        public static void SerializeTokenToMemory(ByteBuilder builder, JToken token)
        {
            builder.Write(token == null ? "null" : token.ToString(Formatting.None));
        }

        static T CreateDefault<T>()
        {
            if (Reader.ContractResolver.ResolveContract(typeof(T)) is JsonObjectContract)
            {
                return DeserializeFromString<T>("{}");
            }
            return typeof(T).IsValueType || typeof(T).GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance<T>() : default;
        }
    }
}
