/*
 * Reads small text files as ASCII and pulls labeled values, chiefly start and expiry dates, out of
 * metadata files. ParseFromMetadataFile reads the whole file through ReadTextFile and finds the
 * first listed label present in the text. It takes the rest of that line after the label and its
 * delimiter and passes it to a parser such as ParseDate. Dates are written and parsed with a fixed
 * en-US culture, so files read the same whatever the machine's culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace lorriRo.Utils
{
    public class TextUtility
    {
        public const string NewLine = "\r\n";
        /// <summary>
        /// Metadata Labels are not localized to other cultures as they will be used by import/export files.
        /// </summary>
        public static string[] StartDateMetadataLabels = new string[] { "StartDate", "start" };
        public static string[] ExpireDateMetadataLabels = new string[] { "ExpireDate", "end" };
        public static char LabelValueDelimiter = ':';
        public static string DefaultDateInFileFormat = "M/d/yy";
        private static CultureInfo _usCulture = new CultureInfo("en-US");

        public static string ReadFirstLine(string filePath)
        {
            using (StreamReader reader = File.OpenText (filePath))
            {
                // Returns null for an empty file; a missing file throws.
                return reader.ReadLine();
            }
        }

        public static string DateStringForMetadata(DateTime date)
        {
            // Formatting uses en-US, matching ParseDate, so the date separator is the same in both.
            return date.ToString(DefaultDateInFileFormat, _usCulture);
        }

        public static bool ParseStartDateFromMetadataFile(string filePath, out DateTime date)
        {
            return ParseFromMetadataFile(filePath, ParseDate, out date, StartDateMetadataLabels);
        }

        public static bool ParseExpireDateFromMetadataFile(string filePath, out DateTime date)
        {
            return ParseFromMetadataFile(filePath, ParseDate, out date, ExpireDateMetadataLabels);
        }

        public static bool ParseFromMetadataFile<T>(string filePath, Func<string,T> parser, out T value, params string[] labelOptions)
        {
            // File read errors are not caught here and reach the caller.
            string content = ReadTextFile(filePath);
            int labelIndex = -1;
            string foundLabel = string.Empty;
            // Labels are tried in the order given, and the first that occurs anywhere, matched
            // case-insensitively, wins. Listing "StartDate" before "start" keeps a "StartDate:"
            // line from matching as "start" with "Date:" left in the value.
            foreach (string label in labelOptions)
            {
                labelIndex = content.IndexOf(label, StringComparison.OrdinalIgnoreCase);
                if (labelIndex >= 0)
                {
                    foundLabel = label;
                    break;
                }
            }
            if (labelIndex >= 0)
            {
                // A value runs up to the next "\r\n", or to the end of the text on a final line
                // with no line ending.
                int lineEnd = content.IndexOf(NewLine, labelIndex+1);
                if (lineEnd < 0)
                    lineEnd = content.Length;
                if (lineEnd > 0)
                {
                    // One extra character is skipped when the label lacks the delimiter. Example:
                    // "StartDate:1/2/03\r\n" has label length 9, raised to 10, and lineEnd 16, so
                    // rawData is Substring(10, 6), which is "1/2/03".
                    int labelLength = foundLabel.Length;
                    if (foundLabel [labelLength-1] != LabelValueDelimiter)
                    {
                        labelLength++;
                    }
                    string rawData = content.Substring(labelIndex + labelLength, lineEnd - labelIndex - labelLength);
                    try
                    {
                        // A parser exception is swallowed, and the method then reports false with
                        // the default value.
                        value = parser (rawData);					
                        return true;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            value = default(T);
            return false;
        }

        public static string ReadTextFile(string filename)
        {
            string result = null;
            FileInfo fi = new FileInfo(filename);
            using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    // A file longer than int.MaxValue bytes makes Convert.ToInt32 throw
                    // OverflowException.
                    int count = Convert.ToInt32(fs.Length);
                    byte[] bytes = new byte[count + 1];
                    fs.Read(bytes, 0, count);
                    result = System.Text.Encoding.ASCII.GetString(bytes, 0, count);
                }
                finally
                {
                    // Close when completed or if exception occurs.
                    fs.Close();
                }
            }
            return result;
        }
    
        public static string[] ReadTextFileLines (string filename)
        {
            string content = TextUtility.ReadTextFile(filename);
            // Convert string to an array of lines.
            if (content.IndexOf(TextUtility.NewLine, 0) > 0)
            {
                return content.Replace("\n", "").Split("\r".ToCharArray());
            }
            else if (content.IndexOf("\n", 0) > 0)
            {
                return content.Split("\n".ToCharArray());
            }
            else
            {
                return content.Split("\r".ToCharArray());
            }
        }

        public static DateTime ParseDate(string value)
        {
            // en-US rules put the month before the day, matching DateStringForMetadata.
            return DateTime.Parse(value, _usCulture);
        }
    }
}
