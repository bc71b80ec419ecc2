using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using lorriRo;
using lorriRo.Application;
using lorriRo.Data;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Esectional.Account.Tests
{
	/// <summary>
	/// Sign-in, account creation, device registration, subscription status and cloud sync of user
	/// files through AccountApi and SubscriptionManager against stubs/accountserver. The code's
	/// settings (AppSettings.BaseDir) point at the stand-in.
	/// </summary>
	[Collection("device")]
	[TestCaseOrderer("Esectional.Account.Tests.AccountJobTests+ByName", "Esectional.Account.Tests")]
	public class AccountJobTests
	{
		private static SessionRecord Register(StandIn server, string name, string key)
		{
			AppSettings.BaseDir = server.Url + "/";
			AppSettings.VersionFolder = "";
			SessionRecord record = new SessionRecord { Name = name };
			record.SetKey(key);
			Assert.Equal(ServiceResult.Accepted, AccountApi.RegisterUser(record));
			return record;
		}

		[Fact]
		public void SignInAcceptsTheKeyAndTellsAWrongKeyFromAnUnknownAccount()
		{
			using (StandIn server = new StandIn("accountserver/accountserver.py"))
			{
				SessionRecord record = Register(server, "pilot@example.com", "secret1");

				SessionInfo session = AccountApi.Login(record.Name, record.Key, "");
				Assert.True(session.HasOwner);
				Assert.Equal("pilot@example.com", session.Owner.Name);

				SessionInfo wrongKey = AccountApi.Login(record.Name, record.Key + "x", "");
				Assert.False(wrongKey.HasOwner);
				Assert.True(wrongKey.IsPending);

				SessionInfo unknown = AccountApi.Login("nobody@example.com", record.Key, "");
				Assert.False(unknown.HasOwner);
				Assert.False(unknown.IsPending);
				Assert.False(unknown.IsOperable);

				// A second account under the same name is refused before it is sent.
				Assert.Equal(ServiceResult.Rejected, AccountApi.RegisterUser(new SessionRecord { Name = record.Name }));
			}
		}

		// An opener of the account status screen, and the work it queues for the next tick run as
		// that tick runs it (the tick itself, whose first run is the expiry check, never runs): the
		// screen opens without a subscription, showing its no-subscription warning.
		private static void OpensTheStatusScreenWithItsWarning(Action opener)
		{
			StatusForm before = StatusForm.Current;
			IList queue = (IList)typeof(Platform).GetField("currentQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Platform.Instance);
			// Other threads queue work too, under the platform's lock.
			object root = typeof(Platform).GetField("syncRoot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Platform.Instance);
			int mark = queue.Count;
			opener();
			for (Action next = null; queue.Count > mark; next())
				lock (root)
				{
					next = (Action)queue[mark].GetType().GetField("Method").GetValue(queue[mark]);
					queue.RemoveAt(mark);
				}
			StatusForm form = StatusForm.Current;
			Assert.NotSame(before, form);
			Assert.False(form.IsClosed);
			Assert.Contains(form.ContentPanel.Controls.OfType<OutlinedLayer>().Single().Children.OfType<LabelLayer>(), l => l.Text == StringTable.Lookup(131491));
			form.Close();
		}

		[Fact]
		public void AnUnknownDeviceIsRegisteredAndItsSubscriptionIsUnpaid()
		{
			using (StandIn server = new StandIn("accountserver/accountserver.py"))
			{
				SessionRecord record = Register(server, "pilot@example.com", "secret1");

				// The device lookup finds nothing on the server, so the device registers itself.
				SubscriptionManager manager = SubscriptionManager.Instance;
				Assert.Equal(ServiceResult.Accepted, manager.ResolveSubscription());
				DeviceProfile registered;
				Assert.Equal(ServiceResult.Accepted, AccountApi.GetDevice(DeviceProfile.LoadMacAddress(), out registered));
				Assert.Equal(manager.CurrentAccount.MacAddress, registered.MacAddress);

				// Subscription status: the stand-in grants none and the device's record carries no
				// subscription, so the device has no data access and the trial limits stay in force.
				Assert.Equal(ServiceResult.Rejected, AccountApi.SubmitActivationCode(record, "123456").Result);
				Assert.Null(manager.Subscription);
				Assert.False(manager.HasDataAccess);
				Assert.False(manager.HasActiveSubscription);
				Assert.True(manager.IsFreeTrial);

				// The status screen opens from the subscription page's opener and from the main
				// menu's item that the unpaid user is offered.
				OpensTheStatusScreenWithItsWarning(AppServices.AppSettings.OpenSubscriptionPage);
				OpensTheStatusScreenWithItsWarning(() =>
				{
					MainMenuController.OpenPopupMenu();
					DetailForm menu = (DetailForm)FormBase.OpenForms.Last();
					PushButton item = menu.Controls.OfType<PushButton>().First(b => b.Text.StartsWith(StringLookup.Lookup(228212)));
					menu.PressAt(item.Left + item.Width / 2, item.Top + item.Height / 2);
					menu.ReleaseAt(item.Left + item.Width / 2, item.Top + item.Height / 2);
				});
			}
		}

		[Fact]
		public void UserFilesGoUpAndComeBack()
		{
			using (StandIn server = new StandIn("accountserver/accountserver.py"))
			{
				SessionRecord record = Register(server, "pilot@example.com", "secret1");
				// A location filed in the Default group as the location editor does, saved by the group into
				// the custom locations' folder (which their controller makes).
				new CustomLocation { Name = "HOME STRIP", Location = Coordinate.FromDegrees(47.5000, -122.3000) }.SetGroup("Default", true);
				string file = Path.Combine(AppCore.GetLocalFolder(AppCore.ServerPath.CustomWaypoints), "Default.kml");
				long date = File.GetLastWriteTimeUtc(file).Ticks;

				AppCore.UserFileRequest upload;
				Assert.Equal(ServiceResult.Accepted, AccountApi.UploadUserFile(record.Name, record.Key, "dev1", AppCore.ServerPath.CustomWaypoints, date, "Default.kml", out upload));

				AppCore.UserManifestRequest manifest;
				Assert.Equal(ServiceResult.Accepted, AccountApi.GetUserManifest(record.Name, record.Key, "dev1", AppCore.ServerPath.CustomWaypoints, out manifest));
				AppCore.UserManifestRequest.ManifestFile listed = manifest.FindFile("Default.kml");
				Assert.NotNull(listed);
				Assert.Equal(date, listed.Modified.Ticks);

				AppCore.DeviceListRequest devices;
				Assert.Equal(ServiceResult.Accepted, AccountApi.GetUserDevices(record.Name, record.Key, out devices));
				Assert.Equal("dev1", devices.Devices[0].DeviceId);

				AppCore.UserFileRequest download;
				Assert.Equal(ServiceResult.Accepted, AccountApi.DownloadUserFile(record.Name, record.Key, "dev1", AppCore.ServerPath.CustomWaypoints, "Default.kml", out download));
				Assert.Equal(File.ReadAllBytes(file), download.Data);

				AppCore.UserFileRequest delete;
				Assert.Equal(ServiceResult.Accepted, AccountApi.DeleteUserFile(record.Name, record.Key, "dev1", AppCore.ServerPath.CustomWaypoints, "Default.kml", out delete));
				Assert.Equal(ServiceResult.Rejected, AccountApi.DownloadUserFile(record.Name, record.Key, "dev1", AppCore.ServerPath.CustomWaypoints, "Default.kml", out download));
			}
		}

		[Fact]
		public void SyncSendsTheFiledPlansFromTheFolderTheyAreSavedIn()
		{
			using (StandIn server = new StandIn("accountserver/accountserver.py"))
			{
				SessionRecord record = Register(server, "sync@example.com", "secret1");
				// A filed plan's record, saved by its own writer.
				FlightPlan.FiledPlan filed = new FlightPlan.FiledPlan { DeparturePoint = "KSEA", Destination = "KPDX", AircraftID = "N123", State = FlightPlan.FiledPlanState.Filed };
				filed.SaveRecord();
				Assert.True(File.Exists(filed.Filepath));

				// Signed in as the user does: the account menu's sign-in screen, the address and
				// password typed into its two fields, its sign-in button pressed.
				AppServices.AppSettings.OpenRegistrationPage();
				PlanEditorForm signIn = PlanEditorForm.Instance;
				TextField[] fields = signIn.Controls.OfType<TextField>().ToArray();
				fields[0].Text = record.Name;
				fields[1].Text = "secret1";
				signIn.Refresh();
				PushButton button = signIn.Controls.OfType<PushButton>().First(b => b.Text == StringTable.Lookup(16837));
				Assert.True(button.Enabled);
				// The sign-in switches to the account status screen (the device is unpaid).
				OpensTheStatusScreenWithItsWarning(() =>
				{
					signIn.PressAt(button.Left + button.Width / 2, button.Top + button.Height / 2);
					signIn.ReleaseAt(button.Left + button.Width / 2, button.Top + button.Height / 2);
				});
				Assert.Equal(record.Name, SubscriptionManager.Instance.CurrentProfile.Name);

				string device = DeviceProfile.LoadMacAddress();
				AppCore.Sync(device, false, new[] { AppCore.ServerPath.Filed }, null, null);
				Assert.Equal(0, AppCore.FailedDownloadCount);
				AppCore.UserManifestRequest manifest;
				Assert.Equal(ServiceResult.Accepted, AccountApi.GetUserManifest(record.Name, record.Key, device, AppCore.ServerPath.Filed, out manifest));
				Assert.NotNull(manifest.FindFile(Path.GetFileName(filed.Filepath)));
			}
		}

		/// <summary>
		/// Signing in keeps the device's record (its Location) for the rest of the process, and the
		/// device-registration test needs a device the server has never seen: it comes first.
		/// </summary>
		public class ByName : ITestCaseOrderer
		{
			public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
			{
				return testCases.OrderBy(t => t.TestMethod.Method.Name);
			}
		}
	}
}
