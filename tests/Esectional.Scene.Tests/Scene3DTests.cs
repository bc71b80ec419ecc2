using System.Linq;
using System.Runtime.InteropServices;
using lorriRo;
using lorriRo.Vision3D;
using Xunit;

namespace Esectional.Scene.Tests
{
	public class Scene3DTests
	{
		static Scene3DTests() { StartOrder.Ensure(); }

		// The 3-D scene's frame, in which the terrain tiles, runways and route are placed: feet
		// from the terrain centre, north along -Z, east along +X, height along Y scaled by the
		// view's vertical scale. (Building the buffers themselves needs a GL context.)
		[Fact]
		public void ScenePositionsAreFeetFromTheTerrainCentre()
		{
			var terrain = new Terrain3D(null);
			var centre = Coordinate.FromDegrees(35.4, -97.6);
			terrain.SetCenter(centre);

			// A tenth of a degree north is six nautical miles, about 36,460 ft.
			var north = terrain.GetPos3D(Coordinate.FromDegrees(35.5, -97.6), Altitude.FromFeet(3000));
			Assert.InRange(-north.Z, 36300f, 36600f);
			Assert.Equal(0f, north.X);
			Assert.Equal(3000f * Terrain3D.YScale, north.Y);
			Assert.True(terrain.GetPos3D(Coordinate.FromDegrees(35.4, -97.5), Altitude.Zero).X > 0);

			var back = terrain.GetCoordinate(north);
			Assert.Equal(35.5, back.Latitude.Degrees, 3);
			Assert.Equal(-97.6, back.Longitude.Degrees, 3);

			// Heading east at 120 kt, climbing: moving along +X and up, per millisecond.
			OpenTK.Vector3 pos, vel;
			terrain.GetPositionAndVelocity(centre, Altitude.FromFeet(3000), Angle.FromDegrees(90), Speed.FromKnots(120),
				VerticalSpeed.FromFPM(600), out pos, out vel);
			Assert.Equal(0.2025f, vel.X, 3);
			Assert.Equal(0f, vel.Z, 3);
			Assert.True(vel.Y > 0);
		}

		// Loading the terrain grid at a point builds the tiles around it: the point lies in the
		// centre tile, where the camera is put, not in the bottom-left tile.
		[Fact]
		public void TerrainGridIsBuiltAroundTheRequestedPoint()
		{
			var terrain = new Terrain3D(null);
			var centre = Coordinate.FromDegrees(35.4, -97.6);
			terrain.SetCenter(centre);
			terrain.BuildTerrainPages();

			Assert.True(terrain.GetCenterTile().GeoArea.ContainsCoord(centre));
		}

		// A filled shape without stored triangulation is drawn as a fan from its first point, also
		// when it has more points than the default index table covers.
		[Fact]
		public void LargeShapesGetFanIndices()
		{
			int count = FilledShape3D.CompressedTriangulationData.GetIndexCount(50, null);
			var mem = Marshal.AllocHGlobal(count * 2);
			try
			{
				FilledShape3D.CompressedTriangulationData.CopyDefaultIndices(50, 100, mem);
				var indices = new short[count];
				Marshal.Copy(mem, indices, 0, count);
				Assert.Equal(new short[] { 100, 102, 101 }, indices.Take(3));
				Assert.Equal(new short[] { 100, 148, 147 }, indices.Skip(count - 3));
			}
			finally
			{
				Marshal.FreeHGlobal(mem);
			}
		}
	}
}
