using System;
using System.Drawing;

namespace lorriRo {
	/// <summary>
	/// ImageLayerManager members 002's map calls that take its Time and Angle types.
	/// </summary>
	public partial class ImageLayerManager {

		/// <summary>
		/// The map does not combine the layers before this time (it holds a preview on screen).
		/// </summary>
		public Time EarliestTimeToCombine;

		/// <summary>
		/// The rotation last applied to the base image about BaseImageRotateCenter (Angle.Null
		/// when none), so later drawing can match the rotated preview.
		/// </summary>
		public Angle BaseImageRotate;
	}
}
