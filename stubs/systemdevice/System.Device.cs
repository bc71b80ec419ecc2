// Stand-in for System.Device under Mono (see System.Device.csproj): GeoCoordinateWatcher and the
// types it hands out. A host without a location sensor: the watcher reports no data and an
// unknown position, as Windows does when no sensor is present.
using System;

[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Device.Location
{
	public enum GeoPositionAccuracy { Default, High }

	public enum GeoPositionStatus { Ready, Initializing, NoData, Disabled }

	public class GeoCoordinate
	{
		public static readonly GeoCoordinate Unknown = new GeoCoordinate();

		public double Latitude { get; set; } = double.NaN;
		public double Longitude { get; set; } = double.NaN;
		public double Altitude { get; set; } = double.NaN;
		public double HorizontalAccuracy { get; set; } = double.NaN;
		public double VerticalAccuracy { get; set; } = double.NaN;
		public double Speed { get; set; } = double.NaN;
		public double Course { get; set; } = double.NaN;
	}

	public class GeoPosition<T>
	{
		public GeoPosition(DateTimeOffset timestamp, T location)
		{
			Timestamp = timestamp;
			Location = location;
		}

		public DateTimeOffset Timestamp { get; set; }
		public T Location { get; set; }
	}

	public class GeoPositionChangedEventArgs<T> : EventArgs
	{
		public GeoPositionChangedEventArgs(GeoPosition<T> position) { Position = position; }
		public GeoPosition<T> Position { get; private set; }
	}

	public class GeoPositionStatusChangedEventArgs : EventArgs
	{
		public GeoPositionStatusChangedEventArgs(GeoPositionStatus status) { Status = status; }
		public GeoPositionStatus Status { get; private set; }
	}

	public class GeoCoordinateWatcher : IDisposable
	{
		public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
		{
			DesiredAccuracy = desiredAccuracy;
			Position = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);
		}

		public GeoPositionAccuracy DesiredAccuracy { get; private set; }
		public GeoPositionStatus Status { get; private set; } = GeoPositionStatus.NoData;
		public GeoPosition<GeoCoordinate> Position { get; private set; }

		public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;
		public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

		/// <summary>No sensor: no data comes.</summary>
		public void Start(bool suppressPermissionPrompt)
		{
			SetStatus(GeoPositionStatus.NoData);
		}

		public void Stop()
		{
			SetStatus(GeoPositionStatus.NoData);
		}

		void SetStatus(GeoPositionStatus status)
		{
			if (Status == status)
				return;
			Status = status;
			if (StatusChanged != null)
				StatusChanged(this, new GeoPositionStatusChangedEventArgs(status));
		}

		public void Dispose() { Stop(); }
	}
}
