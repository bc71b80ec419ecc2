/*
 * Keeps user and map state in one XML-serializable object that is written to a state file and read
 * back on start. Most properties hold no data of their own: their getters read the live map,
 * flight-phase and weather objects, and their setters push values into them. Because of this,
 * deserializing restores the application, and serializing captures whatever is live at write time.
 * Load must finish before anything is written: it sets the flag that lets SaveIfNeeded save.
 * SaveIfNeeded then throttles writes to one per AutoSaveInterval unless an immediate save is asked
 * for. Save defers itself onto a background thread and shares a single file lock with Load.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;



namespace lorriRo.Data
{
	[Serializable,XmlRoot]
    public class PersistentState
    {
        /// <summary>
        /// Bit flags: Fullscreen can be combined with Active, and NotActive is the empty set.
        /// </summary>
        [Flags]
        public enum EfisState
        {
            NotActive   = 0,
            Active      = 1,
            Fullscreen  = 2,
        }

        /// <summary>
        /// Earliest application time at which a throttled save may write again; Load and each save
        /// move it forward by AutoSaveInterval.
        /// </summary>
        [XmlIgnore]private Time autoSaveDueTime     = Time.ApplicationTime;
        /// <summary>
        /// Stays false until Load completes, so the SaveIfNeeded calls made by setters during
        /// deserialization and default setup write nothing.
        /// </summary>
        [XmlIgnore]private bool firstSaveOccurred;
        
        /// <summary>
        /// Ten layout slots, one per screen orientation and display mode, chosen through
        /// ActiveInstrumentGroup and stored together in SelectedInstrumentGroups.
        /// </summary>
        [XmlIgnore]private int useFullscreenLayout;

        [XmlIgnore] private int usePortraitNormalLayout;

        [XmlIgnore] private int useNormalLayout;

        [XmlIgnore] private int usePortraitCockpitLayout;

        [XmlIgnore] private int useCockpitLayout;

        /// <summary>
        /// The two plates slots start at 3; every other slot starts at 0.
        /// </summary>
        [XmlIgnore] private int usePortraitPlatesLayout = 3;

        [XmlIgnore] private int usePlatesLayout = 3;

        [XmlIgnore] private int usePortraitVertLayout;

        [XmlIgnore] private int useEfisLayout;

        [XmlIgnore] private int useEfisFullscreenLayout;

        /// <summary>
        /// (-1,-1) is the value used before any location has been stored.
        /// </summary>
        private System.Drawing.Point _alertFormLocation = new System.Drawing.Point(-1,-1);

        /// <summary>
        /// Deserialization also runs this constructor, so every instance, loaded or new, subscribes
        /// to phase changes.
        /// </summary>
        public PersistentState()
        {
            FlightPhaseManager.Instance.CurrentPhaseChanged += OnFlightPhaseChanged;
        }

        /// <summary>
        /// Any phase change that leaves the flight manager not in flight forces an immediate save.
        /// </summary>
        private void OnFlightPhaseChanged(FlightPhase previousPhase, FlightPhase currentPhase)
        {
            if( !FlightPhaseManager.Instance.IsInFlight )
            {
                SaveIfNeeded(true);
            }
        }

        /// <summary>
        /// Not serialized directly; the file holds it through _AlertFormLocation below.
        /// </summary>
        [XmlIgnore]
        public System.Drawing.Point AlertFormLocation
        {
            get
            {
                return _alertFormLocation;
            }
            set
            {
                // Only a real change triggers the throttled save, so assigning the same point
                // again does nothing.
                if( _alertFormLocation != value )
                {
                    _alertFormLocation = value;

                    SaveIfNeeded(false);
                }            
            }    
        }
        
        /// <summary>
        /// Setting this goes through AlertFormLocation, so the change check and the throttled save
        /// also apply while loading.
        /// </summary>
        [XmlElement("AlertFormLocation")]
        public iPoint _AlertFormLocation
        {
            get
            {
                return new iPoint(AlertFormLocation);
            }
            set
            {
                AlertFormLocation = value.ToPoint();
            }
        }
        
        public Coordinate CurrentLocation
        {
            get
            {
                return AppState.Map.AirplaneLocation.Location;
            }
            set
            {
                // Sets the airplane position; the map centre is only taken from it while the
                // centre is still null, as it is on first start.
                AppState.Map.SetAirplaneLocation(value);

                if( AppState.Map.CenterLocation.IsNull )
                {
                    AppState.Map.CenterLocation = value;
                }

                SaveIfNeeded(false);
            }
        }
        
        /// <summary>
        /// Serialized but never saves by itself; its value reaches the file on the next save
        /// triggered elsewhere.
        /// </summary>
        public int MapScale
        {
            get
            {
              return AppState.Map.Scale;
            }
            set
            {
                AppState.Map.SetScale(value);
            }
        }
        
        [XmlIgnore]        
        public int ZoomLevel
        {
            get
            {
                return AppState.Map.ZoomLevel;
            }
            set                
            {
                // The new zoom is capped for the map's current mode, and the map is only written
                // when the capped value differs. Errors are logged, not thrown.
                try
                {
                    int zoomLevelClipped = RestrictZoomLevel(value, AviationMap.Instance.MapModeType);

                    if( AppState.Map.ZoomLevel != zoomLevelClipped )
                    {
                        AppState.Map.ZoomLevel = zoomLevelClipped;
                    }
                }
                catch( Exception a )
                {
                    Log.Exceptions.Log("PersistentState.ZoomLevel.set()", a);
                }                
            }
        }
        
        /// <summary>
        /// The mode is stored as text, read back through ParseCurrentMapModeType.
        /// </summary>
        [XmlElement( ElementName="CurrentMapModeType" )]
        public string SavedCurrentMapModeType
        {
            get
            {
                AviationMap.ModeType currentMapModeType = CurrentMapModeType;

                // In instrument-panel or non-georeferenced plates mode the last aviation map mode
                // is written instead, so the next start opens a map mode.
                if( AviationMap.Instance.IsInstrumentPanelMode || 
                    AviationMap.Instance.IsNonGeorefPlatesMode )
                {
                    currentMapModeType = lorriRo.Application.MapModeController.LastAviationMapMode;
                }

                return currentMapModeType.ToString();
            }
            set
            {
                CurrentMapModeType = ParseCurrentMapModeType( value );
            }
        }
        
        /// <summary>
        /// Matches against the names of five modes; any other text, including null or other mode
        /// names, gives VFR.
        /// </summary>
        private AviationMap.ModeType ParseCurrentMapModeType(string value)
        {
            if( value == $"{AviationMap.ModeType.VFR}" )
            {
                return AviationMap.ModeType.VFR;
            }
            
            if( value == $"{AviationMap.ModeType.Vector}" )
            {
                return AviationMap.ModeType.Vector;
            }
            
            if( value == $"{AviationMap.ModeType.LowIFR}" )
            {
                return AviationMap.ModeType.LowIFR;
            }
            
            if( value == $"{AviationMap.ModeType.HighIFR}" )
            {
                return AviationMap.ModeType.HighIFR;
            }
            
            if( value == $"{AviationMap.ModeType.Custom}" )
            {
                return AviationMap.ModeType.Custom;
            }

            return AviationMap.ModeType.VFR;
        }
        
        /// <summary>
        /// Applies only an upper bound; values below the minimum, such as negatives, come back
        /// unchanged.
        /// </summary>
        public int RestrictZoomLevel( int zoomLevel, AviationMap.ModeType mode )
		{
			int maxZoomLevel = FindMaxZoomLevel( mode );

			if( zoomLevel > maxZoomLevel )
			{
				return maxZoomLevel;
			}

			return zoomLevel;
		}
		
        /// <summary>
        /// With no map instance a fixed scale is returned; otherwise this is the scale entry at the
        /// maximum zoom index.
        /// </summary>
        public int FindMaxMapScale( AviationMap.ModeType mode )
		{
			if( AviationMap.Instance == null )
			{
				return 200000;
			}

			int maxZoomLevel = FindMaxZoomLevel( mode );

			return AviationMap.ScalesPerZoomLevel[ maxZoomLevel ];
		}
		
		/// <summary>
		/// The maximum is an index counted back from the end of ScalesPerZoomLevel. With 20
		/// entries, for example, plates mode gives 14, an active CenterModifier gives 16, and every
		/// other case gives 19.
		/// </summary>
		public int FindMaxZoomLevel( AviationMap.ModeType mode )
		{
			if( AviationMap.Instance == null )
			{
				return AviationMap.ScalesPerZoomLevel.Length - 1;
			}
			
			if (mode == AviationMap.ModeType.NonGeorefPlates)
            {
                return AviationMap.ScalesPerZoomLevel.Length - 6;
            }

			if( AviationMap.Instance.CenterModifier != null )
			{
				return AviationMap.ScalesPerZoomLevel.Length - 4;
			}

			return AviationMap.ScalesPerZoomLevel.Length - 1;
		}
		
        public int FindMinMapScale( AviationMap.ModeType mode )
        {
            if( AviationMap.Instance == null )
            {
                return 200000;
            }

            int minZoomLevel = FindMinZoomLevel( mode );

            return AviationMap.ScalesPerZoomLevel[ minZoomLevel ];
        }
        
        /// <summary>
        /// Picks the lower bound from the live map state: 3 or 11 in non-georeferenced plates mode,
        /// depending on whether a diagram is selected. Otherwise it is 1 when the map centre lies
        /// north of the threshold latitude, and 0 when it does not.
        /// </summary>
        public int FindMinZoomLevel( AviationMap.ModeType mode )
		{
			if( AviationMap.Instance == null )
			{
				return 1;
			}

			if (AviationMap.Instance.IsNonGeorefPlatesMode)
			{
                Charts.GeorefPlateLayer plateLayer = Charts.Controller.PlateOverlay.Layer;
                if (plateLayer != null && plateLayer.IsDiagramSelected)
                {
                    return 3;
                }

                return 11;
			}

			// Compares signed latitudes, so a southern centre always gets 0.
			if( AviationMap.Instance.CenterLocation.Latitude.BaseUnits > s_MinZoomLatitudeThreshold.BaseUnits )
			{
				return 1;
			}

			return 0;
		}

        [XmlIgnore]
        public AviationMap.ModeType CurrentMapModeType
        {
            get
            {
                return AppState.Map.MapModeType;
            }
            set
            {
                // Before leaving instrument-panel or plates mode, the current map mode is
                // remembered as the last aviation mode so it can be returned to.
                if( AviationMap.Instance.IsInstrumentPanelMode || 
                    AviationMap.Instance.IsNonGeorefPlatesMode )
                {
                    AviationMap.ModeType lastAviationMapMode = lorriRo.Application.MapModeController.LastAviationMapMode;
                    AviationMap.ModeType mapModeType         = AviationMap.Instance.MapModeType;

                    if (lastAviationMapMode != mapModeType)
                    {
                        lorriRo.Application.MapModeController.LastAviationMapMode = AviationMap.Instance.MapModeType;
                    }
                }

                // The zoom is capped for the new mode before switching. The ZoomLevel setter then
                // caps it again for the mode still active, so the result stays under both limits.
                ZoomLevel = RestrictZoomLevel( ZoomLevel, value );
              
                AppState.Map.MapModeType = value;

                // The app-wide map mode is only updated for georeferenced modes.
                if( AppState.Map.IsGeorefMode )
                {
                    AppState.MapMode = AppState.Map.MapModeType;
                }

                OnMapModeTypeChanged();
                // A mode change saves at once. During Load this writes nothing, because
                // firstSaveOccurred is still false.
                SaveIfNeeded( true );
            }
        }

        /// <summary>
        /// Both times are built from the serialized tick fields below, so they start at
        /// DateTime.MinValue until ticks are stored.
        /// </summary>
        [XmlIgnore]
        public DateTime LastFullWeatherUpdateTime => new DateTime(LastFullWeatherUpdateTicks);

		[XmlIgnore]
        public DateTime LastRadarUpdateTime => new DateTime(LastRadarUpdateTicks);

		public int                          VPZoom = 1;

		public string                       CustomMapName = "";
		
		/// <summary>
		/// Turns route-line dragging and the context menu on or off, then sets the distance-ring
		/// display. When map interaction is locked, both are off. In instrument configuration,
		/// plates or instrument-panel mode, both are on only for plates that have georeference
		/// info. Otherwise the menu is on and dragging follows the setting.
		/// </summary>
		public void OnMapModeTypeChanged()
        {
            bool isNonGeorefPlatesMode = AviationMap.Instance.IsNonGeorefPlatesMode;

            if( AppServices.AppSettings.LockMapInteraction )
            {
                AppState.Map.AllowDragRouteLine = false;
                AppState.Map.ContextMenuEnabled = false;
            }
            else if( AppState.IsInstrumentConfigMode ||
                isNonGeorefPlatesMode ||
                AppState.Map.IsInstrumentPanelMode )
            {
                bool allowSnaptoDrag = false;
                
                if( isNonGeorefPlatesMode )
                {
                    Charts.GeorefPlateLayer chartLayer = Charts.Controller.ActiveLayer;
                    
                    // Uses the active layer's current chart, or the last chart shown when there is
                    // none.
                    Charts.FileSet chartSet = (chartLayer == null || chartLayer.CurrentChart == null)?
                                              Charts.Controller.LastChartShown:
                                              chartLayer.CurrentChart;

                    if( chartSet != null )
                    {
                        if( chartSet.HasGeorefInfo )
                        {
                            allowSnaptoDrag = true;
                        }
                    }
                }
                
                AppState.Map.AllowDragRouteLine = allowSnaptoDrag;
                AppState.Map.ContextMenuEnabled = allowSnaptoDrag;
            }
            else
            {
                AppState.Map.ContextMenuEnabled = true;
                AppState.Map.AllowDragRouteLine = AppState.AppSettings.AllowDragRoute;
            }
            
            // Rings follow the setting but are hidden in non-georeferenced plates mode.
            AppState.Map.AirplaneLayer.ShowDynamicDistanceRings = AppState.AppSettings.DistanceRings == lorriRo.Application.Settings.DistanceRingsENUM.DynamicRing && !AppState.Map.IsNonGeorefPlatesMode;
            AppState.Map.AirplaneLayer.ShowFixedDistanceRings   = AppState.AppSettings.DistanceRings == lorriRo.Application.Settings.DistanceRingsENUM.FixedRings && !AppState.Map.IsNonGeorefPlatesMode;

            lorriRo.MapLayers.TileLayer2.DisableSnap = false;
        }
        
        public Altitude CurrentAltitude
        {
            get
            {
                return AppState.Map.AirplaneAltitude;
            }
            set
            {
                // Altitude, course and location changes use the throttled save, so frequent
                // updates reach the file at most once per interval.
                AppState.Map.SetAirplaneAltitude( value );
                SaveIfNeeded(false);
            }
        }

        public Angle CurrentCourse
        {
            get
            {
                return AppState.Map.AirplaneCourse;
            }
            set
            {
                AppState.Map.AirplaneCourse = value;
                SaveIfNeeded(false);
            }
        }

        /// <summary>
        /// Stored as milliseconds and turned back into a Time on load.
        /// </summary>
        public long CurrentFlightDuration
        {
            get
            {
                return FlightPhaseManager.Instance.CurrentFlightDuration.Milliseconds;
            }
            set
            {
                FlightPhaseManager.Instance.CurrentFlightDuration = Time.FromMilliseconds(value);
            }
        }

        public bool CanResumeFlight
        {
            get
            {
                return FlightPhaseManager.Instance.CanResumeFlight;
            }
            set
            {
                FlightPhaseManager.Instance.CanResumeFlight = value;
            }
        }

        public int AirportSearchFilterFlags;

        /// <summary>
        /// Raw DateTime ticks, so the value round-trips through XML as a plain number.
        /// </summary>
        public long LastFullWeatherUpdateTicks;

        public long LastRadarUpdateTicks;

        [XmlIgnore]
        public bool IsEfisActive;

        /// <summary>
        /// The cast to byte keeps only the low 8 bits of the shown airspace classes.
        /// </summary>
        public byte AirmetMask
        {
            get
            {
                return (byte)MET.Suas.ClassesShown;
            }
            set
            {
                MET.Suas.ClassesShown = (MET.ClassTypes)value;
            }
        }

        /// <summary>
        /// Returns the layout slot that matches the current orientation and display state. The
        /// checks run in a fixed order: EFIS first, fullscreen before windowed, then instrument
        /// panel, then plates, with the normal layout as the fallback.
        /// </summary>
        [XmlIgnore]
        public int ActiveInstrumentGroup
        {
            get 
            { 
                // In portrait, fullscreen EFIS uses useFullscreenLayout and windowed EFIS uses
                // usePortraitVertLayout. In landscape, useEfisFullscreenLayout and useEfisLayout
                // are used instead.
                if( Constants.IsPortraitMode )
                {
                    if( EFIS.Instance.IsActive )
                    {
                        if( EFIS.Instance.IsFullScreen )
                        {
                            return useFullscreenLayout;
                        }

                        return usePortraitVertLayout;
                    }

                    if( AviationMap.Instance.IsInstrumentPanelMode )
                    {
                        return usePortraitCockpitLayout;
                    }

                    if( AviationMap.Instance.IsNonGeorefPlatesMode )
                    {
                        return usePortraitPlatesLayout;
                    }

                    return usePortraitNormalLayout;
                }

                if( EFIS.Instance.IsActive )
                {
                    if( EFIS.Instance.IsFullScreen )
                    {
                        return useEfisFullscreenLayout;
                    }

                    return useEfisLayout;
                }
            
                if( AviationMap.Instance.IsInstrumentPanelMode )
                {
                    return useCockpitLayout;
                }

                if( AviationMap.Instance.IsNonGeorefPlatesMode )
                {
                    return usePlatesLayout;
                }

                return useNormalLayout;
            }
            set
            {
                // Returning early on an unchanged value skips the immediate save.
                if( ActiveInstrumentGroup == value )
                {
                    return;
                }
            
                // Writes the same slot the getter would read right now, so a later read returns
                // this value for as long as the mode stays the same.
                if( Constants.IsPortraitMode )
                {
                    if( EFIS.Instance.IsActive )
                    {
                        if(EFIS.Instance.IsFullScreen)
                        {
                            useFullscreenLayout = value;
                        }
                        else
                        {
                            usePortraitVertLayout = value;
                        }
                    }
                    else if( AviationMap.Instance.IsInstrumentPanelMode )
                    {
                        usePortraitCockpitLayout = value;
                    }
                    else if( AviationMap.Instance.IsNonGeorefPlatesMode )
                    {
                        usePortraitPlatesLayout = value;
                    }
                    else
                    {
                        usePortraitNormalLayout = value;
                    }
                }
                else if( EFIS.Instance.IsActive )
                {
                    if( EFIS.Instance.IsFullScreen )
                    {
                        useEfisFullscreenLayout = value;
                    }
                    else
                    {
                        useEfisLayout = value;
                    }
                }
                else if( AviationMap.Instance.IsInstrumentPanelMode )
                {
                    useCockpitLayout = value;
                }
                else if( AviationMap.Instance.IsNonGeorefPlatesMode )
                {
                    usePlatesLayout = value;
                }
                else
                {
                    useNormalLayout = value;
                }

                SaveIfNeeded(true);
            }
        }

        /// <summary>
        /// Packs all ten slots into one text value, in the same order the setter reads them back.
        /// </summary>
        public string SelectedInstrumentGroups
        {
            get
            {
                // Values can only be read back when this separator is the '|' character the setter
                // splits on.
                string separator = StringTable.Lookup(43006);

                return string.Concat(new object[]
                {
                    usePortraitNormalLayout,  separator,
                    useNormalLayout,          separator,
                    usePortraitCockpitLayout, separator,
                    useCockpitLayout,         separator,
                    usePortraitPlatesLayout,  separator,
                    usePlatesLayout,          separator,
                    usePortraitVertLayout,    separator,
                    useEfisLayout,            separator,
                    useFullscreenLayout,      separator,
                    useEfisFullscreenLayout
                });
            }
            set
            {
                try
                {
                    string[] parts = value.Split('|');

                    usePortraitNormalLayout  = int.Parse(parts[0]);
                    useNormalLayout          = int.Parse(parts[1]);
                    usePortraitCockpitLayout = int.Parse(parts[2]);
                    useCockpitLayout         = int.Parse(parts[3]);
                    usePortraitPlatesLayout  = int.Parse(parts[4]);
                    usePlatesLayout          = int.Parse(parts[5]);

                    // A value with six to nine parts sets only the first six slots; the
                    // portrait-vertical and EFIS slots keep their current values.
                    if( parts.Length >= 10 )
                    {
                        usePortraitVertLayout   = int.Parse(parts[6]);
                        useEfisLayout           = int.Parse(parts[7]);
                        useFullscreenLayout     = int.Parse(parts[8]);
                        useEfisFullscreenLayout = int.Parse(parts[9]);
                    }
                }
                catch( Exception a )
                {
                    Log.Error(StringTable.Lookup(219749), value, a);
                }
            }
        }

        /// <summary>
        /// Reads the state file under the shared file lock. If the file is missing or fails to
        /// load, it deletes the file and builds defaults. It then fills in a null location or
        /// altitude, and only at the end turns on saving and starts the autosave timer.
        /// </summary>
        public static PersistentState Load( string filename )
        {
            PersistentState  retVal = null;
            FileStream       stream = null;

            Lock.Execute(fileLock, "PersistentState.Load()", () =>
            {
                try
                {   
                    if( Utilities.Paths.FileExists( filename ) )
                    {   
                        stream = new FileStream( filename, FileMode.Open, FileAccess.Read, FileShare.None );
                        retVal = (PersistentState)PersistentState.Serializer.Deserialize(stream);

                        // The stored course is always dropped, so each start begins at course
                        // zero.
                        retVal.CurrentCourse = Angle.Zero;
                    }
				}
                catch(Exception exc)
                {
                    Log.Error("Problem loading state file '{0}'.\nException: {1}", filename, exc);
                }
				finally 
				{
					if (stream != null)
					{
						stream.Dispose();
						stream.Close();
					}
				}

                // A null result means the file did not exist or could not be deserialized.
                if( retVal == null )
                {
                    //
                    // If we messed up parsing the state file, be sure to 
                    // re-create a new one in a safe state.
                    //
                    Utilities.Paths.TryDeleteFile( filename );

                    retVal = new PersistentState();

                    // The getter returns 0 here except in plates mode, where the slot defaults to
                    // 3, so this assignment only changes something in that mode.
                    retVal.ActiveInstrumentGroup = 0;

                    retVal.CurrentCourse = Angle.Zero;

                    retVal.CurrentLocation = Coordinate.Reference.DefaultLocation;

                    retVal.CurrentAltitude = Altitude.FromFeet(1000);
                    
                    retVal.CurrentMapModeType = AviationMap.ModeType.VFR;
                }
                
                // Covers files that loaded but held no usable location or altitude.
                Coordinate c = retVal.CurrentLocation;
                
                if( c.IsNull)
                {
                    retVal.CurrentLocation = Coordinate.Reference.DefaultLocation;
                }

                Altitude a = retVal.CurrentAltitude;

                if( a.IsNull)
                {
                    retVal.CurrentAltitude = Altitude.FromFeet(1000);
                }

                // Setting this last keeps all the setter-triggered saves above from writing a
                // half-built state.
                retVal.firstSaveOccurred    = true;
                retVal.autoSaveDueTime      = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + AutoSaveInterval.Milliseconds);
            }
                   );

			return retVal;
		}
		
		/// <summary>
		/// Writes when saveNow is set or the due time has passed, and only after Load. There is no
		/// timer, so a throttled change is written only when a later call finds the due time has
		/// passed. For example, a location set 10 s after a save is not written, while one set 46 s
		/// after it is.
		/// </summary>
		public void SaveIfNeeded(bool saveNow)
		{
			if(AppState.Map.QuickDrawMode)
			{
				// While quick-draw mode is on, the call is retried every 2 s, keeping its saveNow
				// value, until the mode ends.
				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(2000), () => this.SaveIfNeeded(saveNow));

				return;
			}

			try
			{
				if( this.firstSaveOccurred  && 
					(saveNow ||
					Time.ApplicationTime > this.autoSaveDueTime))
				{
					Save(Constants.UserDir + "StateFile.bet", this);

					// The next throttled save is allowed one AutoSaveInterval after this write.
					this.autoSaveDueTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + AutoSaveInterval.Milliseconds);
				}
			}
			catch (Exception a)
			{
				Log.Error("SaveIfNeed(): Problem saving state data :: {0}", a);
			}
		}
        
        /// <summary>
        /// The serializer is created on first use and reused for every Load and Save.
        /// </summary>
        public static XmlSerializer Serializer
        {
            get 
            {
				if (s_Serializer == null)
				{
					s_Serializer = new XmlSerializer(typeof(PersistentState));
				}
			
                return s_Serializer;
            }
        }
        
		/// <summary>
		/// Only writes on a background thread; from any other thread it reschedules itself through
		/// Platform.Instance.ExecuteOnNextTick and returns.
		/// </summary>
		public static void Save( string filename, PersistentState state )
		{
            if( !AppState.IsBackgroundThread )
            {
				Platform.Instance.ExecuteOnNextTick(() => PersistentState.Save(filename, state));
				return;
            }

			// Shares fileLock with Load, so a read and a write never overlap.
			Lock.Execute(fileLock, "PersistentState.Save()", () =>
            {
                FileStream fileStream = null;

				try
				{
					// FileMode.Create replaces any existing file, so a failed serialize can leave
					// it partly written.
					fileStream = new FileStream(filename, FileMode.Create);

					PersistentState.Serializer.Serialize(fileStream, state);

					fileStream.Close();
				}
				catch (Exception exception)
				{
					Log.Exceptions.Log("SaveState()", exception);
				}
				finally
				{
					if (fileStream != null)
					{
						fileStream.Dispose();
						fileStream.Close();
					}
				}
			});
		}

		/// <summary>
		/// Latitude above which the minimum zoom level is 1 instead of 0.
		/// </summary>
		private static Coordinate1 s_MinZoomLatitudeThreshold = Coordinate1.FromDegrees(48);

		private static object fileLock = new object();

		/// <summary>
		/// Public and static, so changing it affects the throttling of every instance.
		/// </summary>
		public static Time AutoSaveInterval = Time.FromSeconds(45);

		private static XmlSerializer s_Serializer;
	}
}
