// Stand-in for WPF's PresentationCore under Mono (see PresentationCore.csproj): what the drawn panels
// of esectional name. State is kept; nothing is rendered and no input arrives from a device.
using System;
using System.Collections.Generic;

[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
	public enum Visibility { Visible, Hidden, Collapsed }

	public enum SizeToContent { Manual, Width, Height, WidthAndHeight }

	public interface IInputElement { }

	public class RoutedEventArgs : EventArgs
	{
		public bool Handled { get; set; }
	}

	public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

	public class SizeChangedInfo
	{
		public Size NewSize { get; set; }
	}

	public class UIElement : Media.Visual, IInputElement
	{
		public Visibility Visibility { get; set; }
		public bool IsVisible { get { return Visibility == Visibility.Visible; } }
		public bool IsEnabled { get; set; } = true;
		public bool IsManipulationEnabled { get; set; }

		public event Input.MouseButtonEventHandler MouseDown;
		public event Input.MouseButtonEventHandler MouseUp;
		public event Input.MouseEventHandler MouseMove;
		public event Input.MouseWheelEventHandler MouseWheel;
		public event Input.KeyEventHandler KeyDown;
		public event EventHandler<Input.TouchEventArgs> TouchDown;
		public event EventHandler<Input.TouchEventArgs> TouchUp;
		public event EventHandler<Input.TouchEventArgs> TouchMove;

		public void InvalidateVisual() { }
		public bool CaptureMouse() { return true; }
		public void ReleaseMouseCapture() { }
		public bool CaptureTouch(Input.TouchDevice touchDevice) { return true; }
		public bool ReleaseTouchCapture(Input.TouchDevice touchDevice) { return true; }

		protected virtual void OnRender(Media.DrawingContext drawingContext) { }
		protected virtual void OnPreviewKeyDown(Input.KeyEventArgs e) { }
		protected virtual void OnPreviewKeyUp(Input.KeyEventArgs e) { }
		protected virtual void OnManipulationStarting(Input.ManipulationStartingEventArgs e) { }
		protected virtual void OnManipulationStarted(Input.ManipulationStartedEventArgs e) { }
		protected virtual void OnManipulationDelta(Input.ManipulationDeltaEventArgs e) { }
		protected virtual void OnManipulationCompleted(Input.ManipulationCompletedEventArgs e) { }
	}
}

namespace System.Windows.Media
{
	public abstract class Visual : DependencyObject
	{
		readonly List<Visual> visualChildren = new List<Visual>();

		protected virtual int VisualChildrenCount { get { return visualChildren.Count; } }
		protected virtual Visual GetVisualChild(int index) { return visualChildren[index]; }
		protected void AddVisualChild(Visual child) { visualChildren.Add(child); }
		protected void RemoveVisualChild(Visual child) { visualChildren.Remove(child); }

		/// <summary>No screen here: screen and element coordinates are the same.</summary>
		public Point PointFromScreen(Point point) { return point; }
		public Point PointToScreen(Point point) { return point; }
	}

	public abstract class Brush { }

	public sealed class SolidColorBrush : Brush { }

	public static class Brushes
	{
		public static SolidColorBrush Black { get; } = new SolidColorBrush();
	}

	public sealed class Pen
	{
		public Pen(Brush brush, double thickness) { Brush = brush; Thickness = thickness; }
		public Brush Brush { get; set; }
		public double Thickness { get; set; }
	}

	public abstract class DrawingContext
	{
		public abstract void DrawRectangle(Brush brush, Pen pen, Rect rectangle);
	}
}

namespace System.Windows.Input
{
	public interface IManipulator
	{
		Point GetPosition(IInputElement relativeTo);
	}

	public enum MouseButton { Left, Middle, Right, XButton1, XButton2 }

	public class InputEventArgs : RoutedEventArgs { }

	public class MouseEventArgs : InputEventArgs
	{
		public Point Position;
		public Point GetPosition(IInputElement relativeTo) { return Position; }
	}

	public class MouseButtonEventArgs : MouseEventArgs
	{
		public MouseButton ChangedButton { get; set; }
	}

	public class MouseWheelEventArgs : MouseEventArgs
	{
		public int Delta { get; set; }
	}

	public class KeyEventArgs : InputEventArgs
	{
		public Key Key { get; set; }
	}

	public class TouchDevice { }

	/// <summary>The tablets (touch screens) attached: none here, as no input arrives from a device.</summary>
	public static class Tablet
	{
		public static TabletDeviceCollection TabletDevices { get; } = new TabletDeviceCollection();
	}

	public class TabletDevice { }

	public class TabletDeviceCollection : List<TabletDevice> { }

	public class TouchPoint
	{
		public TouchPoint(Point position) { Position = position; }
		public Point Position { get; private set; }
	}

	public class TouchPointCollection : List<TouchPoint> { }

	public class TouchEventArgs : InputEventArgs
	{
		public TouchDevice TouchDevice { get; set; }
		public Point Position;
		public TouchPoint GetTouchPoint(IInputElement relativeTo) { return new TouchPoint(Position); }
		public TouchPointCollection GetIntermediateTouchPoints(IInputElement relativeTo) { return new TouchPointCollection { GetTouchPoint(relativeTo) }; }
	}

	public class ManipulationStartingEventArgs : InputEventArgs
	{
		public IEnumerable<IManipulator> Manipulators { get; set; } = new IManipulator[0];
	}

	public class ManipulationStartedEventArgs : InputEventArgs
	{
		public Point ManipulationOrigin { get; set; }
	}

	public class ManipulationDelta
	{
		public Vector Scale { get; set; } = new Vector(1, 1);
	}

	public class ManipulationDeltaEventArgs : InputEventArgs
	{
		public IEnumerable<IManipulator> Manipulators { get; set; } = new IManipulator[0];
		public Point ManipulationOrigin { get; set; }
		public ManipulationDelta CumulativeManipulation { get; set; } = new ManipulationDelta();
		public void Complete() { }
	}

	public class ManipulationCompletedEventArgs : InputEventArgs
	{
		public Point ManipulationOrigin { get; set; }
	}

	public delegate void MouseEventHandler(object sender, MouseEventArgs e);
	public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
	public delegate void MouseWheelEventHandler(object sender, MouseWheelEventArgs e);
	public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}
