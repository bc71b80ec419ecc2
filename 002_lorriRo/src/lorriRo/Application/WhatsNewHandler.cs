/*
 * Reads a changelog file made of version blocks and, when the newest version differs from the last
 * one the user accepted (or when the caller asks regardless), builds a text of up to four recent
 * blocks and passes it to the changelog handler for display. Each block is a version line, a date
 * line, then body lines up to a line starting with the horizontal rule. Parsing and formatting
 * share one static buffer. Any failure is swallowed, and SetBusy(null) runs afterwards in every
 * case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace lorriRo.Application
{
    public class WhatsNewHandler
    {
        #region Properties

        /// <summary>
        /// Shared scratch buffer: every ReadNextVersionFromStream call clears and refills it, so it
        /// must exist before parsing starts and be cleared before formatting.
        /// </summary>
        private static StringBuilder _changeText;

        #endregion


        #region MethodsPublic

        public static void ShowWhatsNewIfNotYetAccepted()
        {
            ShowWhatsNew(false);
        }

        public static void ShowWhatsNew(bool evenIfAccepted)
        {
            StreamReader reader = null;
            try
            {
                reader = File.OpenText(Constants.versionFilePath);
                VersionInfo v = null;
                _changeText = new StringBuilder();
        
                // Either assigns v or breaks on the first pass; if that read returns null, v stays
                // null, v.Version throws, and the catch below ends the call with nothing shown.
                while (v == null)
                {
                    VersionInfo info = VersionInfo.ReadNextVersionFromStream(reader);
                    if (info == null)
                        break; // means error or end of stream
                    v = info;
                }    

                // Plain string inequality, so any difference from the accepted version counts as
                // unseen, not only a higher one.
                bool unseenChanges = v.Version != AppContext.DisplayState.LastAcceptedSoftwareVersion;

                if (evenIfAccepted || unseenChanges)
                {
                    List<VersionInfo> infos = new List<VersionInfo>();
                    infos.Add(v);
                    // Newest block plus at most three older ones.
                    while (infos.Count < 4)
                    {
                        VersionInfo next = VersionInfo.ReadNextVersionFromStream(reader);
                        if (next == null)
                            break;
                        infos.Add(next);
                    }
                    // Still holds the body of the last block parsed, so it must be emptied before
                    // the display text is built.
                    _changeText.Length = 0;
                    bool firstVersion = true;
                    foreach (WhatsNewHandler.VersionInfo info in infos)
                    {
                        if (firstVersion)
                            firstVersion = false;
                        else
                        {
                            _changeText.AppendLine(); // separate version info with some space
                            if (Constants.IsCompactLayout && Constants.IsPortraitMode)
                                _changeText.AppendLine();
                            else
                                _changeText.AppendLine(Properties.Resources.HORIZONTAL_RULE); // and with a line if screen big enough for it
                        }
                        
                        string header = Properties.Resources.VERSION_DOT_COLON + info.Version + Properties.Resources.DATED + info.Date + Properties.Resources.COLON;
                        _changeText.AppendLine(header);
                        // Example: a 20-character header gets 27 dashes underneath.
                        _changeText.AppendLine(new string('-', header.Length + 7)); // dashes under the text
                        _changeText.AppendLine(info.Text);
                    }
                    string text = _changeText.ToString();
                    Globals.ChangelogHandler.ShowRecentChanges(unseenChanges, v.Version, text);
                }
            }
            catch
            {
                // silently ignore if not found or unreadable, problem is irrelevant
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            AppContext.UIServices.SetBusy(null);
        }

        public class VersionInfo
        {
            public string Version;
            public string Date;
            public string Text;

            public static VersionInfo ReadNextVersionFromStream(StreamReader reader)
            {
                try
                {
                    string version = reader.ReadLine();
                    string date = reader.ReadLine();
                    _changeText.Length = 0;
                    // The rule line that ends a body is consumed and not kept, so the next call
                    // starts at the following version line.
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        if (line.StartsWith(Properties.Resources.HORIZONTAL_RULE))
                            break;
                        _changeText.AppendLine(line);
                    }
                    string text = _changeText.ToString();
                    // version is null once the stream is exhausted; an empty body also yields
                    // null, which callers read as the end of the list.
                    if (string.IsNullOrEmpty(text) || version == null)
                        return null;
                    return new VersionInfo(version, date, text);
                }
                catch (Exception ex)
                {
                    // Logs and returns null so callers stop reading instead of seeing the
                    // exception.
                    Log.Error(Properties.Resources.ERROR_READING_CHANGELOG, ex);
                    return null;
                }
            }

            public VersionInfo(string version, string date, string text)
            {
                Version = version;
                Date = date;
                Text = text;
            }
        }

        #endregion
    }
}
