/*
 * Base class for on-map UI elements that draw into image-layer overlays held by an AviationMap
 * container. A control's overlays follow its location, visibility and alpha, and RenderIfNeeded
 * decides each frame whether to call the subclass Render and then marks the overlays dirty. Static
 * state records visibility-change deferral, the flicker phase and the one control currently
 * holding the mouse. Mouse handlers raise the static Any* events and, when configured, turn a
 * press into a click at once or after a hold, using delayed actions. Initialize must run before
 * the overlay methods, since they reach the image manager through Container.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace lorriRo
{
	public abstract class MapControl
	{
		public bool IsRenderedDirectToScreen = false;

		public abstract bool Render();

		public abstract void InitializeControl();
		public static event Action<MapControl, Point> AnyMouseDown;
		public static event Action<MapControl, Point> AnyMouseUp;
		public static event Action<MapControl, Point> AnyMouseMove;
		public static event Action<MapControl, Point> AnyClick;

		public delegate void ClickEventHandler(MapControl control);
		private ClickEventHandler _Click;
		/// <summary>
		/// The add accessor removes the handler before adding it, so subscribing the same delegate
		/// twice still leaves it attached once.
		/// </summary>
		public event ClickEventHandler Click
		{
			add
			{
				_Click -= value;
				_Click += value;
			}
			remove { _Click -= value; }
		}

		public virtual void ClampToValidPosition()
		{}

		/// <summary>
		/// A negative value (the default is -1) turns timed re-rendering off; zero or more makes
		/// RenderIfNeeded render again once ApplicationTime reaches the scheduled time, even when
		/// the control is not dirty.
		/// </summary>
		public virtual int ForcedRefreshMills
		{
			get { return this._forcedRefreshMills; }
			set { this._forcedRefreshMills = value; }
		}

		public virtual bool IsDirty
		{
		    get { return _isDirty; }
			// OnDirty is called only when the value is set to true, not when it is cleared.
			set
			{
			    _isDirty = value;
				if (_isDirty)
				{
					OnDirty();
				}
			}
		}

		protected virtual void OnDirty()
		{}

		public virtual int AlphaFactor
		{
			get { return this._alphaFactor; }
			// The value is pushed only to overlays already in the list; an overlay created later
			// by AddOverlay gets the alpha factor passed to that call.
			set
			{
				_alphaFactor = value;
			    foreach (ImageLayerManager.ImageLayer l in this._overlays)
			    {
			        l.AlphaFactor = value;
			    }
			}
		}

		public List<ImageLayerManager.ImageLayer> Overlays
		{
			get { return _overlays; }
		}

		/// <summary>
		/// Each overlay's visibility is synced before it is registered with the container's image
		/// manager again.
		/// </summary>
		protected void ShowOverlays()
		{
			foreach (ImageLayerManager.ImageLayer l in this._overlays)
			{
				l.Visible = this.Visible;
				Container.ImageManager.AddOverlay(l);
			}
		}

		private ImageLayerManager.ImageLayer _GetOverlay(string name)
		{
			foreach (ImageLayerManager.ImageLayer l in this._overlays)
			{
				if (l.Name == name)
					return l;
			}
			return null;
		}

		/// <summary>
		/// An overlay this control already owns under the same name is reused and keeps its bitmap;
		/// otherwise the manager creates one. Either way it is registered and then placed at the
		/// control's location.
		/// </summary>
		protected ImageLayerManager.ImageLayer AddOverlay(string name, AlphaBitmap alphaBitmap, int alphaFactor, int x, int y)
		{
			var layer = _GetOverlay(name) ?? Container.ImageManager.CreateOverlay(name, alphaBitmap, alphaFactor, x, y);
			Container.ImageManager.AddOverlay(layer);
			AddOverlay(layer);
			return layer;
		}

		/// <summary>
		/// Contains prevents duplicates in the list. The overlay is moved to the control's top-left
		/// corner and marked dirty so it redraws there.
		/// </summary>
		protected void AddOverlay(ImageLayerManager.ImageLayer overlay)
		{
			if (!_overlays.Contains(overlay))
			{
				_overlays.Add(overlay);
			}

			overlay.Visible = this.Visible;
			overlay.X = this.Location.X;
			overlay.Y = this.Location.Y;
			overlay.IsDirty = true;
		}

		protected void RemoveOverlays()
		{
			foreach (ImageLayerManager.ImageLayer l in this._overlays)
			{
				Container.ImageManager.RemoveOverlay(l);
			}
			this._overlays.Clear();
		}

		/// <summary>
		/// Removes and re-adds each overlay and then the control itself under its Name; any
		/// exception is logged as a warning instead of propagating.
		/// </summary>
		public void BringToFront()
		{
			try
			{
				foreach (ImageLayerManager.ImageLayer l in _overlays)
				{
					Container.ImageManager.RemoveOverlay(l);
					Container.ImageManager.AddOverlay(l);
				}
				AviationMap.Instance.RemoveMapControl(this);
				AviationMap.Instance.AddMapControl(Name, this);
			}
			catch (Exception e)
			{
				Log.WarnLimited("Error bringing {0} to front", this, e);
			}
		}

		public virtual AviationMap Container
		{
			get { return this._container; }
			set
			{ this._container = value; }
		}

		public virtual string Name
		{
			get { return this._name; }
		}

		public virtual Point Location
		{
			get { return this._location; }
			set
			{
				// Returning early on an unchanged point keeps the overlays from being marked dirty
				// for nothing.
				if (this._location == value)
					return;

			    this._location = value;
			    
				foreach (ImageLayerManager.ImageLayer l in _overlays)
				{
					l.X = value.X;
					l.Y = value.Y;
					l.IsDirty = true;
				}
                
				OnLocationChanged();
			}
		}

		protected virtual void OnLocationChanged()
		{}

		public virtual Size Size
		{
			get { return this._size; }
			set
			{
				this._size = value;
			}
		}

		public bool IsOffScreen { get; set; }

		public void SetVisibleAndEnabled(bool isVisible, bool isEnabled)
		{
			this.Visible = isVisible;
			this.Enabled = isEnabled;
		}

		/// <summary>
		/// While deferral is on, the Visible setter queues requested values instead of applying
		/// them. Turning it off applies each queued control's last request. By then
		/// _visibilityDeferral is already false, so the setter applies the value directly. The
		/// method returns true if any control actually changed. Example: a visible control is set
		/// to false and then to true while deferred; its final value equals its current one, so it
		/// is skipped. The queue is cleared even if applying throws.
		/// </summary>
		public static bool DeferVisibilityChanges(bool defer)
		{
			_visibilityDeferral = defer;
			if (defer)
			{
                return false;	
			}

			bool rendersDeferred = false;
		    try
			{
				foreach (MapControl control in _pendingChanges)
				{
					if (control._visibleValue.Value != control._visible)
					{
						rendersDeferred = true;
						control.Visible = control._visibleValue.Value;
					}
					control._visibleValue = null;
				}
			}
			finally
			{
				_pendingChanges.Clear();
			}
			return rendersDeferred;
		}

		private static List<MapControl> _pendingChanges = new List<MapControl>();
		private static bool _visibilityDeferral = false;
		public virtual bool Visible
		{
			// An off-screen control reports invisible whatever its stored flag says.
			get { return this._visible && !this.IsOffScreen; }
			set
			{
				if (value && this.IsOffScreen)
				{
					value = false;
				}
				if (_visibilityDeferral)
				{
					// The first request during deferral is dropped if it matches the current
					// state. Once a control is queued, later requests overwrite _visibleValue, so
					// the last one wins.
					if (!this._visibleValue.HasValue)
					{
						if (value == this._visible)
						{
							return;
						}
						_pendingChanges.Add(this);
					}
					this._visibleValue = value;
					return;
				}
				if (this._visible != value)
				{
					this._visible = value;
				}
				// ApplyVisibility runs even when the flag did not change, so overlays are brought
				// in line with the control.
				this.ApplyVisibility();
			}
		}

		/// <summary>
		/// The first overlay stands in for all of them: only when its Visible differs are all
		/// overlays updated and marked dirty. With no overlays nothing happens.
		/// </summary>
		public void ApplyVisibility()
		{
			if (this._overlays.Count > 0)
			{
				bool value = this.Visible;
				if (this._overlays[0].Visible != value)
				{
					foreach (ImageLayerManager.ImageLayer l in this._overlays)
					{
						l.Visible = value;
						l.IsDirty = true;
					}
				}
			}
		}

		public bool Enabled
		{
			get { return this.enabledValue; }
			set
			{
			    if (this.enabledValue == value)
				    return;

			    this.enabledValue = value;
			    this.OnEnabledChanged();
			}
		}

		protected virtual void OnEnabledChanged()
		{
		}

		public virtual bool Clickable
		{
			get { return this._clickable; }
			set
			{ this._clickable = value; }
		}

		/// <summary>
		/// Bounds are inclusive on every edge. For Location (10,20) and Size 30x40, x from 10 to 40
		/// and y from 20 to 60 hit, including the pixel one past the width and height.
		/// </summary>
		public virtual bool IsClickArea(int x, int y)
		{
			if (x < this.Location.X)
				return false;
			if (y < this.Location.Y || x > this.Location.X + this.Size.Width)
				return false;
			return (y <= this.Location.Y + this.Size.Height);
		}

		/// <summary>
		/// A change in this control's flicker state marks it dirty. A global flicker toggle this
		/// frame forces a full render of flickering controls. Rendering happens only while Visible,
		/// when the control is dirty, forced, or due for its timed refresh.
		/// </summary>
		public bool RenderIfNeeded()
		{
			bool hasRendered = false;

			var flickering = _IsFlickering();
			if (flickering != this.lastRenderFlicker)
			{
				this.lastRenderFlicker = flickering;
				this._isDirty = true;
			}
			// The non-short-circuit & on two bools gives the same result as && here.
			_forceFullRender |= IsFlickerDirty & flickering;

            if (Visible && (this._isDirty || this._forceFullRender || this._forcedRefreshMills >= 0 && Time.ApplicationTime >= this._forcedRefreshTime))
			{
				
				if(MeasureRenderTime)
					DebugTimer.StartEvent(this.Name);
				try
				{
					if (this.Render())
					{
						foreach (ImageLayerManager.ImageLayer l in this.Overlays)
						{
							l.IsDirty = true;
							// hasRendered is set inside the loop, so a control with no overlays
							// returns false even after a successful Render.
							hasRendered = true;
						}
					}
					if (MeasureRenderTime)
					DebugTimer.EndEvent(this.Name);
					// The next refresh is timed from now: with ForcedRefreshMills 1000 at 5000 ms,
					// the next one is due at 6000 ms.
					if (this._forcedRefreshMills >= 0)
						this._forcedRefreshTime = Time.FromMilliseconds(Time.ApplicationTime.Milliseconds + this._forcedRefreshMills);
				}
				catch (Exception e)
				{
					Log.ErrorLimited("Render error for {0}", this, e);
				}
				// Cleared even after a render error, so a failing control is retried only when it
				// is dirtied, forced or timed again.
				this.IsDirty = false;
			}
			this._forceFullRender = false;

			return hasRendered;
		}

		public override string ToString()
		{
			return this.Name + "\r\nLocation: " + this.Location.X + "," + this.Location.Y +
			"\r\nSize: " + this.Size.Width + "," + this.Size.Height +
			"\r\n" + (this.Visible ? "Visible" : "") + (this.IsFrontMost ? " FrontMost" : "");
		}

        /// <summary>
        /// Container and name are set first so InitializeControl can use them.
        /// </summary>
        public void Initialize(string name, AviationMap container)
        {
            this._container = container;
            this._name = name;
            this.InitializeControl();
        }

		public bool IsMouseDown
		{
			set
			{
			    // Clearing releases the static holder only if this control holds it, so another
			    // control's press is left alone.
			    if (!value)
			    {
			        if (MouseDownControl == this)
			        {
			            MouseDownControl = null;
			        }  
			        return;
			    }
                MouseDownControl = this;
			}
			get { return MouseDownControl == this; }
		}

		public bool IgnoreMouseUp
		{
			get { return ClickOnMouseDown || CancelNextClickOnMouseUp; }
		}

		/// <summary>
		/// A stale callback is ignored once the mouse is released or a newer press has bumped the
		/// sequence. Movement of more than 50 px (squared 2500) from the press point counts as a
		/// drag: deltas of 30 and 40 give exactly 2500 and still click. Otherwise it clicks, flags
		/// the mouse-up click to be skipped, and reschedules itself every 170 ms, so holding
		/// repeats clicks.
		/// </summary>
		private void _MouseDownTimeout(int referenceNumber, int x, int y)
		{
			if (!this.IsMouseDown || referenceNumber != this.mouseDownSequence)
				return;
			int deltaX = Platform.Instance.MousePosition.X - this.recentMouseLoc.X;
			int deltaY = Platform.Instance.MousePosition.Y - this.recentMouseLoc.Y;
			if (deltaX * deltaX + deltaY * deltaY > 2500) return;//Ignore drag

			if (CancelNextHoldDown)
			{
				AviationMap.ClearEarliestTimeForNextRender("MapControl.CancelNextHoldDown");
				return;
			}

			CancelNextClickOnMouseUp = true;
			this.OnClick("200 ms mouse down click", this, x, y);
			AviationMap.SetEarliestTimeForNextRender("MapControl.OnMouseDown 200ms", 200);
			Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(170), () => _MouseDownTimeout(referenceNumber, x, y));
		}

        public bool IsNextClickDisqualified
        {
            get { return this._nextClickDisqualified; }
            protected set { this._nextClickDisqualified = value; }
        }

        /// <summary>
        /// A disqualified click is used up once and the flag is reset. Logging happens only during
        /// the first hour (3,600,000 ms) of application time.
        /// </summary>
        public virtual void OnClick(string reason, MapControl mapControl, int x, int y)
        {
            if (IsNextClickDisqualified)
            {
                IsNextClickDisqualified = false;
                return;
            }

            long mills = 1000*60*60;
            if (Time.ApplicationTime.Milliseconds < mills)
            {
                Log.Info("Click ({0}) on: {1}", reason, mapControl);
            }
			if (this._Click != null)
				this._Click(mapControl);
			if (AnyClick != null)
				AnyClick(this, new Point(x, y));
		}

		public virtual void OnClickInConfig(Point mouseLoc) {}

		/// <summary>
		/// Overlays are unregistered from the manager but stay in _overlays.
		/// </summary>
		public void OnRemoved()
		{
			try
			{
                if (_overlays != null)
				foreach (ImageLayerManager.ImageLayer l in this._overlays)
				{
					Container.ImageManager.RemoveOverlay(l);
				}
			}
			catch (Exception ex)
			{
				Log.Exceptions.Log("Unexpected error OnRemoved", ex);
			}
		}

		/// <returns>whether or not this control is "flashing"</returns>
		protected virtual bool _IsFlickering()
		{
			return false;
		}

		/// <summary>
		/// s_IsFlickerOn toggles at most once per 700 ms. IsFlickerDirty is true only on the call
		/// that toggled, and RenderIfNeeded reads it.
		/// </summary>
		public static void UpdateFlicker()
		{
			IsFlickerDirty = Time.ApplicationTime > _flickerSwitchTime;
			if (IsFlickerDirty)
			{
				_flickerSwitchTime = Time.ApplicationTime + Time.FromMilliseconds(700);
				s_IsFlickerOn = !s_IsFlickerOn;
			}
		}
		
		protected Point _location = new Point(0, 0);
		protected Size _size = new Size(10, 10);
		protected bool _visible = true;
		protected bool _clickable = true;
		protected List<ImageLayerManager.ImageLayer> _overlays = new List<ImageLayerManager.ImageLayer>();
		protected int _alphaFactor = 256;
		protected AviationMap _container;
		protected string _name;
		private bool enabledValue = true;
		protected int _top;
		protected int _forcedRefreshMills = -1;
		private Time _forcedRefreshTime = Time.MinimumValue;
		protected int _width;
		protected int _height;
		protected bool _isDirty;
		public bool IsFrontMost;
		public bool MeasureRenderTime = false;
		/// <summary>
		/// A pending deferred visibility value; null means the control is not queued in
		/// _pendingChanges.
		/// </summary>
		private bool? _visibleValue;
		protected bool _forceFullRender;
		private bool lastRenderFlicker;

		/// <summary>
		/// Static, so only one control across all instances holds the mouse at a time.
		/// </summary>
		public static MapControl
			MouseDownControl = null;

		public bool ClickOnMouseDown = false;
		public bool CancelNextClickOnMouseUp = false;
		public bool HandlesHoldDown = false;
		/// <summary>
		/// Incremented on every press so hold-down callbacks from earlier presses can tell they are
		/// stale.
		/// </summary>
		int mouseDownSequence = 0;
		public Time ClickInConfigExpiration = Time.Null;

		public static bool IsFlickerDirty = false;
		protected static bool s_IsFlickerOn = false;
		
		public bool CancelNextHoldDown = false;
		private Point recentMouseLoc;
		private bool _nextClickDisqualified;
		private static Time _flickerSwitchTime = Time.MinimumValue;
		
		/// <summary>
		/// Abstracting calls to OnMouseDown/Up/Move from the AviationMap since UIs may want to phrase MapControl events differently,
		/// for example ClickOnMouseDown controls might treat Down as Up and ignore Move and defer Up to Click instead
		/// </summary>
		public virtual void OnMouseDown(MapControl mapControl, int x, int y)
		{
			this.CancelNextClickOnMouseUp = false;
			this.IsNextClickDisqualified = false;
			this.mouseDownSequence++;
			this.recentMouseLoc = Platform.Instance.MousePosition;
			this.ClickInConfigExpiration = Time.ApplicationTime + Time.FromMilliseconds(300);

			MouseDownControl = this;

			if (AnyMouseDown != null)
				AnyMouseDown(mapControl, new Point(x, y));

			if (this.Clickable)
				Platform.Instance.PlayClick();

			if (this.ClickOnMouseDown)
			{
				AviationMap.Instance.AbortInProgressRender("MouseDown");
				AviationMap.SetEarliestTimeForNextRender("MapControl.OnMouseDown 400ms", 400);
				OnClick("Non-Held MouseDown", this, x, y);
			}
			
			if (this.HandlesHoldDown)
			{
				this.CancelNextHoldDown = false;
				int referenceNumber = this.mouseDownSequence;
			    int millis = 300;
                Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(millis), ()=>_MouseDownTimeout(referenceNumber, x, y));
			}
		}

		/// <summary>
		/// Lifts any render hold-off set by the press paths and releases the mouse only if this
		/// control holds it; no click is raised here.
		/// </summary>
		public virtual void OnMouseUp(MapControl mapControl, int x, int y)
		{
			if (HandlesHoldDown || ClickOnMouseDown)
			{
				AviationMap.ClearEarliestTimeForNextRender("MapControl.OnMouseUp");
			}
			if (MouseDownControl == this)
			{
				MouseDownControl = null;
			}

			if (AnyMouseUp != null)
				AnyMouseUp(mapControl, new Point(x, y));
		}

		public virtual void OnMouseMove(MapControl mapControl, int x, int y)
		{
			if (AnyMouseMove != null)
				AnyMouseMove(mapControl, new Point(x, y));
		}
	}
}
