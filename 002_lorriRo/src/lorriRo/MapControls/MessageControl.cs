using System;
using System.Drawing;
using lorriRo.Forms;

namespace lorriRo.MapControls
{
	/// <summary>
	/// The status message strip on the map ("ConnectionMessageControl"): shows one message on a
	/// frame for a number of seconds, then fades out. A message replaces the one showing unless
	/// that one has a higher priority and has not expired.
	/// </summary>
	public class MessageControl : MapControl
	{
		private class MessageState
		{
			public string Text;

			public iMessageBoxIcon Icon;

			public int Priority;

			public DateTime ExpiresAt;
		}

		private static AlphaBitmap s_BaseImage;

		/// <summary>
		/// The empty message frame, 440 by 40; also the frame of AirspaceAlertControl. Blank when
		/// the image file is missing.
		/// </summary>
		public static AlphaBitmap BaseImage
		{
			get
			{
				if (s_BaseImage == null)
				{
					var path = Constants.ImagesDir + "MessageControl_Frame.png";
					s_BaseImage = Utilities.Paths.FileExists(path) ? new AlphaBitmap(path) : new AlphaBitmap("MessageControl.Frame", 440, 40);
				}
				return s_BaseImage;
			}
		}

		private MessageState currentMessage;

		private AlphaBitmap displayImage;

		public void AddMessage(double seconds, string text)
		{
			AddMessage(seconds, text, 0);
		}

		public void AddMessage(double seconds, string text, int priority)
		{
			AddMessage(text, default(iMessageBoxIcon), seconds, priority);
		}

		public void AddMessage(string text, iMessageBoxIcon icon, double seconds)
		{
			AddMessage(text, icon, seconds, 0);
		}

		private void AddMessage(string text, iMessageBoxIcon icon, double seconds, int priority)
		{
			var now = Time.Now;
			var showing = currentMessage;
			if (showing != null && showing.Priority > priority && now <= showing.ExpiresAt)
				return;

			currentMessage = new MessageState
			{
				Text = text,
				Icon = icon,
				Priority = priority,
				ExpiresAt = now.AddSeconds(seconds),
			};
			base.IsDirty = true;
		}

		public override void InitializeControl()
		{
			AddOverlay("OVERLAY_" + base.Name, null, base.AlphaFactor, base.Location.X, base.Location.Y);
			// A one-second forced refresh lets Render notice the expiry.
			ForcedRefreshMills = 1000;
			displayImage = new AlphaBitmap("MessageControl.Background", base.Size.Width, base.Size.Height);
			base.Overlays[0].AlphaBitmap = displayImage;
		}

		public override bool Render()
		{
			MessageState message = currentMessage;
			if (message == null)
			{
				return false;
			}
			if (Time.Now > message.ExpiresAt)
			{
				currentMessage = null;
				base.Overlays[0].FadeTo(0);
				return false;
			}
			using (Graphics graphics = Graphics.FromImage(displayImage.Bitmap))
			{
				graphics.DrawImage(BaseImage.Bitmap, new Rectangle(0, 0, displayImage.Width, displayImage.Height));
				BitmapFont.FontRenderer.DrawText(message.Text, FontScaling.Font12Bold, displayImage.Bitmap, iColors.Black, 3, 6, 1f);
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
