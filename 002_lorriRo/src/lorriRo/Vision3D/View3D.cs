/*
 * Shows a 3D view panel on the map and keeps the single camera it renders from. View3DPanel makes
 * itself the static ActiveInstance when added. It takes its size from a fixed table indexed by its
 * size setting and attaches to the shared EfisRenderHost during Render, resetting the camera when
 * it first becomes active. After a frame is blitted, OnBlitted draws a border over the viewport.
 * Camera holds facing, pitch, roll and position, and UpdateMatrix rebuilds the view matrix and
 * basis vectors, then passes position and direction to Terrain3D; Facing and AutoUpdatePitchYaw
 * live on EFIS.
 */
using System.Drawing.Imaging;
namespace lorriRo.Vision3D
{
    using System;
    using System.Drawing;

    using lorriRo.MapControls;
    using lorriRo.Data;

    using OpenTK;

	#region View3DPanel
	public class View3DPanel : InstrumentControl, IView3D
	{
		/// <summary>
		/// Set when a panel is added and cleared when any panel is removed, so the most recently
		/// added panel is the one other code sees.
		/// </summary>
		public static View3DPanel ActiveInstance { get; private set; }

		private EfisRenderHost mWindowManager;
		private int MaxOption;

        public InstrumentType Type { get { return InstrumentType.View3D; } }

		public override string InstrumentName { get { return Type.ToString(); } }

		public override string LabelText { get { return StringTable.Lookup(130570); } }

		public override void GetInstrumentText(ref string text, ref string subText)
		{
			text = StringTable.Lookup(130570);
		}

		public override bool IsRelevant { get { return !EfisMode.IsActive; } }

		public override bool IsActive
		{
			get {
				// True only when this is the active instance, it is showing, and the render host's
				// current view is this panel.
				return (ActiveInstance == this && IsShowing) ? mWindowManager.View == this : false;
			}
		}

		public bool IsHidden { get { return EfisMode.IsActive; } }

		public override bool Visible
		{
			// While EFIS mode is active the panel reports itself invisible whatever base
			// visibility holds; the setter still stores the value.
			get { return IsHidden ? false : base.Visible; }
			set { base.Visible = value; }
		}

        public bool IsFastUpdated
		{
			get
			{
				if (ActiveInstance == null || !ActiveInstance.IsShowing) return true;
				// With no showing panel, fast updates are allowed; otherwise the size setting must
				// reach 2 in compact layout or 6 otherwise, so size 4 in normal layout gives
				// false.
				int minimumViewSize = Constants.IsCompactLayout ? 2 : 6;
				return ActiveInstance.Info.Size >= minimumViewSize;
			}
		}

		public static bool AllowMouseCursorFocusOnZoom()
		{
			if (ActiveInstance == null || !ActiveInstance.IsShowing) return true;
			// Panels at or above the threshold (2 compact, 4 otherwise) never allow it; smaller
			// ones allow it only when the mouse is outside the panel's click area.
			int minimumViewSize = Constants.IsCompactLayout ? 2 : 4;
			if (ActiveInstance.Info.Size >= minimumViewSize) return false;

			Point mouseLoc = Platform.Instance.MousePosition;
			return !ActiveInstance.IsClickArea(mouseLoc.X, mouseLoc.Y);
		}

        /// <summary>
        /// Indexed by Info.Size clamped to 0..13, so a size of 20 uses 520x300.
        /// </summary>
        private static readonly Size[] SizeOptions = new Size[]
		{
			new Size(240, 120), new Size(260, 150), new Size(320, 150), new Size(320, 160), new Size(320, 200),
			new Size(360, 160), new Size(360, 200), new Size(390, 200), new Size(390, 250), new Size(400, 240),
			new Size(480, 240), new Size(480, 280), new Size(480, 320), new Size(520, 300)
		};

		public override int MaxSize { get { return MaxOption; } }

