/*
 * Loads and saves the local, device and common settings singletons as encrypted JSON, and also
 * reads translation files and the parameter and result dictionaries. Each Import*Settings call
 * goes through ImportSerializable, which tries the main file, then a .tmp file, then a .old file.
 * ImportFromFile decrypts the text, strips the __TYPE__ markers and deserializes it strictly. If
 * the strict read fails, it falls back to a lenient load and reports INCOMPLETE, and the caller
 * then rewrites the file through ExportSerializable. ExportSerializable writes the __TYPE__
 * markers back and keeps a recoverable copy at every step.
 */
using UnityEngine;
using System.IO;
using System;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Solvira.PatientManager.Settings;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Solvira.PatientManager {
    public class FileLoader {

        /// <summary>
        /// SUCESS means a strict load; INCOMPLETE means the lenient fallback filled the object;
        /// ERROR means no object was produced.
        /// </summary>
        public enum ImportationResult { SUCESS, ERROR, INCOMPLETE }

        /// <summary>
        /// Marks every member as required unless it says otherwise, so a key missing from an older
        /// file throws JsonSerializationException, which leads to the partial load and a rewrite
        /// with defaults.
        /// </summary>
        private class RequireObjectPropertiesContractResolver : DefaultContractResolver {
            protected override JsonObjectContract CreateObjectContract(Type objectType) {
                JsonObjectContract contract = base.CreateObjectContract(objectType);

                // If the object has no requirement or Required.Default then change its value to Required.Always
                if (contract.ItemRequired == null || contract.ItemRequired == Required.Default) {
                    contract.ItemRequired = Required.Always;
                }

                return contract;
            }
        }

        /// <summary>
        /// On export, each JSON object at every nesting level gets a leading __TYPE__ property with
        /// the short CLR type name; ImportFromFile strips these markers before deserializing.
        /// </summary>
        public class CustomGPv3Converter_ExportOnly : JsonConverter
        {
            /// <summary>
            /// Applies to every value, including the root object passed to SerializeObject.
            /// </summary>
            public override bool CanConvert(Type objectType) => true;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException("This converter is only used for export.");
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // Create a jtoken of type object
                JToken temporaryToken = JToken.FromObject(value);
                // If tokentype is object add possible type at the beginning
                if(temporaryToken.Type == JTokenType.Object)
                {
                    // Only object tokens get markers; arrays and scalars are written unchanged.
                    JObject jObject = (JObject) temporaryToken;
                    jObject = AddTypeRecursively(jObject, value.GetType());

                    jObject.WriteTo(writer);
                }
                // Newtonsoft by default
                else temporaryToken.WriteTo(writer);
            }

            /// <summary>
            /// Nested types are found as public fields named by the JSON key, and the recursion
            /// runs before AddFirst, so inner objects get their marker before the outer one.
            /// </summary>
            private JObject AddTypeRecursively(JObject jObject, Type type) {
                foreach (KeyValuePair<string, JToken> pair in jObject)
                {
                    // Object value
                    if(pair.Value is JObject subObject)
                    {
                        subObject = AddTypeRecursively(subObject, type.GetField(pair.Key).FieldType);
                    }
                }

                // Add type
                jObject.AddFirst(new JProperty("__TYPE__", type.Name));

                return jObject;
            }
        }

        /// <summary>
        /// Each read creates the folder if it is missing, so callers can write into it straight
        /// away.
        /// </summary>
        public static string SolviraLocalFolder { get { return CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Solvira/SolviraGPv3"); } }
        /// <summary>
        /// Appending "Low" to the local application data path points to its LocalLow sibling on
        /// Windows.
        /// </summary>
        private static string DefaultSolviraDataFolder { get { return CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+"Low/Solvira/SolviraData"); } }
        /// <summary>
        /// Uses the path from the local settings when one is set, so ImportLocalSettings must run
        /// before common settings are loaded for that path to take effect.
        /// </summary>
        public static string SolviraDataFolder { get { return CreateDirectory(!string.IsNullOrEmpty(LocalSettings.Singleton?.paths?.solviraData) ? LocalSettings.Singleton?.paths?.solviraData : DefaultSolviraDataFolder); } }

        /// <summary>
        /// True when a gp.lock file sits in the folder above Application.dataPath.
        /// </summary>
        public static bool IsStartedFromGPv2 { get { return File.Exists(Application.dataPath + "/../gp.lock"); } }

        /// <summary>
        /// Returns true if settings were loaded or a default was created. An INCOMPLETE load is
        /// saved back right away, so members that were missing are stored with their default
        /// values.
        /// </summary>
        public static bool ImportLocalSettings(bool createDefault = false)
        {
            LocalSettings local_settings = ImportSerializable<LocalSettings>(SolviraLocalFolder + "/local.settings", out ImportationResult resultCode);

            if(local_settings != null)
            {
                LocalSettings.Singleton = local_settings;

                if(resultCode == ImportationResult.INCOMPLETE)
                    ExportSerializable(LocalSettings.Singleton, SolviraLocalFolder + "/local.settings");

                return true;
            }

            if(createDefault)
            {
                LocalSettings.Singleton = new LocalSettings();
                ExportSerializable(LocalSettings.Singleton, SolviraLocalFolder + "/local.settings");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same load, rewrite and default flow as ImportLocalSettings, applied to devices.settings.
        /// </summary>
        public static bool ImportDeviceSettings(bool createDefault = false)
        {
            DeviceSettings device_settings = ImportSerializable<DeviceSettings>(SolviraLocalFolder + "/devices.settings", out ImportationResult resultCode);

            if(device_settings != null) {
                DeviceSettings.Singleton = device_settings;

                if(resultCode == ImportationResult.INCOMPLETE)
                    ExportSerializable(DeviceSettings.Singleton, SolviraLocalFolder + "/devices.settings");

                return true;
            }

            if(createDefault) {
                DeviceSettings.Singleton = new DeviceSettings();
                ExportSerializable(DeviceSettings.Singleton, SolviraLocalFolder + "/devices.settings");
                return true;
            }

            return false;
        }

        public static void SaveDeviceSettings()
        {
            if(DeviceSettings.Singleton != null)
                ExportSerializable(DeviceSettings.Singleton, SolviraLocalFolder + "/devices.settings");
        }

        /// <summary>
        /// Same flow as the other settings, but stored under SolviraDataFolder, which may depend on
        /// the local settings.
        /// </summary>
        public static bool ImportCommonSettings(bool createDefault = false)
        {
            CommonSettings common_settings = ImportSerializable<CommonSettings>(SolviraDataFolder + "/common.settings", out ImportationResult resultCode);

            if(common_settings != null)
            {
                CommonSettings.Singleton = common_settings;

                if(resultCode == ImportationResult.INCOMPLETE)
                    ExportSerializable(CommonSettings.Singleton, SolviraDataFolder + "/common.settings");

                return true;
            }

            if(createDefault) {
                CommonSettings.Singleton = new CommonSettings();
                ExportSerializable(CommonSettings.Singleton, SolviraDataFolder + "/common.settings");
                return true;
            }

            return false;
        }

        /// <summary>
        /// English needs no lookup table, so it returns an empty dictionary without reading any
        /// file. A file that does not start with "export default" is decrypted first. The JSON is
        /// then read from the first '{' to the end, so 'export default {"k":"v"}' becomes
        /// {"k":"v"}.
        /// </summary>
        public static Dictionary<string, string> ImportTranslationFile(string languageKey, bool encryption = true)
        {
            string path = Application.dataPath + "/../SolviraData/translations/" + languageKey + ".js";
            
            if(languageKey == "en") return new Dictionary<string, string>();
            else if(!File.Exists(path)) {
                Debug.LogError("Unable to load translation file : " + path);
                return new Dictionary<string, string>();
            }

            string dataAsJson = File.ReadAllText(path);
            if(!dataAsJson.StartsWith("export default")) dataAsJson = Encryption.Decrypt(dataAsJson);
            int index = dataAsJson.IndexOf('{');
            Dictionary<string, string> dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(dataAsJson.Substring(index, dataAsJson.Length - index));
            
            return dictionary;
        }

        /// <summary>
        /// Returns null when the file is missing; the file is decrypted unless it already looks
        /// like a JSON object.
        /// </summary>
        public static Dictionary<string, Parameter> ImportParametersFile()
        {
            return ImportDictionnary<string, Parameter>(Application.dataPath + "/../SolviraData/params.json");
        }

        public static Dictionary<string, Result> ImportResultsFile()
        {
            return ImportDictionnary<string, Result>(Application.dataPath + "/../SolviraData/results.json");
        }

        /// <summary>
        /// The order of files matters: .tmp holds a newer write that was never moved into place,
        /// and .old holds the previous version. A file recovered from either one is moved to the
        /// main path, and a failed move is ignored because the data is already loaded.
        /// </summary>
        private static T ImportSerializable<T>(string path, out ImportationResult resultCode, bool encryption = true)
        {
            if(!encryption) Debug.LogError("Encryption must be set to true before release !");

            try
            {
                T result;

                // Import file
                resultCode = ImportFromFile<T>(path, out result, encryption);
                if(resultCode != ImportationResult.ERROR)
                    return result;

                // Import tmp
                resultCode = ImportFromFile<T>(path + ".tmp", out result, encryption);
                if(resultCode != ImportationResult.ERROR)
                {
                    try{
                        if(File.Exists(path)) File.Delete(path);
                        File.Move(path + ".tmp", path);
                    }
                    catch(Exception){}

                    Debug.LogWarning("[FileLoader] File " + path + " imported from tmp file");
                    return result;
                }

                // Import old
                resultCode = ImportFromFile<T>(path + ".old", out result, encryption);
                if(resultCode != ImportationResult.ERROR)
                {
                    try{
                        if(File.Exists(path)) File.Delete(path);
                        File.Move(path + ".old", path);
                    }
                    catch(Exception){}

                    Debug.LogWarning("[FileLoader] File " + path + " imported from old file");
                    return result;
                }
            }
            catch(Exception ){ }

            Debug.LogWarning("Unabled to import file form " + path);

            resultCode = ImportationResult.ERROR;
            return default;
        }

        private static ImportationResult ImportFromFile<T>(string path, out T result, bool encryption = true) {
            if(!encryption)
                Debug.LogError("Encryption must be set to true before release !");

            string ignoredJSON_plain = "";
            result = default;

            // File not found
            if(!File.Exists(path))
                return ImportationResult.ERROR;

            try
            {
                // Decrypt
                string fileJSON = File.ReadAllText(path);
                ignoredJSON_plain = IgnoreJSONProperties(encryption ? Encryption.Decrypt(fileJSON) : fileJSON, new string[]{"__TYPE__"});
                
                // Import
                JsonSerializerSettings settings = new JsonSerializerSettings();
                // Unknown members throw too, so both extra and missing keys send the file down the
                // partial-load path.
                settings.MissingMemberHandling = MissingMemberHandling.Error;
                settings.ContractResolver = new RequireObjectPropertiesContractResolver();

                result = JsonConvert.DeserializeObject<T>(ignoredJSON_plain, settings);

                return ImportationResult.SUCESS;
            }
            // Need to load partially
            catch(JsonSerializationException jsonException)
            {
                Debug.LogError("Malformed JSON found : " + jsonException.Message);

                try
                {
                    // JsonUtility ignores missing and extra fields and leaves defaults, so this
                    // result is marked INCOMPLETE so that the caller saves a complete copy.
                    result = JsonUtility.FromJson<T>(ignoredJSON_plain);
                    return ImportationResult.INCOMPLETE;
                }
                catch(System.Exception) {
                    Debug.LogError("Unable to load a partial JSON file.");
                }
            }
            catch(Exception e)
            {
                Debug.LogException(e);
            }

            result = default;
            return ImportationResult.ERROR;
        }

        /// <summary>
        /// Steps run in this order: remove leftovers, write .tmp, rename the current file to .old,
        /// move .tmp into place, then delete .old. A stop at any step leaves a main, .tmp or .old
        /// file that ImportSerializable can recover.
        /// </summary>
        private static void ExportSerializable(object serializable, string path, bool encryption = true) {
            if(!encryption)
                Debug.LogError("Encryption must be set to true before release !");

            if(serializable == null) {
                Debug.LogError("Can't export null as " + path);
                return;
            }

            try
            {
                // Stale leftovers are removed first because File.Move fails when the target
                // already exists.
                if(File.Exists(path + ".old")) File.Delete(path + ".old");
                if(File.Exists(path + ".tmp")) File.Delete(path + ".tmp");

                string json = JsonConvert.SerializeObject(serializable, Formatting.Indented, new CustomGPv3Converter_ExportOnly());
                File.WriteAllText(path+".tmp", encryption ? Encryption.Encrypt(json) : json);

                if(File.Exists(path)) File.Move(path, path + ".old");
                if(File.Exists(path+".tmp")) File.Move(path+".tmp", path);
                if(File.Exists(path+".old")) File.Delete(path + ".old");
            }
            catch(Exception e)
            {
                Debug.LogError("Can't export file as " + path +" : " + e.Message);
            }
        }

        private static string CreateDirectory(string path)
        {
            if(!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return path;
        }

        private static Dictionary<TKey, TValue> ImportDictionnary<TKey, TValue>(string path, bool encryption = true)
        {
            if(!encryption) Debug.LogError("Encryption must be set to true before release !");
            if(!File.Exists(path)) {
                Debug.LogError("Unable to load JSON file : " + path);
                return null;
            }

            string dataAsJson = File.ReadAllText(path);
            Dictionary<TKey, TValue> dictionary = JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(encryption ? Encryption.Decrypt(dataAsJson) : dataAsJson);

            return dictionary;
        }

        /// <summary>
        /// Returns the JSON text with the listed property names removed at every object depth.
        /// </summary>
        private static string IgnoreJSONProperties(string json, string[] ignoredNames)
        {
            return IgnoreJObjectProperties(JObject.Parse(json), ignoredNames)?.ToString() ?? "";
        }
    
        /// <summary>
        /// Descends only into nested objects, not into arrays, so markers inside array elements are
        /// kept.
        /// </summary>
        private static JObject IgnoreJObjectProperties(JObject jObject, string[] ignoredNames) {
            foreach(string str in ignoredNames) jObject.Remove(str);

            foreach(KeyValuePair<string, JToken> pair in jObject)
            {
                if(pair.Value is JObject subObject) subObject = IgnoreJObjectProperties(subObject, ignoredNames);
            }

            return jObject;
        }
    }
}
