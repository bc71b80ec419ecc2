using System;
using System.Windows.Forms;

namespace lorriRo
{
	/// <summary>
	/// The device's battery for the battery instrument, read from the system power status at most
	/// every ten seconds (or when forced). Without a battery it reads full and not charging.
	/// </summary>
	public static class Battery
	{
		private static DateTime s_NextRead = DateTime.MinValue;

		public static int PercentRemaining { get; private set; } = 100;

		public static bool Charging { get; private set; }

		public static void Update(bool force)
		{
			var now = DateTime.UtcNow;
			if (!force && now < s_NextRead)
				return;
			s_NextRead = now.AddSeconds(10);

			PowerStatus status = SystemInformation.PowerStatus;
			float life = status.BatteryLifePercent;
			bool hasBattery = (status.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0 && life >= 0f && life <= 1f;
			PercentRemaining = hasBattery ? (int)Math.Round(life * 100f) : 100;
			Charging = hasBattery && (status.BatteryChargeStatus & BatteryChargeStatus.Charging) != 0;
		}
	}
}
