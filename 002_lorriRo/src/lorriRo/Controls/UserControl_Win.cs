/*
 * Gives a WPF Canvas a Windows Forms style API with positions, sizes, visibility, enablement and
 * cross-thread invocation. Callers work in logical integer units, which are multiplied by
 * FormBase.WindowLayout.m_sx and m_sy to get WPF values and converted back with the inverse
 * factors. Location and size live in the Margin, Width and Height, and are also cached in fields.
 * The getters refresh the cache only on the UI thread and otherwise return the last cached value.
 */
using lorriRo.Data;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace lorriRo.Controls
{
	public class UserControl_Win : System.Windows.Controls.Canvas
	{
		protected bool _isDisposed;

		private System.Drawing.Point _location;

		private System.Drawing.Size _size;

		protected iColor _backColor;

		/// <summary>
		/// Positions are logical. If m_sx is 1.5, x = 10 places the child at Canvas.Left 15.
		/// </summary>
		public void AddChild(System.Windows.UIElement child, int x, int y)
		{
			base.Children.Add(child);
			Canvas.SetLeft(child, (double)x * FormBase.WindowLayout.m_sx);
			Canvas.SetTop(child, (double)y * FormBase.WindowLayout.m_sy);
		}

		/// <summary>
		/// Walks indices from last to first, so each removal leaves the indices still to visit
		/// unchanged.
		/// </summary>
		public virtual void ClearControls()
		{
			int index = base.VisualChildrenCount - 1;
			while (index >= 0)
			{
				System.Windows.Media.Visual visualChild = base.GetVisualChild(index);
				base.Children.Remove(visualChild as System.Windows.UIElement);
				index--;
			}
		}

		public UserControl_Win()
		{
		}

		/// <summary>
		/// Only sets the flag; no resources or children are released.
		/// </summary>
		public virtual void Dispose()
		{
			this._isDisposed = true;
		}

		public bool IsDisposed
		{
			get
			{
				return this._isDisposed;
			}
		}

		public bool Visible
		{
			get
			{
				return base.IsVisible;
			}
			set
			{
				// False maps to Hidden rather than Collapsed, so the control keeps its layout
				// space.
				base.Visibility = (value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);
			}
		}

		public bool Enabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				base.IsEnabled = value;
			}
		}

		/// <summary>
		/// Scales the point into device units before PointFromScreen, then scales the result back
		/// into logical units with the inverse factors.
		/// </summary>
		public System.Drawing.Point PointToClient(System.Drawing.Point screenPoint)
		{
			double scaledX = (double)screenPoint.X * FormBase.WindowLayout.m_sx;
			double scaledY = (double)screenPoint.Y * FormBase.WindowLayout.m_sy;
			System.Windows.Point p = new System.Windows.Point(scaledX, scaledY);
			p = base.PointFromScreen(p);
			return new System.Drawing.Point((int)(p.X * FormBase.WindowLayout.m_sxInvese), (int)(p.Y * FormBase.WindowLayout.m_syInvese));
		}

		public bool InvokeRequired
		{
			get
			{
				Dispatcher dispatcher = base.Dispatcher;
				return !dispatcher.CheckAccess();
			}
		}

		/// <summary>
		/// The reason argument is unused. The delegate runs synchronously on the dispatcher thread
		/// with no arguments.
		/// </summary>
		public object Invoke(string reason, Delegate method)
		{
			Dispatcher dispatcher = base.Dispatcher;
			return dispatcher.Invoke(method, new object[0]);
		}

		public void Invalidate()
		{
			base.InvalidateVisual();
		}

		public virtual void Refresh()
		{
			base.InvalidateVisual();
		}

		/// <summary>
		/// Reads the Margin like Location does, but scales by Constants.ScreenScaleX_Inv rather
		/// than the WindowLayout inverse.
		/// </summary>
		public int Left
		{
			get
			{
				return (int)(base.Margin.Left * Constants.ScreenScaleX_Inv);
			}
		}

		public int Top
		{
			get
			{
				return (int)(base.Margin.Top * Constants.ScreenScaleY_Inv);
			}
		}

		public int Right
		{
			get
			{
				return this.Left + this.Width;
			}
		}

		public int Bottom
		{
			get
			{
				return this.Top + this.Height;
			}
		}

		/// <summary>
		/// Off the UI thread, the getter returns the value last cached by a getter or setter
		/// instead of touching WPF properties.
		/// </summary>
		public System.Drawing.Point Location
		{
			get
			{
				if (AppState.IsUiThread)
				{
					System.Windows.Thickness margin = base.Margin;
					this._location = new System.Drawing.Point((int)(margin.Left * FormBase.WindowLayout.m_sxInvese), (int)(margin.Top * FormBase.WindowLayout.m_syInvese));
				}
				return this._location;
			}
			set
			{
				this._location = value;
				System.Windows.Thickness margin = base.Margin;
				margin.Left = (double)value.X * FormBase.WindowLayout.m_sx;
				margin.Top = (double)value.Y * FormBase.WindowLayout.m_sy;
				base.Margin = margin;
			}
		}

		public System.Drawing.Size Size
		{
			get
			{
				if (AppState.IsUiThread)
				{
					this._size = new System.Drawing.Size(this.Width, this.Height);
				}
				return this._size;
			}
			set
			{
				this._size = value;
				base.Width = (double)value.Width * FormBase.WindowLayout.m_sx;
				base.Height = (double)value.Height * FormBase.WindowLayout.m_sy;
				// Raised once for both dimensions, whereas the Width and Height setters each raise
				// it.
				this.OnSizeChanged();
			}
		}

		protected virtual void OnSizeChanged()
		{
		}

		public int Height
		{
			get
			{
				if (AppState.IsUiThread)
				{
					this._size.Height = (int)(base.Height * FormBase.WindowLayout.m_syInvese);
				}
				return this._size.Height;
			}
			set
			{
				this._size.Height = value;
				base.Height = (double)value * FormBase.WindowLayout.m_sy;
				this.OnSizeChanged();
			}
		}

		public int Width
		{
			get
			{
				if (AppState.IsUiThread)
				{
					this._size.Width = (int)(base.Width * FormBase.WindowLayout.m_sxInvese);
				}
				return this._size.Width;
			}
			set
			{
				this._size.Width = value;
				base.Width = (double)value * FormBase.WindowLayout.m_sx;
				this.OnSizeChanged();
			}
		}

		/// <summary>
		/// Sets Location before Size, while the Bounds setter applies Size first.
		/// </summary>
		public void SetBounds(int x, int y, int width, int height)
		{
			this.Location = new System.Drawing.Point(x, y);
			this.Size = new System.Drawing.Size(width, height);
		}

		public System.Drawing.Rectangle Bounds
		{
			get
			{
				System.Drawing.Point point = this.Location;
				System.Drawing.Size size = this.Size;
				return new System.Drawing.Rectangle(point.X, point.Y, size.Width, size.Height);
			}
			set
			{
				this.Size = value.Size;
				this.Location = value.Location;
			}
		}

		/// <summary>
		/// Stored only; nothing in this class applies it to the Canvas background.
		/// </summary>
		public iColor BackColor
		{
			get
			{
				return this._backColor;
			}
			set
			{
				this._backColor = value;
			}
		}

		protected virtual void InitializeComponent()
		{
		}
	}
}
