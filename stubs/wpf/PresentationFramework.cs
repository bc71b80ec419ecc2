// Stand-in for WPF's PresentationFramework under Mono (see PresentationFramework.csproj).
using System.Collections.Generic;

[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
	public struct Thickness
	{
		public Thickness(double left, double top, double right, double bottom)
			: this()
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public double Left { get; set; }
		public double Top { get; set; }
		public double Right { get; set; }
		public double Bottom { get; set; }
	}

	/// <summary>A stand-in screen: 800 by 480, a window frame of 3 pixels and a 23-pixel caption.</summary>
	public static class SystemParameters
	{
		public static double PrimaryScreenWidth { get { return 800; } }
		public static double PrimaryScreenHeight { get { return 480; } }
		public static double FullPrimaryScreenWidth { get { return 800; } }
		public static double FullPrimaryScreenHeight { get { return 480; } }
		public static double WindowCaptionHeight { get { return 23; } }
		public static double FixedFrameVerticalBorderWidth { get { return 3; } }
		public static double FixedFrameHorizontalBorderHeight { get { return 3; } }
	}

	public class FrameworkElement : UIElement
	{
		public double Width { get; set; } = double.NaN;
		public double Height { get; set; } = double.NaN;
		public Thickness Margin { get; set; }
		public string Name { get; set; }
		public DependencyObject Parent { get; set; }
		public bool IsLoaded { get; protected set; }

		public event RoutedEventHandler Loaded;

		/// <summary>Raises Loaded once, the first time the element is put up (a window's Show).</summary>
		protected void RaiseLoaded()
		{
			if (IsLoaded)
				return;
			IsLoaded = true;
			if (Loaded != null)
				Loaded(this, new RoutedEventArgs());
		}

		protected virtual void OnRenderSizeChanged(SizeChangedInfo sizeInfo) { }
	}
}

namespace System.Windows
{
	public enum ResizeMode { NoResize, CanMinimize, CanResize, CanResizeWithGrip }
	public enum WindowState { Normal, Minimized, Maximized }
	public enum WindowStyle { None, SingleBorderWindow, ThreeDBorderWindow, ToolWindow }

	/// <summary>
	/// A window that is never on a screen: it keeps its place and state. (No Win32 host is stood in,
	/// so FormBase.WpfAvailable stays false and no form waits in a modal loop.)
	/// </summary>
	public class Window : Controls.ContentControl
	{
		public double Left { get; set; }
		public double Top { get; set; }
		public bool Topmost { get; set; }
		public bool ShowInTaskbar { get; set; } = true;
		public ResizeMode ResizeMode { get; set; }
		public WindowState WindowState { get; set; }
		public WindowStyle WindowStyle { get; set; }
		public SizeToContent SizeToContent { get; set; }

		public event System.ComponentModel.CancelEventHandler Closing;
		public event EventHandler Activated;
		public event EventHandler LocationChanged;

		/// <summary>Shown: visible, and loaded the first time (as WPF raises Loaded after Show).</summary>
		public void Show()
		{
			Visibility = Visibility.Visible;
			RaiseLoaded();
		}
		public void Hide() { Visibility = Visibility.Hidden; }
		public bool Activate() { return true; }

		public void Close()
		{
			var e = new System.ComponentModel.CancelEventArgs();
			if (Closing != null)
				Closing(this, e);
			if (!e.Cancel)
				Visibility = Visibility.Collapsed;
		}
	}
}

namespace System.Windows
{
	public enum ShutdownMode { OnLastWindowClose, OnMainWindowClose, OnExplicitShutdown }

	/// <summary>The WPF application: the one made first is Current; Shutdown only records the call.</summary>
	public class Application
	{
		public Application()
		{
			if (Current == null)
				Current = this;
		}

		public static Application Current { get; private set; }
		public ShutdownMode ShutdownMode { get; set; }
		public Window MainWindow { get; set; }
		public bool IsShutDown { get; private set; }

		public event Threading.DispatcherUnhandledExceptionEventHandler DispatcherUnhandledException;

		public void Shutdown() { IsShutDown = true; }
	}
}

namespace System.Windows.Controls
{
	public class Control : FrameworkElement { }

	public class ContentControl : Control
	{
		public object Content { get; set; }
	}

	public class UIElementCollection : IEnumerable<UIElement>
	{
		readonly List<UIElement> items = new List<UIElement>();

		public int Count { get { return items.Count; } }
		public UIElement this[int index] { get { return items[index]; } set { items[index] = value; } }
		public int Add(UIElement element) { items.Add(element); return items.Count - 1; }
		public void Remove(UIElement element) { items.Remove(element); }
		public bool Contains(UIElement element) { return items.Contains(element); }
		public void Clear() { items.Clear(); }
		public IEnumerator<UIElement> GetEnumerator() { return items.GetEnumerator(); }
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
	}

	public class Panel : FrameworkElement
	{
		public UIElementCollection Children { get; } = new UIElementCollection();

		protected override int VisualChildrenCount { get { return Children.Count; } }
		protected override Media.Visual GetVisualChild(int index) { return Children[index]; }
		protected override void OnRender(Media.DrawingContext dc) { }
	}

	public class Canvas : Panel
	{
		public static void SetLeft(UIElement element, double length) { }
		public static void SetTop(UIElement element, double length) { }
	}
}
