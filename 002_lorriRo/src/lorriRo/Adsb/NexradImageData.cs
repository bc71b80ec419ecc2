using System;
using System.Collections.Generic;
using lorriRo.Data;
namespace lorriRo.Adsb
{
	public class NexradImageData
	{
		public bool IsConus { get; private set; }
		/// <summary>
		/// Hour of preparation as received. </summary>
		public int PreparationHour { get; private set; }
		/// <summary>
		/// Minute of preparation as received. </summary>
		public int PreparationMinute { get; private set; }
		/// <summary> UTC date and time of preparation. </summary>
		public DateTime PreparationTime { get; set; }
		/// <summary> If true, we've received basis for the preparation time. </summary>
		public bool WasTimeSet { get; private set; }

		/// <summary> Hash table useful for quick identification of blocks. </summary>
		public Dictionary<uint, NexradBlock> Blocks = new Dictionary<uint, NexradBlock>();
		private static DateTime lastExecutionTime_;

		public void SetPreparationTime(bool isConus, int hour, int minute)
		{
			IsConus = isConus;
			WasTimeSet = true;
			PreparationHour = hour;
			PreparationMinute = minute;
			// Hour and minute may arrive out of range. They are carried into the hour and day, so
			// minute -10 at hour 0 becomes 23:50 on the previous day.
			var now = Time.UtcNow;
			int dayAdjustment = 0;
			while (minute < 0)
			{
				minute += 60;
				hour--;
			}
			while (minute >= 60)
			{
				minute -= 60;
				hour++;
			}
			while (hour < 0)
			{
				hour += 24;
				dayAdjustment--;
			}
			while (hour >= 24)
			{
				hour -= 24;
				dayAdjustment++;
			}
			if (dayAdjustment != 0)
			{
				now = now.AddDays(dayAdjustment);
				Log.Warn("Day changed; d={0}, new hour={1}, minute={2}", dayAdjustment, hour, minute);
			}
			Log.Warn("Derived sample prep time to hour={0}, min={1}", hour, minute);
			var prepTime = new DateTime(now.Year, now.Month, now.Day, hour, minute, 0, DateTimeKind.Utc);
			// During playback, times start 30 minutes back and then advance at least one minute
			// per frame through the shared static.
			if (AdsbDevice.Playback != null)
			{
				prepTime = Time.UtcNow - TimeSpan.FromMinutes(30);
				if (prepTime < lastExecutionTime_)
					prepTime = lastExecutionTime_;
				lastExecutionTime_ = prepTime + TimeSpan.FromMinutes(1);
			}
			else
			{
				// Live times are clamped into the last five minutes, up to now.
				var fiveMinsAgo = Time.UtcNow - TimeSpan.FromMinutes(5);
				if (prepTime < fiveMinsAgo)
					prepTime = fiveMinsAgo;
				else if (prepTime > Time.UtcNow)
					prepTime = Time.UtcNow;
			}
			PreparationTime = prepTime;
		}
	}
}
