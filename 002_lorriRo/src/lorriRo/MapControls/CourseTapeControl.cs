using System;

using System.Drawing;



namespace lorriRo.MapControls

{

    /// <summary>
    /// Scrolling compass tape drawn into its own bitmap, with a centred marker and a turn indicator
    /// as separate overlay layers.
    /// </summary>
    public class CourseTapeControl : InstrumentControl

    {

	  private static Size[] _sizes = {new Size(500,24),new Size(500,36)};

		

	  /// <summary>
	  /// Pixels per degree of tape; 5 for size 0 and 7.5 for any other size.
	  /// </summary>
	  private float scale = 5;

	  private ImageLayerManager.ImageLayer _ilMain;

	  private ImageLayerManager.ImageLayer _ilMarker;

	  private ImageLayerManager.ImageLayer _ilTurn;

	  private AlphaBitmap _abTape=null;

	  private AlphaBitmap _abTapeEtched = null, _abMarker = null, _abTurn = null;

	  /// <summary>
	  /// Starting at -1 degrees keeps these from matching any real angle, so the first Render
	  /// always redraws.
	  /// </summary>
	  private Angle _lastCourse = Angle.FromDegrees(-1);

	  private Angle _lastBearing = Angle.FromDegrees(-1);

	  private string tapebitmappath, tapewhitebitmappath;

	  private string markerbitmappath, markerwhitebitmappath;

	  private string turnbitmappath, turnwhitebitmappath;

	  private bool _lastDecluttered,_lastSettingsDecluttered=false;

	  private string lastWhiteSource;

	  private bool _lastTurnValid=false;



	  public override string InstrumentName

	  {

	    get

	    {

		return StringLookup.Lookup(260266);

	    }

	  }



	  public override string LabelText

	  {

	    get

	    {

		return "";

	    }

	  }



	  public override bool IsRelevant

	  {

	    get

	    {

		return true;

	    }

	  }



	  public override void InitializeControl()

	  {

	    // Info.Size indexes _sizes, so only 0 and 1 are valid.
	    _size = _sizes[Info.Size];

		

	    // Set up the path of the image files to be loaded;

	    if(Info.Size==0)

	    {

		  tapebitmappath = Constants.ImagesDir + StringLookup.Lookup(260478);

		  tapewhitebitmappath = Constants.ImagesDir + StringLookup.Lookup(260429);

		  markerbitmappath = Constants.ImagesDir + StringLookup.Lookup(260513);

		  markerwhitebitmappath = Constants.ImagesDir + StringLookup.Lookup(260484);

		  turnbitmappath = Constants.ImagesDir + StringLookup.Lookup(260503);

		  turnwhitebitmappath = Constants.ImagesDir + StringLookup.Lookup(260527);

		  scale = 5;

	    }

	    else // Any other size is assumed to be bottom size

	    {

		  tapebitmappath = Constants.ImagesDir + StringLookup.Lookup(260583);

		  tapewhitebitmappath = Constants.ImagesDir + StringLookup.Lookup(260600);

		  markerbitmappath = Constants.ImagesDir + StringLookup.Lookup(260558);

		  markerwhitebitmappath = Constants.ImagesDir + StringLookup.Lookup(260103);

		  turnbitmappath = Constants.ImagesDir + StringLookup.Lookup(260574);

		  turnwhitebitmappath = Constants.ImagesDir + StringLookup.Lookup(260144);

		  scale = 7.5f;

	    }

	    // Odd colour values declutter only while a refresh is pending outside config mode; even
	    // values always declutter.
	    _lastDecluttered = ((int)Info.Color%2)!=0? (AppContext.IsNightMode && !AppContext.IsInstrumentConfigMode) : true;

		

	    // Layers are created once; later calls come from OnDirty and only re-show them.
	    if(_ilMain == null) // We are not already initialized - go ahead and initialaize our layers and bitmaps. If initialized, this was a call to refresh the display

	    {

		  // We will use the specific map for our control to render to 

		  _ilMain = AddOverlay(StringLookup.Lookup(260124) + Name,null,AlphaFactor,Location.X,Location.Y);

		  _ilMarker = AddOverlay(StringLookup.Lookup(260163) + Name,null,AlphaFactor,Location.X,Location.Y);

		  _ilTurn = AddOverlay(StringLookup.Lookup(260207) + Name,null,AlphaFactor,Location.X,Location.Y);

	    }

	    else // Re-show the layers manager if applicable

	    {

		  ShowOverlays();

	    }



	    // Set the alpha factor of our layer

	    _ilMain.AlphaFactor = (AppContext.IsNightMode? 192 : 256);



	    // Make sure the bearing arrow isn't visible by default

	    _ilTurn.Visible = false;

		

	    // Render is driven at least every 500 ms even without other changes.
	    ForcedRefreshMills = 500;

	    LoadTapeBitmap();

	  }



