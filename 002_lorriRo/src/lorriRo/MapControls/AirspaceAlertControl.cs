/*
 * Shows one timed text alert on a map overlay. AddMessage stores the text with an expiry time and
 * marks the control dirty. Each Render call then repaints the shared message frame with the text
 * until the expiry passes, and after that clears the alert and fades the overlay out.
 * InitializeControl must run first, since it creates the overlay and the frame-sized surface that
 * Render paints into.
 */
using System;
using System.Drawing;
using lorriRo.Data;
using lorriRo.Forms;

namespace lorriRo.MapControls
{
	public class AirspaceAlertControl : MapControl
	{
		private class AirspaceAlertState
		{
			public string Text;

			public iMessageBoxIcon Icon;

			public int Seconds;

			public DateTime ExpiresAt;
		}

		private AirspaceAlertState currentAlert;

		private AlphaBitmap frameImage;

		private AlphaBitmap displayImage;

		public void AddMessage(string text, iMessageBoxIcon icon, int seconds)
		{
			AirspaceAlertState alert = new AirspaceAlertState();
			alert.Text = text;
			alert.Icon = icon;
			alert.Seconds = seconds;
			// int.MaxValue means the alert never expires; passing it to AddSeconds would overflow
			// DateTime. For example, seconds = 5 expires five seconds after now.
			alert.ExpiresAt = ((seconds != int.MaxValue) ? Time.Now.AddSeconds(seconds) : DateTime.MaxValue);
			// Only one alert is kept, so a new message replaces any current one.
			currentAlert = alert;
			base.IsDirty = true;
		}

		public override void InitializeControl()
		{
			AddOverlay("OVERLAY_" + base.Name, null, base.AlphaFactor, base.Location.X, base.Location.Y);
			ForcedRefreshMills = 1000;
			frameImage = MessageControl.BaseImage;
			Bitmap bitmap = Bitmaps.Create("AirspaceAlertControl.Background", frameImage.Width, frameImage.Height, Bitmaps.PixelFormat);
			displayImage = new AlphaBitmap("AirspaceAlertControl.Background", bitmap, Constants.ImagesDir + "__T.png");
			if (displayImage.BitmapData != null)
			{
				displayImage.BitmapData = null;
			}
			base.Overlays[0].AlphaBitmap = displayImage;
		}

		public override bool Render()
		{
			AirspaceAlertState alert = currentAlert;
			if (alert == null)
			{
				return false;
			}
			// Once expired, the alert is dropped, so later calls return at the null check until
			// another message arrives.
			if (Time.Now > currentAlert.ExpiresAt)
			{
				currentAlert = null;
				base.Overlays[0].FadeTo(0);
				return false;
			}
			// The frame is drawn over the whole surface first, which wipes the previous text
			// before the current text is drawn at (3, 6).
			using (Graphics graphics = Graphics.FromImage(displayImage.Bitmap))
			{
				graphics.DrawImage(frameImage.Bitmap, 0, 0);
				BitmapFont.FontRenderer.DrawText(currentAlert.Text, FontScaling.Font12Bold, displayImage.Bitmap, iColors.Black, 3, 6, 1f);
			}
			base.Overlays[0].Visible = true;
			base.Overlays[0].AlphaFactor = byte.MaxValue;
			return false;
		}

		public override bool Clickable
		{
			get
			{
				return false;
			}
			set
			{
				base.Clickable = value;
			}
		}
	}
}