		public override void OnInstrumentAdded()
		{
			// Adding in config mode while EFIS is active deactivates EFIS; the instrument group
			// and panel-mode flag are read first so that a group change from deactivation can be
			// undone and the map controls rebuilt.
			if (EfisMode.IsActive && AppState.IsInstrumentConfigMode)
			{
				int groupSize = AppState.StateStore.ActiveInstrumentGroup;
				bool isPanelModeActive = AviationMap.Instance.IsInstrumentPanelMode;
				EfisMode.Instance.Deactivate();
				if (AppState.StateStore.ActiveInstrumentGroup != groupSize)
				{
					AppState.StateStore.ActiveInstrumentGroup = groupSize;
					AppState.MapEventRouter.BuildMapControls(null, isPanelModeActive, StringTable.Lookup(130789));
				}
			}

			ActiveInstance = this;
			base.OnInstrumentAdded();

			// A disabled renderer is reported by a message posted one second later.
			if (mWindowManager.IsRendererDisabled)
				Platform.Instance.ExecuteDelayedAction(Time.FromSeconds(1), () => { AppState.MapEventRouter.MessageView.AddMessage(3, StringTable.Lookup(129344)); });
		}

		public override void OnInstrumentRemoved()
		{
			ActiveInstance = null;
			base.OnInstrumentRemoved();
		}

		public Rectangle ViewportBounds { get; set; }

        private Point[] vpts = new Point[4];

		public View3DPanel()
		{
			mWindowManager = EfisRenderHost.Instance;
			_forcedRefreshMills = 0;

			IsRenderedDirectToScreen = true;

			MaxOption = SizeOptions.Length - 1;
		}

		public override void InitializeControl()
		{
			ShowOptions = ShowConfigureHint;


			// Adjust view using size
			int newSize = MathUtil.Clamp(Info.Size, 0, MaxOption);
			Size newSizeBounds = SizeOptions[newSize];
			// Resizes and refreshes ViewportBounds only when the table size differs from the
			// current size.
			if (newSizeBounds != Size)
			{
				Size = newSizeBounds;
				UpdateViewportBounds();
			}

			RemoveOverlays();
		}

		public override void OnClickInConfig(Point mouseLoc)
		{
			ShowConfigureHint(mouseLoc);
		}

		private void ShowConfigureHint(Point mouseLoc)
		{
			if (iMessageBox.ShowModal(null, StringTable.Lookup(130752), StringTable.Lookup(130708), iMessageBox.Buttons.YesNo, StringTable.Lookup(117309), StringTable.Lookup(59037)) == iDialogResult.Yes)
			{
				Settings3D.UI.ConfigureSettings(mouseLoc, false);
			}
		}

		private void UpdateViewportBounds()
		{
			// ViewportBounds mirrors Location and Size; it is refreshed here on moves and from
			// InitializeControl on resizes.
			int x = this.Location.X, y = this.Location.Y, w = this.Size.Width, h = this.Size.Height;
			Rectangle bounds = new Rectangle(x, y, w, h);
			if (bounds != ViewportBounds)
			{
				ViewportBounds = bounds;
			}
		}

		protected override void OnLocationChanged()
		{
			UpdateViewportBounds();
			base.OnLocationChanged();
		}

		public override void OnClick(string reason, MapControl mapControl, int x, int y)
		{
			if (!EfisMode.IsActive)
			{
				EfisMode.Instance.Activate();
			}
		}

		public void OnBlitted(BitmapData destData)
		{
			// The border is drawn only while this panel is active and the host has captured a
			// frame.
			if (IsActive && mWindowManager.frameCaptured)
			{
				const int lineWidth = 2;
				ImageUtility.Color565 lineColor;
				if (IsSelected)
				{
					lineColor = ImageUtility.Color565.Red;
				}
				else
				{
					lineColor = ImageUtility.Color565.Black;
				}

				Point viewLoc = Location;
				// Corners are inset one pixel: location (10,20) at 320x160 gives (11,21) to
				// (329,179), listed top-left, bottom-left, bottom-right, top-right.
				int l = viewLoc.X + 1;
				int t = viewLoc.Y + 1;
				int r = ViewportBounds.Right - 1;
				int b = ViewportBounds.Bottom - 1;
				vpts[0] = new Point(l, t);
				vpts[1] = new Point(l, b);
				vpts[2] = new Point(r, b);
				vpts[3] = new Point(r, t);
				ImageUtility.DrawLines(destData, lineColor, vpts, lineWidth, true);
			}
		}

