using System;
using System.Collections.Generic;
using System.IO;

namespace preprocess.CommonClass
{
    /// <summary>
    /// Reads and writes a plain INI text file: "[section]" lines, each followed by its "key=value"
    /// lines. Section and key names match ignoring case.
    /// </summary>
    public class ReadIniFile
    {
        private string path;

        public ReadIniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Throws when the file does not exist, so LoadConfig falls back to its defaults. Returns
        /// null when the section or the key is absent.
        /// </summary>
        public string IniReadValue(string section, string key)
        {
            string[] lines = File.ReadAllLines(path);
            int keyLine = FindKey(lines, FindSection(lines, section), key);
            if (keyLine < 0)
                return null;
            return lines[keyLine].Substring(lines[keyLine].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Creates the file, the section or the key as needed and replaces the value of a key that
        /// is there. Every other line stays as it was.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            List<string> lines = new List<string>();
            if (File.Exists(path))
                lines.AddRange(File.ReadAllLines(path));

            int sectionLine = FindSection(lines, section);
            int keyLine = FindKey(lines, sectionLine, key);
            if (keyLine >= 0)
            {
                lines[keyLine] = key + "=" + value;
            }
            else if (sectionLine >= 0)
            {
                lines.Insert(SectionEnd(lines, sectionLine), key + "=" + value);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(path, lines);
        }

        private static int FindSection(IList<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (string.Equals(lines[i].Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Looks for the key from the line after sectionLine up to the next section. Returns -1
        /// when the section is absent (sectionLine -1) or holds no such key.
        /// </summary>
        private static int FindKey(IList<string> lines, int sectionLine, string key)
        {
            if (sectionLine < 0)
                return -1;
            int end = SectionEnd(lines, sectionLine);
            for (int i = sectionLine + 1; i < end; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The index of the next section line after sectionLine, or the line count when none follows.
        /// </summary>
        private static int SectionEnd(IList<string> lines, int sectionLine)
        {
            int end = sectionLine + 1;
            while (end < lines.Count && !lines[end].Trim().StartsWith("["))
                end++;
            return end;
        }
    }
}
