using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Chime.Utils.ConsoleTables;
using log4net;

namespace Chime.Settings
{
    /// <summary>
    /// Reads settings.xml into <see cref="ChimeSettings"/> and writes it back. The file has one element per section
    /// of ChimeSettings and one child element per setting, named like the properties:
    /// &lt;ChimeSettings&gt;&lt;Smtp&gt;&lt;SmtpServer&gt;mail.example.com&lt;/SmtpServer&gt;...&lt;/Smtp&gt;...&lt;/ChimeSettings&gt;.
    /// Missing elements keep their defaults; lists hold one &lt;Item&gt; per value; passwords are stored encrypted.
    /// </summary>
    public static class XmlConfigurationManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly object SyncRoot = new object();
        private const string RootName = "ChimeSettings";
        private const string ItemName = "Item";
        /// <summary>
        /// Shown in place of secret values in AsTable.
        /// </summary>
        private const string Hidden = "********";

        /// <summary>
        /// Full path of the settings file last loaded (or saved).
        /// </summary>
        public static string ConfigFile { get; private set; }

        /// <summary>
        /// Loads the settings file into <see cref="ChimeSettings"/>; settings it does not hold get their defaults.
        /// A missing file leaves every setting at its default. May be called again to reload.
        /// </summary>
        public static void Initialize(string path)
        {
            // An empty path also throws ArgumentNullException.
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            lock (SyncRoot)
            {
                ConfigFile = Path.GetFullPath(path);
                // Reset comes first so that a setting removed from the file goes back to its
                // default on reload instead of keeping the old value.
                ChimeSettings.Reset();

                if (File.Exists(ConfigFile))
                {
                    XElement root;
                    try
                    {
                        // Only malformed XML is logged before rethrowing. Settings are then left
                        // at the defaults from Reset.
                        root = XDocument.Load(ConfigFile).Root;
                    }
                    catch (XmlException ex)
                    {
                        Log.Error($"Settings file {ConfigFile} is not valid XML", ex);
                        throw;
                    }

                    // Each section is matched by name, ignoring case. A section absent from the
                    // file keeps its defaults.
                    foreach (var section in Sections())
                    {
                        var element = FindChild(root, section.Name);
                        if (element != null)
                        {
                            ReadObject(element, section.GetValue(null), section.Name);
                        }
                    }

                    Log.Info($"Loaded settings from {ConfigFile}");
                }
                else
                {
                    Log.Warn($"Settings file {ConfigFile} not found, using the default settings");
                }

                // Runs even without a file, so the Bot Framework clients always get the configured
                // or default addresses.
                ChimeSettings.WebServer.ApplyBotFrameworkAddresses();
            }

            // Raised after the lock is released, once every section is loaded.
            ChimeSettings.OnSettingsChanged();
        }

        /// <summary>
        /// The settings as a table (secrets hidden), for the log.
        /// </summary>
        public static ConsoleTable AsTable()
        {
            var table = new ConsoleTable("Setting", "Value");
            lock (SyncRoot)
            {
                foreach (var section in Sections())
                {
                    AddRows(table, section.Name, section.GetValue(null));
                }
            }

            return table;
        }

        /// <summary>
        /// Writes <see cref="ChimeSettings"/> to <see cref="ConfigFile"/> (./settings.xml when none was loaded).
        /// </summary>
        internal static void Save()
        {
            lock (SyncRoot)
            {
                var file = ConfigFile ?? Path.GetFullPath("settings.xml");
                var root = new XElement(RootName);
                foreach (var section in Sections())
                {
                    root.Add(WriteObject(section.Name, section.GetValue(null)));
                }

                // Writes to a temporary file first, so a failed write leaves the existing settings
                // file untouched.
                var temp = file + ".tmp";
                var writerSettings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
                using (var writer = XmlWriter.Create(temp, writerSettings))
                {
                    new XDocument(root).Save(writer);
                }

                File.Copy(temp, file, true);
                File.Delete(temp);
                // Later saves use this path.
                ConfigFile = file;
                Log.Info($"Saved settings to {file}");
            }
        }

