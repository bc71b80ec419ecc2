/*
 * Streams and draws a square window of terrain tiles around a point ahead of the camera. Terrain3D
 * converts between geographic coordinates and a local frame in feet whose origin is the centre
 * tile's south-west corner, with -Z pointing north and +X east. Load snaps the centre to the
 * sample grid and fills a TileArray of TileColumns of Tiles. UpdateCameraLocation then scrolls
 * that array a column or row at a time, or reloads it after a large jump, and reassigns LODs.
 * Render builds a limited number of visible, unbuilt tiles into pooled TileRenderable vertex
 * buffers and draws them with index buffers shared per LOD.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using lorriRo.Data;
using lorriRo.Elevations;
using static lorriRo.Utilities;
using OpenTK;
using OpenTK.Graphics.ES20;
using GL = OpenTK.Graphics.ES20.GL;

namespace lorriRo.Vision3D
{
	public partial class Terrain3D
	{
		/// <summary>
		/// Level-0 elevation map used by the static elevation lookups; those lookups dereference it
		/// directly, so Initialize must have filled it first.
		/// </summary>
		public static ElevationMap ElevationMap;
		/// <summary>
		/// One map per level of detail, indexed by Tile.LOD when a tile loads its elevations.
		/// </summary>
		public static ElevationMap[] ElevationMaps = new ElevationMap[3];
		/// <summary>
		/// Set before the map lookup succeeds, so a failed Initialize is not retried until
		/// ReInitialize clears it.
		/// </summary>
		private static bool _initialized = false;

		public const int BaseGridDim = 28;
		public const int BaseGridSampleStep = 1;
		public const int BaseSampleDim = 28;
		/// <summary>
		/// 1 &lt;&lt; 13 equals BaseSampleSizeBU, so shifting a base-unit value right by 13 gives a
		/// sample index.
		/// </summary>
		protected const int BaseSampleSizeBitShifts = 13;
		protected const int BaseSampleSizeBU = 8192;

		public const float LtBaseUnitsPerFoot = 5.392919f;
		public const float InvLtBaseUnitsPerFoot = 0.18542834f;

		public readonly Coordinate1 TileSize;
		public readonly Distance ApproxTileDistance;
		public int GridDim;
		public Coordinate CenterLoc;
		public TileID CenterID;
		public Coordinate1 SampleSpacing;
		public Coordinate1 GridSpacing;
		internal static ShaderProgram TerrainShader;
		/// <summary>
		/// short.MaxValue means no elevation has been recorded. Tile.BuildNormals lowers it as
		/// tiles are built, and Load reads it and then resets it.
		/// </summary>
		public static short MinTerrainElevation = short.MaxValue;
		public TileArray Tiles;
		private static Terrain3D _instance;
		public readonly Renderer3D Renderer;
		/// <summary>
		/// When nonzero, TileArray.Render builds no tiles until ApplicationTime reaches this value,
		/// then clears it and asks the camera follower to snap.
		/// </summary>
		public Time EarliestTimeToBuildNewTiles;

		private Vector3 _lastCamLoc;
		private Vector3 _lastLookDir;
		/// <summary>
		/// While the camera has not moved and ApplicationTime is before this value,
		/// UpdateCameraLocation does not recentre even if the focus has left the centre tile.
		/// </summary>
		private Time _holdTilesUntil;
		private bool _pendingReload;

		public int ArraySize = Renderer3D.TerrainArraySize;
		public float SafeElevation = 1000f;
		public float DangerElevation = 2000f;
		public float LgBaseUnitsPerFoot = 5.392919f;
		public float InvLgBaseUnitsPerFoot = 0.18542834f;
		public float LtGridSpacingFeet = 5f;
		public float LgGridSpacingFeet = 5f;
		/// <summary>
		/// Focus at which LODs were last assigned; UpdateCameraLocation reassigns them once the
		/// focus drifts far enough from it.
		/// </summary>
		private Coordinate _lastLodFocus = Coordinate.Null;
		/// <summary>
		/// Look-ahead point computed by the last UpdateCameraLocation call that got past the
		/// content-loading check.
		/// </summary>
		public Coordinate FocalCenter = Coordinate.Null;

		public event Action OnRender;

		/// <summary>
		/// Reads the level-0 map without taking its lock, giving the elevation of the sample
		/// containing loc.
		/// </summary>
		public static Altitude GetElevation(Coordinate loc)
		{
			return ElevationMap.GetElevation_NoLock(loc);
		}

		public static Altitude GetElevation_16(Coordinate loc)
		{
			return ElevationMap.GetElevation_NoLock_16(loc);
		}

		/// <summary>
		/// Uses the map's interpolating lookup; GetPos3D_GroundPrecise relies on it for points
		/// between samples.
		/// </summary>
		public static Altitude GetInterpolatedElevation(Coordinate loc)
		{
			return ElevationMap.GetInterpolatedElevation(loc);
		}

		/// <summary>
		/// Clears the guard only when no map was obtained, so a successful earlier Initialize is
		/// not repeated.
		/// </summary>
		public static void ReInitialize()
		{
			if (Terrain3D.ElevationMap == null)
			{
				_initialized = false;
				Initialize();
			}

			if (EfisRenderHost.Instance2 != null && EfisRenderHost.Instance2.IsRendererDisabled)
			{
				EfisRenderHost.Instance2.Renderer.Reintitialize();
			}
		}

		/// <summary>
		/// Runs its body once. It fetches the level-0 map and the three per-LOD maps from
		/// ElevationService. If the level-0 map is still null, it queues a user message and a modal
		/// box for the next tick when the app is not loading, and only logs an error during
		/// loading.
		/// </summary>
		public static void Initialize()
		{
			if (_initialized)
			{
				return;
			}

			_initialized = true;

			if (ElevationMap != null)
			{
				return;
			}

			// ElevationMaps[0] below is fetched with the same arguments as this map.
			ElevationMap = ElevationService.Instance.GetOrCreateMap(0, false);

			for (int i = 0; i < 3; i++)
			{
				ElevationMaps[i] = ElevationService.Instance.GetOrCreateMap(i, false);
			}

			if (ElevationMap != null)
			{
				return;
			}

			if (!AppState.IsLoading)
			{
				Platform.Instance.ExecuteOnNextTick(() =>
				{
					AppState.MapEventRouter.MessageView.AddMessage(10d, StringTable.Lookup(126172));
					iMessageBox.ShowModal(null, StringTable.Lookup(117398), StringTable.Lookup(128355), iMessageBox.Buttons.OK);
				});
				return;
			}

			Log.Error(@"Legacy Elevation Map not initialized");
		}

		public static float YScale
		{
			get
			{
				return Settings3D.Instance.YScale;
			}
		}

		public Distance ApproxSpanDistance
		{
			get
			{
				// Width of the whole tile window; with ArraySize 5 it is 5 × about 42,533 ft,
				// roughly 212,666 ft.
				return Distance.FromFeet(ArraySize * ApproxTileDistance.Feet);
			}
		}

		public static Terrain3D Instance
		{
			get { return _instance; }
			private set { _instance = value; }
		}

		/// <summary>
		/// Publishes itself as Instance before any tile exists, because Tile constructors and
		/// Tile.GetOrCreate read Terrain3D.Instance.
		/// </summary>
		public Terrain3D(Renderer3D renderer)
		{
			Renderer = renderer;
			Instance = this;
			GridDim = ArraySize * BaseGridDim;
			// One tile covers 28 samples of 8192 base units, which is 229,376 base units on each
			// side.
			TileSize = Coordinate1.FromBaseUnits(BaseGridDim * BaseSampleSizeBU);
			// 229,376 / 5.3929 gives about 42,533 ft, using the latitude base-units-per-foot
			// factor for both axes.
			ApproxTileDistance = Distance.FromFeet(TileSize.BaseUnits / 5.392919218525256);
		}

		/// <summary>
		/// GPU resources are released only while a tile array exists. Tiles is set to null, so a
		/// second call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (Tiles != null)
			{
				Tiles.Dispose();
				Tiles = null;
				ShaderProgram.Dispose(ref TerrainShader);
				TileRenderable.ClearCache();
			}
		}

		/// <summary>
		/// Inverse of GetPos3D. Moving -Z (north) raises latitude, so Z is subtracted, while X adds
		/// to longitude. The int casts truncate toward zero, so sub-unit offsets are lost.
		/// </summary>
		public Coordinate GetCoordinate(Vector3 loc)
		{
			Coordinate coord = CenterLoc;
			int latOffset = (int)(loc.Z * LtBaseUnitsPerFoot);
			int lonOffset = (int)(loc.X * LgBaseUnitsPerFoot);
			coord.Latitude.BaseUnits -= latOffset;
			coord.Longitude.BaseUnits += lonOffset;
			return coord;
		}

		/// <summary>
		/// Divides Y by YScale to get back to feet, then subtracts the ground elevation sampled
		/// under the point.
		/// </summary>
		public Altitude GetAGL(Vector3 loc)
		{
			Altitude elevation = GetElevation(GetCoordinate(loc));
			return Altitude.FromFeet((int)(loc.Y / YScale) - elevation.Feet);
		}

		/// <summary>
		/// Position uses the same mapping as GetPos3D. Velocity is in feet per millisecond: yaw 0
		/// gives motion along -Z (north), and a sine of 1 gives +X (east). For example, 120 knots ×
		/// 0.00168781 gives about 0.2025 ft/ms.
		/// </summary>
		public void GetPositionAndVelocity(Coordinate loc, Altitude altitude, Angle yaw, Speed speed, VerticalSpeed vertSpeed, out Vector3 pos, out Vector3 vel)
		{
			int latDelta = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lonDelta = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDelta * InvLtBaseUnitsPerFoot;
			float x = lonDelta * InvLgBaseUnitsPerFoot;
			float y = altitude.Feet * YScale;
			pos = new Vector3(x, y, z);

			float cos = (float)yaw.CosOf();
			float sin = (float)yaw.SinOf();
			float feetPerMs = 0.00168781f * speed.Knots;
			float velX = sin * feetPerMs;
			float velZ = -cos * feetPerMs;
			// 1.6666667e-05 is 1/60,000, turning feet per minute into feet per millisecond; 600
			// fpm gives 0.01 ft/ms before the YScale factor.
			float velY = 1.6666667e-05f * vertSpeed.FPM * YScale;
			vel = new Vector3(velX, velY, velZ);
		}

		/// <summary>
		/// Offsets are taken from CenterLoc, which BuildTerrainPages moves to the centre tile's
		/// south-west corner, so positions line up with Tile.Location3D.
		/// </summary>
		public Vector3 GetPos3D(Coordinate loc, Altitude altitude)
		{
			int latDelta = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lonDelta = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDelta * InvLtBaseUnitsPerFoot;
			float x = lonDelta * InvLgBaseUnitsPerFoot;
			float y = altitude.Feet * YScale;
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Same mapping as GetPos3D, but Y comes from the nearest-sample ground elevation at loc.
		/// </summary>
		public Vector3 GetPos3D_Ground(Coordinate loc)
		{
			int latDelta = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			Altitude elevation = GetElevation(loc);
			int lonDelta = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDelta * InvLtBaseUnitsPerFoot;
			float x = lonDelta * InvLgBaseUnitsPerFoot;
			float y = elevation.Feet * YScale;
			return new Vector3(x, y, z);
		}

		public Vector3 GetPos3D_GroundPrecise(Coordinate loc)
		{
			int latDelta = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			Altitude elevation = GetInterpolatedElevation(loc);
			int lonDelta = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDelta * InvLtBaseUnitsPerFoot;
			float x = lonDelta * InvLgBaseUnitsPerFoot;
			float y = elevation.Feet * YScale;
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Uses a caller-supplied elevation in feet and skips any map lookup.
		/// </summary>
		public Vector3 GetPos3D_GroundPrecise(Coordinate loc, short elev)
		{
			int latDelta = loc.Latitude.BaseUnits - CenterLoc.Latitude.BaseUnits;
			int lonDelta = loc.Longitude.BaseUnits - CenterLoc.Longitude.BaseUnits;
			float z = -latDelta * InvLtBaseUnitsPerFoot;
			float x = lonDelta * InvLgBaseUnitsPerFoot;
			float y = elev * YScale;
			return new Vector3(x, y, z);
		}

		/// <summary>
		/// Only stores the location; BuildTerrainPages later snaps it and replaces it with the
		/// centre tile's corner.
		/// </summary>
		public void SetCenter(Coordinate center)
		{
			CenterLoc = center;
		}

		/// <summary>
		/// While content loading is disabled, it only flags a reload and a camera snap. Otherwise
		/// it projects a focus point 30% of the window span ahead along the flattened look
		/// direction. If that focus has left the centre tile, it either reloads the whole window or
		/// scrolls it tile by tile, then reassigns LODs. If the focus is still inside, LODs are
		/// refreshed only after enough drift. It always returns true.
		/// </summary>
		public bool UpdateCameraLocation(Vector3 camLoc, Vector3 lookDir)
		{
			if (EfisMode.DisableContentLoading)
			{
				_pendingReload = true;
				CameraFollower.Instance.snapPending = true;
				return true;
			}

			// Drops the vertical component so pitching the camera does not move the focus point.
			lookDir.Y = 0f;
			float lookAheadFraction = 0.3f;
			Distance span = ApproxSpanDistance;
			// With ArraySize 5 the look-ahead is about 212,666 × 0.3 ≈ 63,800 ft.
			float lookAheadFeet = span.Feet * lookAheadFraction;
			Vector3 focus3D = camLoc + lookAheadFeet * lookDir;
			Tile centerTile = GetCenterTile();
			FocalCenter = GetCoordinate(focus3D);
			GeoRectangle centerArea = centerTile.GeoArea;
			bool outsideCenter = !centerArea.ContainsCoord(FocalCenter);

			if (outsideCenter && camLoc == _lastCamLoc && Time.ApplicationTime < _holdTilesUntil)
			{
				outsideCenter = false;
			}

			_lastCamLoc = camLoc;
			_lastLookDir = lookDir;
			float camDistance = camLoc.LengthFast;

			if (outsideCenter)
			{
				_lastLodFocus = FocalCenter;
				centerArea = centerTile.GeoArea;
				Distance shift = Geo.FindDistance(centerArea.GetCenter(), FocalCenter, false);
				_pendingReload = false;

				// A camera more than 2.4 million feet from the local origin, or a jump larger than
				// the window, is handled with a full reload instead of scrolling. No full reload
				// happens while the mouse is held down.
				if ((camDistance > 2.4e6f || shift > ApproxSpanDistance) && !EfisMode.Instance.IsMouseDown)
				{
					Load(FocalCenter);
					CameraFollower.Instance.snapPending = true;
					// Skips one frame so the freshly reset tiles are not drawn before the camera
					// snaps.
					Renderer3D.Instance.SkipNextRender = true;
				}
				else
				{
					// Each pass can move one step east or west and one step north or south. The
					// loop stops as soon as the new centre tile contains the focus, after at most
					// ArraySize passes.
					for (int step = 0; step < ArraySize; step++)
					{
						if (FocalCenter.Longitude.BaseUnits > centerTile.MaxCoord.Longitude.BaseUnits)
						{
							Tiles.MoveEast();
						}
						else if (FocalCenter.Longitude.BaseUnits < centerTile.MinCoord.Longitude.BaseUnits)
						{
							Tiles.MoveWest();
						}

						if (FocalCenter.Latitude.BaseUnits > centerTile.MaxCoord.Latitude.BaseUnits)
						{
							Tiles.MoveNorth();
						}
						else if (FocalCenter.Latitude.BaseUnits < centerTile.MinCoord.Latitude.BaseUnits)
						{
							Tiles.MoveSouth();
						}

						// The array shift changed which tile sits in the middle, so the bounds
						// must be read again before the next comparison.
						centerTile = GetCenterTile();
						centerArea = centerTile.GeoArea;
						if (centerArea.ContainsCoord(FocalCenter))
						{
							break;
						}
					}
				}

				Tiles.SetLODs(FocalCenter);
			}
			else if ((int)(Geo.FindDistance_SquaredUnits(_lastLodFocus, FocalCenter) >> 20) >= 700)
			{
				Tiles.SetLODs(FocalCenter);
				_lastLodFocus = FocalCenter;
			}

			return true;
		}

		public Tile GetCenterTile()
		{
			// With ArraySize 5, half is 2, so the centre is column 2, row 2; columns run west to
			// east and rows south to north.
			int half = ArraySize / 2;
			return Tiles.Columns[half].Tiles[half];
		}

		/// <summary>
		/// Rebuilds the window around ctrLoc. It then derives the safe and danger thresholds from
		/// the lowest elevation collected since the last load. If no tile recorded one, it queries
		/// the elevation at ctrLoc instead. For example, a minimum of 500 ft gives 2,500 ft safe
		/// and 3,500 ft danger.
		/// </summary>
		public void Load(Coordinate ctrLoc)
		{
			SetCenter(ctrLoc);
			BuildTerrainPages();
			Renderer.ContentLayer.SetPositionsDirty();
			Renderer3D.Instance.ResetFOV();

			Altitude minElevation;
			if (MinTerrainElevation == short.MaxValue)
			{
				minElevation = ElevationService.Instance.GetElevation(0, false, ctrLoc);
			}
			else
			{
				minElevation = Altitude.FromFeet(MinTerrainElevation);
			}

			// Resets the sentinel so tiles built for this window collect a fresh minimum for the
			// next Load.
			MinTerrainElevation = short.MaxValue;
			SafeElevation = minElevation.Feet + 2000f;
			DangerElevation = minElevation.Feet + 3000f;
			ShaderProgram.GetOrCreate(StringTable.Lookup(123008), ref TerrainShader);
		}

		/// <summary>
		/// Snaps the centre to the sample grid and computes the bottom-left and centre tile IDs. It
		/// resets the grid spacing and longitude scale for the new latitude, then fills or resets
		/// the tile array. The spacing fields must be set before the array is touched, because Tile
		/// constructors read them.
		/// </summary>
		public void BuildTerrainPages()
		{
			int halfSize = ArraySize / 2;

			Coordinate snapped = CenterLoc;
			// Clearing the low 13 bits rounds down to a multiple of 8192, so 20,000 becomes
			// 16,384; because the shift is arithmetic, negative values round toward negative
			// infinity.
			snapped.Latitude.BaseUnits = snapped.Latitude.BaseUnits >> BaseSampleSizeBitShifts << BaseSampleSizeBitShifts;
			snapped.Longitude.BaseUnits = snapped.Longitude.BaseUnits >> BaseSampleSizeBitShifts << BaseSampleSizeBitShifts;

			int latOffset = snapped.Latitude.BaseUnits - GeoRectangle.FullBoundingArea.MinCoordinate.Latitude.BaseUnits;
			int lonOffset = snapped.Longitude.BaseUnits - GeoRectangle.FullBoundingArea.MinCoordinate.Longitude.BaseUnits;
			// Sample offset from the global minimum, less half the window in samples and half a
			// tile. The ushort cast wraps any negative result.
			ushort ltIndex = (ushort)((latOffset >> BaseSampleSizeBitShifts) - halfSize * BaseGridDim - BaseGridDim / 2);
			ushort lgIndex = (ushort)((lonOffset >> BaseSampleSizeBitShifts) - halfSize * BaseGridDim - BaseGridDim / 2);
			TileID bottomLeftID = new TileID(ltIndex, lgIndex);

			CenterID = bottomLeftID;
			// The bottom-left tile starts ArraySize/2 tiles and half a tile south-west of the
			// snapped location. The centre tile sits ArraySize/2 tiles further north and east, so
			// with ArraySize 5 both indices grow by 2 * 28 = 56.
			CenterID.LtIndex = (ushort)(CenterID.LtIndex + halfSize * BaseGridDim);
			CenterID.LgIndex = (ushort)(CenterID.LgIndex + halfSize * BaseGridDim);
			// From here on the local 3D origin is the centre tile's south-west corner.
			CenterLoc = CenterID.MinCoord;

			SampleSpacing = Coordinate1.FromBaseUnits(BaseSampleSizeBU);
			GridSpacing = Coordinate1.FromBaseUnits(SampleSpacing.BaseUnits / BaseGridSampleStep);
			// 8192 / 5.3929 gives a latitude grid spacing of about 1,519 ft.
			LtGridSpacingFeet = (float)(GridSpacing.BaseUnits / 5.392919218525256);

			// Longitude spacing shrinks with the cosine of latitude. At 45°, cos is about 0.7071,
			// giving about 1,074 ft per grid step and about 7.627 base units per foot.
			float lonScale = (float)CenterLoc.Latitude.CosOf();
			LgGridSpacingFeet = LtGridSpacingFeet * lonScale;
			LgBaseUnitsPerFoot = (float)(5.392919218525256 / lonScale);
			InvLgBaseUnitsPerFoot = 1f / LgBaseUnitsPerFoot;

			if (Tiles == null)
			{
				Tiles = new TileArray(this, bottomLeftID, ArraySize);
			}
			else
			{
				Tiles.Reset(bottomLeftID);
			}

			// Keeps the camera height but moves it horizontally onto the new centre tile.
			float camHeight = Camera.Instance.Position.Y;
			Vector3 camPos = GetCenterTile().Center3D;
			camPos.Y = camHeight;
			Camera.Instance.Position = camPos;
		}

		/// <summary>
		/// Subscribers to OnRender are invoked after the terrain is drawn, in the same frame.
		/// </summary>
		public void Render(Matrix4 mvp, Vector3 camLoc)
		{
			Tiles.Render(mvp, camLoc);

			if (OnRender != null)
			{
				OnRender();
			}
		}

		#region class TileArray

		/// <summary>
		/// Size × Size tiles stored as Columns indexed west to east, each holding tiles indexed
		/// south to north. Scrolling rotates columns or rows in place and reinitialises only the
		/// ones that wrap around.
		/// </summary>
		public class TileArray
		{
			/// <summary>
			/// Static, unlike the other uniform locations, yet it is filled in the same lazy lookup
			/// block.
			/// </summary>
			static int _fadeOutLoc = -1;
			public int Size;
			public TileColumn[] Columns;
			public TileID BottomLeftID;
			/// <summary>
			/// Sum of TriangleCount over the tiles drawn in the last Render.
			/// </summary>
			public int TotalTriangles;

			Terrain3D _terrain;

			/// <summary>
			/// Uniform locations start at -1 and are looked up on the first Render; _viewMvpLoc
			/// acts as the flag for the whole group.
			/// </summary>
			private int _viewMvpLoc = -1;
			private int _yOffsetLoc = -1;
			private int _camLocLoc = -1;
			private int _camDirLoc = -1;
			private int _heightThresholdLoc = -1;
			private int _dangerThresholdLoc = -1;
			private int _camHeightLoc = -1;
			private int _dangerCeilingLoc = -1;
			private int _skyColorLoc = -1;
			private int _unitsPerTileLoc = -1;
			private int _tileLocationLoc = -1;
			private int _gridModeLoc = -1;

			/// <summary>
			/// Each column starts 28 samples east of the previous one, so columns tile the area
			/// with no gap or overlap.
			/// </summary>
			public TileArray(Terrain3D terrain, TileID bottomLeftID, int size)
			{
				_terrain = terrain;

				TileID reuseID = bottomLeftID;
				Columns = new TileColumn[size];
				for (int index = 0; index < size; index++)
				{
					TileColumn column = new TileColumn(reuseID, size);
					Columns[index] = column;
					reuseID = reuseID.GetEastNeighbor();
				}

				BottomLeftID = bottomLeftID;
				Size = size;
				SetNeighbors();
			}

			/// <summary>
			/// Reuses the existing column objects; each column's Initialize disposes its old tiles
			/// and creates new ones.
			/// </summary>
			public void Reset(TileID bottomLeftID)
			{
				TileID reuseID = bottomLeftID;
				TileColumn[] cols = Columns;
				BottomLeftID = bottomLeftID;
				for (int index = 0; index < cols.Length; index++)
				{
					cols[index].Initialize(reuseID);
					reuseID = reuseID.GetEastNeighbor();
				}

				SetNeighbors();
			}

			/// <summary>
			/// Disposes every tile, which hands their renderables back to the pools, and then drops
			/// the column array.
			/// </summary>
			public void Dispose()
			{
				TileColumn[] cols = Columns;
				for (int c = 0; c < cols.Length; c++)
				{
					Tile[] tiles = cols[c].Tiles;
					for (int t = 0; t < tiles.Length; t++)
					{
						tiles[t].Dispose();
					}
				}

				Columns = null;
			}

			/// <summary>
			/// Binds the terrain shader, sets the uniforms for the frame, then walks every tile.
			/// Tiles outside the view are skipped and unbuilt ones are built within the frame's
			/// build budget. Each built tile is drawn with its location uniform, and the per-LOD
			/// uniforms are resent only when the LOD differs from the previous drawn tile.
			/// </summary>
			public void Render(Matrix4 mvp, Vector3 camLoc)
			{
				Vector3 camDir;
				float heightThreshold, dangerThreshold;

				OpenTK.Graphics.ES20.GL.UseProgram(Terrain3D.TerrainShader.Id);

				if (_viewMvpLoc == -1)
				{
					_viewMvpLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "view_mvp");
					_yOffsetLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, StringTable.Lookup(126028));
					_camLocLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, StringTable.Lookup(128902));
					_camDirLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "cam_dir");
					_heightThresholdLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "height_threshold");
					_camHeightLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "cam_height_ft");
					_dangerThresholdLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "danger_threshold");
					_dangerCeilingLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, StringTable.Lookup(126085));
					_skyColorLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "sky_color");
					_unitsPerTileLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, StringTable.Lookup(130082));
					_tileLocationLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, StringTable.Lookup(126036));
					_gridModeLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "nvd_grid_mode");
					_fadeOutLoc = OGL.GetUniformLocation(Terrain3D.TerrainShader.Id, "fade_out");
				}

				Vector2 fadeOutDistance = Renderer3D.TerrainFadeOut;
				// Scales the renderer's fade-out distances to 77% before passing them to the
				// shader.
				fadeOutDistance *= 0.77f;
				OGL.Uniform2(_fadeOutLoc, fadeOutDistance);

				OGL.UniformMatrix4(_viewMvpLoc, false, ref mvp);
				OGL.Uniform3(_camLocLoc, ref camLoc);

				// Takes horizontal direction components from the Z entries of the matrix's first
				// and third rows, with Y forced to 0.
				camDir = new Vector3(mvp.Row0.Z, 0, mvp.Row2.Z);
				OGL.Uniform3(_camDirLoc, ref camDir);

				// Thresholds are stored in feet, so they are scaled by YScale to match vertex
				// heights in the scene.
				heightThreshold = _terrain.SafeElevation * YScale;
				dangerThreshold = _terrain.DangerElevation * YScale;

				OpenTK.Graphics.ES20.GL.Uniform1(_heightThresholdLoc, heightThreshold);
				OpenTK.Graphics.ES20.GL.Uniform1(_camHeightLoc, heightThreshold - 5000f);
				OpenTK.Graphics.ES20.GL.Uniform1(_dangerThresholdLoc, dangerThreshold);
				OpenTK.Graphics.ES20.GL.Uniform1(_dangerCeilingLoc, dangerThreshold + 2500f);

				OGL.Uniform3(_skyColorLoc, ref Renderer3D.Instance.TerrainSkyColor);

				float nvdGridMode = AppState.IsNightMode ? 0.6f : 1.0f;
				OpenTK.Graphics.ES20.GL.Uniform1(_gridModeLoc, nvdGridMode);

				int trisDrawn = 0;
				int builds = 0;
				int maxBuildsPerFrame = 777;

				// A pending hold time suppresses all builds; once the time passes, it is cleared
				// and a camera snap is requested.
				if (_terrain.EarliestTimeToBuildNewTiles.Milliseconds > 0)
				{
					if (Time.ApplicationTime < _terrain.EarliestTimeToBuildNewTiles)
					{
						maxBuildsPerFrame = 0;
					}
					else
					{
						_terrain.EarliestTimeToBuildNewTiles = Time.Zero;
						CameraFollower.Instance.snapPending = true;
					}
				}

				Vector3 camForward = Camera.Instance.Forward;

				TileRenderable.EnsurePrepared();
				OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(0);
				OpenTK.Graphics.ES20.GL.EnableVertexAttribArray(1);
				int lod = -1;
				foreach (TileColumn col in Columns)
				{
					Tile[] tiles = col.Tiles;
					for (int index = 0; index < tiles.Length; index++)
					{
						Tile t = tiles[index];

						if (!t.IsInFrustum(camLoc, camForward))
						{
							continue;
						}

						// Each tile gets at most one build per frame, and at most
						// maxBuildsPerFrame tiles are built in total.
						if (t.IsBuilt == false && builds < maxBuildsPerFrame)
						{
							builds++;
							t.IncrementBuild();
						}

						if (t.IsBuilt)
						{
							OGL.Uniform3(_tileLocationLoc, ref t.Location3D);

							// lod starts at -1, so the first drawn tile always sets these
							// uniforms.
							if (t.LOD != lod)
							{
								lod = t.LOD;

								// LOD 2 gives a factor of 4, so each vertex step of a coarser tile
								// covers four grid spacings.
								float gridPower = 1 << t.LOD;
								Vector3 verticalFactors = new Vector3(
									Terrain3D.Instance.LgGridSpacingFeet * gridPower,
									Terrain3D.YScale,
									Terrain3D.Instance.LtGridSpacingFeet * gridPower);
								OGL.Uniform3(_unitsPerTileLoc, ref verticalFactors);

								// Vertices are built lowered by GetYOffset feet; this uniform
								// carries that same amount scaled by YScale.
								float yAdjustment = t.GetYOffset() * verticalFactors.Y;
								OpenTK.Graphics.ES20.GL.Uniform1(_yOffsetLoc, yAdjustment);
							}

							t.Renderable.Render();
							trisDrawn += t.TriangleCount;
						}
						else
						{
							// A visible tile left unbuilt marks the renderer dirty so another
							// frame follows and builds it.
							_terrain.Renderer.IsDirty = true;
						}
					}
				}

				TotalTriangles = trisDrawn;

				OpenTK.Graphics.ES20.GL.DisableVertexAttribArray(1);
				OpenTK.Graphics.ES20.GL.DisableVertexAttribArray(2);
			}

			public void SetNeighbors()
			{
				SetNeighbors(0, Size, 0, Size);
			}

			/// <summary>
			/// Measures distance from the midpoint between the focus and the camera. Tiles whose
			/// squared distance, shifted right by 30, reaches 300 get LOD 2 and the rest get LOD 0.
			/// The threshold equals 322,122,547,200 squared units, about 567,500 units. Changing a
			/// tile's LOD makes IsBuilt false, so Render rebuilds it.
			/// </summary>
			public void SetLODs(Coordinate focus)
			{
				Coordinate camLocation = Camera.Instance.Location;
				Coordinate midPoint = Coordinate.FromBaseUnits(
					(focus.Latitude.BaseUnits + camLocation.Latitude.BaseUnits) >> 1,
					(focus.Longitude.BaseUnits + camLocation.Longitude.BaseUnits) >> 1);

				for (int c = 0; c < Size; c++)
				{
					TileColumn col = Columns[c];
					for (int t = 0; t < Size; t++)
					{
						Tile tile = col.Tiles[t];
						GeoRectangle geoArea = tile.GeoArea;

						if ((int)(Geo.FindDistance_SquaredUnits(geoArea.GetCenter(), midPoint) >> 30) >= 300)
						{
							tile.LOD = 2;
						}
						else
						{
							tile.LOD = 0;
						}
					}
				}
			}

			/// <summary>
			/// Relinks the four neighbour references for tiles in columns colStart to colEnd - 1
			/// and rows rowStart to rowEnd - 1. It reads the columns one to the west and east, and
			/// the row just below rowStart, so links that cross the range edge stay correct.
			/// Neighbours beyond the array edge become null.
			/// </summary>
			public void SetNeighbors(int colStart, int colEnd, int rowStart, int rowEnd)
			{
				if (colStart < 0) return;
				if (rowStart < 0) return;

				TileColumn westCol = colStart == 0 ? null : Columns[colStart - 1];
				TileColumn thisCol = Columns[colStart];
				int lastIndex = Size - 1;

				for (int c = colStart; c < colEnd; c++)
				{
					if (thisCol == null) break;

					TileColumn eastCol = c < lastIndex ? Columns[c + 1] : null;
					Tile prev = rowStart <= 0 ? null : thisCol.Tiles[rowStart - 1];
					Tile t = thisCol.Tiles[rowStart];

					for (int ir = rowStart; ir < rowEnd; ir++)
					{
						if (t == null) break;

						Tile n = ir < lastIndex ? thisCol.Tiles[ir + 1] : null;
						t.NorthNeighbor = n;
						t.SouthNeighbor = prev;
						t.WestNeighbor = westCol != null ? westCol.Tiles[ir] : null;
						t.EastNeighbor = eastCol != null ? eastCol.Tiles[ir] : null;
						prev = t;
						t = n;
					}

					westCol = thisCol;
					thisCol = eastCol;
				}

				this.ValidateNeighbors();
			}

			public void ValidateNeighbors()
			{
			}

			/// <summary>
			/// The first argument picks the row within a column and the second picks the column.
			/// </summary>
			public Tile GetTile(int ltIndex, int lgIndex)
			{
				return Columns[lgIndex].Tiles[ltIndex];
			}

			/// <summary>
			/// Rotates the columns left and reuses the old west column as the new east one. Its ID
			/// moves 28 × Size samples east, which is 140 for Size 5, and the last two columns are
			/// relinked.
			/// </summary>
			public void MoveEast()
			{
				TileID id;

				TileColumn leftCol = Columns[0];
				for (int c = 0; c < Size - 1; c++)
				{
					Columns[c] = Columns[c + 1];
				}

				Columns[Size - 1] = leftCol;
				id = leftCol.BottomID;
				id.LgIndex += (ushort)(BaseGridDim * Size);
				leftCol.Initialize(id);

				SetNeighbors(Size - 2, Size, 0, Size);
			}

			/// <summary>
			/// Mirror of MoveEast: the east column wraps to index 0 with its ID moved 28 × Size
			/// samples west, and the first two columns are relinked.
			/// </summary>
			public void MoveWest()
			{
				TileColumn rightCol = Columns[Size - 1];
				for (int c = Size - 1; c >= 1; c--)
				{
					Columns[c] = Columns[c - 1];
				}

				Columns[0] = rightCol;
				TileID id = rightCol.BottomID;
				id.LgIndex -= (ushort)(BaseGridDim * Size);
				rightCol.Initialize(id);

				SetNeighbors(0, 2, 0, Size);
			}

			/// <summary>
			/// Each column drops its south tile and adds a new one at the north; the top two rows
			/// are relinked afterwards.
			/// </summary>
			public void MoveNorth()
			{
				for (int c = 0; c < Size; c++)
				{
					TileColumn col = Columns[c];
					col.MoveNorth();
				}

				SetNeighbors(0, Size, Size - 2, Size);
			}

			public void MoveSouth()
			{
				for (int c = 0; c < Size; c++)
				{
					Columns[c].MoveSouth();
				}

				SetNeighbors(0, Size, 0, 2);
			}
		}

		#endregion

		#region class TileColumn

		public class TileColumn
		{
			public int Size;
			public Tile[] Tiles;
			public TileID TopID;
			public TileID BottomID;

			/// <summary>
			/// Tiles must be allocated before Initialize, which fills every row.
			/// </summary>
			public TileColumn(TileID bottomID, int size)
			{
				Size = size;
				Tiles = new Tile[size];
				Initialize(bottomID);
			}

			/// <summary>
			/// TopID is 28 × (Size - 1) samples north of bottomID, 112 for Size 5. Any existing
			/// tiles are disposed before being replaced with new ones, one tile height apart.
			/// </summary>
			public void Initialize(TileID bottomID)
			{
				TopID = bottomID;
				TopID.LtIndex += (ushort)(BaseGridDim * (Size - 1));
				BottomID = bottomID;

				for (int r = 0; r < Size; r++)
				{
					Tile tile = Tiles[r];
					if (tile != null)
					{
						tile.Dispose();
					}

					Tiles[r] = Tile.GetOrCreate(bottomID);
					bottomID = bottomID.GetNorthNeighbor();
				}
			}

			public void AddTile(TileID id, int rowIndex)
			{
				Tiles[rowIndex] = Tile.GetOrCreate(id);
			}

			/// <summary>
			/// Shifts tiles north by one slot, disposes the one that falls off the top, moves both
			/// IDs 28 samples south, and creates a new bottom tile.
			/// </summary>
			public void MoveSouth()
			{
				Tile topTile = Tiles[Size - 1];
				for (int r = Size - 1; r >= 1; r--)
				{
					Tiles[r] = Tiles[r - 1];
				}

				topTile.Dispose();
				AdjustIndexes(-1);
				Tiles[0] = Tile.GetOrCreate(BottomID);
			}

			public void MoveNorth()
			{
				Tile bottomTile = Tiles[0];
				for (int i = 0; i < Size - 1; i++)
				{
					Tiles[i] = Tiles[i + 1];
				}

				bottomTile.Dispose();
				AdjustIndexes(1);
				Tiles[Size - 1] = Tile.GetOrCreate(TopID);
			}

			/// <summary>
			/// Adding a negative offset through the ushort cast wraps, which has the same effect as
			/// subtracting the magnitude.
			/// </summary>
			void AdjustIndexes(int adj)
			{
				int offset = BaseGridDim * adj;
				BottomID.LtIndex += (ushort)offset;
				TopID.LtIndex += (ushort)offset;
			}
		}

		#endregion

		#region struct TileID

		/// <summary>
		/// Identifies a tile by the sample indices of its south-west corner, counted from the
		/// global bounding area's minimum. ushort arithmetic wraps at 65,536.
		/// </summary>
		public struct TileID
		{
			public ushort LtIndex;
			public ushort LgIndex;

			public int ID
			{
				// Packs latitude into the high 16 bits and longitude into the low 16; for example,
				// Lt 3 and Lg 5 give 196,613. FromID reverses this packing.
				get { return LtIndex << 16 | LgIndex; }
			}

			/// <summary>
			/// Each index step is one 8192-unit sample from the global minimum corner.
			/// </summary>
			public Coordinate MinCoord
			{
				get
				{
					Coordinate coord = GeoRectangle.FullBoundingArea.MinCoordinate;
					coord.Longitude.BaseUnits += (BaseSampleSizeBU * LgIndex);
					coord.Latitude.BaseUnits += (BaseSampleSizeBU * LtIndex);
					return coord;
				}
			}

			/// <summary>
			/// Converts the sample index to a whole-tile count; for example, 56 / 28 gives 2.
			/// </summary>
			public int TileIndexLt
			{
				get { return LtIndex / BaseGridDim; }
			}

			public int TileIndexLg
			{
				get { return LgIndex / BaseGridDim; }
			}

			public override string ToString()
			{
				return "(" + TileIndexLt + ", " + TileIndexLg + "    " + MinCoord + ")";
			}

			public static TileID FromID(int id)
			{
				ushort lat = (UInt16)(id >> 16);
				ushort lon = (UInt16)(id & 0xFFFF);

				return new TileID(lat, lon);
			}

			public TileID(ushort ltIndex, ushort lgIndex)
			{
				LtIndex = ltIndex;
				LgIndex = lgIndex;
			}

			/// <summary>
			/// One tile north is 28 samples; the other neighbour methods step the same amount along
			/// their axis.
			/// </summary>
			public TileID GetNorthNeighbor()
			{
				TileID n = this;
				n.LtIndex += BaseGridDim;
				return n;
			}

			public TileID GetSouthNeighbor()
			{
				TileID n = this;
				n.LtIndex -= BaseGridDim;
				return n;
			}

			public TileID GetEastNeighbor()
			{
				TileID n = this;
				n.LgIndex += BaseGridDim;
				return n;
			}

			public TileID GetWestNeighbor()
			{
				TileID n = this;
				n.LgIndex -= BaseGridDim;
				return n;
			}
		}

		#endregion

		#region class Tile

		/// <summary>
		/// One square of 28 × 28 grid cells. Its corner positions are fixed in the constructor, and
		/// its mesh is built on demand for its current LOD. Elevation, normal and vertex scratch
		/// buffers are static and shared by all tiles, so only one tile can be built at a time.
		/// </summary>
		public class Tile
		{
			public int DetailLevel;
			public const int BaseGridDim = 28;
			public const int BaseGridSampleStep = 1;
			public const int BaseTriangleCount = 2 * BaseGridDim * BaseGridDim;

			TileRenderable _renderable;
			public int LOD;
			Terrain3D _terrain;
			public TileID ID;
			public Tile NorthNeighbor, EastNeighbor, SouthNeighbor, WestNeighbor;

			/// <summary>
			/// 28 cells plus the three extra samples loaded around a full-detail tile.
			/// </summary>
			private const int TileDimFull = 31;
			private static short[,] _elevations_Ft = new short[TileDimFull, TileDimFull];
			private static Vector3[,] _normals = new Vector3[BaseGridDim + 1, BaseGridDim + 1];
			public Vector3 Location3D;
			public Vector3 MaxLocation3D;

			public Vector3 Center3D;
			public readonly GeoRectangle GeoArea;

			static Vertex[] _vertexArray = new Vertex[(BaseGridDim + 1) * (BaseGridDim + 1)];
			private static short[][,] _elevationBuffers = new short[3][,];
			private static float[][,] _heightBuffers = new float[3][,];

			private bool _disposed;

			public Coordinate1 TileSize
			{
				get { return _terrain.TileSize; }
			}

			/// <summary>
			/// Always constructs a new tile, positioned relative to the current centre tile's
			/// corner.
			/// </summary>
			public static Tile GetOrCreate(TileID id)
			{
				return new Tile(id, Terrain3D.Instance.CenterID.MinCoord);
			}

			public TileRenderable Renderable
			{
				get { return _renderable; }
				private set { _renderable = value; }
			}

			public int GridDim
			{
				// 28, 14 or 7 cells per side for LOD 0, 1 or 2.
				get { return BaseGridDim >> LOD; }
			}

			public int TriangleCount
			{
				// Multiplication binds tighter than the shift, so this is 1,568 >> (2 × LOD):
				// 1,568, 392 or 98 triangles.
				get { return BaseTriangleCount >> LOD * 2; }
			}

			public Coordinate MinCoord
			{
				get { return GeoArea.MinCoordinate; }
			}

			public Coordinate MaxCoord
			{
				get { return GeoArea.MaxCoordinate; }
			}

			int _lastLOD = -1;

			/// <summary>
			/// origin is the centre tile's corner, so Location3D uses the same frame as
			/// Terrain3D.GetPos3D. The half-sample shifts move the position north and west by half
			/// a sample. Center3D sits 14 grid steps in, and MaxLocation3D sits at the opposite
			/// corner 28 steps away.
			/// </summary>
			public Tile(TileID id, Coordinate origin)
			{
				ID = id;
				_terrain = Terrain3D.Instance;
				Coordinate min = id.MinCoord;
				Coordinate max = min;
				max.Latitude.BaseUnits += this.TileSize.BaseUnits;
				max.Longitude.BaseUnits += this.TileSize.BaseUnits;
				GeoArea = new GeoRectangle(min, max);

				Coordinate1 locLat = Coordinate1.FromBaseUnits(min.Latitude.BaseUnits - origin.Latitude.BaseUnits + BaseSampleSizeBU / 2);
				Coordinate1 locLon = Coordinate1.FromBaseUnits(min.Longitude.BaseUnits - origin.Longitude.BaseUnits - BaseSampleSizeBU / 2);

				Location3D.X = (locLon.BaseUnits) * _terrain.InvLgBaseUnitsPerFoot;
				Location3D.Z = -(locLat.BaseUnits) * InvLtBaseUnitsPerFoot;

				int sizeHalf = 14;
				Center3D = new Vector3(Location3D.X + _terrain.LgGridSpacingFeet * sizeHalf, 0, Location3D.Z - _terrain.LtGridSpacingFeet * sizeHalf);

				MaxLocation3D = new Vector3(Location3D.X + _terrain.LgGridSpacingFeet * BaseGridDim, 0, Location3D.Z - _terrain.LtGridSpacingFeet * BaseGridDim);
			}

			public override string ToString()
			{
				return $"[{ID}  Max:{MaxCoord}]";
			}

			public bool IsBuilt
			{
				// A tile counts as built only for the LOD it was last built at; _lastLOD starts at
				// -1, so a new tile is always unbuilt.
				get { return LOD == _lastLOD; }
			}

			/// <summary>
			/// Records the LOD first, then loads elevations, computes normals and fills a
			/// renderable, all in one call.
			/// </summary>
			public void IncrementBuild()
			{
				if (IsBuilt) return;

				_lastLOD = LOD;
				BuildVertices();
			}

			public float GetYOffset()
			{
				// 0, 500 or 1,000 ft for LOD 0, 1 or 2.
				return 500 * LOD;
			}

			/// <summary>
			/// Vertices are written in longitude-major order, so vertex lON × (gridDim + 1) + lTN
			/// matches the row × dim + col layout of the shared index list for this LOD. Loc holds
			/// grid indices, not feet, plus the height lowered by the LOD offset; the
			/// units-per-tile uniform carries the spacing.
			/// </summary>
			void BuildVertices()
			{
				LoadElevations_Ft();
				BuildNormals();

				TileRenderable t = Renderable;
				Terrain3D.TileRenderable.GetOrCreate(LOD, ref t);

				int vertIndex = 0;
				int gridDim = GridDim;
				float yOffset = -GetYOffset();

				for (int lON = 0; lON <= gridDim; lON++)
				for (int lTN = 0; lTN <= gridDim; lTN++)
				{
					Vector3 loc = HeightVectorAt(lTN, lON);

					Vertex v = default(Vertex);
					v.Loc = new Vector3(lON, loc.Y + yOffset, lTN);
					v.Norm = _normals[lTN, lON];
					_vertexArray[vertIndex++] = v;
				}

				// The whole 29 × 29 scratch array is uploaded at every LOD, so each renderable's
				// buffer always has the same byte size.
				t.Initialize(ID, _vertexArray);

				Renderable = t;
			}

			/// <summary>
			/// Requests GridDim + 3 samples per side: 31, 17 or 10. The area is widened by one
			/// LOD-sized sample south and west and by two north and east. This leaves a border for
			/// HeightAt's +1 offset and for the normal stencil. The filled buffer is kept per LOD
			/// and reused.
			/// </summary>
			void LoadElevations_Ft()
			{
				int sampleDim = 3 + GridDim / BaseGridSampleStep;
				Coordinate min = MinCoord;
				Coordinate max = MaxCoord;
				int margin = BaseSampleSizeBU * (1 << LOD);
				int doubleMargin = 2 * margin;
				max.Latitude.BaseUnits += doubleMargin;
				max.Longitude.BaseUnits += doubleMargin;
				min.Latitude.BaseUnits -= margin;
				min.Longitude.BaseUnits -= margin;

				GeoRectangle area = new GeoRectangle(min, max);
				GeoAreaArraySize aSample = new GeoAreaArraySize(sampleDim, sampleDim);

				Terrain3D.ElevationMaps[LOD].GetAreaProfile(ref area, aSample, ref _elevationBuffers[LOD]);

				_elevations_Ft = _elevationBuffers[LOD];
			}

			/// <summary>
			/// Copies the loaded samples into a float grid and lowers MinTerrainElevation along the
			/// way. It then computes each vertex normal from its four direct neighbours: west minus
			/// east, and south minus north. The vertical part is the sum of both grid spacings
			/// divided by YScale; with YScale 1 and spacings 1,519 and 1,074 ft, that is about
			/// 2,593.
			/// </summary>
			void BuildNormals()
			{
				float[,] heights = _heightBuffers[LOD];
				if (heights == null)
				{
					heights = new float[GridDim + 3, GridDim + 3];
					_heightBuffers[LOD] = heights;
				}

				float lateralSampleOffset = (_terrain.LgGridSpacingFeet + _terrain.LtGridSpacingFeet) / (1 * Terrain3D.YScale);

				int lastSample = GridDim + 2;
				for (int lt = 0; lt <= lastSample; lt++)
				{
					for (int lg = 0; lg <= lastSample; lg++)
					{
						short v = _elevations_Ft[lt, lg];
						if (v < Terrain3D.MinTerrainElevation)
						{
							Terrain3D.MinTerrainElevation = v;
						}

						heights[lt, lg] = v;
					}
				}

				for (int lt = 0; lt <= GridDim; lt++)
				{
					for (int lg = 0; lg <= GridDim; lg++)
					{
						// Adding 1 skips the south and west border row so lt and lg index the
						// tile's own vertices.
						int ltCenter = lt + 1;
						int ltNorth = ltCenter + 1;
						int lgCenter = lg + 1;
						int lgEast = lgCenter + 1;

						float southE = heights[lt, lgCenter];
						float eastE = heights[ltCenter, lgEast];
						float northE = heights[ltNorth, lgCenter];
						float westE = heights[ltCenter, lg];

						float hz = westE - eastE;
						float vt = southE - northE;

						Vector3 normalH = new Vector3(-hz, lateralSampleOffset, vt);
						normalH.NormalizeFast();
						_normals[lt, lg] = normalH;
					}
				}
			}

			public float HeightAt(int lt, int lg)
			{
				// Samples are offset by one for the south and west border.
				return _elevations_Ft[lt + 1, lg + 1];
			}

			public Vector3 HeightVectorAt(int lt, int lg)
			{
				float h = _elevations_Ft[lt + 1, lg + 1];
				return new Vector3(Location3D.X + _terrain.LgGridSpacingFeet * lg, h, Location3D.Z - _terrain.LtGridSpacingFeet * lt);
			}

			/// <summary>
			/// The _disposed flag makes repeat calls do nothing, so a renderable is never queued
			/// into its pool twice.
			/// </summary>
			protected virtual void Dispose(bool disposing)
			{
				if (!_disposed)
				{
					if (disposing)
					{
						if (Renderable != null)
						{
							Renderable.IsEnabled = false;
						}

						RecycleResource();
					}

					_disposed = true;
				}
			}

			/// <summary>
			/// The renderable keeps its GPU buffer and goes back into the pool for its LOD.
			/// </summary>
			void RecycleResource()
			{
				var r = Renderable;
				if (r != null)
				{
					r.Recycle();

					Renderable = null;
				}
			}

			/// <summary>
			/// Dispose the tile and recycle its resources.
			/// </summary>
			public void Dispose()
			{
				Dispose(true);
			}

			/// <summary>
			/// Tests the tile's four ground corners (Y = 0) and accepts the tile if any corner lies
			/// far enough ahead of the camera along lookDir.
			/// </summary>
			public bool IsInFrustum(Vector3 camLoc, Vector3 lookDir)
			{
				if (IsPointInFront(ref camLoc, ref lookDir, ref Location3D)) return true;
				if (IsPointInFront(ref camLoc, ref lookDir, ref MaxLocation3D)) return true;

				Vector3 altered = Location3D;
				altered.Z = MaxLocation3D.Z;
				if (IsPointInFront(ref camLoc, ref lookDir, ref altered)) return true;
				altered.X = MaxLocation3D.X;
				altered.Z = Location3D.Z;
				if (IsPointInFront(ref camLoc, ref lookDir, ref altered)) return true;
				return false;
			}

			/// <summary>
			/// A point passes when the dot product of the direction with the vector from camera to
			/// point is at least 0.3. For example, a camera at the origin looking along (0, 0, -1)
			/// accepts a point at (0, 0, -10), whose dot product is 10.
			/// </summary>
			bool IsPointInFront(ref Vector3 a, ref Vector3 b, ref Vector3 c)
			{
				Vector3 high = c - a;
				float dot;
				Vector3.Dot(ref b, ref high, out dot);
				return dot >= 0.3f;
			}
		}

		#endregion

		#region struct Vertex

		/// <summary>
		/// Sequential layout of two Vector3s gives a 24-byte stride, with the normal at byte offset
		/// 12, matching the attribute pointers in TileRenderable.Render.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		public struct Vertex
		{
			public const int Stride = sizeof(float) * 3 * 2;
			public Vector3 Loc;
			public Vector3 Norm;
			/// <summary>
			/// Turns stored grid indices back into feet in the local frame, with northward steps
			/// along -Z, matching the layout the shader receives.
			/// </summary>
			public Vector3 Pos
			{
				get
				{
					float x = Loc.X * Terrain3D.Instance.LgGridSpacingFeet;
					float z = -(Loc.Z * Terrain3D.Instance.LtGridSpacingFeet);
					return new Vector3(x, Loc.Y, z);
				}
			}

			public override string ToString()
			{
				return $"[Pos:{Pos}, Norm:{Norm}]";
			}
		}

		#endregion

		#region class TileRenderable

		public partial class TileRenderable
		{
			static int[] _idxVboIDs;
			static int[] _buffsVboIDs;
			public int LOD;
			int _vertexVboID;
			public ShaderProgram Shader;
			public static Time s_EarliestRenderTime;
			public bool IsEnabled;

			/// <summary>
			/// One queue of idle renderables per LOD. Recycle adds to it, and GetOrCreate takes
			/// from it before constructing a new one.
			/// </summary>
			static Queue<TileRenderable>[] _reusePools;
			static int _test;
			public int ID;
			public TileID TileID;
			IntPtr unsafeBufferHandle;
			static ushort[][] _idxBuffs;
			static IntPtr[] _idxBuffHandles;
			static bool _written;
			int _indexCount;

			/// <summary>
			/// Keeps the caller's renderable when it already matches lod. Otherwise it recycles it
			/// and hands back a pooled renderable, re-enabled, or a new one.
			/// </summary>
			public static void GetOrCreate(int lod, ref TileRenderable renderable)
			{
				var q = _reusePools[lod];
				if (renderable != null)
				{
					if (renderable.LOD == lod)
					{
						return;
					}

					renderable.Recycle();
				}

				if (q.Count > 0)
				{
					var reused = q.Dequeue();
					reused.IsEnabled = true;
					renderable = reused;
					return;
				}

				var rend = new TileRenderable(lod);
				renderable = rend;
			}

			/// <summary>
			/// The index count comes from the shared index list for this LOD; no GL buffer exists
			/// until Initialize runs.
			/// </summary>
			TileRenderable(int lod)
			{
				LOD = lod;
				ID = ++_test;
				_vertexVboID = -1;
				_indexCount = _idxBuffs[lod].Length;
				Shader = Terrain3D.TerrainShader;
				IsEnabled = true;
			}

			/// <summary>
			/// Uploads each LOD's shared index list once, and again after ClearCache deleted the
			/// index buffers.
			/// </summary>
			public static unsafe void EnsurePrepared()
			{
				for (int l = 0; l < _idxBuffs.Length; l++)
				{
					if (_idxVboIDs[l] > 0)
					{
						continue;
					}

					ushort[] indices = _idxBuffs[l];
					int byteLength = indices.Length * sizeof(ushort);
					// Index data is copied into permanent native memory only on the first pass.
					// Later uploads after ClearCache reuse those handles.
					if (!_written)
					{
						_idxBuffHandles[l] = Platform.MemoryManager.AllocatePermanent(byteLength, "Terrain indices");
						fixed (ushort* p = indices)
						{
							Platform.Instance.MemoryCopy(_idxBuffHandles[l], new IntPtr(p), (uint)byteLength);
						}
					}

					OGL.GenBuffers("Terrain indices", 1, out _idxVboIDs[l]);
					GL.BindBuffer(BufferTarget.ElementArrayBuffer, _idxVboIDs[l]);
					GL.BufferData(BufferTarget.ElementArrayBuffer, new IntPtr(byteLength), _idxBuffHandles[l], BufferUsageHint.StaticDraw);
				}

				_written = true;
			}

			/// <summary>
			/// Disposes the vertex buffers of pooled renderables only and deletes each LOD's index
			/// buffer, so EnsurePrepared uploads it again.
			/// </summary>
			public static void ClearCache()
			{
				var pools = _reusePools;
				for (int p = 0; p < pools.Length; p++)
				{
					var pool = pools[p];
					while (pool.Count > 0)
					{
						TileRenderable t = pool.Dequeue();
						t.Dispose();
					}

					OGL.DeleteBuffer(ref _idxVboIDs[p]);
				}
			}

			/// <summary>
			/// Only queues the object; its vertex buffer and native memory stay allocated for
			/// reuse.
			/// </summary>
			public void Recycle()
			{
				_reusePools[LOD].Enqueue(this);
			}

			public void Dispose()
			{
				OGL.DeleteBuffer(ref _vertexVboID);
			}

			/// <summary>
			/// Builds one index list per LOD for grids of 28, 14 and 7 cells, with c + 1 vertices
			/// per row. Each cell gets two triangles, six indices, so the lists hold 4,704, 1,176
			/// and 294 entries.
			/// </summary>
			static TileRenderable()
			{
				_idxVboIDs = new int[3];
				_buffsVboIDs = new int[3];
				_reusePools = new Queue<TileRenderable>[3];
				_test = 0;
				_idxBuffs = new ushort[3][];
				_idxBuffHandles = new IntPtr[3];
				_written = false;

				int c = BaseGridDim;
				for (int l = 0; l < 3; l++)
				{
					_reusePools[l] = new Queue<TileRenderable>();

					ushort[] indices = new ushort[c * c * 6];
					int dim = c + 1;
					int index = 0;
					for (int row = 0; row < c; row++)
					{
						for (int col = 0; col < c; col++)
						{
							indices[index++] = (ushort)(row * dim + (col + 1));
							indices[index++] = (ushort)(row * dim + col);
							indices[index++] = (ushort)((row + 1) * dim + (col + 1));
							indices[index++] = (ushort)((row + 1) * dim + col);
							indices[index++] = (ushort)((row + 1) * dim + (col + 1));
							indices[index++] = (ushort)(row * dim + col);
						}
					}

					_idxBuffs[l] = indices;
					c /= 2;
				}
			}

			/// <summary>
			/// Does nothing while disabled. On first use it allocates a native staging buffer and a
			/// VBO and uploads the data with BufferData. Later builds copy into the same staging
			/// memory and overwrite the VBO with BufferSubData, which relies on every vertex array
			/// having the same byte length.
			/// </summary>
			public void Initialize(TileID id, Vertex[] vertexArray)
			{
				if (!IsEnabled)
				{
					return;
				}

				TileID = id;

				int byteLength = vertexArray.Length * Vertex.Stride;
				bool isNewBuffer = unsafeBufferHandle == IntPtr.Zero;
				if (isNewBuffer)
				{
					unsafeBufferHandle = Platform.MemoryManager.AllocatePermanent(byteLength, "Terrain");
					OGL.GenBuffers("Terrain", 1, out _vertexVboID);
					GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexVboID);
				}

				unsafe
				{
					fixed (Vertex* structsPointer = &vertexArray[0])
					{
						IntPtr arrayPointer = new IntPtr(structsPointer);
						Platform.Instance.MemoryCopy(unsafeBufferHandle, arrayPointer, (uint)byteLength);
					}
				}

				GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexVboID);
				if (isNewBuffer)
				{
					GL.BufferData(BufferTarget.ArrayBuffer, new IntPtr(byteLength), unsafeBufferHandle, BufferUsageHint.DynamicDraw);
				}
				else
				{
					GL.BufferSubData(BufferTarget.ArrayBuffer, IntPtr.Zero, new IntPtr(byteLength), unsafeBufferHandle);
				}

				IsEnabled = true;
			}

			/// <summary>
			/// Binds this tile's vertices to attribute 0 (position) and attribute 1 (normal), then
			/// draws with the shared index buffer for its LOD.
			/// </summary>
			public void Render()
			{
				if (!IsEnabled)
				{
					return;
				}

				GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexVboID);

				GL.VertexAttribPointer(0, 3, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, IntPtr.Zero);
				GL.VertexAttribPointer(1, 3, OGL.VertexAttribPointerType.Float, false, Vertex.Stride, new IntPtr(12));

				GL.BindBuffer(BufferTarget.ElementArrayBuffer, _idxVboIDs[LOD]);

				GL.DrawElements(OpenTK.Graphics.ES20.PrimitiveType.Triangles, _indexCount, OpenTK.Graphics.ES20.DrawElementsType.UnsignedShort, IntPtr.Zero);
			}
		}

		#endregion

		public enum NeighborID
		{
			North,
			East,
			South,
			West,
		}
	}
}
