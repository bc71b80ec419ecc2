using System;
using lorriRo;

/// <summary>
/// The time editor for a clock time: hours and minutes of the given day. Cancelling keeps the
/// time it was opened with.
/// </summary>
internal class TimeOfDayDialog : TimeEditDialog
{
	private readonly DateTime day;

	public static TimeOfDayDialog Create(IForm owner, DateTime time, string caption)
	{
		return new TimeOfDayDialog(owner, time, caption);
	}

	protected TimeOfDayDialog(IForm owner, DateTime time, string caption)
		: base(owner, lorriRo.Time.FromMinutes(time.Hour * 60 + time.Minute), caption)
	{
		this.day = time.Date;
	}

	/// <summary>The entered time on the dialog's day; hours past 23 run into the following days.</summary>
	public DateTime SelectedTime
	{
		get { return this.day.AddMinutes(Math.Round(this.CurrentTime.ToMinutes())); }
	}
}