	  /// <summary>
	  /// A change in declutter state needs different tape bitmaps, so the whole control is
	  /// initialised again.
	  /// </summary>
	  protected override void OnDirty()

	    {

		  base.OnDirty();



		  //Redeclutter the tape if necessary

		  _lastDecluttered = ((int)Info.Color%2)!=0? (AppContext.IsNightMode && !AppContext.IsInstrumentConfigMode) : true;

		  //Initialize the control again if the declutter state changed

		  if(_lastDecluttered!=_lastSettingsDecluttered && this._container!=null)

		    InitializeControl();

	    }

	  /// <summary>

	  /// Loads all needed tape bitmaps off the path

	  /// </summary>

	  private void LoadTapeBitmap()

	  {

		// Load the primary tape - make sure we dispose the old one otherwise hard losses of memory will occur



		  if(this._abTape == null || (Size.Width !=this._abTape.Width || Size.Height!=this._abTape.Height))

		  {

			// The old render target is disposed before it is replaced, or its bitmap memory is
			// kept.
			if (_abTape != null)

			    _abTape.Dispose();

			this._abTape = new AlphaBitmap("CourseTapeControlRenderTarget",Size.Width,Size.Height);

			// Upgrade the main tape to be 32-bit alpha compatible

			_abTape.EnsureAlphaFactorsExist(false, 255);

		  }

		  _ilMain.AlphaBitmap = _abTape;

		  //Load the overlay tape, the marker and the turn indicator

		  if (_abTapeEtched == null || _lastDecluttered!=_lastSettingsDecluttered || lastWhiteSource!=tapebitmappath)

		  {

			// The three bitmaps are always created together, so a non-null etched tape means the
			// marker and turn bitmaps exist too.
			if(_abTapeEtched!=null)

			{

			    _abTapeEtched.Dispose();

			    _abMarker.Dispose();

			    _abTurn.Dispose();

			}

			// Decluttered tapes use the paired white image; otherwise Aqua pixels of the single
			// image become transparent.
			if(_lastDecluttered)

			  _abTapeEtched = new AlphaBitmap(tapebitmappath,tapewhitebitmappath);

			else

			{

			    AlphaBitmap transparentBitmap;

			    transparentBitmap = new AlphaBitmap(tapebitmappath);

			    transparentBitmap.TransparentColor = System.Drawing.Color.Aqua;

			    _abTapeEtched = transparentBitmap;

			}

			_abMarker = new AlphaBitmap(markerbitmappath,markerwhitebitmappath);

			_abTurn = new AlphaBitmap(turnbitmappath,turnwhitebitmappath);



		  }

		  _ilMarker.AlphaBitmap = _abMarker;

		  _ilTurn.AlphaBitmap = _abTurn;

		  // Recording the source path and declutter state stops the next call from reloading the
		  // same bitmaps.
		  lastWhiteSource = tapebitmappath;

		  _lastSettingsDecluttered = _lastDecluttered;

		  _ilTurn.Visible = false;

		  CenterMarkerLabel();

	  }

	  private void CenterMarkerLabel()

	  {

		if(_ilMarker==null)

		    return;



		// Centres the marker horizontally on the tape; a zero-width marker would put it off
		// centre, so it is skipped.
		if(_ilMarker.AlphaBitmap != null && _ilMarker.AlphaBitmap.Width > 0)

		    _ilMarker.X = Location.X + (Size.Width/2) - _ilMarker.AlphaBitmap.Width/2;

	  }

	  public override Size Size

	  {

	    get

	    {

		return base.Size;

	    }



	    set

	    {

		base.Size = value;

		CenterMarkerLabel();

	    }

	  }

	  public override Point Location

	  {

	    get

	    {

		return base.Location;

	    }

	    set

	    {

		base.Location = value;

		CenterMarkerLabel();

	    }

	  }

