using System;
using System.IO;
using System.Linq;
using lorriRo;
using Xunit;

namespace Esectional.Account.Tests
{
	/// <summary>
	/// Filing, amending, briefing and closing a flight plan through FlightPlan.Filing against
	/// stubs/filingserver; the filing address (Filing.BaseURL_LM) points at the stand-in.
	/// </summary>
	[Collection("device")]
	public class FilingTests
	{
		private static void Press(FormBase form, ControlBase c)
		{
			form.PressAt(c.Left + c.Width / 2, c.Top + c.Height / 2);
			form.ReleaseAt(c.Left + c.Width / 2, c.Top + c.Height / 2);
		}

		[Fact]
		public void ThePlanPageDescribesTheSurveillanceModeAndItsAdsbOptions()
		{
			GC.KeepAlive(ProgramStart.Window);
			// Picked as the aircraft profile's menus pick them: the mode, then two ADS-B options (each
			// option's code is its text up to the first space).
			string equipment = "S";
			foreach (string option in new[] { FlightPlan.FiledPlan.SurveilAdsbOptions[0], FlightPlan.FiledPlan.SurveilAdsbOptions[7] })
				FlightPlan.FiledPlan.ToggleSurveilAdsbOption(ref equipment, option.Substring(0, option.IndexOf(' ')));
			PlanEditorPage page = new PlanEditorPage(null, new FlightPlan.FiledPlan { DeparturePoint = "KSEA", Destination = "KPDX", AircraftID = "N123", AircraftType = "C172", SpecialEquip = "G", SurveilEquip = equipment });
			page.ShowDialog();
			try {
				Assert.EndsWith("capability: NUC<1, NACV=2", page.SurveillanceField.Caption);
			} finally {
				page.Close();
			}
		}

		[Fact]
		public void APlanIsFiledAmendedAndClosedAndThenRefused()
		{
			using (StandIn server = new StandIn("filingserver/filingserver.py", false))
			{
				FlightPlan.Filing.BaseURL_LM = server.Url + "/";
				FlightPlan.Filing.ProxyEnabled = false;
				FlightPlan plan = AppState.ActiveFlightPlan;
				FlightPlan.FiledPlan filed = new FlightPlan.FiledPlan { DeparturePoint = "KSEA", Destination = "KPDX", AircraftID = "N123", AircraftType = "C172", CruiseAltitudeFeet = 4500, Route = "V23", SpecialEquip = "G", SurveilEquip = "S", DepartureTimeUTCTicks = DateTime.UtcNow.AddHours(1).Ticks };

				Assert.True(FlightPlan.Filing.FileFlightPlan(filed, plan, 1));
				Assert.Equal("F1", filed.FlightID);
				Assert.Equal("1", filed.VersionStamp);
				Assert.Equal(FlightPlan.FiledPlanState.Filed, filed.State);

				filed.Route = "V23 V165";
				Assert.True(FlightPlan.Filing.AmendFlightPlan(filed, plan, 1));
				Assert.Equal("2", filed.VersionStamp);
				Assert.Contains("V23 V165", filed.LastDataString);

				// The briefing, opened from the plan's filing page (its plan button, then the plan
				// menu's briefing item), shows the sections the service composed from the plan.
				PlanEditorPage page = new PlanEditorPage(null, filed);
				page.ShowDialog();
				Press(page, page.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(165869)));
				DetailForm menu = (DetailForm)FormBase.OpenForms.Last();
				Press(menu, menu.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(StringTable.Lookup(188509))));
				BriefingDialog briefing = FormBase.OpenForms.OfType<BriefingDialog>().Single();
				object sections = briefing.ContentPanel;
				Assert.Contains(((SelectableList<FlightPlan.Briefing.Section>)sections).items, i => i.Text == "ROUTE" && i.Value.Text.Contains("V23 V165"));
				briefing.Close();
				page.Close();

				// Closed on the server, and kept as a record; the plan then starts afresh from the
				// aircraft profile.
				string flight = filed.FlightID;
				Assert.True(FlightPlan.Filing.CloseFlightPlan(filed, plan, 1));
				FlightPlan.FiledPlan record = Directory.GetFiles(Path.GetDirectoryName(filed.Filepath)).Select(FlightPlan.FiledPlan.LoadRecord).Single(r => r.FlightID == flight);
				Assert.Equal(FlightPlan.FiledPlanState.Closed, record.State);
				// The server has ended the flight: a further amendment is refused.
				Assert.False(FlightPlan.Filing.AmendFlightPlan(record, plan, 1));
			}
		}
	}
}
