/*
 * Keeps an INI-style text file in memory as a list of lines, read once by the constructor and
 * written back only by Save. AddOrUpdateValue and ReadValue both find entries through
 * FindIndexNum, which matches section headers and keys without regard to case. If the file was
 * missing at construction, reads return an empty string and updates and saves do nothing, so no
 * file is ever created.
 */
using System.Collections.Generic;
using System.IO;

namespace lorriRo.Core.Platforms.Windows
{
    public class INI
    {
        /// <summary>
        /// Set only when the constructor found the file; it gates every read, update and save.
        /// </summary>
        private bool isOpen;

        private List<string> _lines;
        private string _filename;

        public INI(string filename)
        {
            if (File.Exists(filename))
            {
                _filename = filename;
                _lines = ReadAllLines(filename);
                isOpen = true;
            }
        }

        public void Save()
        {
            if (isOpen)
            {
                WriteAllLines(_filename, _lines);
            }
        }

        public string AddOrUpdateValue(string section, string key, string value)
        {
            if (isOpen)
            {
                int sectionIndex;
                // FindIndexNum returns the key's line or -1, and separately reports the matching
                // section's header line or -1; these pick one of the three branches below.
                int valueIndex = FindIndexNum(section, key, out sectionIndex);
                if (valueIndex >= 0)
                {
                    _lines[valueIndex] = key + " = " + value;
                }  // value already exists
                else if (sectionIndex >= 0)
                    _lines.Insert(sectionIndex + 1, key + " = " + value);  // need to add value to existing section
                else
                {  // need to add section and value
                    _lines.Add("[" + section + "]");
                    _lines.Add(key + " = " + value);
                }
            }
            return "";  //  Don't know why this returns a string.
        }

        /// <summary>
        /// Walks the lines once, turning inSectionFlag on at a header equal to [section] and off at
        /// any other header, and returns the first key line inside a matching section. Only lines
        /// with exactly one '=' count, so "a = b = c" never matches key a; the stored key part is
        /// trimmed, while the key argument is only lowercased.
        /// </summary>
        private int FindIndexNum(string section, string key, out int sectionIndex)
        {
            string sectionSearch = "[" + section.ToLower() + "]";
            string keySearch = key.ToLower();
            bool inSectionFlag = false;
            sectionIndex = -1;
            int lineIndex = 0;
            foreach (string line in _lines)
            {
                string testLine = line.ToLower().Trim();
                if (testLine.StartsWith("[") && testLine.EndsWith("]"))
                {
                    if (testLine == sectionSearch)
                    {
                        inSectionFlag = true;
                        // If the section header appears more than once, this ends at the last one
                        // reached before the key is found or the lines run out.
                        sectionIndex = lineIndex;
                    }
                    else
                        inSectionFlag = false;
                }
                if (inSectionFlag)
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2 && parts[0].ToLower().Trim() == keySearch)
                        return lineIndex;
                }
                lineIndex++;
            }
            return -1;
        }

        public string ReadValue(string section, string key)
        {
            if (isOpen)
            {
                int sectionIndex;
                int valueIndex = FindIndexNum(section, key, out sectionIndex);
                if (valueIndex >= 0)
                {
                    string[] parts = _lines[valueIndex].Split('=');
                    // Index 1 always exists here because FindIndexNum only returns lines that
                    // split into exactly two parts.
                    return parts[1].Trim();
                }
            }
            return "";
        }

        public static List<string> ReadAllLines(string filepath)
        {
            string fileString = ReadAllText(filepath);
            // On windows the lines are \r\n but on Android the lines are \n 
            fileString = fileString.Replace("\r\n", "\r");
            // Replacing \r\n before lone \n keeps a Windows line ending from turning into two
            // breaks; a file ending in a newline still yields one empty last line.
            fileString = fileString.Replace("\n", "\r");

            return new List<string>(fileString.Split('\r'));
        }

        public static void WriteAllLines(string filepath, List<string> lines)
        {
            string fileString = "";
            foreach (string line in lines)
            {
                // The separator is added only once text has built up, so lines a, empty, b become
                // "a\r\n\r\nb" with no trailing newline.
                if (fileString != "")
                {
                    fileString += "\r\n";
                }
                fileString += line;
            }
            WriteAllText(filepath, fileString);
        }

        public static void WriteAllText(string filepath, string allText)
        {
            StreamWriter stream = null;
            try
            {
                // false makes the StreamWriter overwrite the file instead of appending to it.
                var mode = false;
                stream = new StreamWriter(filepath, mode);
                stream.Write(allText);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }


        public static string ReadAllText(string filepath)
        {
            StreamReader stream = null;

            try
            {
                stream = new StreamReader(filepath);
                return stream.ReadToEnd();
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
            }
        }

    }
}
