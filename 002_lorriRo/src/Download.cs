/*
 * Defines an event-argument type that carries a numeric range with a label, step and limit. It
 * also defines a static settings holder whose static constructor fills file paths, names and lists
 * from StringTable lookups the first time the type is used. Partway through, that constructor
 * calls LoadUpdateCfg, which may replace SettingsFile, ProcessFile and OverrideFile with values
 * read from a file in the directory of Log.GetRunningFilename. Only those three can be overridden
 * this way, because every field assigned after the call keeps its built-in value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using lorriRo;
using lorriRo.Updating;

/// <summary>
/// Carries a start and end position plus a label, a step and a limit. The fields are public and
/// writable, so a handler can change them after construction.
/// </summary>
internal class RangeEventArgs : EventArgs
{
    public long RangeStart;
    public long RangeEnd;
    public string Label;
    public long Step;
    public long Limit;

    public RangeEventArgs(long rangeStart, long rangeEnd, string label, long step, long limit)
    {
        RangeStart = rangeStart;
        RangeEnd = rangeEnd;
        Label = label;
        Step = step;
        Limit = limit;
    }
}

/// <summary>
/// The static constructor initialises every field except the LicenseFolder constant. All paths are
/// built by plain string concatenation, so any directory separators must already be inside the
/// looked-up pieces.
/// </summary>
internal class AppSettings
{
    public static string BaseDir;
    public static string VersionFolder;
    public static string SettingsFile;
    public static string ProcessFile;
    public static string CacheFile;
    public static string TempFile;
    public static string SharedFolder;
    public static string Tag;
    public static string OverrideFile;
    public static string ConfigName;
    public static bool ConfigLoaded;
    public static string[] ProductNames;
    public static List<GroupCode> ChartGroups;
    public static string Prefix;
    public static string RootName;
    public static string ProductName;
    public static string Suffix;
    public static string FullName;
    public static string[] Aliases;
    public static bool IsEnabled;
    public static string Mode;
    public static string[] Hosts;
    public static string Host;
    public static string PrimaryLabel;
    public static string[] Folders;
    public static char Tier;
    public static TimeSpan Timeout;
    public const string LicenseFolder = "License";
    public static string[] Features;
    public static string UserSubDir;

    static AppSettings()
    {
        BaseDir = StringTable.Lookup(89639);
        VersionFolder = StringTable.Lookup(89800);
        // These four paths share the BaseDir + VersionFolder prefix, so both fields must be
        // assigned before this point.
        SettingsFile = BaseDir + VersionFolder + StringTable.Lookup(88352);
        ProcessFile = BaseDir + VersionFolder + StringTable.Lookup(88227);
        CacheFile = BaseDir + VersionFolder + StringTable.Lookup(88311);
        TempFile = BaseDir + VersionFolder + StringTable.Lookup(88475);
        // Unlike the paths above, this one starts from a different lookup but reuses
        // VersionFolder.
        SharedFolder = StringTable.Lookup(5088) + VersionFolder + StringTable.Lookup(88523);
        Tag = StringTable.Lookup(89681);
        // This default comes from SharedFolder and is set before LoadUpdateCfg runs, so a matching
        // line in the config file can replace it.
        OverrideFile = SharedFolder;
        ConfigName = StringTable.Lookup(89648);
        // The static constructor runs LoadUpdateCfg here, after SettingsFile, ProcessFile and
        // OverrideFile have their defaults, so values read from the file win over them.
        ConfigLoaded = LoadUpdateCfg();
        ProductNames = new[]
        {
            StringTable.Lookup(88439), StringTable.Lookup(88386), StringTable.Lookup(88395), StringTable.Lookup(88404),
            StringTable.Lookup(88415), StringTable.Lookup(88489), StringTable.Lookup(88499)
        };
        ChartGroups = new List<GroupCode>(new[]
        {
            GroupCode.AirportDiagram, GroupCode.EnrLow, GroupCode.EnrHigh, GroupCode.Plates,
            GroupCode.VfrSec, GroupCode.VfrTac, GroupCode.VfrWac, GroupCode.AirportImages
        });
        Prefix = StringTable.Lookup(88131);
        RootName = StringTable.Lookup(88145);
        ProductName = StringTable.Lookup(10569);
        Suffix = StringTable.Lookup(88189);
        // FullName and Aliases depend on RootName, ProductName and Suffix, so they must stay after
        // those assignments.
        FullName = RootName + ProductName;
        Aliases = new[] {ProductName, Suffix};
        IsEnabled = true;
        Mode = StringTable.Lookup(88454);
        Hosts = new[] {StringTable.Lookup(53943), StringTable.Lookup(55668), StringTable.Lookup(88179)};
        Host = StringTable.Lookup(88184);
        PrimaryLabel = StringTable.Lookup(56333);
        // Folders takes its values from PrimaryLabel and Host as they stand at this point, so
        // those two must be assigned first.
        Folders = new[] {PrimaryLabel, Host};
        Tier = 'b';
        Timeout = TimeSpan.FromSeconds(60d);
        Features = new[]
        {
            StringTable.Lookup(89699), StringTable.Lookup(89706), StringTable.Lookup(89713), StringTable.Lookup(89719)
        };
        UserSubDir = StringTable.Lookup(89725);
    }

    /// <summary>
    /// The result is recomputed on every read by joining Constants.UserDir and UserSubDir with no
    /// separator added.
    /// </summary>
    public static string UserFilePath
    {
        get { return Constants.UserDir + UserSubDir; }
    }

    /// <summary>
    /// Returns true whether or not the file exists and whether or not any line matched. For each
    /// line, the text before the first separator is trimmed and lowercased, then compared with
    /// three lowercased lookup keys. Unknown keys are ignored, and when a key repeats, the later
    /// line wins.
    /// </summary>
    private static bool LoadUpdateCfg()
    {
        // The file is looked for only in the directory of Log.GetRunningFilename, not in BaseDir.
        var cachePath = Path.Combine(Path.GetDirectoryName(Log.GetRunningFilename()), StringTable.Lookup(89995));
        if (File.Exists(cachePath))
        {
            var linesUpdateCfg = DateFileReader.SplitFileValues(cachePath);
            var s = 0;
            while (s < linesUpdateCfg.Length)
            {
                var line = linesUpdateCfg[s];
                var eqPos = line.IndexOf(StringTable.Lookup(14087));
                // eqPos of -1 means there is no separator. eqPos of 0 means the key is empty. Both
                // cases skip the line. For example, with the separator at index 3, the key is
                // characters 0 to 2.
                if (eqPos > 0)
                {
                    var left = line.Substring(0, eqPos).Trim().ToLower();
                    // The value skips the whole separator by adding its length, then is trimmed
                    // but keeps its case.
                    var right = line.Substring(eqPos + StringTable.Lookup(14087).Length).Trim();
                    if (left == StringTable.Lookup(90082).ToLower())
                    {
                        // The settings path is taken as is, with nothing appended.
                        SettingsFile = right;
                    }
                    else if (left == StringTable.Lookup(90104).ToLower())
                    {
                        // ProcessFile and OverrideFile both get the same lookup string appended to
                        // the value read from the file.
                        ProcessFile = right + StringTable.Lookup(90065);
                    }
                    else if (left == StringTable.Lookup(90075).ToLower())
                    {
                        OverrideFile = right + StringTable.Lookup(90065);
                    }
                }

                s++;
            }
        }

        return true;
    }
}