        private static IEnumerable<PropertyInfo> Sections()
        {
            // A section is any public static property of ChimeSettings whose type is a class other
            // than string or a collection.
            return typeof(ChimeSettings).GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => IsNested(p.PropertyType));
        }

        /// <summary>
        /// The stored settings of a section: public read/write properties not marked [XmlIgnore].
        /// </summary>
        private static IEnumerable<PropertyInfo> Stored(Type type)
        {
            // Indexers are skipped because GetValue without arguments would throw on them.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Where(p => p.GetCustomAttribute<XmlIgnoreAttribute>() == null);
        }

        private static string ElementName(PropertyInfo property)
        {
            var attribute = property.GetCustomAttribute<XmlElementAttribute>();
            // An XmlElement name overrides the property name, so a renamed property can keep its
            // element name in existing files.
            return string.IsNullOrEmpty(attribute?.ElementName) ? property.Name : attribute.ElementName;
        }

        private static bool IsNested(Type type)
        {
            return type.IsClass && type != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(type);
        }

        private static bool IsList(Type type)
        {
            return type == typeof(List<string>);
        }

        private static XElement FindChild(XElement parent, string name)
        {
            // Case-insensitive, so hand-edited files may differ in case. Only the first of several
            // matching elements is read.
            return parent?.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void ReadObject(XElement element, object target, string path)
        {
            foreach (var property in Stored(target.GetType()))
            {
                var name = ElementName(property);
                var child = FindChild(element, name);
                if (child == null)
                {
                    // An absent element keeps the value from Reset.
                    continue;
                }

                var type = property.PropertyType;
                // Format, overflow and argument errors (for example "abc" for an int, or an
                // unknown enum name) log a warning and keep the current value. Other exceptions
                // propagate.
                try
                {
                    if (IsList(type))
                    {
                        property.SetValue(target, ReadList(child));
                    }
                    else if (IsNested(type))
                    {
                        // Fills the existing object in place, so its defaults survive for children
                        // the file lacks. An instance is created only when the property is null.
                        var nested = property.GetValue(target) ?? Activator.CreateInstance(type);
                        ReadObject(child, nested, path + "." + name);
                        property.SetValue(target, nested);
                    }
                    else
                    {
                        property.SetValue(target, Parse(child.Value, type));
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException)
                {
                    Log.Warn($"Invalid value \"{child.Value}\" for setting {path}.{name}, using {property.GetValue(target)}: {ex.Message}");
                }
            }
        }

        private static List<string> ReadList(XElement element)
        {
            // Accepts two forms: Item children, as Save writes them, or one text split on commas
            // and semicolons. For example, "a, b;c" gives a, b and c. Blank entries are dropped.
            if (element.HasElements)
            {
                return element.Elements().Select(e => e.Value.Trim()).Where(v => v.Length > 0).ToList();
            }

            return element.Value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        private static object Parse(string text, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                // Blank text for a nullable type reads as null.
                return string.IsNullOrWhiteSpace(text) ? null : Parse(text, underlying);
            }

            if (type == typeof(string))
            {
                // Strings are kept untrimmed, unlike every other type.
                return text;
            }

            text = text.Trim();
            if (type == typeof(bool))
            {
                // true and false match in any case. XmlConvert also accepts 1 and 0. Any other
                // text throws FormatException.
                return bool.TryParse(text, out var flag) ? flag : XmlConvert.ToBoolean(text);
            }

            if (type.IsEnum)
            {
                // Names match ignoring case. A number also parses, even one that no member has.
                return Enum.Parse(type, text, true);
            }

            if (type == typeof(TimeSpan))
            {
                // For example, "00:05:00" is five minutes.
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }

            // Uses the invariant culture, so "1.5" reads the same whatever the machine's locale.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static XElement WriteObject(string name, object value)
        {
            var element = new XElement(name);
            if (value == null)
            {
                return element;
            }

            foreach (var property in Stored(value.GetType()))
            {
                var propertyValue = property.GetValue(value);
                var childName = ElementName(property);
                if (propertyValue == null)
                {
                    // left out: reads back as the default
                    continue;
                }

                if (IsList(property.PropertyType))
                {
                    // One Item per value, the form ReadList reads first.
                    element.Add(new XElement(childName, ((List<string>)propertyValue).Select(v => new XElement(ItemName, v))));
                }
                else if (IsNested(property.PropertyType))
                {
                    element.Add(WriteObject(childName, propertyValue));
                }
                else
                {
                    element.Add(new XElement(childName, Format(propertyValue)));
                }
            }

            return element;
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool flag:
                    // Lower case, as XML booleans are written. Parse reads it back.
                    return flag ? "true" : "false";
                case TimeSpan span:
                    // The constant format, for example 00:05:00, which TimeSpan.Parse reads back.
                    return span.ToString("c", CultureInfo.InvariantCulture);
                case double number:
                    // R round-trips a double exactly.
                    return number.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        private static void AddRows(ConsoleTable table, string path, object value)
        {
            if (value == null)
            {
                return;
            }

            foreach (var property in Stored(value.GetType()))
            {
                var name = path + "." + property.Name;
                var propertyValue = property.GetValue(value);
                if (IsList(property.PropertyType))
                {
                    // List values are joined as they are and are not masked.
                    table.AddRow(name, string.Join(", ", (List<string>)propertyValue ?? new List<string>()));
                }
                else if (IsNested(property.PropertyType))
                {
                    AddRows(table, name, propertyValue);
                }
                else
                {
                    // Secrecy is judged by the property name, not the element name.
                    table.AddRow(name, Display(property.Name, propertyValue));
                }
            }
        }

        private static string Display(string name, object value)
        {
            var text = value == null ? string.Empty : Format(value);
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // Only the password is masked, so server and database stay visible. A string that
            // cannot be parsed is hidden whole.
            if (name == nameof(DBSection.ConnectionString))
            {
                try
                {
                    var builder = new SqlConnectionStringBuilder(text);
                    if (!string.IsNullOrEmpty(builder.Password))
                    {
                        builder.Password = Hidden;
                    }

                    return builder.ToString();
                }
                catch (ArgumentException)
                {
                    return Hidden;
                }
            }

            // For example, SmtpPassword and BotValidationKey are masked. Empty values return
            // earlier and show as empty.
            var isSecret = name.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0
                           || name.IndexOf("Secret", StringComparison.OrdinalIgnoreCase) >= 0
                           || name.EndsWith("Key", StringComparison.OrdinalIgnoreCase);
            return isSecret ? Hidden : text;
        }
    }
}
