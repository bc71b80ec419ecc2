/*
 * Wraps a number-glyph font batch. Callers clear it, add one instance per digit, then render with
 * a shared scale.
 */
using lorriRo.Controls;
using OpenTK.Graphics;
using OpenTK.Graphics.ES30;
using OpenTK.Graphics.OpenGL;
using OpenTK;
namespace lorriRo.Vision3D
{
	public class NumbersBatch
	{
		public NumbersBatch()
		{
			this._batch = new Font.Batch("NumbersBatch", Font.NumberUVMaps, new Vector2(23f, 30f), "CloseCross");
		}

		public void Clear()
		{
			this._batch.Clear();
		}

		public void AddDigit(int val, float x, float y, float scale)
		{
			this._batch.AddInstance(x, y, scale, val);
		}

		public void Render()
		{
			// The scale is 1/1024 in each direction, with the x axis divided by the aspect ratio
			// so digits keep their proportions.
			this._batch.Scale = new Vector2(0.0009765625f / Renderer3D.Instance.AspectRatio, 0.0009765625f);
			this._batch.Render();
		}

		private Font.Batch _batch;
	}
}