		public override bool Render()
		{
			// On becoming active the panel attaches to the host and resets the camera to facing 0
			// with a pending snap, no altitude hold and automatic pitch/yaw.
			if (!IsActive)
			{
				mWindowManager.Attach(this);
				Camera.Instance.Facing = 0f;
				CameraFollower.Instance.snapPending = true;
				CameraFollower.Instance.ReleaseAltitudeHold();
				Camera.AutoUpdatePitchYaw = true;
			}

			// An already active panel is attached again if the host has stopped running.
			if (!mWindowManager.IsRunning)
			{
				mWindowManager.Attach(this);
			}

			return false;
		}
	}
	#endregion

	#region Aircraft/Camera
	public class Camera
	{
		public float Facing
		{
			get { return EFIS.CameraFacing; }
			set { EFIS.CameraFacing = value; }
		}
		public float Roll = 0f;
		public float Pitch = 0f, UnscaledPitch = 0f;

		public Vector3 Position;
		public Coordinate Location;
		public float AGL = 3000f;

		public Matrix4 ViewMatrix;
		public Vector3 Forward, Right, Up;

		public float TargetFacing;
		public float TargetPitch;
		public static bool AutoUpdatePitchYaw
		{
		    get
		    {
		        return EFIS.Instance.AutoUpdatePitchYaw;
		    }
			set { EFIS.Instance.AutoUpdatePitchYaw = value; }
		}

		private static Camera _Instance;
		/// <summary>
		/// Created on first access; the constructor reads the map's center location at that moment.
		/// </summary>
		public static Camera Instance => _Instance ?? (_Instance = new Camera());
	    private Camera()
	    {
	        ViewMatrix = Matrix4.Identity;
	        Location = AviationMap.Instance.CenterLocation;
	        Position = new Vector3(0, 25000f, 0);
	        // Starts at pitch -0.42 radians, facing 3π/2 and height 25000.
	        UnscaledPitch = Pitch = -0.42f; // Slightly downward view
	        Facing = 3 * (float) Math.PI / 2;
	    }

		public bool UpdateMatrix()
		{
			const float Scale = 1000.0f;
			// Forward comes from facing and pitch: facing 0, pitch 0 gives (1,0,0), and a negative
			// cosine is clamped so only the vertical part remains.
			float ratio = (float)Math.Cos(Pitch);
			if (ratio < 0f) ratio = 0f;
			float x = ratio * (float)Math.Cos(Facing);
			float y = (float)Math.Sin(Pitch);
			float z = ratio * (float)Math.Sin(Facing);

			Forward = new Vector3(x, y, z);

			Forward.Normalize();
			Vector3 toLocation = Position + Scale * Forward;
			Matrix4 mtxLookat = Matrix4.LookAt(Position, toLocation, Vector3.UnitY);
			// Roll is applied after the look-at, turning the view about its own axis.
			ViewMatrix = Roll != 0f ? mtxLookat * Matrix4.CreateRotationZ(Roll) : mtxLookat;

			// Right and Up are read from the first two columns of the view matrix.
			Right = new Vector3(ViewMatrix.M11, ViewMatrix.M21, ViewMatrix.M31);
			Up = new Vector3(ViewMatrix.M12, ViewMatrix.M22, ViewMatrix.M32);

			UpdateUnscaleNormalizedPitch();
			return Terrain3D.Instance.UpdateCameraLocation(Position, Forward);
		}

		private void UpdateUnscaleNormalizedPitch()
		{
			Vector3 newForward = Forward;
			double normx = Math.Sqrt(newForward.X * newForward.X + newForward.Z * newForward.Z);
			// The vertical component is divided by Terrain3D.YScale before taking the angle
			// against the horizontal length.
			UnscaledPitch = (float)Math.Atan2(Camera.Instance.Forward.Y / Terrain3D.YScale, normx);
		}
	}
	#endregion
}
