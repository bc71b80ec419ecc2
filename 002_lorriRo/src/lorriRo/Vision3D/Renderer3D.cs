/*
 * Renders a 3D perspective scene with OpenGL ES 2.0: the outer renderer handles projection, frame
 * pacing, screen clearing and terrain, and the nested content layer gathers roads, rivers, water
 * areas, airports, runways, labels, obstructions, traffic and the active route around the camera
 * and draws them over the terrain. Setup must run in order: the constructor builds the terrain
 * before the content layer, Load sizes the view and loads terrain and content, then Render is
 * called once per frame. Each frame first runs a time-throttled content update under the elevation
 * map's data lock, then draws. Static fields hold the view distance, the fade ranges and the road,
 * river and hydro databases, so every renderer instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using lorriRo.Adsb.Messages;
using lorriRo.Data;
using OpenTK.Graphics.ES20;
using static lorriRo.Utilities;

namespace lorriRo.Vision3D
{
	/// <summary>
	/// Owns one 3D view and its content layer. Instance and the terrain backing field are static
	/// and are overwritten by each construction, so only the most recently built renderer is
	/// reachable through them. Nothing is drawn until Load sets IsLoaded, Initialize clears
	/// IsDisabled and SkipNextRender is false.
	/// </summary>
	public class Renderer3D
	{
		#region Fields .................................................

		/// <summary>
		/// Created at the end of the constructor and set back to null by _DisposeResources, which
		/// is why RebuildContent and RebuildTerrainAndContent test it for null first.
		/// </summary>
		internal Content ContentLayer;

		public static Renderer3D Instance;

		/// <summary>
		/// Set to 9 in the static constructor, which sends it down the largest-distance branch
		/// there; the smaller branches apply only to values below 9.
		/// </summary>
		public static int TerrainArraySize;
		/// <summary>
		/// After the static constructor runs this is 312000 * 0.9 = 280800. _PerformContentUpdate
		/// derives its largest content range from it.
		/// </summary>
		public static float MaxViewDistance;
		public static float BaseFOV;

		/// <summary>
		/// Passed to CreatePerspectiveFieldOfView as the vertical field of view in radians and
		/// recomputed by ResetFOV whenever the viewport changes size. FOVHalfTan caches tan(FOV /
		/// 2) so each frame can size the near plane without a trig call.
		/// </summary>
		public float FOV;
		public float FOVHalfTan;

		public static OpenTK.Vector2 BaseTerrainFadeOut;
		public static OpenTK.Vector2 BaseContentFadeOut;

		internal readonly EfisRenderHost host;

		public Camera Camera;
		public float AspectRatio;
		public OpenTK.Vector2 FrustumNearFar;
		public OpenTK.Vector2 FrustumNearSize;
		/// <summary>
		/// Consumed by a single call to _RenderFrame, which resets it and skips exactly that one
		/// frame.
		/// </summary>
		public bool SkipNextRender;

		/// <summary>
		/// Set by Initialize, either from the map's already loaded data sets or by loading them
		/// from the static data directory, and read directly by the content layer's road, river and
		/// hydro updates.
		/// </summary>
		static GeoShape.Database m_RoadsData, m_RiversData, m_HydroData;

		public bool IsDirty;

		/// <summary>
		/// Zero means no frame has been timed yet, so _UpdateFPS leaves FPS at its starting value
		/// of 30 on the first frame.
		/// </summary>
		int m_LastTickCount;
		static Terrain3D m_Terrain;
		CameraFollower m_CameraFollower;

		public bool IsDisabled;

		bool m_IsLoaded;
		/// <summary>
		/// Earliest application time at which an unforced frame may render. _RenderFrame pushes it
		/// 15 ms ahead after each frame, and DelayNextRender can push it further.
		/// </summary>
		Time m_NextRenderTime;

		public OpenTK.Vector3 SkyColor;
		public OpenTK.Vector3 TerrainSkyColor;

		public double ContentRangeFactor = 1;
		/// <summary>
		/// Smoothed frame rate from _UpdateFPS. It starts at 30 and is never allowed below 5.
		/// </summary>
		public float FPS = 30;
		/// <summary>
		/// Label and line scale based on the viewport, set by OnContextResize. It is 1 when the
		/// larger side is 800 pixels.
		/// </summary>
		public float SizeFactor = 1;

		#endregion

		#region Static Setup

		/// <summary>
		/// Scales the EFIS near and far terrain fade distances by EFIS.FadeOutFactor on every read,
		/// so changing that factor takes effect on the next route draw without any rebuild.
		/// </summary>
		public static OpenTK.Vector2 TerrainFadeOut
		{
			get
			{
				return EFIS.FadeOutFactor*new OpenTK.Vector2(EFIS.BaseTerrainFadeOutNear, EFIS.BaseTerrainFadeOutFar);
			}
		}

		/// <summary>
		/// Returns the base pair scaled by 1, which makes a copy. The static constructor sets that
		/// pair to (272000, 302000), taken from the view distance before it is reduced by 10%.
		/// </summary>
		public static OpenTK.Vector2 ContentFadeOut
		{
			get { return 1f*BaseContentFadeOut; }
		}

		/// <summary>
		/// Fills the distance and field-of-view statics before any instance exists. With
		/// TerrainArraySize = 9 the else branch runs: view distance 312000, base FOV 0.8975979,
		/// terrain fade 282000 to 312000 and content fade 272000 to 302000. The scaling below then
		/// turns these into terrain fade 282000 to 333840, view distance 280800 and base FOV about
		/// 1.12200.
		/// </summary>
		static Renderer3D()
		{
			TerrainArraySize = 9;

			if (TerrainArraySize < 9)
			{
				if (TerrainArraySize >= 7)
				{
					MaxViewDistance = 160000f;
					BaseFOV = 1.1635529f;
					EFIS.BaseTerrainFadeOutNear = MaxViewDistance - 20000f;
					EFIS.BaseTerrainFadeOutFar = MaxViewDistance;
					BaseContentFadeOut = new OpenTK.Vector2(MaxViewDistance - 30000f, MaxViewDistance - 10000f);
				}
				else
				{
					MaxViewDistance = 120000f;
					BaseFOV = 0.8975979f;
					EFIS.BaseTerrainFadeOutNear = MaxViewDistance - 15000f;
					EFIS.BaseTerrainFadeOutFar = MaxViewDistance;
					BaseContentFadeOut = new OpenTK.Vector2(MaxViewDistance - 25000f, MaxViewDistance - 10000f);
				}
			}
			else
			{
				MaxViewDistance = 312000f;
				BaseFOV = 0.8975979f;
				EFIS.BaseTerrainFadeOutNear = MaxViewDistance - 30000f;
				EFIS.BaseTerrainFadeOutFar = MaxViewDistance;
				BaseContentFadeOut = new OpenTK.Vector2(MaxViewDistance - 40000f, MaxViewDistance - 10000f);
			}

			// This scaling runs after every branch. BaseContentFadeOut is not scaled, so it keeps
			// the distances computed from the unreduced view distance.
			EFIS.BaseTerrainFadeOutNear *= 1f;
			EFIS.BaseTerrainFadeOutFar *= 1.07f;
			MaxViewDistance *= 0.9f;
			BaseFOV *= 1.25f;
		}

		#endregion

		#region Construction, Initialization

		/// <summary>
		/// Backed by a static field, so every renderer sees the same terrain. _DisposeResources
		/// sets it to null, and Initialize then builds a new one.
		/// </summary>
		public Terrain3D Terrain
		{
			get { return m_Terrain; }
			private set { m_Terrain = value; }
		}

		/// <summary>
		/// Registers this renderer as the singleton and gives EFIS its RebuildContent callback
		/// before any content exists. RebuildContent tolerates a null ContentLayer, so an early
		/// callback does nothing.
		/// </summary>
		internal Renderer3D(EfisRenderHost renderHost)
		{
			Instance = this;

			EFIS.Instance.RebuildContent = RebuildContent;
			host = renderHost;
			Camera = Camera.Instance;
			m_CameraFollower = new CameraFollower(this);

			// Must run before the Content constructor, because that constructor copies
			// renderer.Terrain into its own field and would otherwise keep null.
			Initialize();

			ContentLayer = new Content(this);
		}

		/// <summary>
		/// Rebuilds terrain pages through Terrain3D.Instance rather than this renderer's Terrain
		/// property, then discards and refills content. It does nothing until the content layer
		/// exists.
		/// </summary>
		public void RebuildTerrainAndContent()
		{
			if (ContentLayer == null) return;

			Terrain3D.Instance.BuildTerrainPages();
			ContentLayer.Rebuild();
		}

		public void RebuildContent()
		{
			if (ContentLayer != null) ContentLayer.Rebuild();
		}

		public void Reintitialize()
		{
			Initialize();
		}

		/// <summary>
		/// Creates the terrain on the first call only. If the elevation map is missing after that
		/// creation it returns at once, leaving the databases unset and IsDisabled unchanged.
		/// Otherwise it binds the road, river and hydro databases, reusing the map's copies when
		/// they are loaded, and disables 3D rendering when the hydro set is missing or reports a
		/// corrupt tree.
		/// </summary>
		public void Initialize()
		{
			if (Terrain == null)
			{
				Terrain = new Terrain3D(this);

				// An early return here skips the database setup below. A later Reintitialize
				// reaches that setup because the terrain then already exists.
				if (Terrain3D.ElevationMap == null) return;
			}

			m_RoadsData = AviationMap.RoadsData;
			if (m_RoadsData == null)
			{
				var path = Constants.StaticDataDir + StringTable.Lookup(124212);
				m_RoadsData = new GeoShape.Database(StringTable.Lookup(124169), path, false, false, GeoShape.ConstructorMethod);
			}

			m_RiversData = AviationMap.RiversData;
			if (m_RiversData == null)
			{
				var path = Constants.StaticDataDir + StringTable.Lookup(124180);
				m_RiversData = new GeoShape.Database(StringTable.Lookup(124264), path, true, false, GeoShape.ConstructorMethod);
			}

			m_HydroData = AviationMap.HydroData;
			if (m_HydroData == null)
			{
				var path = Constants.StaticDataDir + StringTable.Lookup(102095);
				m_HydroData = new GeoShape.Database(StringTable.Lookup(124273), path, false, false, GeoShape.ConstructorMethod);
			}

			// Dropping the hydro set when the high-resolution hydro data is absent sends control
			// into the disabling branch below, so the whole 3D view is turned off, not just the
			// water layer.
			if (!Constants.DoesHiRezHydroDataExist) m_HydroData = null;

			if (m_HydroData == null || m_HydroData.TreeData.IsCorrupt)
			{
				Log.Error(StringTable.Lookup(124281), m_HydroData);
				// _RenderFrame returns false while this is set, so no frame is drawn until a later
				// Initialize succeeds.
				IsDisabled = true;
				return;
			}

			IsDisabled = false;
		}

		/// <summary>
		/// Reports false when there is no follower. Otherwise it returns whatever TryUpdate reports
		/// for this call.
		/// </summary>
		public bool UpdateCamera()
		{
			return m_CameraFollower != null && m_CameraFollower.TryUpdate();
		}

		/// <summary>
		/// The order matters. OnContextResize first sets AspectRatio and FOV, the terrain loads
		/// around the map's center, the content layer creates its batches and sprites, and the
		/// camera matrix is refreshed. Only then does IsLoaded allow _RenderFrame to draw.
		/// </summary>
		public void Load()
		{
			Log.Info(StringTable.Lookup(124334), host.Viewport);

			OnContextResize(host.Viewport.Size);

			Terrain.Load(AviationMap.Instance.CenterLocation);
			ContentLayer.Load();

			Camera.UpdateMatrix();

			IsLoaded = true;

			Log.Info(StringTable.Lookup(124304));
		}

		public bool IsLoaded
		{
			get { return m_IsLoaded; }
			private set { m_IsLoaded = value; }
		}

		#endregion

		#region Dispose

		/// <summary>
		/// Clearing IsLoaded first stops _RenderFrame at its first check. The GPU resources are
		/// released later through InvokeOrDefer, and only if a terrain still exists.
		/// </summary>
		public void Dispose()
		{
			IsLoaded = false;

			if (Terrain != null)
			{
				EfisRenderHost.InvokeOrDefer(StringTable.Lookup(124398), 3000, _DisposeResources);
			}
		}

		/// <summary>
		/// Releases the static pools shared by labels, sprites, runways, real views, pathways and
		/// routes, plus the 2D texture cache. These are freed here because they are not owned by
		/// one content layer.
		/// </summary>
		public void OnDisposeAllContent()
		{
			TextLabel3D.OnDisposeAll();
			Sprite.Batch.OnDisposeAll();
			Runway3D.OnDisposeAll();
			RealView3D.OnDisposeAll();
			Pathway3D.Batch.OnDisposeAll();
			Route3D.OnDisposeAll();
			Graphics2.Instance.ReleaseTextures();
		}

		/// <summary>
		/// Disposes the terrain first, then the content layer and the shared pools. If the content
		/// layer is already null it stops after the terrain, so calling it twice does no harm.
		/// </summary>
		void _DisposeResources()
		{
			if (Terrain != null)
			{
				Terrain.Dispose();
				Terrain = null;
			}

			if (ContentLayer == null) return;

			ContentLayer.Dispose();
			ContentLayer = null;

			OnDisposeAllContent();

			Graphics2.Instance.ReleaseTextures();
		}

		#endregion

		#region Render

		/// <summary>
		/// Blends the time since the previous call into FPS. The update simplifies to FPS - 2 + 2 *
		/// instant / FPS. For example, with FPS 30 and a 16 ms frame (instant 62.5) the new value
		/// is 28 + 4.17 = 32.17, and a steady 30 fps input keeps it at 30.
		/// </summary>
		void _UpdateFPS()
		{
			var tickCount = System.Environment.TickCount;

			if (m_LastTickCount != 0)
			{
				var elapsed = tickCount - m_LastTickCount;
				// Environment.TickCount has millisecond resolution, so two frames within the same
				// tick would otherwise divide by zero.
				if (elapsed < 1) elapsed = 1;

				var instantFPS = 1000f/elapsed;

				FPS = 1f/FPS*((FPS - 2f)*FPS + 2f*instantFPS);

				if (FPS < 5f) FPS = 5f;
			}

			m_LastTickCount = tickCount;
		}

		public static bool WarnError(int errorCode)
		{
			return false;
		}

		/// <summary>
		/// Makes unforced Render calls return false until the given number of milliseconds has
		/// passed. A forced render ignores this delay.
		/// </summary>
		public void DelayNextRender(int msecDelay)
		{
			m_NextRenderTime = Time.ApplicationTime + Time.FromMilliseconds(msecDelay);
		}

		/// <summary>
		/// Wraps _RenderFrame and logs when the first requested frame does not draw, for example
		/// because loading has not finished or the view is disabled.
		/// </summary>
		public bool Render(bool forced, bool isFirst)
		{
			var rendered = _RenderFrame(forced, isFirst);

			if (isFirst && !rendered)
			{
				Log.Info(StringTable.Lookup(124353));
			}

			return rendered;
		}

		/// <summary>
		/// Returns false without touching GL when the renderer is unloaded, disabled or asked to
		/// skip, or when an unforced call comes within 15 ms of the previous frame. Otherwise it
		/// builds the projection, draws terrain, then content, then the EFIS overlay with an
		/// orthographic matrix, and restores depth and cull state.
		/// </summary>
		bool _RenderFrame(bool forced, bool isFirst)
		{
			if (!IsLoaded) return false;

			if (IsDisabled) return false;

			if (SkipNextRender)
			{
				SkipNextRender = false;
				return false;
			}

			Time.UpdateApplicationTime();

			// The application time is refreshed before this comparison so the throttle uses the
			// current time. A forced call draws even inside the 15 ms window.
			if (!forced && Time.ApplicationTime < m_NextRenderTime) return false;

			m_NextRenderTime = Time.ApplicationTime + Time.FromMilliseconds(15);
			IsDirty = false;

			_UpdateFPS();

			// The near plane moves out as the camera climbs, which keeps depth precision usable.
			// At 1000 ft AGL it is 1.2 + 5 = 6.2; the far plane is fixed at 1.8 million.
			var near = 1.2f + Camera.Instance.AGL*0.005f;
			var far = 1.8e+06f;
			FrustumNearFar = new OpenTK.Vector2(near, far);

			// The half height of the near plane is tan(FOV/2) * near, and the half width scales
			// that by the aspect ratio. The result is published in FrustumNearSize for code that
			// needs the frustum's size.
			var nearHeight = FOVHalfTan*near;
			var nearWidth = nearHeight*AspectRatio;
			FrustumNearSize = new OpenTK.Vector2(nearWidth, nearHeight);

			var projection = OpenTK.Matrix4.CreatePerspectiveFieldOfView(FOV, AspectRatio, near, far);
			var view = Camera.ViewMatrix;

			if (isFirst)
			{
				Log.Info(StringTable.Lookup(124383));
			}

			GL.CullFace(CullFaceMode.Back);

			// Negating the Y scale flips the image vertically, which reverses the apparent winding
			// of every triangle. That is why front faces are declared clockwise, so back-face
			// culling still removes the hidden side.
			projection[1, 1] = -projection[1, 1];

			GL.FrontFace(FrontFaceDirection.Cw);
			WarnError(11);

			GL.Enable(EnableCap.CullFace);
			GL.Enable(EnableCap.DepthTest);

			// The terrain sky color is reset every frame before the night adjustment. Without
			// this, the night values would persist after night mode is switched off.
			TerrainSkyColor = new OpenTK.Vector3(0f, 0f, 0.55f);
			SkyColor = OGL.SetColor(TerrainSkyColor);

			if (AppState.IsNightMode)
			{
				SkyColor *= 0.6f;
				TerrainSkyColor = new OpenTK.Vector3(0f, 0f, 0.33f);
			}

			GL.ClearColor(SkyColor.X, SkyColor.Y, SkyColor.Z, 1f);
			GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

			// OpenTK matrices use row vectors, so view * projection applies the view transform
			// first.
			var mvp = view*projection;

			Terrain.Render(mvp, Camera.Position);
			WarnError(12);

			if (isFirst)
			{
				Log.Info(StringTable.Lookup(123908));
			}

			WarnError(13);
			ContentLayer.Render(mvp, isFirst);
			WarnError(14);

			if (isFirst)
			{
				Log.Info(StringTable.Lookup(124011));
			}

			// The EFIS overlay is drawn with an orthographic 10000 by 10000 box, independent of
			// the camera, after all perspective content.
			mvp = OpenTK.Matrix4.CreateOrthographic(10000f, 10000f, 0f, 100000f);

			if (EfisMode.IsActive)
			{
				EfisMode.Overlay.Render(mvp);
			}

			if (isFirst)
			{
				Log.Info(StringTable.Lookup(123986));
			}

			// Depth test and culling are switched off again so that drawing after this frame
			// starts from the state it expects.
			GL.Disable(EnableCap.DepthTest);
			GL.Disable(EnableCap.CullFace);
			WarnError(15);

			return true;
		}

		/// <summary>
		/// Recomputes the aspect ratio, the FOV for it and SizeFactor = (largest side / 800)^0.6.
		/// For example, a 1600-pixel side gives 2^0.6, about 1.52. When called off the render
		/// thread, it queues the render layer's own resize as a main-thread action.
		/// </summary>
		public void OnContextResize(System.Drawing.Size newSize)
		{
			AspectRatio = (float) newSize.Width/newSize.Height;

			ResetFOV();

			var largestSide = Math.Max(newSize.Height, newSize.Width);
			SizeFactor = (float) Math.Pow(largestSide/800f, 0.6);

			if (Thread.CurrentThread != EfisRenderHost.renderThread)
			{
				EfisRenderHost.MainThreadActions += () =>
				{
					if (host.layer != null) host.layer.Resize(newSize);
				};
			}
		}

		/// <summary>
		/// Narrows the field of view at high latitudes: the cosine of the camera's latitude,
		/// clamped to 0.4..1, multiplies BaseFOV, and dividing by the aspect ratio makes the result
		/// vertical. At the equator with a 1.6 aspect ratio the FOV is 1.122 / 1.6 = 0.701; at 60
		/// degrees it is 0.351. It is capped at 2 radians.
		/// </summary>
		public void ResetFOV()
		{
			var coordinate = Terrain3D.Instance.GetCoordinate(Camera.Instance.Position);
			var latitudeFactor = MathUtil.Clamp(coordinate.Latitude.CosOf(), 0.4, 1d);

			FOV = (float) (latitudeFactor*BaseFOV/AspectRatio);

			if (FOV > 2f) FOV = 2f;

			FOVHalfTan = (float) Math.Tan(FOV*0.5);
		}

		#endregion

		#region Content Class ..........................................

		/// <summary>
		/// Per-renderer content layer. Update throttles itself and rebuilds cached geometry only
		/// when the focus point leaves a cached area, the altitude changes enough or a timer
		/// expires. Render calls Update and then draws every layer in a fixed order. Batches exist
		/// only after Load, and Dispose expects them to be present.
		/// </summary>
		public class Content
		{
			#region Fields .............................................

			public Renderer3D Renderer;

			public Camera Camera;
			public Terrain3D Terrain;

			/// <summary>
			/// Static gate for choosing a real view. After each selection it is pushed 3 s ahead,
			/// so at most one selection pass runs every 3 s across all content layers.
			/// </summary>
			public static Time EarliestTimeForRealview = Time.Zero;

			#region Colors

			OpenTK.Vector3 m_NearColor, m_FarColor, m_NearBorder, m_FarBorder;

			/// <summary>
			/// Near and far distances over which the hydro and river batches blend from the near
			/// colors to the far colors.
			/// </summary>
			internal static OpenTK.Vector2 ColorFadeRange = new OpenTK.Vector2(100, 12000);

			#endregion

			bool m_NightMode;

			TextLabel3D m_AirportLabel, m_CustomLocationsLabel, m_RoutePointLabel;

			Shape3D.Batch m_TrafficBatch;
			Sprite.Batch m_ObstructionBatch;
			RealView3D m_Realview;
			Route3D m_Route;

			Pathway3D.Batch m_RoadsBatch;
			Pathway3DGradient.Batch m_RiversBatch;
			FilledShape3D.Batch m_HydroBatch;

			public bool IsDirty;

			/// <summary>
			/// Indexed by the RouteLineThickness setting, so that setting's numeric value must stay
			/// within the seven entries.
			/// </summary>
			static readonly float[] m_RouteLineThicknesses = new[] {0.5f, 0.62f, 0.8f, 1f, 1.25f, 1.6f, 2f};

			/// <summary>
			/// When set, obstructions come from the coarser data set. m_LoRezHoldUntil blocks
			/// switching back to high resolution for 7 s after a switch to low resolution, so the
			/// two sets do not alternate on every refresh.
			/// </summary>
			bool m_UseLoRezObstructionData;
			Time m_LoRezHoldUntil;

			/// <summary>
			/// Static path fade distance recomputed on every content update from AGL and range, as
			/// (nautical miles) * 6000 in scene units.
			/// </summary>
			public static float PathFadeDistMax;

			/// <summary>
			/// Difference between true and indicated altitude, applied to route boxes and waypoint
			/// labels. It changes only in steps of at least 25 ft of smoothed offset.
			/// </summary>
			public Altitude IndicatedAltitudeOffset;
			Altitude m_SmoothedAltitudeOffset;
			Time m_NextAltitudeOffsetCheck;

			bool m_HasRouteTarget;
			Time m_NextFullRefresh;

			/// <summary>
			/// Box of 1500 ft around the camera. Airport, waypoint and custom location labels
			/// inside it are not added.
			/// </summary>
			GeoRectangle m_LabelArea;
			float m_LabelBias;

			ThemeBrush m_SearchResult_TextStyle, m_NearbyPoint_TextStyle;

			Time m_TrafficMinTimeToUpdate;
			GeoRectangle m_LastTrafficOverlayRect;

			/// <summary>
			/// Static traffic list swapped with m_Back_Reports on each traffic refresh rather than
			/// cleared in place. A holder of the old list reference keeps an unchanged list until
			/// the following swap clears it.
			/// </summary>
			public static List<TrafficReport> Reports = new List<TrafficReport>();
			static List<TrafficReport> m_Back_Reports = new List<TrafficReport>();

			/// <summary>
			/// Throb amplitude per TrafficThrob setting. Entry 0 turns throbbing off, and 0.2 makes
			/// the traffic scale swing between 0.6 and 1.
			/// </summary>
			static readonly float[] TrafficThrobFactor = new[]
			{
				0, .05f, .1f, .15f, .2f
			};

			/// <summary>
			/// Obstruction styles indexed by obstruction type index, in the same order as
			/// ObstructionType.NameList. It is built lazily on the first obstruction refresh.
			/// </summary>
			List<ObstructionStyle> m_ObsIndex;

			/// <summary>
			/// Areas around the last focus point. While the focus stays inside them, the full
			/// content rebuild and the obstruction rebuild are skipped. The hold rect is twice the
			/// size and is used while the mouse is down, for up to 2 s after a full refresh.
			/// </summary>
			GeoRectangle m_CachedLocationDataRect, m_HoldCachedLocationDataRect, m_ObstructionRefreshRect;
			int m_LastAltitudeFeet;
			Time m_NextUpdateTime, m_HoldRectUntil;

			public OpenTK.Vector3 SkyColor;

			static bool m_DidLogRealview;

			/// <summary>
			/// Airport codes already labeled as route waypoints. The airport label pass skips these
			/// codes so an airport is not labeled twice.
			/// </summary>
			readonly Dictionary<uint, bool> m_AirportCodesWithLabels = new Dictionary<uint, bool>();

			List<Obstruction> m_HiRezObstructions = new List<Obstruction>(),
			                  m_LoRezObstructions = new List<Obstruction>();

			readonly List<ObstructionSprite> m_ObstructionSprites = new List<ObstructionSprite>();

			List<GeoShape> m_GeoShapes_Roads = new List<GeoShape>();

			readonly List<Runway3D> m_Runways = new List<Runway3D>();
			readonly List<LineShape3D> m_RouteLines = new List<LineShape3D>();

			public double ContentRangeFactor = 1;

			bool m_NeedsBatchCreation = true;
			readonly bool m_UseOutlines = true;

			/// <summary>
			/// Both trees are taken from the obstruction database when the content layer is
			/// constructed, so a later reload of that database is not seen here.
			/// </summary>
			SectorTree<Obstruction> m_HiRezObstructionData = Obstruction.Database.Instance.HiRezData;
			SectorTree<Obstruction> m_LoRezObstructionData = Obstruction.Database.Instance.DataSet[1];

			/// <summary>
			/// Obstruction counts that drive the switch between high- and low-resolution data: more
			/// than 3000 high-resolution hits forces low resolution, and a switch back needs fewer
			/// than 1200 low-resolution hits and fewer than 2400 high-resolution ones.
			/// </summary>
			readonly int MaxShapesHighAGL = 3000;
			readonly int MaxShapesLowAGL = 2400, MinShapesLowAGL = 1200;

			float m_LabelSizeFactor = 1;
			bool m_IsRouteDirty = true;

			/// <summary>
			/// Route search radius in nautical miles indexed by the RouteBoxSpacing setting. The
			/// last setting maps to 0.
			/// </summary>
			readonly int[] m_OverlaySearchRange = new[] {10, 15, 20, 25, 0};
			List<Airport.SearchResult> m_OverlayAirports = new List<Airport.SearchResult>();
			readonly List<uint> m_RouteAirportCodes = new List<uint>();

			iColor m_SearchResult_Color = (iColor) iColors.Blue_Dark, m_NearbyPoint_Color = (iColor) iColors.Black;

			Angle m_ThrobAngle = Angle.Zero;
			float m_ThrobFactor = 1;
			Time m_LastThrobTime = Time.ApplicationTime;

			float m_DimFactor = 1;

			List<GeoShape> m_GeoShapes_Rivers = new List<GeoShape>(),
			               m_GeoShapes_Hydro = new List<GeoShape>();

			/// <summary>
			/// Sprite height per foot of obstruction AGL, tied to the terrain's vertical scale.
			/// Rebuild recomputes it because YScale can change.
			/// </summary>
			float m_GroundHeightAdjustment = .55f*Terrain3D.YScale;

			/// <summary>
			/// Route overlay scale indexed by the overlay size setting, with one table for split
			/// view and one for full screen.
			/// </summary>
			readonly float[] m_OverlaySizes_Split = new[] {0.69f, 0.83f, 1f, 1.3f, 1.69f};
			readonly float[] m_OverlaySizes_FullScreen = new[] {0.9f, 1.25f, 1.56f, 2f, 2.5f};

			#endregion

			/// <summary>
			/// Copies the renderer's camera and terrain at construction time, so the renderer must
			/// already have its terrain. It subscribes to flight plan changes, and Dispose removes
			/// that subscription.
			/// </summary>
			public Content(Renderer3D renderer)
			{
				Renderer = renderer;
				Camera = renderer.Camera;
				Terrain = renderer.Terrain;

				CreateColorsForDayNight();

				FlightPlan.AnyFlightPlanChanged += _OnAnyFlightPlanChanged;
			}

			#region Color Change Support

			/// <summary>
			/// Records the night mode that is current when it runs, so _PerformContentUpdate can
			/// detect a change and call it again. It then rebuilds the water colors with a 0.6 dim
			/// factor at night, picks the label text styles and recolors the route if one exists.
			/// </summary>
			private void CreateColorsForDayNight()
			{
				m_NightMode = AppState.IsNightMode;
				m_DimFactor = AppState.IsNightMode ? 0.6f : 1f;

				m_FarColor = m_DimFactor*OGL.SetColor(0.6f, 0.9f, 1f);
				m_NearColor = m_DimFactor*OGL.SetColor(0.25f, 0.69f, 0.84f);
				m_NearBorder = m_DimFactor*OGL.SetColor(0.3f, 0.42f, 0.6f);
				m_FarBorder = m_DimFactor*OGL.SetColor(0.42f, 0.6f, 0.77f);

				if (AppState.IsNightMode)
				{
					m_SearchResult_TextStyle = ColorPalette.GrayLight;
					m_NearbyPoint_TextStyle = ColorPalette.Gray;
				}
				else
				{
					m_SearchResult_TextStyle = ColorPalette.GrayDark;
					m_NearbyPoint_TextStyle = ColorPalette.GrayLighter;
				}

				_ConfigureRouteColors();
			}

			#endregion

			#region Configure Batches, Labels

			/// <summary>
			/// Runs once per content layer. The flag is cleared before construction, so a later
			/// Load does not create a second set of batches.
			/// </summary>
			void _CreateBatches()
			{
				if (!m_NeedsBatchCreation) return;

				m_NeedsBatchCreation = false;

				m_RoadsBatch = new Pathway3D.Batch(StringTable.Lookup(124094), 10000);
				m_RiversBatch = new Pathway3DGradient.Batch(StringTable.Lookup(124036), 10000);
				m_HydroBatch = new FilledShape3D.Batch(StringTable.Lookup(101128), 65000, m_UseOutlines);
			}

			/// <summary>
			/// Does nothing before Load, since hydro batch creation is what marks the layer as
			/// loaded. It drops the real view, empties the batches, runways and labels, and marks
			/// the route dirty. MakeDirty is deferred by 120 ms so the next update does a full
			/// refetch.
			/// </summary>
			public void Rebuild()
			{
				if (m_HydroBatch == null) return;

				if (m_Realview != null)
				{
					m_Realview.Recycle();
				}

				m_Realview = null;

				m_RoadsBatch.Clear();
				m_RiversBatch.Clear();
				m_HydroBatch.Clear();

				SetPositionsDirty();
				m_IsRouteDirty = true;

				m_Runways.Clear();

				if (m_AirportLabel != null) m_AirportLabel.Recycle();

				if (m_CustomLocationsLabel != null) m_CustomLocationsLabel.Recycle();

				if (m_RoutePointLabel != null)
				{
					m_RoutePointLabel.Recycle();
					// The route-label codes are cleared only together with the route label,
					// because each code records a label that label holds.
					m_AirportCodesWithLabels.Clear();
				}

				m_GroundHeightAdjustment = .55f*Terrain3D.YScale;

				Platform.Instance.ExecuteDelayedAction(Time.FromMilliseconds(120), MakeDirty);
			}

			/// <summary>
			/// Resets the cached areas to their default value and zeroes the update and traffic
			/// timers. The next _PerformContentUpdate is then not delayed by its 40 ms gate, and
			/// the traffic refresh is not delayed by its timer.
			/// </summary>
			public void MakeDirty()
			{
				m_CachedLocationDataRect = default(GeoRectangle);
				m_HoldCachedLocationDataRect = default(GeoRectangle);
				m_ObstructionRefreshRect = default(GeoRectangle);
				m_NextUpdateTime = Time.Zero;
				m_TrafficMinTimeToUpdate = Time.Zero;
				m_IsRouteDirty = true;
			}

			/// <summary>
			/// Asks all three geometry batches to recompute positions and flags the route for
			/// reconfiguration. The batches are created together, so checking one for null covers
			/// all three.
			/// </summary>
			public void SetPositionsDirty()
			{
				if (m_RoadsBatch != null)
				{
					m_RoadsBatch.SetAllDirty();
					m_RiversBatch.SetAllDirty();
					m_HydroBatch.SetAllDirty();
				}

				m_IsRouteDirty = true;
			}

			public void Load()
			{
				_CreateBatches();
				_LoadSprites();
			}

			/// <summary>
			/// Creates each sprite batch, label and traffic batch only if missing, so calling Load
			/// again keeps the existing objects.
			/// </summary>
			void _LoadSprites()
			{
				Log.Info(StringTable.Lookup(124043));

				if (m_ObstructionBatch == null)
				{
					m_ObstructionBatch = new Sprite.Batch(StringTable.Lookup(124063), Sprite.ObstructionUVMaps, .5f,
						StringTable.Lookup(124134));
				}

				if (m_AirportLabel == null)
				{
					m_AirportLabel = new TextLabel3D(Renderer, 2);
				}

				if (m_CustomLocationsLabel == null)
				{
					m_CustomLocationsLabel = new TextLabel3D(Renderer, 4);
				}

				if (m_RoutePointLabel == null)
				{
					m_RoutePointLabel = new TextLabel3D(Renderer, 2);
				}

				if (m_TrafficBatch == null)
				{
					m_TrafficBatch = Shape3D.CreateAircraftShape();
					m_TrafficBatch.Size = Settings3D.Instance.TrafficSize;
				}
			}

			#endregion

			#region Dispose

			/// <summary>
			/// Returns the route to its pool and clears both the local box list and LineShape3D's
			/// shared pool, so no stale boxes remain.
			/// </summary>
			void _DisposeRoute()
			{
				if (m_Route != null)
				{
					m_Route.Dispose();
					m_Route = null;
				}

				m_RouteLines.Clear();
				LineShape3D.ClearAll();
			}

			/// <summary>
			/// Expects Load to have created the road, river and hydro batches, because those are
			/// disposed without null checks. The shared static pools for labels, sprites and shapes
			/// are released together with this layer's own objects.
			/// </summary>
			public void Dispose()
			{
				FlightPlan.AnyFlightPlanChanged -= _OnAnyFlightPlanChanged;

				if (m_AirportLabel != null)
				{
					m_AirportLabel.Dispose();
					m_AirportLabel = null;
				}

				if (m_CustomLocationsLabel != null)
				{
					m_CustomLocationsLabel.Dispose();
					m_CustomLocationsLabel = null;
				}

				if (m_RoutePointLabel != null)
				{
					m_RoutePointLabel.Dispose();
					m_RoutePointLabel = null;
				}

				TextLabel3D.OnDisposeAll();

				if (m_ObstructionBatch != null)
				{
					m_ObstructionBatch.Dispose();
					Sprite.Batch.OnDisposeAll();
					m_ObstructionBatch = null;
				}

				if (m_TrafficBatch != null)
				{
					m_TrafficBatch.Dispose();
					Shape3D.Batch.OnDisposeAll();
					m_TrafficBatch = null;
				}

				foreach (var runway in m_Runways) runway.Dispose();

				m_Runways.Clear();

				if (m_Realview != null)
				{
					m_Realview.Recycle();
				}

				m_RoadsBatch.Dispose();

				_DisposeRoute();

				m_RiversBatch.Dispose();
				m_HydroBatch.Dispose();
			}

			#endregion

			#region Route

			/// <summary>
			/// Colors apply only to an existing route. Both colors use the dim factor, so they
			/// follow day and night mode.
			/// </summary>
			void _ConfigureRouteColors()
			{
				if (m_Route == null) return;

				m_Route.Color = m_DimFactor*OGL.SetColor4(0.77f, 0.12f, 0.77f, 1f);
				m_Route.BorderColor = m_DimFactor*OGL.SetColor4(1f, 0.7f, 1f, 1f);
			}

			/// <summary>
			/// Runs at most every 500 ms. The raw offset is 0 unless both indicated and true
			/// altitude are valid, and it is smoothed by averaging with the previous value. The
			/// route is marked dirty only when the smoothed value moves 25 ft or more from the
			/// applied offset.
			/// </summary>
			void _UpdateIndicatedAltitudeOffset()
			{
				if (Time.ApplicationTime < m_NextAltitudeOffsetCheck) return;

				m_NextAltitudeOffsetCheck = Time.ApplicationTime + Time.FromMilliseconds(500);

				var offset = Altitude.Zero;

				var indicatedAltitude = OwnshipReport.Current.IndicatedAltitude;
				if (indicatedAltitude.IsValid)
				{
					var altitude = OwnshipReport.Current.Altitude;
					if (altitude.IsValid)
					{
						offset = altitude - indicatedAltitude;
					}
				}

				// Addition binds tighter than the shift, so this is (previous + new) / 2. For
				// example, a steady 100 ft offset from 0 gives 50, 75, 87, 93, and the 25 ft rule
				// applies 50 and then 87.
				m_SmoothedAltitudeOffset.Feet = m_SmoothedAltitudeOffset.Feet + offset.Feet >> 1;

				var change = IndicatedAltitudeOffset - m_SmoothedAltitudeOffset;
				if (Math.Abs(change.Feet) >= 25)
				{
					IndicatedAltitudeOffset = m_SmoothedAltitudeOffset;
					m_IsRouteDirty = true;
				}
			}

			/// <summary>
			/// Does nothing unless something has marked the route dirty. A route needs at least two
			/// waypoints to be created, and an existing route is reconfigured even when the plan
			/// shrinks below that, so it reflects the new plan.
			/// </summary>
			public void _UpdateRoute(GeoRectangle wpRect)
			{
				_UpdateIndicatedAltitudeOffset();

				if (!m_IsRouteDirty) return;

				m_IsRouteDirty = false;

				var route = AppState.ActiveFlightPlan.Route;
				// Route boxes and target highlighting exist only when the first waypoint has a
				// target altitude.
				m_HasRouteTarget = route.Count > 0 && route[0]._TargetAltitudeSet.IsValid;

				if (route.Count > 1)
				{
					if (m_Route == null) m_Route = Route3D.GetOrCreate();

					m_Route.Configure(AppState.ActiveFlightPlan, IndicatedAltitudeOffset);

					_UpdateRouteWaypoints(wpRect);
					_ConfigureRouteColors();
				}
				else if (m_Route != null)
				{
					m_Route.Configure(AppState.ActiveFlightPlan, IndicatedAltitudeOffset);

					_UpdateRouteWaypoints(wpRect);
				}
			}

			/// <summary>
			/// Rebuilds the waypoint labels and the route guidance boxes. Each segment of at least
			/// 400 ft with an end inside wpRect gets evenly spaced boxes, placed from the first
			/// step to the segment's end and raised by the indicated altitude offset. The
			/// highlighting is then reapplied.
			/// </summary>
			public void _UpdateRouteWaypoints(GeoRectangle wpRect)
			{
				if (m_RoutePointLabel != null)
				{
					m_RoutePointLabel.Clear();
					m_RoutePointLabel.AdjustSize(false);
				}

				// Without a route target, both the boxes and the waypoint labels are left empty.
				if (!m_HasRouteTarget)
				{
					m_RouteLines.Clear();
					LineShape3D.ClearAll();
					return;
				}

				var halfWidthFt = Settings3D.GetHalfWidthFt(Settings3D.Instance.RouteWidthCruise);

				m_RouteLines.Clear();
				LineShape3D.ClearAll();

				var spacingSteps = Settings3D.GetSpacingSteps(Settings3D.Instance.RouteBoxSpacing);
				if (spacingSteps == 0) return;

				// Integer division: with 10 spacing steps each box covers 3038 ft. A 12000 ft
				// segment gets 12000 / 3038 = 3 boxes at lerp 1/3, 2/3 and 1, and any segment of
				// 24304 ft or more gets exactly the spacing step count.
				var feetPerStep = 30380/spacingSteps;
				var spacingFactor = 1f/spacingSteps;

				foreach (var waypoint in AppState.ActiveFlightPlan.Route)
				{
					// Labels are added for every waypoint, including those without route lines,
					// before the segment filtering below.
					_UpdateWaypointLabel(waypoint);

					if (waypoint.RouteLines == null ||
					    waypoint.RouteLines.Count <= 0) continue;

					foreach (var segment in waypoint.RouteLines)
					{
						if (segment.Length.Feet < 400) continue;

						if (!wpRect.ContainsCoord(segment.StartLocation) &&
						    !wpRect.ContainsCoord(segment.EndLocation)) continue;

						int interpolationSteps;
						float interpolationNormaliseFactor;

						if (segment.Length.Feet < 24304)
						{
							interpolationSteps = segment.Length.Feet/feetPerStep;

							if (interpolationSteps < 1)
							{
								interpolationSteps = 1;
							}

							interpolationNormaliseFactor = 1f/interpolationSteps;
						}
						else
						{
							interpolationSteps = spacingSteps;
							interpolationNormaliseFactor = spacingFactor;
						}

						var normalizedStartPos = Terrain.GetPos3D(segment.StartLocation, segment.StartAltitude);
						var normalizedEndPos = Terrain.GetPos3D(segment.EndLocation, segment.EndAltitude);

						if (IndicatedAltitudeOffset.Feet != 0)
						{
							normalizedStartPos.Y += IndicatedAltitudeOffset.Feet;
							normalizedEndPos.Y += IndicatedAltitudeOffset.Feet;
						}

						// The loop starts at step 1, so no box sits on a segment's start point.
						// The last box sits on the segment's end.
						for (var tt = 1; tt <= interpolationSteps; ++tt)
						{
							var interpolationValue = tt*interpolationNormaliseFactor;

							var lineShape = LineShape3D.GetOrCreateTarget(halfWidthFt);
							lineShape.Position = OpenTK.Vector3.Lerp(normalizedStartPos, normalizedEndPos, interpolationValue);
							lineShape.Tag = segment;
							lineShape.Lerp = interpolationValue;
							lineShape.PitchYaw.Y = (float) -segment.Course.InRadians();

							m_RouteLines.Add(lineShape);
						}
					}
				}

				// When the plan ends in an airport landing, the final box, at the runway end, is
				// dropped.
				if (m_RouteLines.Count > 1 &&
				    AppState.ActiveFlightPlan.Route.LastWaypoint.IsAirportLanding)
				{
					m_RouteLines.RemoveAt(m_RouteLines.Count - 1);
				}

				_UpdateTarget();
			}

			/// <summary>
			/// Skips airports, pseudo waypoints and waypoints within 1500 ft of the camera. A
			/// waypoint with an expected altitude has its label 600 ft above that altitude, and one
			/// without sits at the label bias above the ground. A waypoint tied to an airport shows
			/// the airport code and records it so the airport pass does not label it again.
			/// </summary>
			private void _UpdateWaypointLabel(Waypoint waypoint)
			{
				if (waypoint.Type == Waypoint.WaypointType.Airport) return;

				if (waypoint.IsPseudoWaypoint) return;

				if (m_LabelArea.ContainsCoord(waypoint.Location)) return;

				var position = Terrain3D.Instance.GetPos3D_Ground(waypoint.Location);

				if (waypoint.ExpectedAltitude.IsValid)
				{
					position.Y += 600 + waypoint.ExpectedAltitude.Feet;
				}
				else
				{
					position.Y += m_LabelBias;
				}

				if (IndicatedAltitudeOffset.Feet != 0)
				{
					position.Y += IndicatedAltitudeOffset.Feet;
				}

				var color = (iColor) iColors.Purple;
				var style = m_SearchResult_TextStyle;
				var name = waypoint.ObjectShortName;

				var airport = waypoint.GetAssociatedAirport(false);
				if (airport.IsValid)
				{
					name = airport.AirportCode.StringValue;

					if (!m_AirportCodesWithLabels.ContainsKey(airport.AirportCode._value))
					{
						m_AirportCodesWithLabels.Add(airport.AirportCode._value, true);
					}
				}

				// Names of four characters or fewer get the larger bold font.
				var font = name.Length <= 4 ? FontScaling.Font32Bold : FontScaling.Font28Bold;

				m_RoutePointLabel.AddText(position, 100, font, color, style, name, MapStyleCatalog.BlackPen6,
					MapStyleCatalog.MagentaPen4, null);
			}

			private void _OnAnyFlightPlanChanged(FlightPlan plan, FlightPlan.ChangeEvent e)
			{
				m_IsRouteDirty = true;
			}

			/// <summary>
			/// Walks the boxes in route order. The first box on the current route line at or past
			/// the aircraft's progress is bright, the box after it gets the next color and the
			/// following ones are dim. While tracking ownship, boxes past the current one stay
			/// visible only while a countdown of 3 lasts. Nearly straight steps (under 0.02 rad of
			/// yaw) use it up, and a turn over 0.25 rad resets it to 2.
			/// </summary>
			public void _UpdateTarget()
			{
				if (!m_HasRouteTarget) return;

				var currentRouteLine = AppState.FlightInfo.CurrentRouteLine;
				var currentLerp = AppState.FlightInfo.CurrentRouteLineLerp;
				var foundCurrent = false;
				var remaining = 0;
				var showAll = !EfisMode.IsTrackingOwnship;
				// When not tracking ownship, every box is visible and only the box after the
				// current one gets the next color.
				var highlightCount = showAll ? 1 : 3;
				var lastYaw = 0f;

				foreach (var line in m_RouteLines)
				{
					if (remaining > 0)
					{
						if (remaining == highlightCount)
						{
							line.InstanceScaleColors = AppState.IsNightMode ? LineShape3D.NextColor_Night : LineShape3D.NextColor;
						}
						else
						{
							line.InstanceScaleColors = AppState.IsNightMode ? LineShape3D.DimColor_Night : LineShape3D.DimColor;
						}

						line.IsVisible = true;

						double yawChange = Math.Abs(lastYaw - line.PitchYaw.Y);
						if (yawChange < 0.02)
						{
							--remaining;
						}
						else if (yawChange > 0.25)
						{
							remaining = highlightCount - 1;
						}

						lastYaw = line.PitchYaw.Y;
					}
					else
					{
						// The start location is compared because several lines can share one
						// segment. The lerp check skips boxes already behind the aircraft on that
						// segment.
						if (!foundCurrent && line.Lerp >= currentLerp &&
						    line.Tag != null && currentRouteLine != null &&
						    (line.Tag as WaypointList.RouteLine).StartLocation == currentRouteLine.StartLocation)
						{
							foundCurrent = true;
							line.IsVisible = true;
							line.InstanceScaleColors = AppState.IsNightMode ? LineShape3D.BrightColor_Night : LineShape3D.BrightColor;
							remaining = highlightCount;
							lastYaw = line.PitchYaw.Y;
							continue;
						}

						line.IsVisible = showAll;
						line.InstanceScaleColors = AppState.IsNightMode ? LineShape3D.DimColor_Night : LineShape3D.DimColor;
					}
				}
			}

			#endregion

			#region Obstructions Filter

			/// <summary>
			/// Assigned as the obstruction trees' Filter. It drops obstructions shorter than the
			/// user's minimum AGL setting, and a setting of 0 or less keeps all of them.
			/// </summary>
			public void _FilterObstructions(List<Obstruction> list)
			{
				var minAglFeet = AppState.AppSettings.FilterObstructions;
				if (minAglFeet <= 0) return;

				// Iterates backwards so RemoveAt does not shift elements that have not been
				// checked yet.
				for (var i = list.Count - 1; i >= 0; --i)
				{
					if (list[i].AglFt < minAglFeet)
					{
						list.RemoveAt(i);
					}
				}
			}

			#endregion

			#region Update

			/// <summary>
			/// Runs the content update while holding the elevation map's data lock, so elevation
			/// lookups see consistent data. The first-update flag on the map router is reset in
			/// finally, even when the update throws.
			/// </summary>
			public void Update(bool isFirst)
			{
				try
				{
					if (isFirst)
					{
						AppState.MapEventRouter.IsFirstContentUpdate = true;
					}

					Lock.Execute(Terrain3D.ElevationMap.DataLock, StringTable.Lookup(124151),
						() => _PerformContentUpdate(isFirst));
				}
				finally
				{
					AppState.MapEventRouter.IsFirstContentUpdate = false;
				}
			}

			/// <summary>
			/// Runs at most every 40 ms. It derives ranges from AGL, refreshes throb, traffic and
			/// route, and does a full rebuild when the focus point leaves the cached area or the 10
			/// s timer expires with real views on. It then picks a real-view airport and finally
			/// refreshes obstructions when the focus point moves or the altitude changes.
			/// </summary>
			void _PerformContentUpdate(bool isFirst)
			{
				if (isFirst)
				{
					Log.Info(StringTable.Lookup(124113));
				}

				if (Time.ApplicationTime < m_NextUpdateTime) return;

				m_NextUpdateTime = Time.ApplicationTime + Time.FromMilliseconds(40);

				// The route highlight is updated before the content-loading switch is checked, so
				// it keeps following the aircraft while loading is disabled.
				_UpdateTarget();

				if (EfisMode.DisableContentLoading) return;

				if (AppState.IsNightMode != m_NightMode)
				{
					CreateColorsForDayNight();
				}

				var wasAltitudeChanged = false;
				Camera camera = Camera.Instance;

				var isTrackingAircraft = AviationMap.Instance != null &&
				                         FlightPhaseManager.Instance.IsInFlight &&
				                         AviationMap.Instance.TrackingAirplane;

				if (isFirst)
				{
					Log.Info(StringTable.Lookup(124729));
				}

				// The focus point is halfway between the camera and the center terrain tile's
				// center, so content is centered between the viewpoint and the loaded terrain.
				var tileCenter = Terrain.GetCenterTile().GeoArea.GetCenter();
				var focus = Coordinate.FindMidPoint(camera.Location, tileCenter);

				Altitude agl;
				Altitude altitude;

				// While in flight and tracking the aircraft, the aircraft's AGL and altitude are
				// used. Otherwise, AGL comes from the camera position and altitude is that AGL
				// added to the terrain elevation at the focus point.
				if (isTrackingAircraft)
				{
					agl = AppState.AircraftStatus.AGL;
					altitude = AppState.AircraftStatus.Altitude;
				}
				else
				{
					agl = Terrain.GetAGL(camera.Position);
					altitude = agl + Terrain3D.GetElevation(focus);
				}

				// Obstructions whose top is above 1500 ft below the current altitude pass the MSL
				// test later. The AGL floor is AGL / 16, limited to 0..325, so it is 125 ft at
				// 2000 ft AGL.
				var mslLimitFeet = altitude.Feet - 1500;
				var minAglFeet = MathUtil.Clamp(agl.Feet >> 4, 0, 325);

				// A change counts only if it is at least 100 ft and larger than AGL / 16. At 3200
				// ft AGL the threshold is 200 ft.
				var altitudeDelta = Math.Abs(m_LastAltitudeFeet - altitude.Feet);
				if (altitudeDelta >= 100 && altitudeDelta > agl.Feet >> 4)
				{
					wasAltitudeChanged = true;
					m_LastAltitudeFeet = altitude.Feet;
				}

				var refreshObstructions = wasAltitudeChanged || !m_ObstructionRefreshRect.ContainsCoord(focus);

				var isMouseDown = AviationMap.Instance.IsMouseDown || EfisMode.Instance.IsMouseDown;
				var cachedRect = isMouseDown && Time.ApplicationTime < m_HoldRectUntil
					? m_HoldCachedLocationDataRect
					: m_CachedLocationDataRect;

				// The && binds tighter than ||: a full refresh happens when the focus point leaves
				// the cached area, or when real views are shown and the 10 s refresh timer has run
				// out.
				var needsFullRefresh = !cachedRect.ContainsCoord(focus) ||
				                       Settings3D.Instance.ShowRealviews && Time.ApplicationTime > m_NextFullRefresh;

				// With a view distance of 280800 this is 196560 / 6000 = 32, the cap on every
				// range below.
				var maxRangeNm = (int) (Renderer3D.MaxViewDistance*0.7f/6000f);

				// Path fade distance is 3 + AGL/150 nautical miles, clamped to 1..32, times the
				// range factor and capped at 32, then converted. At 1500 ft AGL that is 13 * 6000
				// = 78000.
				PathFadeDistMax = (float) Math.Min(maxRangeNm,
					ContentRangeFactor*MathUtil.Clamp((double) (3f + agl.Feet/150f), 1d, maxRangeNm))*6000f;

				m_LabelSizeFactor = Renderer.SizeFactor;
				TextLabel3D.BaseSizeBoost = (FontScaling.isHighDensity ? 1.25f : 1f)/m_LabelSizeFactor;

				// Integer AGL / 1200 gives the near range, clamped to 10..25 nm. At 6000 ft AGL
				// the near range is 10 and the far range is 22.
				var nearRangeNm = Math.Min(maxRangeNm, (int) (ContentRangeFactor*MathUtil.Clamp(5 + agl.Feet/1200, 10, 25)));
				var farRangeNm = Math.Min(maxRangeNm, (int) (ContentRangeFactor*(nearRangeNm + 12)));

				var airportArea = new GeoRectangle(camera.Location, Distance.FromNauticalMiles(farRangeNm));
				m_LabelArea = new GeoRectangle(camera.Location, Distance.FromFeet(1500));
				// Label height above the ground grows with the size boost. With a boost of 1 the
				// labels sit 250 above the terrain.
				m_LabelBias = 250f*TextLabel3D.BaseSizeBoost;

				var contentArea = new GeoRectangle(focus, Distance.FromNauticalMiles(farRangeNm));
				var hydroArea = new GeoRectangle(tileCenter, Distance.FromNauticalMiles(21));

				// The RouteBoxSpacing setting is used as an index, so its value must stay below
				// the table length of 5.
				var routeSearchNm = m_OverlaySearchRange[(int) Settings3D.Instance.RouteBoxSpacing];
				var routeArea = new GeoRectangle(camera.Location, Distance.FromNauticalMiles(routeSearchNm));

				_UpdateThrob();
				_UpdateTraffic(contentArea);
				_UpdateRoute(routeArea);

				if (isFirst)
				{
					Log.Info(StringTable.Lookup(124772), needsFullRefresh);
				}

				if (needsFullRefresh)
				{
					m_HoldRectUntil = Time.ApplicationTime + Time.FromMilliseconds(2000);

					// The route waypoints and their labels are rebuilt on every full refresh, so
					// route labels follow the moving route area even when the plan itself has not
					// changed.
					_UpdateRouteWaypoints(routeArea);

					if (isFirst)
					{
						// The first refresh is followed by another after 3 s, in place of the
						// usual 10 s.
						m_NextFullRefresh = Time.ApplicationTime + Time.FromSeconds(3);
					}
					else
					{
						m_NextFullRefresh = Time.ApplicationTime + Time.FromSeconds(10);
					}

					m_RoadsBatch.Clear();
					m_RiversBatch.Clear();
					m_HydroBatch.Clear();

					foreach (var runway in m_Runways) runway.Recycle();

					m_Runways.Clear();

					if (m_AirportLabel != null)
					{
						m_AirportLabel.Clear();
						m_AirportLabel.AdjustSize(false);
					}

					if (m_CustomLocationsLabel != null)
					{
						m_CustomLocationsLabel.Clear();
						m_CustomLocationsLabel.AdjustSize(false);
					}

					// Airport and custom location searches cover 20 + AGL/500 nm, clamped to
					// 30..52 and then capped by the 32 nm limit.
					var searchRange = Math.Min(maxRangeNm,
						(int) (ContentRangeFactor*MathUtil.Clamp(20 + agl.Feet/500, 30, 52)));

					// The cached areas are 10% and 20% of the near range around the focus point.
					// Moving the focus that far triggers the next full refresh.
					m_CachedLocationDataRect = new GeoRectangle(focus, Distance.FromNauticalMiles(nearRangeNm*0.1));
					m_HoldCachedLocationDataRect = new GeoRectangle(focus, Distance.FromNauticalMiles(nearRangeNm*0.2));

					m_OverlayAirports = Airport.DataFile.FindByLocation<Airport.SearchResult>(
						focus, Distance.FromNauticalMiles(searchRange), null, 60, Airport.SearchResult.Create);

					_UpdateRoads(contentArea);
					_UpdateRivers(contentArea);
					_UpdateHydro(hydroArea);

					// Outlines scale with label size and are turned off entirely on small views
					// with a size factor below 0.69.
					FilledShape3D.Batch.OutlineThickness = m_LabelSizeFactor*3f;

					if (m_LabelSizeFactor < .69f)
					{
						FilledShape3D.Batch.OutlineThickness = 0;
					}

					if (isFirst)
					{
						Log.Info(StringTable.Lookup(124756) + m_OverlayAirports.Count);
					}

					// Codes of airports on the route. They force an airport label and make the
					// real-view choice favor these airports.
					m_RouteAirportCodes.Clear();
					foreach (var waypoint in AppState.ActiveFlightPlan.Route)
					{
						if (waypoint.HasAssociatedAirport)
						{
							m_RouteAirportCodes.Add(waypoint.GetAssociatedAirport(false).AirportCode._value);
						}
					}

					foreach (var airportSearchResult in m_OverlayAirports)
					{
						var airport = airportSearchResult.Airport;

						var isInAirportArea = airportArea.ContainsCoord(airport.Location);

						var labelPosition = Terrain3D.Instance.GetPos3D_Ground(airport.Location);
						labelPosition.Y += m_LabelBias;

						var runways = _GetRunwaysIfHasHardSurfaceRunwayGreater1500Feet(airport);
						var hasRunways = runways != null && runways.Count > 0;

						// An airport is labeled if it has a usable hard runway over 1500 ft, lies
						// in the far-range area or is on the route. Route waypoint labels take
						// precedence over airport labels.
						var wantsLabel = hasRunways ||
						                 airportArea.ContainsCoord(airport.Location) ||
						                 m_RouteAirportCodes.Contains(airport.AirportCode._value);

						if (wantsLabel && !m_LabelArea.ContainsCoord(airport.Location))
						{
							var labelSize = hasRunways ? 100 : 80;
							var labelColor = hasRunways ? m_SearchResult_Color : m_NearbyPoint_Color;
							var labelStyle = hasRunways ? m_SearchResult_TextStyle : m_NearbyPoint_TextStyle;

							if (m_AirportLabel != null &&
							    !m_AirportCodesWithLabels.ContainsKey(airport.AirportCode._value))
							{
								m_AirportLabel.AddText(labelPosition, labelSize, FontScaling.Font32Bold, labelColor, labelStyle,
									airport.AirportCode.StringValue, MapStyleCatalog.GrayPen6, MapStyleCatalog.BlackPen4, null);
							}
						}

						// Runway geometry is built only for airports inside the far-range area
						// that have usable runways.
						if (isInAirportArea && hasRunways)
						{
							foreach (var r in runways)
							{
								m_Runways.Add(Runway3D.GetOrCreate(airport, r));
							}
						}
					}

					if (isFirst)
					{
						Log.Info(StringTable.Lookup(124816));
					}

					// At most 128 custom locations within the search range are requested, and
					// those inside the label-exclusion box are skipped.
					var customLocations = CustomLocation.Controller.Instance.GetByLocation(focus,
						Distance.FromNauticalMiles(searchRange), 128, true);

					foreach (var result in customLocations)
					{
						if (m_LabelArea.ContainsCoord(result.ObjectLocation)) continue;

						var location = result.CustomLocation;

						var position = Terrain3D.Instance.GetPos3D_Ground(location.Location);
						position.Y += m_LabelBias;

						m_CustomLocationsLabel.AddText(position, 100, FontScaling.Font28Regular, location.Color.Highlight,
							location.Color.Tint, location.Name, MapStyleCatalog.WhitePen6, MapStyleCatalog.RedPen4,
							location.IconType.Icon.Bitmap);
					}
				}

				var isRealviewTime = Time.ApplicationTime > EarliestTimeForRealview;
				// The camera counts as looking at the ground when it is low with a shallow pitch,
				// or higher with a more downward pitch. For example, at 8000 ft AGL the pitch must
				// be below 0.1.
				var isViewingGround = agl.Feet < 5000 && Camera.Pitch < 0.2f ||
				                      agl.Feet < 10000 && Camera.Pitch < 0.1f ||
				                      agl.Feet < 30000 && Camera.Pitch < -0.2f;

				if (isRealviewTime)
				{
					if (!isViewingGround)
					{
						m_Realview = null;
					}
					else if (!AviationMap.Instance.IsMouseDown)
					{
						// One selection per 3 s across all layers. No real view is chosen while
						// the map's mouse is down.
						EarliestTimeForRealview = Time.ApplicationTime + Time.FromSeconds(3);

						var bestAirport = Airport.Header.Null;
						var bestDistance = long.MaxValue;

						// Looks ahead along the camera's forward vector by 3 or 5 times cos(pitch)
						// * (2500 + AGL), capped at 90000. Tracking at level pitch and 3000 ft AGL
						// gives 5 * 5500 = 27500.
						float lookAheadFactor = isTrackingAircraft ? 5 : 3;
						var lookAhead = lookAheadFactor*(float) Math.Cos(Camera.Pitch)*(2500f + Camera.AGL);
						if (lookAhead > 90000f)
						{
							lookAhead = 90000f;
						}

						var lookAt = Terrain3D.Instance.GetCoordinate(camera.Position + lookAhead*camera.Forward);
						var currentCode = m_Realview != null ? m_Realview.Airport.AirportCode : NavDB.StaticString.Empty;

						foreach (var airportSearchResult in m_OverlayAirports)
						{
							var airport = airportSearchResult.Airport;

							if (!airportArea.ContainsCoord(airport.Location) ||
							    !airport.MoreInfo.HasRealviewImage) continue;

							var distance = Utilities.Geo.FindDistance_SquaredUnits(lookAt, airport.Location);

							// Squared distances are divided by 4 for route airports and by 2 for
							// the airport already shown. Both are therefore preferred, and the
							// current choice resists switching.
							if (m_RouteAirportCodes.Contains(airport.AirportCode._value))
							{
								distance >>= 2;
							}
							else if (airport.AirportCode._value == currentCode._value)
							{
								distance >>= 1;
							}

							if (distance < bestDistance)
							{
								bestDistance = distance;
								bestAirport = airport;
							}
						}

						// The real view is replaced only when the best airport's code differs from
						// the one shown. When real views are off, the old one is recycled and none
						// is created.
						if (m_Realview == null ||
						    bestAirport.AirportCode.StringValue != m_Realview.Airport.AirportCode.StringValue)
						{
							if (m_Realview != null)
							{
								m_Realview.Recycle();
								m_Realview = null;
							}

							if (Settings3D.Instance.ShowRealviews)
							{
								m_Realview = RealView3D.GetOrCreate(bestAirport);
							}
						}
					}
				}

				if (isFirst)
				{
					Log.Info(StringTable.Lookup(124868));
				}

				// Everything below runs only when the focus point has left the obstruction area or
				// the altitude changed.
				if (!refreshObstructions) return;

				if (m_ObstructionBatch != null) m_ObstructionBatch.IsDirty = true;

				if (m_TrafficBatch != null) m_TrafficBatch.IsDirty = true;

				// The search radius is 5 + AGL/256 nm with the added part limited to 15, so at
				// 2560 ft AGL it is 15 nm. The refresh area is 40% of that while the mouse is down
				// and 10% otherwise.
				var searchNm = 5 + MathUtil.Clamp(agl.Feet >> 8, 0, 15);
				double refreshNm = searchNm*(AviationMap.Instance.IsMouseDown ? 0.4f : 0.1f);
				m_ObstructionRefreshRect = new GeoRectangle(focus, Distance.FromNauticalMiles(refreshNm));

				// From 12000 ft AGL up, low-resolution data is used without trying the
				// high-resolution set.
				var isHighAgl = agl.Feet >= 12000;
				if (isHighAgl)
				{
					m_UseLoRezObstructionData = true;
				}

				var tree = m_UseLoRezObstructionData ? m_LoRezObstructionData : m_HiRezObstructionData;
				tree.Filter = _FilterObstructions;
				var obstructions = m_UseLoRezObstructionData ? m_LoRezObstructions : m_HiRezObstructions;

				while (true)
				{
					var searchArea = new GeoRectangle(camera.Location, Distance.FromNauticalMiles(searchNm));
					tree.Search(searchArea, ref obstructions);

					// Low resolution is dropped again only below 7000 ft AGL, when low-resolution
					// hits are under 1200, the 7 s hold has expired and the high-resolution search
					// finds fewer than 2400.
					if (m_UseLoRezObstructionData && !isHighAgl && agl.Feet <= 7000 &&
					    obstructions.Count < MinShapesLowAGL && Time.ApplicationTime > m_LoRezHoldUntil)
					{
						m_HiRezObstructionData.Search(searchArea, ref m_HiRezObstructions);

						if (m_HiRezObstructions.Count < MaxShapesLowAGL)
						{
							m_UseLoRezObstructionData = false;
							obstructions = m_HiRezObstructions;
							tree = m_HiRezObstructionData;
						}
					}

					if (!m_UseLoRezObstructionData && obstructions.Count > MaxShapesHighAGL)
					{
						m_UseLoRezObstructionData = true;
						obstructions = m_LoRezObstructions;
						tree = m_LoRezObstructionData;
						tree.Filter = _FilterObstructions;
						tree.Search(searchArea, ref obstructions);
						m_LoRezHoldUntil = Time.ApplicationTime + Time.FromSeconds(7);
					}

					if (m_ObsIndex == null)
					{
						_LoadObstructionIndex();
					}

					if (m_ObstructionBatch != null)
					{
						m_ObstructionBatch.Clear();
					}

					// The cap is 1200, 1500, 2000 or 3000 by AGL floor band. Above it, the MSL
					// rule effectively turns off and the AGL floor rises by half.
					var maxCount = minAglFeet < 100
						? minAglFeet < 60 ? 1200 : 1500
						: minAglFeet < 200 ? 2000 : 3000;

					if (obstructions.Count > maxCount)
					{
						mslLimitFeet = 30000;
						minAglFeet = (int) (minAglFeet*1.5f);
					}

					var mslLimitEncoded = Obstruction.ConvertElevationToMSLEncoded(mslLimitFeet);
					var cameraPosition = camera.Position;

					m_ObstructionSprites.Clear();

					var yScale = Terrain3D.YScale;

					foreach (var obstruction in obstructions)
					{
						var aglFeet = obstruction.AglFt;

						// An obstruction is kept if it is taller than the AGL floor, or if it is
						// over 50 ft with its encoded top above the encoded MSL limit.
						if (aglFeet > minAglFeet || aglFeet > 50 && obstruction.MSL_Max_Encoded > mslLimitEncoded)
						{
							var position = Terrain.GetPos3D_GroundPrecise(obstruction.Location);
							// The sprite is raised by 9/16 of its AGL height: 320 ft gives 180,
							// scaled by the terrain's vertical scale.
							position.Y += yScale*(aglFeet*9 >> 4);

							var dx = position.X - cameraPosition.X;
							var dz = position.Z - cameraPosition.Z;

							var style = m_ObsIndex[obstruction.Type.TypeIndex];
							var spriteFrame = aglFeet < 500 ? style.lowAltitudeSprite : style.highAltitudeSprite;

							m_ObstructionSprites.Add(new ObstructionSprite(position, aglFeet, spriteFrame, dx*dx + dz*dz));
						}
					}

					// Stops once fewer than 700 * range-factor sprites remain. Otherwise it
					// switches to low-resolution data, or if already there, shrinks the radius and
					// retries.
					if (m_ObstructionSprites.Count < ContentRangeFactor*700d)
					{
						_FillObstructionBatch(m_ObstructionSprites, m_ObstructionBatch);
						return;
					}

					if (!m_UseLoRezObstructionData)
					{
						m_UseLoRezObstructionData = true;
						obstructions = m_LoRezObstructions;
						tree = m_LoRezObstructionData;
						tree.Search(searchArea, ref obstructions);
						m_LoRezHoldUntil = Time.ApplicationTime + Time.FromSeconds(7);
					}
					else
					{
						// The radius is scaled by the square root of target over found count: 2000
						// sprites at factor 1 gives sqrt(0.25) = 0.5, so 15 nm becomes 7.
						searchNm = (int) (searchNm*Math.Sqrt(ContentRangeFactor*500d/m_ObstructionSprites.Count));
					}
				}
			}

			#endregion

			#region Update Traffic

			/// <summary>
			/// Advances the throb angle by 25 base units per 4 ms elapsed (40 ms gives 250). A step
			/// over 1440 units adds one full 1440 and rounds down to a multiple of it, and a step
			/// over 480 rounds down to a multiple of 480. The throb amplitude then sets the scale
			/// factor to 1 - t + t*cos(angle).
			/// </summary>
			private void _UpdateThrob()
			{
				var applicationTime = Time.ApplicationTime;
				var difference = (int) (applicationTime.Milliseconds - m_LastThrobTime.Milliseconds);
				m_LastThrobTime = applicationTime;
				var duration = (difference >> 2)*25;

				if (duration > 1440)
				{
					m_ThrobAngle.BaseUnits = m_ThrobAngle.BaseUnits + 1440;
					m_ThrobAngle.BaseUnits = m_ThrobAngle.BaseUnits/1440*1440;
				}
				else
				{
					m_ThrobAngle.BaseUnits += duration;
					if (duration > 480) m_ThrobAngle.BaseUnits = m_ThrobAngle.BaseUnits/480*480;
				}

				m_ThrobAngle.Normalize();

				var throb = TrafficThrobFactor[(int) Settings3D.Instance.TrafficThrob];
				m_ThrobFactor = 1 - throb + throb*(float) m_ThrobAngle.CosOf();
			}

			/// <summary>
			/// Refreshes the traffic batch at most every 400 ms, or every 2000 ms with more than
			/// seven reports. These delays are halved above medium render speed and quartered at
			/// fastest, and the area moving away from the last refresh bypasses the delay. Ownship
			/// is drawn when the camera is not following it, and reports are drawn when traffic is
			/// shown.
			/// </summary>
			public void _UpdateTraffic(GeoRectangle bounds)
			{
				if (m_TrafficBatch == null) return;

				try
				{
					// The throb factor is set on every call, so the animation continues while the
					// refresh itself is throttled.
					m_TrafficBatch.ThrobFactor = m_ThrobFactor;

					if (Time.ApplicationTime < m_TrafficMinTimeToUpdate &&
					    m_LastTrafficOverlayRect.ContainsCoord(bounds.GetCenter())) return;

					m_LastTrafficOverlayRect = bounds;

					var delayMs = Reports.Count > 7 ? 2000 : 400;
					if (Settings3D.Instance.RenderSpeed > Settings3D.Speed.Medium)
					{
						delayMs >>= Settings3D.Instance.RenderSpeed == Settings3D.Speed.Fastest ? 2 : 1;
					}

					m_TrafficMinTimeToUpdate = Time.ApplicationTime + Time.FromMilliseconds(delayMs);

					// The back list is cleared and the two lists are swapped, so Reports becomes
					// an empty list that is refilled from the receiver below.
					m_Back_Reports.Clear();

					var swap = Reports;
					Reports = m_Back_Reports;
					m_Back_Reports = swap;

					m_TrafficBatch.Clear();
					m_TrafficBatch.Size = Settings3D.Instance.TrafficSize;

					if (!CameraFollower.Instance.isTrackingOwnship)
					{
						var ownship = AppState.AircraftStatus;
						if (bounds.ContainsCoord(ownship.Location))
						{
							m_TrafficBatch.AddInstance(ownship.Location, ownship.Altitude, ownship.Course, ownship.Speed,
								ownship.VerticalSpeed, 0f);
							m_TrafficBatch.IsDirty = true;
						}
					}

					if (!Settings3D.Instance.ShowTraffic) return;

					var time = Time.ApplicationTime;

					Reports.AddRange(SystemInitializer.Instance.AdsbHardware.Traffic.Values);
					var minDecodedTime = time - Time.FromSeconds(60);

					foreach (var t in Reports)
					{
						// Reports are skipped when their altitude is out of range, they were
						// decoded more than 60 s ago, ghost detection has flagged them, or they
						// lie outside the area.
						if (t.IsAltitudeOutOfRange ||
						    t.DecodedTime < minDecodedTime ||
						    t.GhostDetectCounter > 0 ||
						    !bounds.ContainsCoord(t.Location)) continue;

						float deltaT = time.Milliseconds - t.DecodedTime.Milliseconds;

						var speed = t.IsHorizontalVelocityAvailable
							? Speed.FromKnots((int) t.HorizontalVelocityKnots)
							: Speed.Zero;
						var climbRate = t.IsVerticalVelocityAvailable
							? t.VerticalVelocityFeetPerMinute
							: VerticalSpeed.Zero;

						var terrain = Terrain3D.GetElevation(t.Location);
						var altitude = t.Altitude;
						// Traffic reported below the terrain is drawn at terrain elevation so it
						// does not disappear under the ground.
						if (altitude.Feet < terrain.Feet)
							altitude.Feet = terrain.Feet;

						m_TrafficBatch.AddInstance(t.Location, altitude, t.Heading, speed, climbRate, deltaT);
					}

					m_TrafficBatch.TimeOfLastUpdate = Time.ApplicationTime;
					m_TrafficBatch.IsDirty = true;
				}
				catch (Exception ex)
				{
					Log.Warn(StringTable.Lookup(124475), SystemInitializer.Instance.AdsbHardware.Traffic.Count, ex);
				}
			}

			#endregion

			#region Roads, Rivers, ... Content

			/// <summary>
			/// Only runs when roads are enabled. Line width is the size factor times 1 +
			/// 4/(category + 1), so category 0 gives 5, category 1 gives 3 and category 3 gives 2.
			/// The outline is 2 wider, or pushed negative on small views so no outline shows.
			/// </summary>
			public void _UpdateRoads(GeoRectangle area)
			{
				if (!Settings3D.Instance.ShowRoads) return;

				m_RoadsBatch.UsesOutlines = m_UseOutlines;

				Renderer3D.m_RoadsData.TreeData.Search(area, ref m_GeoShapes_Roads);

				if (m_GeoShapes_Roads.Count <= 0) return;

				var color = m_DimFactor*OGL.SetColor(1f, 1f, 0.77f);
				var borderColor = m_DimFactor*OGL.SetColor(0.3f, 0.3f, 0.17f);

				m_RoadsBatch.Color = color;
				m_RoadsBatch.BorderColor = borderColor;

				var offset = 2f;
				if (m_LabelSizeFactor <= .69f)
				{
					offset = -999f;
				}

				foreach (var shape in m_GeoShapes_Roads)
				{
					var width = m_LabelSizeFactor*(1f + 4f/(shape.CategoryID + 1));
					var outlineWidth = width + offset;

					foreach (var part in shape.Parts)
					{
						var pathway = m_RoadsBatch.GetOrCreate(part);
						pathway.LineThickness = width;
						pathway.OutlineThickness = outlineWidth;
					}
				}

				m_RoadsBatch.OnContentComplete();
			}

			/// <summary>
			/// Same width rule as roads, but with no visibility setting check. Its colors are
			/// replaced at render time by the near and far water colors.
			/// </summary>
			public void _UpdateRivers(GeoRectangle area)
			{
				m_RiversBatch.UsesOutlines = m_UseOutlines;

				Renderer3D.m_RiversData.TreeData.Search(area, ref m_GeoShapes_Rivers);

				if (m_GeoShapes_Rivers.Count <= 0) return;

				var offset = 2f;
				if (m_LabelSizeFactor < .69)
				{
					offset = -999f;
				}

				m_RiversBatch.Color = m_DimFactor*OGL.SetColor(1f, 0f, 0f);
				m_RiversBatch.BorderColor = m_DimFactor*OGL.SetColor(1f, 1f, 1f);

				foreach (var shape in m_GeoShapes_Rivers)
				{
					var width = m_LabelSizeFactor*(1f + 4f/(shape.CategoryID + 1));
					var outlineWidth = width + offset;

					foreach (var part in shape.Parts)
					{
						var pathway = m_RiversBatch.GetOrCreate(part);
						pathway.LineThickness = width;
						pathway.OutlineThickness = outlineWidth;
					}
				}

				m_RiversBatch.OnContentComplete();
			}

			/// <summary>
			/// Queues every part of each water area in the area. OnContentComplete is skipped when
			/// nothing is found.
			/// </summary>
			public void _UpdateHydro(GeoRectangle area)
			{
				if (Renderer3D.m_HydroData == null) return;

				Renderer3D.m_HydroData.TreeData.Search(area, ref m_GeoShapes_Hydro);

				if (m_GeoShapes_Hydro.Count > 0)
				{
					foreach (var shape in m_GeoShapes_Hydro)
					{
						foreach (var part in shape.Parts)
						{
							m_HydroBatch.GetOrCreate(part);
						}
					}

					m_HydroBatch.OnContentComplete();
				}
			}

			#endregion

			#region Overlay Airports

			bool _IsUsableRunway(AirportRunway r)
			{
				return !r.IsRunwayEstimated && r.Width.Feet > 10 && r.Length.Feet > 10;
			}

			/// <summary>
			/// Returns null for airports without a hard surface, with a longest runway of 1500 ft
			/// or less, with no runway details, or with no usable runway. Callers therefore check
			/// for both null and an empty list.
			/// </summary>
			List<AirportRunway> _GetRunwaysIfHasHardSurfaceRunwayGreater1500Feet(Airport.Header header)
			{
				List<AirportRunway> list = null;

				if (!header.HasHardSurface) return list;

				if (header.MaxMaxRunwayLength.Value.Feet <= 1500) return list;

				var details = header.MoreInfo;
				// Runway details may be incomplete until this call completes them.
				details.CompleteRunwaysIfNecessary();

				if (details.Runways.Count <= 0) return list;

				foreach (var r in details.Runways)
				{
					if (_IsUsableRunway(r))
					{
						if (list == null) list = new List<AirportRunway>();
						list.Add(r);
					}
				}

				return list;
			}

			#endregion

			#region Obstruction Index

			/// <summary>
			/// One style shared by several type names. Dictionary.Add throws if a name is
			/// registered twice.
			/// </summary>
			void _AddObstructionStyle(Dictionary<string, ObstructionStyle> stylesByName, int lowSprite, int highSprite,
				params string[] names)
			{
				var style = new ObstructionStyle(lowSprite, highSprite);

				foreach (var name in names)
				{
					stylesByName.Add(name, style);
				}
			}

			/// <summary>
			/// Builds one style per type name in NameList order, so an obstruction's TypeIndex
			/// picks its style directly. Names not listed here get the default style, which uses
			/// sprite frame 1 when low and 0 when high.
			/// </summary>
			public void _LoadObstructionIndex()
			{
				m_ObsIndex = new List<ObstructionStyle>(255);

				var stylesByName = new Dictionary<string, ObstructionStyle>();

				_AddObstructionStyle(stylesByName, 1, 0, StringTable.Lookup(18695));
				_AddObstructionStyle(stylesByName, 2, 2, StringTable.Lookup(124604));
				_AddObstructionStyle(stylesByName, 3, 3, StringTable.Lookup(18792), StringTable.Lookup(124511),
					StringTable.Lookup(124581), StringTable.Lookup(124590), StringTable.Lookup(124595));
				_AddObstructionStyle(stylesByName, 4, 4, StringTable.Lookup(18787));

				var defaultStyle = new ObstructionStyle(1, 0);

				var count = Obstruction.ObstructionType.NameList.Count;
				for (var i = 0; i < count; ++i)
				{
					ObstructionStyle style;
					if (!stylesByName.TryGetValue(Obstruction.ObstructionType.NameList[i], out style))
					{
						style = defaultStyle;
					}

					m_ObsIndex.Add(style);
				}
			}

			void _FillObstructionBatch(List<ObstructionSprite> sprites, Sprite.Batch batch)
			{
				if (batch == null) return;

				// CompareTo sorts by descending distance, so the farthest sprites are added first
				// and the nearest are drawn last.
				sprites.Sort();
				batch.Clear();

				foreach (var sprite in sprites)
				{
					batch.AddSprite(sprite.position, m_GroundHeightAdjustment*sprite.aglFeet, sprite.spriteFrame);
				}
			}

			#endregion

			#region Render

			/// <summary>
			/// Updates content and then draws in this order: real view, roads, water areas, rivers,
			/// runways, labels, obstructions, traffic, and finally the route with its guidance
			/// boxes. The route is drawn only when it exists and route display is on.
			/// </summary>
			public void Render(OpenTK.Matrix4 mvp, bool isFirst)
			{
				Update(isFirst);

				if (isFirst)
				{
					Log.Info(StringTable.Lookup(124549), m_Realview, m_RoadsBatch.CurrentPaths.Count,
						m_HydroBatch.CurrentShapes.Count, m_RiversBatch.CurrentPaths.Count, m_Runways.Count);
				}

				if (m_Realview != null)
				{
					if (!m_DidLogRealview)
					{
						Log.Info(StringTable.Lookup(124617));
					}

					m_DidLogRealview = true;
					m_Realview.Render(mvp, Camera.Position);
				}

				// Every ground layer uses the content fade pair, so these layers disappear between
				// 272000 and 302000.
				m_RoadsBatch.SetupForRender(mvp, Camera.Position, Renderer3D.ContentFadeOut);
				m_RoadsBatch.Render();
				m_RoadsBatch.Cleanup();

				m_HydroBatch.ColorFadeDist = ColorFadeRange;
				m_HydroBatch.Color = m_FarColor;
				m_HydroBatch.NearColor = m_NearColor;
				m_HydroBatch.BorderColor = m_FarBorder;
				m_HydroBatch.NearBorderColor = m_NearBorder;
				m_HydroBatch.SetupForRender(mvp, Camera.Position, Renderer3D.ContentFadeOut);
				m_HydroBatch.Render();
				m_HydroBatch.Cleanup();

				m_RiversBatch.ColorFadeDist = ColorFadeRange;
				m_RiversBatch.Color = m_FarColor;
				m_RiversBatch.NearColor = m_NearColor;
				m_RiversBatch.BorderColor = m_FarBorder;
				m_RiversBatch.NearBorderColor = m_NearBorder;
				m_RiversBatch.SetupForRender(mvp, Camera.Position, Renderer3D.ContentFadeOut);
				m_RiversBatch.Render();
				m_RiversBatch.Cleanup();

				if (isFirst)
				{
					Log.Info(StringTable.Lookup(123194));
				}

				if (m_Runways.Count > 0)
				{
					Runway3D.SetupForRender(mvp, Camera.Position);

					foreach (var runway in m_Runways)
						runway.Render();

					Runway3D.CleanupRender();
				}

				if (m_AirportLabel != null)
				{
					if (isFirst)
					{
						Log.Info(StringTable.Lookup(123242));
					}

					m_AirportLabel.Render(mvp, Camera.Position);
				}

				if (m_CustomLocationsLabel != null && AppState.AppSettings.AreCustomLocationsShown)
				{
					if (isFirst)
					{
						Log.Info(StringTable.Lookup(123297));
					}

					m_CustomLocationsLabel.Render(mvp, Camera.Position);
				}

				if (m_RoutePointLabel != null)
				{
					if (isFirst)
					{
						Log.Info(StringTable.Lookup(123284));
					}

					m_RoutePointLabel.Render(mvp, Camera.Position);
				}

				if (m_ObstructionBatch != null)
				{
					if (isFirst)
					{
						Log.Info(StringTable.Lookup(123340));
					}

					m_ObstructionBatch.Render(mvp, Camera.Position);
				}

				if (m_TrafficBatch != null)
				{
					if (isFirst)
					{
						Log.Info(StringTable.Lookup(122881));
					}

					m_TrafficBatch.Render(mvp, Camera.Position);
				}

				if (m_Route == null || !Settings3D.Instance.ShowRoute) return;

				if (isFirst)
				{
					Log.Info(StringTable.Lookup(122993));
				}

				float overlayFactor;
				if (EfisMode.IsModeFullScreen)
				{
					overlayFactor = m_OverlaySizes_FullScreen[(int) Settings3D.Instance.OverlaySizeFull];
				}
				else
				{
					overlayFactor = m_OverlaySizes_Split[(int) Settings3D.Instance.OverlaySizeSplit];
				}

				// Outside EFIS mode the overlay scale is a fixed 0.8, whatever the settings say.
				if (!EfisMode.IsActive) overlayFactor = .8f;

				if (m_Route != null && m_Route.IsValid)
				{
					var width = overlayFactor*m_RouteLineThicknesses[(int) Settings3D.Instance.RouteLineThickness];

					Route3D.SetupForRender(mvp, Camera.Position, Renderer3D.TerrainFadeOut, width);

					// Route rails are always drawn when not tracking ownship. While tracking, they
					// depend on the user setting, and drop lines are drawn either way.
					var showRouteRails = !EfisMode.IsTrackingOwnship || Settings3D.Instance.ShowRouteRails;

					if (showRouteRails)
					{
						m_Route.RenderLines();
					}

					m_Route.RenderDropLines(showRouteRails);

					if (showRouteRails)
					{
						m_Route.RenderSides();
					}

					Route3D.Cleanup();
				}

				if (m_RouteLines.Count <= 0) return;

				LineShape3D.SetupForRender(mvp, overlayFactor);

				// Boxes are drawn in reverse of route order, so the box at the current position is
				// drawn last.
				var index = m_RouteLines.Count - 1;

				while (index >= 0)
				{
					var line = m_RouteLines[index];
					if (line.IsVisible) line.Render();

					--index;
				}

				LineShape3D.Cleanup();
			}

			#endregion

			#region Obstruction Types

			/// <summary>
			/// Sprite frames for one obstruction type: the low frame is used under 500 ft AGL and
			/// the high frame from 500 ft up.
			/// </summary>
			internal struct ObstructionStyle
			{
				public ushort lowAltitudeSprite;
				public ushort highAltitudeSprite;

				public ObstructionStyle(int lowSprite, int highSprite)
				{
					lowAltitudeSprite = (ushort) lowSprite;
					highAltitudeSprite = (ushort) highSprite;
				}
			}

			/// <summary>
			/// One obstruction ready for the sprite batch, with its squared horizontal distance
			/// from the camera used for sorting. The AGL height is stored as a ushort.
			/// </summary>
			internal struct ObstructionSprite : IComparable<ObstructionSprite>
			{
				public OpenTK.Vector3 position;
				public ushort aglFeet;
				public ushort spriteFrame;
				public float distanceSquared;

				public ObstructionSprite(OpenTK.Vector3 position, int aglFeet, ushort spriteFrame, float distanceSquared)
				{
					this.position = position;
					this.aglFeet = (ushort) aglFeet;
					this.spriteFrame = spriteFrame;
					this.distanceSquared = distanceSquared;
				}

				public override string ToString()
				{
					return StringTable.Lookup(122975) + distanceSquared + StringTable.Lookup(36248);
				}

				/// <summary>
				/// The comparison is reversed on purpose, so List.Sort orders from farthest to
				/// nearest.
				/// </summary>
				public int CompareTo(ObstructionSprite other)
				{
					return other.distanceSquared.CompareTo(distanceSquared);
				}
			}

			#endregion
		}

		#endregion
	}
}
