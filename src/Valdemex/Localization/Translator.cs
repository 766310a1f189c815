using System.Collections.Generic;
using System.Globalization;
using Valdemex.Utils;

namespace Valdemex.Localization
{
    /// <summary>
    /// The texts of one language, read from the language file: a [Language] section a language,
    /// with one id=text line a StringId.
    /// </summary>
    public static class Translator
    {
        private static IDictionary<string, string> texts = new Dictionary<string, string>();

        /// <summary>
        /// Keeps the texts of language. False when the file can't be read or lacks the language;
        /// the texts loaded before stay then.
        /// </summary>
        public static bool Load(string path, string language)
        {
            IniFile file = new IniFile(path);
            IDictionary<string, string> section = file.Load() ? file.GetSection(language) : null;
            if (section == null)
            {
                return false;
            }
            texts = section;
            return true;
        }

        /// <summary>
        /// The text of a StringId, or "" for an id the language doesn't have.
        /// </summary>
        public static string GetText(int id)
        {
            string text;
            return texts.TryGetValue(id.ToString(CultureInfo.InvariantCulture), out text) ? text : "";
        }

        public static string GetTextWithArgs(int id, params object[] args)
        {
            return string.Format(GetText(id), args);
        }
    }
}
