using System;
using lorriRo;

// A content panel's footer line, border and scroll bar, and its batches of changes.
partial class ContentPanel2
{
	/// <summary>Shows the text in the panel's footer line, made on first use; later calls change its text.</summary>
	public LabelLayer SetFooter( string text ) {
		if ( footer == null || !Elements.Contains( footer ) ) {
			footer = ShowMessage( text );
		} else {
			footer.Text = text;
			footer.Visible = true;
			RequestRedraw( "SetFooter" );
		}
		return footer;
	}
	LabelLayer footer;

	/// <summary>Whether the footer line set by SetFooter shows.</summary>
	public bool FooterVisible {
		get { return footer != null && footer.Visible; }
		set {
			if ( footer != null && footer.Visible != value ) {
				footer.Visible = value;
				RequestRedraw( "FooterVisible" );
			}
		}
	}

	/// <summary>Whether a 1-pixel frame is drawn round the panel.</summary>
	public bool DrawBorder = true;

	/// <summary>The margin the panel keeps for its scroll bar.</summary>
	public int LeftMargin { get { return GetMargin( IsTouchDriven ); } }

	/// <summary>Stops a fling where it is.</summary>
	public void StopScrolling() {
		scrollVelocity = 0f;
		isFlinging = false;
	}

	/// <summary>Starts a batch of changes; the panel is drawn again when the batch is disposed.</summary>
	public IDisposable BeginUpdate() { return new UpdateBatch( this ); }

	sealed class UpdateBatch : IDisposable
	{
		readonly ContentPanel2 panel;

		public UpdateBatch( ContentPanel2 panel ) {
			this.panel = panel;
		}

		public void Dispose() {
			panel.RequestRedraw( "EndUpdate" );
		}
	}
}
