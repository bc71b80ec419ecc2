/*
 * Turns a raw uplink report buffer into a reception time, a ground station position and the data
 * frames that follow a 12-byte header. Deserialize builds the report through its property setters;
 * MessageType is always UplinkData.
 */
using System;
using System.Collections.Generic;

namespace lorriRo.Adsb.Messages
{
	public class UplinkReport
	{
		private TimeSpan? timeOfReception;

		private Coordinate groundStationLocation;

		private IList<byte[]> dataFrames;

		public TimeSpan? TimeOfReception
		{
			get
			{
				return timeOfReception;
			}
			set
			{
				timeOfReception = value;
			}
		}

		public Coordinate GroundStationLocation
		{
			get
			{
				return groundStationLocation;
			}
			set
			{
				groundStationLocation = value;
			}
		}

		public IList<byte[]> DataFrames
		{
			get
			{
				return dataFrames;
			}
			set
			{
				dataFrames = value;
			}
		}

		public MessageType MessageType
		{
			get
			{
				return MessageType.UplinkData;
			}
		}

		public static UplinkReport Deserialize(byte[] bytes, out uint bytesWithData)
		{
			bytesWithData = 12u;
			UplinkReport uplinkReport = new UplinkReport();
			// A buffer too short for the header yields an empty report with zero time and
			// Coordinate.Null, and bytesWithData stays 12.
			if (bytes.Length < 12)
			{
				uplinkReport.DataFrames = new List<byte[]>(0);
				uplinkReport.GroundStationLocation = Coordinate.Null;
				uplinkReport.TimeOfReception = TimeSpan.Zero;
				return uplinkReport;
			}
			// Oversized input is only logged; parsing still goes on.
			if (bytes.Length > 1000)
			{
				Log.WarnLimited("Bad data received: {0} bytes for an UplinkReport", bytes.Length);
			}
			// Bytes 1–3 form a little-endian 24-bit count in 80 ns steps; 0xFFFFFF leaves
			// TimeOfReception null, while 1000 gives 80 µs.
			uint ticks = (uint)(bytes[1] | (bytes[2] << 8) | (bytes[3] << 16));
			if (ticks != 16777215u)
			{
				ticks *= 80u;
				uplinkReport.TimeOfReception = TimeSpan.FromSeconds((double)ticks * 1E-09);
			}
			byte low = (byte)((bytes[6] >> 1) | (bytes[5] << 7));
			byte mid = (byte)((bytes[5] >> 1) | (bytes[4] << 7));
			byte high = (byte)(bytes[4] >> 1);
			// The latitude field is 23 bits drawn from bytes 4–6, so a raw value of 1048576 gives
			// 22.5 degrees.
			double latitude = (double)(low | (mid << 8) | (high << 16)) * 2.1457672119140625E-05;
			low = (byte)((bytes[9] >> 1) | (bytes[8] << 7));
			mid = (byte)((bytes[8] >> 1) | (bytes[7] << 7));
			// The lowest bit of byte 6 becomes the top bit of the 24-bit longitude field.
			high = (byte)((bytes[7] >> 1) | (bytes[6] << 7));
			int rawLongitude = low | (mid << 8) | (high << 16);
			// This equals raw × scale − 360, so a raw value of 8388608 gives −180.
			double longitude = 0.0 - (360.0 - (double)rawLongitude * 2.1457672119140625E-05);
			uplinkReport.GroundStationLocation = Coordinate.FromDegrees(latitude, longitude);
			// The frames are split from the bytes after the header, and that call sets
			// bytesWithData.
			uplinkReport.DataFrames = InfoFrame.SplitFrames(bytes, 12u, (uint)(bytes.Length - 12), out bytesWithData);
			return uplinkReport;
		}
	}
}
