using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Valdemex.Utils
{
    /// <summary>
    /// Plain INI file: [SECTION] lines, key=value lines, ';' comments and blank lines. Section and
    /// key names are matched without regard to case.
    /// </summary>
    public class IniFile
    {
        private readonly string path;
        private readonly Dictionary<string, Dictionary<string, string>> sections =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Reads the file. False when it can't be read.
        /// </summary>
        public bool Load()
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch (Exception)
            {
                return false;
            }

            sections.Clear();
            Dictionary<string, string> section = null;
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out section))
                    {
                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[name] = section;
                    }
                    continue;
                }
                int equals = line.IndexOf('=');
                if (section != null && equals > 0)
                {
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            return true;
        }

        /// <summary>
        /// The value of key in section, or defaultValue when either is missing. The result is cast
        /// by the caller to string, int, double or bool.
        /// </summary>
        public IniValue GetValue(string section, string key, string defaultValue)
        {
            Dictionary<string, string> keys;
            string value;
            if (sections.TryGetValue(section, out keys) && keys.TryGetValue(key, out value))
            {
                return new IniValue(value);
            }
            return new IniValue(defaultValue);
        }

        /// <summary>
        /// Every key and value of a section, or null when the file has no such section.
        /// </summary>
        public IDictionary<string, string> GetSection(string section)
        {
            Dictionary<string, string> keys;
            return sections.TryGetValue(section, out keys) ? keys : null;
        }
    }

    /// <summary>
    /// The text of an INI value; the explicit conversions parse it as the caller asks.
    /// </summary>
    public struct IniValue
    {
        private readonly string text;

        public IniValue(string text)
        {
            this.text = text;
        }

        public static explicit operator string(IniValue value)
        {
            return value.text;
        }

        public static explicit operator int(IniValue value)
        {
            return int.Parse(value.text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static explicit operator double(IniValue value)
        {
            return double.Parse(value.text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "1" and "true" give true, "0" and "false" give false, in any case; other text throws.
        /// </summary>
        public static explicit operator bool(IniValue value)
        {
            string text = value.text.ToLowerInvariant();
            if (text == "1" || text == "true")
            {
                return true;
            }
            if (text == "0" || text == "false")
            {
                return false;
            }
            throw new FormatException("Not a boolean: " + value.text);
        }
    }
}
