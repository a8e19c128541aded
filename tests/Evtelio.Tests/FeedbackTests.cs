/*
 * Checks feedback and problem reports end to end: a FeedbackServer on a free loopback port stores
 * each accepted post as a JSON file, and the app's settings are pointed at it with the same secret
 * for both kinds. Feedback is sent through the side menu's form and issues through
 * EvtelioIssue.Submit, and WaitForPost polls the post folder for the stored fields. The report
 * test builds CSReport's XML directly and checks what it includes and what it leaves out. Each
 * server is stopped in finally so that its listener thread ends even when an assertion fails.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Android.OS;
using Android.StandIn;
using Evtelio;
using FeedbackService;
using Xunit;

namespace Evtelio.Tests
{
	/// <summary>Feedback, problem reports and the device report, posted to the stand-in service.</summary>
	public class FeedbackTests : TestApp
	{
		/// <summary>
		/// One value serves as both feedbackSecret and issueKey, because the server checks every
		/// token against a single secret.
		/// </summary>
		const string Secret = "test-secret";

		/// <summary>A server with the test secret, and the app's settings pointed at it.</summary>
		FeedbackServer StartServer(out string postDirectory)
		{
			postDirectory = Path.Combine(DataDirectory, "posts");
			var server = new FeedbackServer(Secret, postDirectory);
			// Start picks the port, so Url is read only after it returns.
			server.Start();
			// These settings are written before the app sends anything, because the posts go
			// wherever they point.
			MainActivity.Defaults.SetString("feedbackUrl", server.Url + "api/feedback/");
			MainActivity.Defaults.SetString("feedbackSecret", Secret);
			MainActivity.Defaults.SetString("issueUrl", server.Url + "api/issue/");
			MainActivity.Defaults.SetString("issueKey", Secret);
			return server;
		}

		/// <summary>The fields of the only post of this kind, waiting for it at most 15 s.</summary>
		static Dictionary<string, string> WaitForPost(string postDirectory, string kind)
		{
			var clock = Stopwatch.StartNew();
			string[] files;
			// Polls every 50 ms and gives up after 15 s; the pattern matches the server's
			// kind-time-n.json file names.
			while ((files = Directory.GetFiles(postDirectory, kind + "-*.json")).Length == 0 && clock.ElapsedMilliseconds < 15000)
				Thread.Sleep(50);
			// Assert.Single fails both when nothing arrived and when more than one post of this
			// kind was stored.
			return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Assert.Single(files)));
		}

		/// <summary>Feedback in the open side menu, the fields typed, Send; returns once the thanks shows, with a clock started at Send.</summary>
		static Stopwatch SendFeedback(AndroidHost app, string thanks)
		{
			app.Tap("HomeMenu_FeedbackButton");
			app.Type("HelpFeedbackForm_EmailField", "me@example.com");
			app.Type("HelpFeedbackForm_MessageField", "Lovely charts");
			// The clock starts just before Send so the caller can measure how long the form stays
			// up after sending.
			var clock = Stopwatch.StartNew();
			app.Tap("HelpFeedbackForm_SendButton");
			Assert.True(app.Until(() => app.Dump().Contains(thanks)), "no thanks shown");
			// Once the thanks shows, the Send button is gone from the screen.
			Assert.Null(app.Find("HelpFeedbackForm_SendButton"));
			return clock;
		}

		[Fact]
		public void FeedbackPostsEmailMessageAndReportThenThanksAndCloses()
		{
			var server = StartServer(out string posts);
			AndroidHost app = Launch();
			// The thanks text is read from the app's resources so the check follows the app's own
			// wording.
			string thanks = app.Run(() => app.Activity.Resources.GetString(Resource.String.feedback_success));
			// Tapping where this text is drawn opens the side menu that SendFeedback relies on.
			var menu = app.FindText("\uE625");
			app.Tap(menu.X, menu.Y);
			try
			{
				var clock = SendFeedback(app, thanks);
				var post = WaitForPost(posts, "feedback");
				Assert.Equal(("me@example.com", "Lovely charts"), (post["email"], post["message"]));
				// The report field holds XML whose root element is named report.
				Assert.Equal("report", XDocument.Parse(post["report"]).Root.Name.LocalName);
				Assert.True(app.Until(() => !app.Dump().Contains(thanks)), "the form stayed");
				// The form closes by itself between 2 and 8 s after Send.
				Assert.InRange(clock.ElapsedMilliseconds, 2000, 8000);

				// Back closes the form during the thanks; its end finds nothing left to remove.
				SendFeedback(app, thanks);
				app.Back();
				// Waiting past the form's timed close lets that close run with the form already
				// gone; the check that follows shows the form did not come back.
				app.Wait(2500);
				Assert.Null(app.Find("HelpFeedbackForm_SendButton"));
			}
			finally
			{
				server.Stop();
			}

			// With the server down (the menu still open) no thanks: the form stays with its text, Send on again; nothing stored.
			app.Tap("HomeMenu_FeedbackButton");
			app.Type("HelpFeedbackForm_MessageField", "Lovely charts");
			app.Tap("HelpFeedbackForm_SendButton");
			// After the failed post, Send is enabled again.
			Assert.True(app.Until(() => app.Find("HelpFeedbackForm_SendButton")?.Enabled == true), "Send stayed off");
			Assert.DoesNotContain(thanks, app.Dump());
			Assert.Equal("Lovely charts", app.Find<Android.Widget.EditText>("HelpFeedbackForm_MessageField").Text);
			// Only the two earlier feedback posts are in the folder.
			Assert.Equal(2, Directory.GetFiles(posts).Length);
		}

		[Fact]
		public void IssueSubmitPostsScopeMessageAndReport()
		{
			var server = StartServer(out string posts);
			try
			{
				// The issue is submitted directly rather than through the UI; the scope and
				// message arrive as separate fields.
				EvtelioIssue.Submit(MainActivity.CurrentInstance, "viewer", "crash on open");
				var post = WaitForPost(posts, "issue");
				Assert.Equal("viewer", post["scope"]);
				Assert.Equal("crash on open", post["message"]);
				var report = new XmlDocument();
				report.LoadXml(post["report"]);
				Assert.Equal(MainActivity.CurrentInstance.PackageName, report.SelectSingleNode("/report/application/package").InnerText);
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void ReportHoldsAppDeviceStoragesDefaultsAndPatternPrefs()
		{
			string patterns = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Patterns");
			Directory.CreateDirectory(patterns);
			string path = Path.Combine(patterns, "mini.xsd");
			File.Copy(TestData("mini.xsd"), path);
			// notes.txt is not a pattern, so the single pattern entry checked below must come from
			// mini.xsd.
			File.WriteAllText(Path.Combine(patterns, "notes.txt"), "");
			// Setting the thread count on this pattern is expected to store a per-pattern
			// preference, which the report lists as threadCountX.
			new CSPattern(path).CurrentThreadCountX = 18;
			// The token is stored so the test can check that the report leaves it out, both by
			// name and by value.
			MainActivity.Defaults.SetString("dropboxToken", "token-1");
			MainActivity.Defaults.SetString("recentPattern", path);

			var x = new XmlDocument();
			x.LoadXml(CSReport.Generate(MainActivity.CurrentInstance));

			var context = MainActivity.CurrentInstance;
			Assert.Equal(context.PackageName, x.SelectSingleNode("/report/application/package").InnerText);
			Assert.Equal(context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode.ToString(), x.SelectSingleNode("/report/application/version").InnerText);
			// The system elements match Build's values in this order.
			Assert.Equal(new[] { Build.VERSION.Sdk, Build.Device, Build.Manufacturer, Build.Model, Build.Product },
				new[] { "sdk", "device", "manufacturer", "model", "product" }.Select(n => x.SelectSingleNode("/report/system/" + n).InnerText));
			Assert.True(long.Parse(x.SelectSingleNode("/report/hardware/totalMemory").InnerText) > 0);
			var storage = (XmlElement)x.SelectSingleNode("/report/storages/detected");
			Assert.Equal(Android.OS.Environment.ExternalStorageDirectory.Path, storage.InnerText);
			// External storage is reported as internal, writable and existing.
			Assert.Equal(("True", "False", "True"), (storage.GetAttribute("internal"), storage.GetAttribute("readonly"), storage.GetAttribute("direxists")));
			var defaults = x.SelectNodes("/report/preferences/defaults/item").Cast<XmlElement>().ToDictionary(e => e.GetAttribute("name"), e => e.InnerText);
			Assert.Equal(path, defaults["recentPattern"]);
			Assert.DoesNotContain("dropboxToken", defaults.Keys);
			// The token value must appear nowhere in the XML, not just outside the defaults.
			Assert.DoesNotContain("token-1", x.OuterXml);
			var pattern = (XmlElement)Assert.Single(x.SelectNodes("/report/preferences/pattern").Cast<XmlNode>());
			Assert.Equal("mini.xsd", pattern.GetAttribute("name"));
			Assert.Equal("18", pattern.SelectSingleNode("item[@name='threadCountX']").InnerText);
		}
	}
}
