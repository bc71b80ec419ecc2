using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.VisualBasic;

namespace lorriRo.Utils
{
    /// <summary>
    /// Expose text file utility functions that are likely to be used in applications built on this library.</summary>
    public class TextUtility
    {
        public const string NewLine = "\r\n";

        /// <summary>
        /// Order matters because each label is matched as a substring. "start" would also match
        /// "StartDate".
        /// </summary>
        public static string[] StartDateMetadataLabels = new string[] {"StartDate","start"};
        public static string[] ExpireDateMetadataLabels = new string[] {"ExpireDate","end"};
        public static char LabelValueDelimiter = ':';

        /// <summary>
        /// 2 Jan 2024 gives "1/2/24". ParseDate reads it back month-first.
        /// </summary>
        public static string DefaultDateInFileFormat = "M/d/yy";

        static private System.Globalization.CultureInfo _usCulture = new System.Globalization.CultureInfo("en-US");

        /// <summary>
        /// Read the first line out of a text file and return it.</summary>
        public static string ReadFirstLine(string filePath)
        {
            // An empty file returns null.
            using (StreamReader r = File.OpenText(filePath))
                return r.ReadLine();
        }

        /// <summary>
        /// Converts a Date to a String formatted for use with Start or ExpireDate and returns it.</summary>
        public static string DateStringForMetadata(DateTime date)
        {
            // The "/" in a custom format becomes the current culture's date separator.
            string s = date.ToString(TextUtility.DefaultDateInFileFormat);
            return s;
        }

        /// <summary>
        /// Read a value out of a file with bundled metadata, looking for one of the given labels followed by
        /// a value on the same line.</summary>
        /// <returns>
        /// True if a label is found in the file and the value can be found and successfully parsed using the given parser;
        /// false otherwise, with the out parameter 'value' set to its default.</returns>
        /// <param name="filePath">Full path to the file to read.</param>
        /// <param name="parser">Function to do the parsing.</param>
        /// <param name="value">Parameter to receive the parsed value.</param>
        /// <param name="labelOptions">List of labels to look for in the file, in order.</param>
        public static bool ParseFromMetadataFile<T>(string filePath, Func<string,T> parser, out T value, params string[] labelOptions)
        {
            string fileText = ReadTextFile(filePath);

            int labelStart = -1;
            string label = string.Empty;

            foreach (string labelOption in labelOptions) {
                // The first label in the list that occurs anywhere in the file wins, not the
                // earliest one in the file. The match ignores case and can land inside a longer
                // word.
                labelStart = fileText.IndexOf(labelOption, StringComparison.OrdinalIgnoreCase);
                if(labelStart >= 0) {
                    label = labelOption;
                    break;
                }
            }

            if(labelStart >= 0) {
                // The value must end in CRLF, so a label on a last line with no line break makes
                // the method return false.
                int labelEnd = fileText.IndexOf(NewLine, labelStart + 1);
                if(labelEnd > 0) {
                    int valueStart = label.Length;
                    // A label that ends in the delimiter already covers it. Otherwise one more
                    // character, taken as the delimiter, is skipped. For "StartDate:1/2/24\r\n"
                    // the label length is 9 and its last char is 'e', so the value starts at
                    // offset 10 and gives "1/2/24". Surrounding spaces are not trimmed.
                    if(label[valueStart-1] != TextUtility.LabelValueDelimiter) {
                        ++valueStart;
                    }
                    
                    string sValue = fileText.Substring(labelStart + valueStart, labelEnd - labelStart - valueStart);
                  
                    // Any parser exception counts as not found.
                    try {
                        value = parser(sValue);
                        return true;
                    } catch(Exception) {
                        // pass
                    }
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// Read the file at 'filename' and return its contents.</summary>
        /// <returns>
        /// The file's text.</returns>
        /// <param name="filename">
        /// File to read.</param>
        static public string ReadTextFile(string filename)
        {
            string contents = null;
            FileInfo f = new FileInfo(filename);
            
            using (FileStream file = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Files over Int32.MaxValue bytes throw OverflowException here.
                int size = Convert.ToInt32(file.Length);
                byte[] data = new byte[size + 1];
                file.Read(data, 0, size);
                // Bytes outside ASCII decode as '?'.
                contents = Encoding.ASCII.GetString(data, 0, size);
            }

            return contents;
        }

        /// <summary>
        /// Read the lines of a file</summary>
        /// <returns>
        /// Array of strings.</returns>
        static public string[] ReadTextFileLines(string filename)
        {
            string f = ReadTextFile(filename);

            // text file might be Windows (^M^J) or *nix (^J)
            if (f.IndexOf(TextUtility.NewLine) > 0) {
                // A trailing CRLF leaves an empty last element.
                return f.Replace("\n","").Split("\r".ToCharArray());
            }
            else if (f.IndexOf("\n") > 0) {
                return f.Split("\n".ToCharArray());
            }
            else {
                return f.Split("\r".ToCharArray());
            }
        }

        /// <summary>
        /// Parse 'value' into a System.DateTime</summary>
        /// <returns>
        /// DateTime instance</returns>
        static public DateTime ParseDate(string value)
        {
            // en-US reads "1/2/24" as January 2.
            return DateTime.Parse(value, _usCulture);
        }
    }
}
