/*
 * Reads typed values, objects and arrays out of a Newtonsoft JObject by key. When the parent is
 * null, the key is missing, the token is JSON null or the conversion fails, it returns a default,
 * an empty JObject or an empty JArray instead. PropertyConfiguration and PitStopMapping are
 * immutable holders whose strings are fixed at construction.
 */
using System;
using Newtonsoft.Json.Linq;

namespace TordeRa.lmuDataPlugin
{
    public class JsonObject
    {
        public static T GetValue<T>(JObject obj, string key, T defaultValue = default(T))
        {
            var token = obj?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return defaultValue;
            }
            try
            {
                // Conversion errors are swallowed: a string token "abc" read as int returns
                // defaultValue instead of throwing.
                return token.Value<T>();
            }
            catch
            {
                return defaultValue;
            }
        }

        public static JObject GetObject(JObject obj, string key)
        {
            var token = obj?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return new JObject();
            }
            if (token.Type == JTokenType.Object)
            {
                // This is a cast, not a copy, so the caller gets the same JObject that sits inside
                // obj and edits to it change obj.
                return (JObject)token;
            }
            try
            {
                // A token that is not an object is retried as JSON text, so a string holding an
                // object's JSON is parsed and anything else yields an empty object; GetArray does
                // the same for arrays.
                return JObject.Parse(token.ToString());
            }
            catch
            {
                return new JObject();
            }
        }

        public static JArray GetArray(JObject obj, string key)
        {
            var token = obj?[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return new JArray();
            }

            if (token.Type == JTokenType.Array)
            {
                return (JArray)token;
            }

            try
            {
                return JArray.Parse(token.ToString());
            }
            catch
            {
                return new JArray();
            }
        }



    }

    public class PropertyConfiguration
    {
        public string PropertyName { get; }
        public string JsonPath { get; }
        public string MappingKey { get; }
        public string DefaultValue { get; }

        public PropertyConfiguration(string propertyName, string jsonPath = null, string mappingKey = null, string defaultValue = "No Data")
        {
            PropertyName = propertyName;
            JsonPath = jsonPath;
            MappingKey = mappingKey;
            DefaultValue = defaultValue;
        }
    }



    public class PitStopMapping
    {
        public string PropertyName { get; }
        public string Format { get; }

        public PitStopMapping(string propertyName, string format)
        {
            PropertyName = propertyName;
            Format = format;
        }
    }



}
