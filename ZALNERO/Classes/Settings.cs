/*
 * Stores configuration as a tree of case-insensitive dictionaries. Each section maps child section
 * names to nested dictionaries and keeps its own name-value pairs under the reserved SETTINGS_KEY
 * entry. The root dictionary acts as the unnamed section. Paths use "/" between names, and
 * GetSectionRoot resolves them from the last name back to the root. The typed getters and setters
 * all go through the string ones, storing numbers and bools as text and bytes as Base64. Export
 * writes INI-like text with a "[path]" header per section and name=value lines. Append and Import
 * parse that text back, which is also how copies are made.
 */
using ZALNERO.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZALNERO.Classes
{
    public class Settings : ISettings, ITransfer
    {
        /// <summary>
        /// Separates the names in a section path. A leading delimiter is accepted, so "/ONE/TWO"
        /// and "ONE/TWO" resolve to the same section.
        /// </summary>
        public const string SECTION_DELIMITER = "/";
        /// <summary>
        /// Export always writes CRLF, while StreamReader.ReadLine on import also accepts LF or CR
        /// alone.
        /// </summary>
        public const string LINE_ENDING = "\r\n";

        /// <summary>
        /// Shared by every dictionary in the tree, so section and value names match regardless of
        /// case; for example, "Server" and "SERVER" are one key.
        /// </summary>
        private static readonly StringComparer _comparer = StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Splits the path at the last delimiter, resolves the parent recursively and looks up the
        /// last name in it. For "/ONE/TWO", the parent "/ONE" splits into "" (the root) and "ONE",
        /// and then "TWO" is read from ONE. Returns null when any step is missing or names a value
        /// that is not a dictionary.
        /// </summary>
        private Dictionary<string, object> GetSectionRoot(string section)
        {
            if (string.IsNullOrEmpty(section))
            {
    return _sections;
            }

            string valueName = section;
                Dictionary<string, object> parentElement = _sections;
            if (section.Contains(SECTION_DELIMITER))
            {
                //...We're getting a path like "/ONE/TWO/THREE"...
                int pos = section.LastIndexOf(SECTION_DELIMITER);
                string rootPath = section.Remove(pos);
                valueName = section.Substring(pos+1);
                parentElement = GetSectionRoot(rootPath);
                if (parentElement == null)
                {
                return null;
                }
            }

            object value = null;
            parentElement.TryGetValue(valueName, out value);
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Writes a "[section]" header and the section's own name=value lines. It then recurses
        /// into each child, writing a blank line before each one. The section must exist.
        /// </summary>
        void ISettings.ExportSettings(string section, Stream value)
        {
            Dictionary<string, object> root = GetSectionRoot(section);
            object settingContainerObj = null;
            root.TryGetValue(SETTINGS_KEY, out settingContainerObj);
            Dictionary<string, object> settingContainer = settingContainerObj as Dictionary<string, object>;

            // Exporting the root gives the header "[]", which AppendSettings reads back as the
            // empty root section.
            string writeLine = string.Format("[{0}]{1}", section, LINE_ENDING);
            byte[] writeLineBytes = UTF8Encoding.UTF8.GetBytes(writeLine);
            value.Write(writeLineBytes, 0, writeLineBytes.Length);

            if (settingContainer != null)
            {
                foreach (string name in settingContainer.Keys)
                {
                    object tempVal = null;
                    settingContainer.TryGetValue(name, out tempVal);
                    // Null values are skipped, so they do not survive an export and import. Other
                    // values are written through their ToString.
                    if (tempVal != null)
                    {
                        writeLine = string.Format("{0}{1}{2}{3}", name, NAME_VALUE_SEP, tempVal, LINE_ENDING);
                        writeLineBytes = UTF8Encoding.UTF8.GetBytes(writeLine);
                        value.Write(writeLineBytes, 0, writeLineBytes.Length);
                    }
                }
            }

            foreach (string name in root.Keys)
            {
                // The settings entry is itself a dictionary. It must be skipped here or it would
                // be exported as a child section.
                if (name != SETTINGS_KEY)
                { 
                    object tempVal = null;
                    root.TryGetValue(name, out tempVal);
                    if (tempVal is Dictionary<string, object>)
                    {
                        writeLineBytes = UTF8Encoding.UTF8.GetBytes(LINE_ENDING);
                        value.Write(writeLineBytes, 0, writeLineBytes.Length);
                        // Child paths grow from the parent's path: "" + "/" + "ONE" gives "/ONE",
                        // and "/ONE" + "/" + "TWO" gives "/ONE/TWO".
                        string subSection = section + SECTION_DELIMITER + name;
                        (this as ISettings).ExportSettings(subSection, value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the child section names of the given section, or null when the section does not
        /// exist. The empty path always refers to the root.
        /// </summary>
        IEnumerator<string> ISettings.GetSectionNames(string section)
        {
            if (string.IsNullOrEmpty(section))
            {
                List<string> ret = new List<string>();
                // SETTINGS_KEY is filtered at the root and for other sections, so only child
                // section names are returned.
                foreach (string name in _sections.Keys)
                {
                    if (name != SETTINGS_KEY)
                    {
                        ret.Add(name);
                    }
                }
                return ret.GetEnumerator();
            }

            Dictionary<string, object> root = GetSectionRoot(section);

        if (root != null)
        {
                List<string> ret = new List<string>();
                foreach (string name in root.Keys)
                {
                    if (name != SETTINGS_KEY)
                    {
                        ret.Add(name);
                    }
                }
                return ret.GetEnumerator();
            }

            return null;
        }

        /// <summary>
        /// Missing, empty or unparsable values give false. bool.TryParse accepts "True" or "false"
        /// in any case, which matches what SetSettingAsBool writes.
        /// </summary>
        bool ISettings.GetSettingAsBool(string section, string name)
        {
            string value = (this as ISettings).GetSettingAsString(section, name);
            bool ret = false;
            if (!string.IsNullOrEmpty(value))
            {
                bool.TryParse(value, out ret);
            }

            return ret;
        }

        /// <summary>
        /// Missing or empty values give null. A stored string that is not valid Base64 makes
        /// Convert.FromBase64String throw a FormatException.
        /// </summary>
        byte[] ISettings.GetSettingAsBytes(string section, string name)
        {
            string value = (this as ISettings).GetSettingAsString(section, name);

            byte[] ret = null;
            if (!string.IsNullOrEmpty(value))
            {
                ret = Convert.FromBase64String(value);
            }

            return ret;
        }

        /// <summary>
        /// Missing or unparsable values give 0. TryParse also yields 0 on overflow, so "3000000000"
        /// reads as 0.
        /// </summary>
        int ISettings.GetSettingAsInt32(string section, string name)
        {
            string value = (this as ISettings).GetSettingAsString(section, name);
            int ret = 0;
            if (!string.IsNullOrEmpty(value))
            {
                int.TryParse(value, out ret);
            }

            return ret;
        }

        /// <summary>
        /// Follows the same rules as the Int32 reader, within the range of long.
        /// </summary>
        long ISettings.GetSettingAsInt64(string section, string name)
        {
            string value = (this as ISettings).GetSettingAsString(section, name);
            long ret = 0;
            if (!string.IsNullOrEmpty(value))
            {
                long.TryParse(value, out ret);
            }

    return ret;
        }

        /// <summary>
        /// Returns string.Empty when the section, its settings dictionary or the name is missing,
        /// and also when the stored value is null.
        /// </summary>
        string ISettings.GetSettingAsString(string section, string name)
        {
            string ret = string.Empty;
            Dictionary<string, object> root = GetSectionRoot(section);
            if (root != null)
            {
                object settingSectionObj = null;
                root.TryGetValue(SETTINGS_KEY, out settingSectionObj);
                Dictionary<string, object> settingSection = settingSectionObj as Dictionary<string, object>;
                if (settingSection != null)
                {
                    object value = null;
                    settingSection.TryGetValue(name, out value);
                    if (value != null)
                    {
                        ret = value as string;
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Unlike GetSectionNames, a missing section gives an empty enumerator rather than null.
        /// </summary>
        IEnumerator<string> ISettings.GetValueNames(string section)
        {
            List<string> names = new List<string>();
            Dictionary<string, object> root = GetSectionRoot(section);
            if (root != null)
            {
                object settingSectionObj = null;
                root.TryGetValue(SETTINGS_KEY, out settingSectionObj);
                Dictionary<string, object> settingSection = settingSectionObj as Dictionary<string, object>;
                if (settingSection != null)
                {
                    foreach(string name in settingSection.Keys)
                    {
                        names.Add(name);
                    }
                }
            }
            return names.GetEnumerator();
        }

        /// <summary>
        /// Writes the Base64-decoded bytes at the stream's current position. Returns false when the
        /// name is absent or its stored text is empty; this includes an empty byte array saved
        /// through SetSettingAsBytes.
        /// </summary>
        bool ISettings.LoadSettingIntoStream(string section, string name, Stream value)
        {
            if ((this as ISettings).SettingExists(section, name))
            {
                byte[] valBuf = (this as ISettings).GetSettingAsBytes(section, name);
                if (valBuf != null)
                {
                    value.Write(valBuf, 0, valBuf.Length);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The empty path always exists because it names the root dictionary.
        /// </summary>
        bool ISettings.SectionExists(string section)
        {
            if (string.IsNullOrEmpty(section))
            {
                return true;
            }

            Dictionary<string, object> ret = GetSectionRoot(section);
            return ret != null;
        }

        /// <summary>
        /// Stored as "True" or "False" by bool.ToString, which GetSettingAsBool parses back.
        /// </summary>
        void ISettings.SetSettingAsBool(string section, string name, bool value)
        {
            (this as ISettings).SetSettingAsString(section, name, value.ToString());
        }

        /// <summary>
        /// Bytes are stored as Base64 text, which keeps them on a single name=value line in
        /// exported text.
        /// </summary>
        void ISettings.SetSettingAsBytes(string section, string name, byte[] value)
        {
            string strVal = Convert.ToBase64String(value);
            (this as ISettings).SetSettingAsString(section, name, strVal);
        }

        void ISettings.SetSettingAsInt32(string section, string name, Int32 value)
        {
            (this as ISettings).SetSettingAsString(section, name, value.ToString());
        }

        void ISettings.SetSettingAsInt64(string section, string name, Int64 value)
        {
            (this as ISettings).SetSettingAsString(section, name, value.ToString());
        }

        /// <summary>
        /// Joins names[0] through names[lastElementIndex] with the delimiter and no leading slash.
        /// For example, ["ONE","TWO","THREE"] with index 1 gives "ONE/TWO".
        /// </summary>
        private string BuildSectionPath(string[] names, int lastElementIndex)
        {
            if (lastElementIndex == 0)
            {
                return names[0];
            }

            string retVal = names[0];
            for (int ix = 1; ix <= lastElementIndex; ix++)
            {
                retVal = retVal + SECTION_DELIMITER + names[ix];
            }

            return retVal;
        }

        /// <summary>
        /// Creates any missing sections along the path, then adds or replaces the value in the
        /// target section's settings dictionary.
        /// </summary>
        void ISettings.SetSettingAsString(string section, string name, string value)
        {
            Dictionary<string, object> settingRoot = null;
            // The root keeps its own values under SETTINGS_KEY in _sections, created on first use.
            // The indexer keeps the casing of a name that is already stored.
            if (string.IsNullOrEmpty(section))
            {
                Dictionary<string, object> settings = null;
                if (!_sections.ContainsKey(SETTINGS_KEY))
                {
                    settings = new Dictionary<string, object>(_comparer);
                    _sections.Add(SETTINGS_KEY, settings);
                }
                else
                {
                    object settingVal = null;
                    _sections.TryGetValue(SETTINGS_KEY, out settingVal);
                    settings = settingVal as Dictionary<string, object>;
                }

                settings[name] = value;
                return;
            }
            if (!(this as ISettings).SectionExists(section))
            {
                // Start at the base of the dictionary. Note that if the first element is missing, we're actually
                // creating a section that starts from _sections, thus the element added is the first element
                // in the "section" dictionary.
                // Create the complete dictionary tree that we need.
                string[] parts = section.Split(new string[] { SECTION_DELIMITER }, StringSplitOptions.RemoveEmptyEntries);
                // When the first name is new, the whole chain is built here. Each parent also
                // receives an empty settings dictionary, and the last section gets its own further
                // below.
                Dictionary<string, object> parentSection = null;
                if (!_sections.ContainsKey(parts[0]))
                {
                    parentSection = new Dictionary<string, object>(_comparer);
                    _sections.Add(parts[0], parentSection);
                    for (int ix = 1; ix < parts.Length; ix++)
                    {
                        Dictionary<string, object> newSection = new Dictionary<string, object>(_comparer);

                        Dictionary<string, object> settings = new Dictionary<string, object>(_comparer);

                        parentSection.Add(parts[ix], newSection);
                        parentSection.Add(SETTINGS_KEY, settings);
                        parentSection = newSection;
                    }

                    settingRoot = parentSection;
                }
                else
                {
                    // We're trying to create a subsection of /ONE/TWO/THREE
                    settingRoot = GetSectionRoot(parts[0]);
                    // Walks down from the first name until a prefix is missing, then steps back to
                    // the deepest section that exists. For "ONE/TWO/THREE" with only ONE present,
                    // "ONE/TWO" resolves to null, so settingRoot becomes ONE and ix stays 1.
                    int ix = 1;
                    for(;ix < parts.Length; ix++)
                    {
                        settingRoot = GetSectionRoot(BuildSectionPath(parts, ix));
                        if (settingRoot == null)
                        {
                            settingRoot = GetSectionRoot(BuildSectionPath(parts, ix-1));
                            break;
                        }
                    }

                    // Add the new parts of the available dictionary tree
                    for (int jx = ix; jx < parts.Length; jx++)
                    {
                        // In that trace, this loop creates TWO under ONE and THREE under TWO.
                        // These new sections have no settings dictionary until a value is set in
                        // one of them.
                        Dictionary<string, object> newSection = new Dictionary<string, object>(_comparer);
                        settingRoot.Add(parts[jx], newSection);
                        settingRoot = newSection;
                    }
                }
            }
            else
            {
                settingRoot = GetSectionRoot(section);
            }

            if (settingRoot != null)
        {
                Dictionary<string, object> settingSection = null;
                object settingSectionObj = null;
                settingRoot.TryGetValue(SETTINGS_KEY, out settingSectionObj);
                settingSection = settingSectionObj as Dictionary<string, object>;
                if (settingSection == null)
                {
                    settingSection = new Dictionary<string, object>(_comparer);
                    settingRoot.Add(SETTINGS_KEY, settingSection);
                }

                // Removing and re-adding, rather than indexing, also updates the key's casing:
                // after setting "Port" and then "PORT", the key is stored as "PORT".
                if (settingSection.ContainsKey(name))
                {
                    settingSection.Remove(name);
                }
                settingSection.Add(name, value);
            }
        }

        /// <summary>
        /// The buffer is sized to the stream's full Length, so the stream must support Length. The
        /// bytes are then stored as Base64.
        /// </summary>
        void ISettings.SetSettingFromStream(string section, string name, Stream value)
        {
            byte[] buffer = new byte[value.Length];
            value.Read(buffer, 0, (int)value.Length);
            (this as ISettings).SetSettingAsBytes(section, name, buffer);
        }

        /// <summary>
        /// Returns true even when the stored value is null or empty.
        /// </summary>
        bool ISettings.SettingExists(string section, string name)
        {
            bool hasName = false;

            Dictionary<string, object> root = GetSectionRoot(section);
            if (root != null)
            {
                object settingSectionObj = null;
                root.TryGetValue(SETTINGS_KEY, out settingSectionObj);
                Dictionary<string, object> settingSection = settingSectionObj as Dictionary<string, object>;
                if (settingSection != null)
                {
                    hasName = settingSection.ContainsKey(name);
                }
            }

            return hasName;
        }

        /// <summary>
        /// Clears every section first; a null stream leaves the settings empty.
        /// </summary>
        void ISettings.ImportSettings(Stream value)
        {
            //...Import transforms the current settings into the new settings...
            _sections.Clear();
            
            if (value!= null)
            {
                (this as ISettings).AppendSettings(value);
            }
        }

        /// <summary>
        /// Lines before the first header go to the root, and each later header switches the current
        /// section. Existing names are overwritten while other settings remain. Disposing the
        /// reader also closes the caller's stream.
        /// </summary>
        void ISettings.AppendSettings(Stream value)
        {
            using (StreamReader sr = new StreamReader(value, Encoding.UTF8, false))
            {
                string currentSection = string.Empty;
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // A header such as "[/ONE/TWO]" becomes the path "/ONE/TWO", and "[]"
                        // becomes the root.
                        if (line.StartsWith("[") && line.Trim().EndsWith("]"))
                        {
                            // Section Info
                            currentSection = line.Substring(1, line.Length - 2);
                        }
                        else
                        {
                            // Name, Value Pair
                            string[] tokens = line.Split("=".ToCharArray(), 2);
                            // Splits at the first "=", so "a=b=c" sets a to "b=c". Lines without
                            // "=" are ignored, and names are not trimmed.
                            if (tokens != null && tokens.Length == 2)
                            {
                                string name = tokens[0];
                                string transformedValue = tokens[1];
                                (this as ISettings).SetSettingAsString(currentSection, name, transformedValue);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reserved key under which each section dictionary holds its name-value dictionary. Every
        /// listing of child names skips it.
        /// </summary>
        const string SETTINGS_KEY = @"SETTINGS{BCEDC7EF-3F48-41C4-B5B9-7D073C885A4B}";
        const string NAME_VALUE_SEP = "=";

        /// <summary>
        /// Reuses ShallowCopy, whose export and import already build new dictionaries rather than
        /// sharing any with this instance.
        /// </summary>
        object ITransfer.DeepCopy()
        {
            return (this as ITransfer).ShallowCopy();
        }

        /// <summary>
        /// Copies by exporting the whole tree to memory and importing it into a new instance. Null
        /// values are dropped, and the import closes the memory stream.
        /// </summary>
        object ITransfer.ShallowCopy()
        {
            Settings newSettings = new Settings();

            MemoryStream strm = new MemoryStream();
            (this as ISettings).ExportSettings(string.Empty, strm);
            strm.Position = 0;
            (newSettings as ISettings).ImportSettings(strm);

            return newSettings;
        }

        /// <summary>
        /// Removes every section, including the root's own values.
        /// </summary>
        void ITransfer.Clear()
        {
            _sections.Clear();
        }
        private Dictionary<string, object> _sections = new Dictionary<string,object>(_comparer);
    }
}
