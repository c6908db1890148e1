/*
 * Holds the parameter and result tables in static dictionaries that Load fills on first use from
 * the two file imports. A single lock guards them, and every public method takes it before calling
 * Load. Parameters also keep their declared Type, which GetParameterConstraint turns into a sample
 * value and SetParameter checks before storing. Getters return new dictionaries or single pairs,
 * so changes to a returned dictionary don't reach the tables. Unknown keys raise
 * InvalidParameterException, and type mismatches raise InvalidTypeException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Solvira.PatientManager
{
    /// <summary>
    /// An entry of params.json: its type name ("int", "float", "string", "bool" or "object") and
    /// its default value.
    /// </summary>
    [Serializable]
    public class Parameter
    {
        /// <summary>
        /// The type name as written in the file; TypeOf maps it to a Type and rejects any other
        /// name.
        /// </summary>
        public string type;
        /// <summary>
        /// The raw default as the JSON reader produced it; ConvertTo turns it into the declared
        /// type.
        /// </summary>
        public object @default;
    }

    /// <summary>
    /// An entry of results.json, in the same form as Parameter.
    /// </summary>
    [Serializable]
    public class Result
    {
        public string type;
        public object @default;
    }

    /// <summary>
    /// The current values of the parameters and results the patient manager knows, loaded once,
    /// lazily, from params.json and results.json and starting from their defaults. Values of type
    /// "object" are held as System.Text.Json elements, the form Communication receives and sends.
    /// </summary>
    public static class GPv3
    {
        /// <summary>
        /// One lock guards the lazy load and every read and write of the three dictionaries.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// The declared type for each parameter key; results keep no type, so only parameters can
        /// be set or constrained.
        /// </summary>
        private static Dictionary<string, Type> _parameterTypes;
        private static Dictionary<string, object> _parameters;
        private static Dictionary<string, object> _results;

        public static Dictionary<string, object> GetParameterTuples()
        {
            lock (_lock)
            {
                Load();
                // The copy is shallow, so it holds the same value objects as the table.
                return new Dictionary<string, object>(_parameters);
            }
        }

        public static Dictionary<string, object> GetResultTuples()
        {
            lock (_lock)
            {
                Load();
                return new Dictionary<string, object>(_results);
            }
        }

        public static KeyValuePair<string, object> GetParameterTuple(string key)
        {
            lock (_lock)
            {
                Load();
                if (!_parameters.TryGetValue(key, out object value))
                    throw new InvalidParameterException("Unknown parameter " + key);
                return new KeyValuePair<string, object>(key, value);
            }
        }

        public static KeyValuePair<string, object> GetResultTuple(string key)
        {
            lock (_lock)
            {
                Load();
                if (!_results.TryGetValue(key, out object value))
                    throw new InvalidParameterException("Unknown result " + key);
                return new KeyValuePair<string, object>(key, value);
            }
        }

        /// <summary>
        /// An object whose runtime type is the parameter's declared type.
        /// </summary>
        public static object GetParameterConstraint(string key)
        {
            lock (_lock)
            {
                Load();
                if (!_parameterTypes.TryGetValue(key, out Type type))
                    throw new InvalidParameterException("Unknown parameter " + key);
                // Activator.CreateInstance can't build a string, which has no parameterless
                // constructor, so an empty string stands in. Value types give their default, for
                // example 0 for int and false for bool.
                if (type == typeof(string))
                    return "";
                if (type == typeof(object))
                    return new object();
                return Activator.CreateInstance(type);
            }
        }

        public static void SetParameter<T>(string key, T value)
        {
            lock (_lock)
            {
                Load();
                if (!_parameterTypes.TryGetValue(key, out Type type))
                    throw new InvalidParameterException("Unknown parameter " + key);
                // The match must be exact, with no widening. For example, SetParameter("x", 3) on
                // a "float" parameter has T as int and throws, and an "object" parameter accepts
                // only T of object.
                if (typeof(T) != type)
                    throw new InvalidTypeException("Parameter " + key + " is " + type.Name + ", not " + typeof(T).Name);
                // The value is stored as passed, without going through ConvertTo.
                _parameters[key] = value;
            }
        }

        private static void Load()
        {
            // A non-null _parameters marks the tables as loaded, and because callers hold _lock,
            // only one thread fills them.
            if (_parameters != null)
                return;

            _parameterTypes = new Dictionary<string, Type>();
            _parameters = new Dictionary<string, object>();
            _results = new Dictionary<string, object>();

            // A null import is treated as an empty file.
            foreach (KeyValuePair<string, Parameter> pair in FileLoader.ImportParametersFile() ?? new Dictionary<string, Parameter>())
            {
                // An unknown type name throws InvalidTypeException out of Load and so out of the
                // calling method.
                _parameterTypes[pair.Key] = TypeOf(pair.Value.type);
                _parameters[pair.Key] = ConvertTo(_parameterTypes[pair.Key], pair.Value.@default);
            }

            // Result types are checked and applied through TypeOf and ConvertTo but not kept.
            foreach (KeyValuePair<string, Result> pair in FileLoader.ImportResultsFile() ?? new Dictionary<string, Result>())
                _results[pair.Key] = ConvertTo(TypeOf(pair.Value.type), pair.Value.@default);
        }

        private static Type TypeOf(string typeName)
        {
            switch (typeName)
            {
                case "int": return typeof(int);
                case "float": return typeof(float);
                case "string": return typeof(string);
                case "bool": return typeof(bool);
                case "object": return typeof(object);
                default: throw new InvalidTypeException("Unknown type " + typeName);
            }
        }

        private static object ConvertTo(Type type, object value)
        {
            // Newtonsoft writes the value as JSON text, and System.Text.Json parses it back, so
            // Deserialize<object> yields a JsonElement.
            if (type == typeof(object))
                return System.Text.Json.JsonSerializer.Deserialize<object>(JsonConvert.SerializeObject(value));
            // The invariant culture makes a string such as "1.5" parse with a dot whatever the
            // system locale. For example, a default read as long 3 becomes int 3 for "int", and a
            // value that can't convert, such as "abc" for "int", throws.
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
