/*
 * Keeps application settings that persist between runs in an XML file under the user directory.
 * Load reads that file when it exists, or otherwise starts from a fresh default instance that is
 * written back on the next tick, and publishes the result as Instance. Save writes the whole
 * object through one shared XmlSerializer. Some members bridge to other state: AlternatePlans
 * reads and rewrites AppState.RecentPlans, and OnConstructed hands DeviceOrientation to the
 * instrument settings once per process.
 */
namespace lorriRo.Data
{
  using System;
  using System.IO;
  using System.Text;
  using System.Xml.Serialization;
  using System.Collections.Generic;

  [Serializable]
  [XmlRoot]
  public class PersistentState2
  {
    public bool IsGeographicDatabaseCorrupted;
    public string LastAcceptedSoftwareVersion;
    public long LastUserFileSyncDateTicks;
    public long TicksOfLastDataUpdate;
    public int VersionOfLastDataUpdate;
    public long TicksOfLastUpdateWarning;
    public long TicksOfLastForcedShutdown;
    public int NLMsecElapsed;

    private int _gpsBaud = 9600;
    private string _gpsPort = StringTable.Lookup(205944);

    private DisplayOrientationMode _deviceOrientation;
    private StringBuilder _fpsSB;

    public static PersistentState2 Instance { get; private set; }

    [XmlIgnore]
    public DisplayOrientationMode DeviceOrientation
    {
      get { return _deviceOrientation; }
      set { _deviceOrientation = value; }
    }

    /// <summary>
    /// Orientation is stored by enum name through this string property. Reading parses
    /// case-insensitively, and any name that fails to parse becomes AutoDetect instead of failing
    /// the whole load.
    /// </summary>
    [XmlElement("DeviceOrientation")]
    public string _deviceOrientationString
    {
      get { return DeviceOrientation.ToString(); }
      set
      {
        try
        {
          DeviceOrientation = (DisplayOrientationMode)Enum.Parse(typeof(DisplayOrientationMode), value, true);
        }
        catch
        {
          DeviceOrientation = DisplayOrientationMode.AutoDetect;
        }
      }
    }

    public int GpsBaud
    {
      get { return _gpsBaud; }
      set { _gpsBaud = value; }
    }

    /// <summary>
    /// Name of the port to connect to. Examples: COM3, or /dev/usbttya1
    /// </summary>
    public string GpsPort
    {
      get { return _gpsPort; }
      set { _gpsPort = value; }
    }

    /// <summary>
    /// Serialized as one pipe-joined string: recent plans "A" and "B" become "A|B", and the setter
    /// clears RecentPlans and splits the text back into entries. An ID that contains '|' comes back
    /// as two entries. With no plans the getter returns null.
    /// </summary>
    public string AlternatePlans
    {
      get
      {
        if (AppState.RecentPlans.Count <= 0)
          return null;

        if (_fpsSB == null)
          _fpsSB = new StringBuilder();

        // The builder is reused across reads, so it is emptied before the join.
        _fpsSB.Length = 0;
        foreach (string fpsID in AppState.RecentPlans)
        {
          if (_fpsSB.Length > 0)
            _fpsSB.Append("|");
          _fpsSB.Append(fpsID);
        }
        return _fpsSB.ToString();
      }
      set
      {
        AppState.RecentPlans.Clear();
        if (!string.IsNullOrEmpty(value))
          AppState.RecentPlans.AddRange(value.Split('|'));
        // Views are notified after every assignment, even when the list ends up empty.
        AppState.NotifyViewChanged();
      }
    }

    /// <summary>
    /// Static, so only the first OnConstructed call in the process copies the orientation into
    /// StartupOrientation.
    /// </summary>
    private static bool s_IsFirstSettings = true;

    #region InstallProlific
    [XmlIgnore]
    private bool? _installProlific;

    public bool? InstallProlific
    {
      get { return _installProlific; }
      set { _installProlific = value; }
    }
    #endregion

    /// <summary>When did I accept the terms of use/disclaimer?</summary>
    /// <value>The disclaimer confirmation date.</value>
    public DateTime DisclaimerConfirmationDate { get; set; }

    /// <summary>
    /// Increases each time an executable is restarted.
    /// </summary>
    /// <value>The bootup counter.</value>
    public int BootupCounter { get; set; }

    public PersistentState2()
    {
    }

    /// <summary>
    /// Call this immediately after deserializing the instance
    /// </summary>
    public void OnConstructed()
    {
      if (s_IsFirstSettings)
      {
        s_IsFirstSettings = false;
        MapControls.InstrumentSettings.StartupOrientation = DeviceOrientation;
      }
    }

    /// <summary>
    /// Returns the loaded or default instance and also stores it in Instance.
    /// </summary>
    public static PersistentState2 Load()
    {
      FileStream fs = null;

      PersistentState2 o = null;
      try
      {
        if (Utilities.Paths.FileExists(FilePath))
        {
          // FileShare.None keeps other opens of the file out while it is read.
          fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.None);
          o = (PersistentState2)Serializer.Deserialize(fs);
        }
      }
      catch (Exception ex)
      {
        Log.Error("Error deserializing {0}: {1}", FilePath, ex);
      }
      finally
      {
        if (fs != null)
        {
          fs.Dispose();
          fs.Close();
        }
      }

      // When the file is missing or unreadable, it is removed, defaults are used, and a save is
      // queued so that a valid file is recreated.
      if (o == null)
      {
        Utilities.Paths.TryDeleteFile(FilePath);
        o = new PersistentState2();
        Platform.Instance.ExecuteOnNextTick(o.Save);
      }

      Instance = o;
      return o;
    }

    /// <summary>
    /// Created on first use and then reused by both Load and Save.
    /// </summary>
    private static System.Xml.Serialization.XmlSerializer s_Serializer;
    public static System.Xml.Serialization.XmlSerializer Serializer
    {
      get
      {
        if (s_Serializer == null)
          s_Serializer = new System.Xml.Serialization.XmlSerializer(typeof(PersistentState2));
        return s_Serializer;
      }
    }

    private static string s_FilePath;

    public static string FilePath
    {
      get
      {
        // Built once from Constants.UserDir and cached.
        if (s_FilePath == null)
          s_FilePath = Constants.UserDir + @"/Sceneries/PersistentState.xml";
        return s_FilePath;
      }
    }

    public void Save()
    {
      // Save posts itself to the next tick and returns when AppState reports it is not on a
      // background thread.
      if (AppState.IsBackgroundThread == false)
      {
        Platform.Instance.ExecuteOnNextTick(Save);
        return;
      }

      FileStream fs = null;
      try
      {
        // FileMode.Create truncates any existing file, so each save replaces the whole document.
        fs = new FileStream(FilePath, FileMode.Create);
        Serializer.Serialize(fs, this);
        fs.Close();
      }
      catch (Exception ex)
      {
        Log.Exceptions.Log("Serializing {0}", ex);
      }
      finally
      {
        if (fs != null)
        {
          fs.Dispose();
          fs.Close();
        }
      }
    }

  }
}
