using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Chime.Utils
{
    /// <summary>
    /// A guest's data (the session's MetaData): string values by key, keys ignoring case. Stored in the database as
    /// a JSON object; see <see cref="SeekerDataProps"/> for the known keys.
    /// </summary>
    public class SeekerDataDictionary : Dictionary<string, string>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public SeekerDataDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// Copies the given guest data.
        /// </summary>
        public SeekerDataDictionary(IReadOnlyDictionary<string, string> seekerData) : this()
        {
            if (seekerData == null)
            {
                return;
            }

            foreach (var kv in seekerData)
            {
                this[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Reads guest data stored as a JSON object. Empty or unreadable data gives an empty dictionary.
        /// </summary>
        public SeekerDataDictionary(string json) : this()
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            try
            {
                JObject data;
                using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    data = JObject.Load(reader);
                }
                foreach (var property in data.Properties())
                {
                    this[property.Name] = ValueToString(property.Value);
                }
            }
            catch (JsonException ex)
            {
                Log.Debug($"Guest data is not a JSON object: {ex.Message}");
            }
        }

        /// <summary>
        /// The value of the key, or the empty string when it is not there.
        /// </summary>
        public string Get(string key)
        {
            return key != null && TryGetValue(key, out var value) && value != null ? value : string.Empty;
        }

        /// <summary>
        /// The value of the key converted to T (numbers and dates as written in invariant culture, bools as
        /// "true"/"false", enums by name), or default(T) when it is not there or does not convert.
        /// </summary>
        public T Get<T>(string key)
        {
            var value = Get(key);
            if (string.IsNullOrEmpty(value))
            {
                return default(T);
            }

            try
            {
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type.IsEnum)
                {
                    return (T)Enum.Parse(type, value, true);
                }

                return (T)Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// A copy of this data with the other data's values added for keys this data has no value for.
        /// </summary>
        public SeekerDataDictionary MergeWith(IReadOnlyDictionary<string, string> other)
        {
            var merged = new SeekerDataDictionary(this);
            if (other != null)
            {
                foreach (var kv in other)
                {
                    if (string.IsNullOrEmpty(merged.Get(kv.Key)))
                    {
                        merged[kv.Key] = kv.Value;
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// A copy as a plain dictionary.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            return new Dictionary<string, string>(this, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The data as a JSON object, as stored in the database.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        private static string ValueToString(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.String:
                    return (string)token;
                case JTokenType.Boolean:
                    return ((bool)token).ToString();
                case JTokenType.Date:
                    return ((DateTime)token).ToString("O", CultureInfo.InvariantCulture);
                case JTokenType.Integer:
                case JTokenType.Float:
                    return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
                default:
                    return token.ToString(Formatting.None);
            }
        }
    }
}
