/*
 * Holds a status report (position quality, a 24-bit message counter, firmware version, UTC hours
 * and minutes, missed-message count) and converts it to and from a little-endian byte array whose
 * size grows with the firmware version. Serialize and Deserialize use the same offsets: byte 1
 * holds the version, byte 3 the quality, bytes 4 to 6 the counter, bytes 7 and 8 the time from
 * version 2, and bytes 9 and 10 the missed count from version 3.
 */
namespace lorriRo.Adsb.Messages
{
	public class StatusMessage : IMessage
	{
		private GpsQuality positionQuality;

		private uint currentMessageNumber;

		private byte firmwareVersion;

		private byte utcTimeHours;

		private byte utcTimeMinutes;

		private ushort missedMessages;

		public GpsQuality PositionQuality
		{
			get
			{
				return this.positionQuality;
			}
			set
			{
				this.positionQuality = value;
			}
		}

		public uint CurrentMessageNumber
		{
			get
			{
				return this.currentMessageNumber;
			}
			set
			{
				this.currentMessageNumber = value;
			}
		}

		public byte FirmwareVersion
		{
			get
			{
				return this.firmwareVersion;
			}
			set
			{
				this.firmwareVersion = value;
			}
		}

		public byte UtcTimeHours
		{
			get
			{
				return this.utcTimeHours;
			}
			set
			{
				this.utcTimeHours = value;
			}
		}

		public byte UtcTimeMinutes
		{
			get
			{
				return this.utcTimeMinutes;
			}
			set
			{
				this.utcTimeMinutes = value;
			}
		}

		public ushort MissedMessages
		{
			get
			{
				return this.missedMessages;
			}
			set
			{
				this.missedMessages = value;
			}
		}

		public MessageType MessageType
		{
			get
			{
				return MessageType.StatusMessage;
			}
		}

		public byte[] Serialize()
		{
			byte firmwareVersion = this.FirmwareVersion;
			
			int length;
			// Picks the array size from the firmware version: 0 or 1 gives 7 bytes, 2 gives 9, and
			// 3 or higher gives 11, so every optional field written below has room.
			if (firmwareVersion <= 2)
			{
				if (firmwareVersion <= 1)
				{
					length = 7;
				}
				else
				{
					length = 9;
				}
			}
			else
			{
				length = 11;
			}
			
			byte[] message = new byte[length];
			
			// Bytes 0 and 2 are never set and stay zero.
			message[1] = this.FirmwareVersion;
			message[3] = (byte)this.PositionQuality;
			// Only the low 24 bits of the counter are written, least significant byte first; for
			// example 0x01020304 is stored as 04 03 02 and reads back as 0x020304.
			message[4] = (byte)this.CurrentMessageNumber;
			message[5] = (byte)(this.CurrentMessageNumber >> 8);
			message[6] = (byte)(this.CurrentMessageNumber >> 16);
			
			if (this.FirmwareVersion > 1)
			{
				message[7] = this.UtcTimeHours;
				message[8] = this.UtcTimeMinutes;
			}
			
			if (this.FirmwareVersion > 2)
			{
				message[9] = (byte)this.MissedMessages;
				message[10] = (byte)(this.MissedMessages >> 8);
			}
			
			return message;
		}

		public override string ToString()
		{
			// The format string comes from StringTable and receives the six fields in this order.
			return string.Format(StringTable.Lookup(325403), 
				new object[]
				{
					this.PositionQuality,
					this.CurrentMessageNumber,
					this.FirmwareVersion,
					this.UtcTimeHours,
					this.UtcTimeMinutes,
					this.MissedMessages
				});
		}

		public static StatusMessage Deserialize(byte[] bytes)
		{
			StatusMessage statusMessage = new StatusMessage();
			
			// The version is read first because it decides which later fields exist; the array
			// must hold at least 7, 9 or 11 bytes for versions up to 1, 2, and 3 or higher, or
			// indexing throws IndexOutOfRangeException.
			statusMessage.FirmwareVersion = bytes[1];
			statusMessage.PositionQuality = (GpsQuality)bytes[3];
			statusMessage.CurrentMessageNumber = bytes[4];
			statusMessage.CurrentMessageNumber |= (uint)bytes[5] << 8;
			statusMessage.CurrentMessageNumber |= (uint)bytes[6] << 16;
			
			if (statusMessage.FirmwareVersion > 1)
			{
				statusMessage.UtcTimeHours = bytes[7];
				statusMessage.UtcTimeMinutes = bytes[8];
			}
			
			if (statusMessage.FirmwareVersion > 2)
			{
				statusMessage.MissedMessages = (ushort)bytes[9];
				// The high byte is shifted into bits 8 to 15 and OR-ed over the low byte already
				// stored.
				statusMessage.MissedMessages |= (ushort)(bytes[10] << 8);
			}
			
			return statusMessage;
		}
	}
}