	  public override bool Visible

	  {

	    get

	    {

		return base.Visible;

	    }



	    set

	    {

		// Render only when the control turns visible, so the tape is never left showing stale
		// content.
		if(value!=base.Visible)

		{

			base.Visible = value;

			if(value)

			    Render();

		}

	    }

	  }

	  public override bool Render()

	  {

		Angle course;

		int x;

		bool ret = false;

		// The Graphics is created before the try so the finally always has one to dispose.
		Graphics g = Graphics.FromImage(_abTape.Bitmap);

		try

		{

		// Calculate course, and if magnetic, the magnetic correlation of it

		  course = AppContext.StateStore.CurrentCourse;

		  if(AppContext.AppSettings.MagneticBearings)

		    course = Utilities.Geo.ConvertTrueToMagnetic(course,AppContext.StateStore.CurrentLocation);

		

		// Calculate the bearing, and if magnetic, the magnetic correlation of it

		  AppContext.FlightInfo.EnsureUpdated();

		  // -1 degrees stands for no bearing and still takes part in the change test below.
		  Angle bearing=Angle.FromDegrees(-1);

		  if(AppContext.FlightInfo.DataValid && AppContext.FlightInfo.CurrentBearing != null)

		  {

			bearing = AppContext.FlightInfo.CurrentBearing.Value;

			if(AppContext.AppSettings.MagneticBearings)

			    bearing = Utilities.Geo.ConvertTrueToMagnetic(bearing,AppContext.StateStore.CurrentLocation);

		  }



  		  // Calculate turn, and use in IsDirty calculation

		  Angle turn = AppContext.FlightInfo.Turn;

		  bool turnValid = (AppContext.FlightInfo.DataValid && AppContext.FlightInfo.CurrentBearing != null && turn.IsValid);

		  // Hidden here as well because the redraw below only runs when something is dirty.
		  if(!turnValid)

		    _ilTurn.Visible = false;



		  // Shifting out the lowest base unit ignores tiny angle changes, so jitter does not force
		  // a redraw.
		  IsDirty = IsDirty | ((course._BaseUnits >> 1) != (_lastCourse._BaseUnits >> 1) || (bearing._BaseUnits >> 1) != (_lastBearing._BaseUnits >> 1) || turnValid != _lastTurnValid);



		// Draw the etched segment of the tape

		  if(IsDirty)

		  {

			_lastBearing = bearing;

			_lastCourse = course;

			_lastTurnValid = turnValid;



			// The etched tape has 180 degrees at its centre; for course 90 at scale 5 on a
			// 1000-wide tape and a 500-wide control, x = 500 - 450 - 250 = -200.
			x = System.Convert.ToInt32(_abTapeEtched.Width/2 + (course.Degrees360D - 180d)*scale) - (Size.Width/2);

			_abTape.CopyFrom(_abTapeEtched,x,0,Size.Width,Size.Height);



			g.DrawRectangle(MapStyleCatalog.OrangePen1,0,0,Size.Width-1,Size.Height-1); // Outline the tape region

			

			// Render the turn indicator only if the turn is valid

			if(turnValid)

			{

			    // A positive turn moves the marker left of centre; 10 degrees at scale 5 on a
			    // 500-wide tape gives x = 200.
			    x = System.Convert.ToInt32((-turn.Degrees * scale) + (Size.Width/2));

			    // Markers at or past either edge are hidden rather than clipped.
			    if(x > 0 && x < Size.Width)

			    {

				  _ilTurn.X = Location.X + x - (_ilTurn.AlphaBitmap.Width/2);

				  // Places the turn indicator just beneath the marker.
				  _ilTurn.Y = Location.Y + _ilMarker.AlphaBitmap.Height-1;

				  _ilTurn.Visible = true;

			    }

			    else

				  _ilTurn.Visible = false;

			}

			else

			    _ilTurn.Visible = false;



			ret = true;

			IsDirty = false;

		  }

		  	// Drawn on every call, even when the tape itself was not redrawn.
		  	AddSelectionRectangle(g);

		}

		finally

		{

		    if(g!=null)

			g.Dispose();

		}

		return ret;

	  }



	  /// <summary>
	  /// The tape has no text readout.
	  /// </summary>
	  public override void GetInstrumentText(ref string text, ref string subText)

	  {

		return;

	  }

    }

}
