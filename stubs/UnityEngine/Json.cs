// Stands in for the game engine's JsonUtility and Resources.Load (resources are JSON files here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// The engine's field rules: public and [SerializeField] fields, not [NonSerialized] ones nor
    /// properties; nested [Serializable] types, lists and arrays. A field missing from the JSON
    /// keeps its constructed value; malformed JSON throws ArgumentException.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldContractResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            CheckAdditionalContent = true,
        };

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null)
            {
                return "";
            }
            StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
            using (JsonTextWriter writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
            {
                JsonSerializer.Create(_settings).Serialize(writer, obj);
            }
            return text.ToString();
        }

        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(json, _settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            try
            {
                JsonConvert.PopulateObject(json, objectToOverwrite, _settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        private sealed class FieldContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> members = new List<MemberInfo>();
                for (Type type = objectType; type != null && type != typeof(object); type = type.BaseType)
                {
                    // Base class fields come first.
                    members.InsertRange(0, type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(field => (field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                            && !field.IsNotSerialized && !field.IsInitOnly && IsSerializable(field.FieldType)));
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.PropertyName = member.Name;
                property.Readable = true;
                property.Writable = true;
                property.Ignored = false;
                property.Required = Required.Default;
                if (property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType))
                {
                    // A list read from JSON replaces the one in the field rather than adding to it.
                    property.ObjectCreationHandling = ObjectCreationHandling.Replace;
                }
                return property;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null)
                {
                    // No parameterless constructor: the fields start at their defaults.
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                }
                return contract;
            }

            private static bool IsSerializable(Type type)
            {
                if (type.IsArray)
                {
                    return type.GetArrayRank() == 1 && IsSerializable(type.GetElementType());
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    return IsSerializable(type.GetGenericArguments()[0]);
                }
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)
                    || (type.IsSerializable && type.Assembly != typeof(object).Assembly);
            }
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Reads dataPath/Resources/path.json, {"type": full type name, "data": {fields}}, into a
        /// new ScriptableObject of that type; null when there is no such file.
        /// </summary>
        public static Object Load(string path)
        {
            string file = Application.dataPath + "/Resources/" + path + ".json";
            if (!File.Exists(file))
            {
                return null;
            }
            JObject resource = JObject.Parse(File.ReadAllText(file));
            string typeName = (string)resource["type"];
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).First(found => found != null);
            ScriptableObject asset = ScriptableObject.CreateInstance(type);
            JsonUtility.FromJsonOverwrite(resource["data"].ToString(), asset);
            asset.name = Path.GetFileName(path);
            return asset;
        }
    }
}
