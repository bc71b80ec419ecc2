/*
 * Declares an outer class with an empty nested segment type.
 */
using lorriRo.Controls;
using lorriRo.Data;
using OpenTK.Graphics;
using OpenTK.Graphics.ES30;
using OpenTK.Graphics.OpenGL;
using OpenTK;
namespace lorriRo.Vision3D
{
	public class GroundSpeedDisplay
	{
		public class TapeSegment
		{
		}
	}
}
