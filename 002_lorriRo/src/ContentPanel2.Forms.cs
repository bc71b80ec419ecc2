using System;
using System.Collections.Generic;
using lorriRo;

// The names under which the screens reach their content panel.
partial class ContentPanel2
{
	/// <summary>Adds a line of text below the panel's content.</summary>
	public LabelLayer ShowNotice( string text ) { return ShowMessage( text ); }
	public LabelLayer ShowTip( string text ) { return ShowMessage( text ); }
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

	/// <summary>The panel's scroll bar, with its range and position.</summary>
	public ImageScrollBar ScrollArea { get { return Viewport; } }
	public ImageScrollBar ScrollRange { get { return Viewport; } }
	public ImageScrollBar ScrollBar { get { return Viewport; } }

	/// <summary>Whether the panel scrolls by itself: a long list starts scrolled and flings back.</summary>
	public bool AutoScroll { get { return InertiaEnabled; } set { InertiaEnabled = value; } }

	/// <summary>The width kept beside the panel for its scroll bar.</summary>
	public int ExtraWidth { get { return ScrollOffset; } }

	public iColor HeaderColor { get { return PanelColor; } set { PanelColor = value; } }

	/// <summary>Draws the panel again; the argument names the reason.</summary>
	public void Prepare( string why ) { RequestRedraw( why ); }
	public void RecalculateLayout( string why ) { RequestRedraw( why ); }
	public void RedrawAll( string why ) { RequestRedraw( why ); }
	public void Redraw( string why ) { RequestRedraw( why ); }

	public List<ControlBase> Items { get { return Elements; } }
	public T AddChild2<T>( T a ) where T : ControlBase { return AddControl( a ); }
	public bool ShowScrollBar { get { return IsScrollBarVisible; } set { IsScrollBarVisible = value; } }

	/// <summary>The margin the panel keeps for its scroll bar.</summary>
	public int LeftMargin { get { return GetMargin( IsTouchDriven ); } }

	/// <summary>Stops a fling where it is.</summary>
	public void StopScrolling() {
		scrollVelocity = 0f;
		isFlinging = false;
	}

	public event Action<ControlBase, int, int> ItemClicked { add { ElementClicked += value; } remove { ElementClicked -= value; } }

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
