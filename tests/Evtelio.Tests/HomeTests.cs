/*
 * Drives the app's home screen end to end through an AndroidHost. Each test puts files into the
 * emulated sdcard Patterns folder under DataDirectory and launches the app, sometimes with a file
 * path to open. It then taps views and asserts on the file list, the viewer, files on disk and the
 * stored recent pattern. The static helpers read views inside app.Run and poll with app.Until,
 * because rows fill in their metadata and thumbnails later. Calling Launch again within a test
 * restarts the app on the same data folder, which is how remembered state is checked.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Xunit;

namespace Evtelio.Tests
{
	/// <summary>The home screen, driven through the launcher's host.</summary>
	public class HomeTests : TestApp
	{
		/// <summary>
		/// The device's Patterns folder as a host path; the first test shows that Launch creates it
		/// with a README in it.
		/// </summary>
		string Patterns => Path.Combine(DataDirectory, "sdcard", "Patterns");

		/// <summary>Puts a test file into the device's Patterns folder and returns its path.</summary>
		string Put(string name, string asName = null)
		{
			// CreateDirectory does nothing if the folder already exists, so Put works both before
			// and after the first Launch.
			Directory.CreateDirectory(Patterns);
			// asName lets a test file land under another name, which the open-with test uses to
			// pre-seed kept.xsd with different contents.
			string path = Path.Combine(Patterns, asName ?? name);
			// File.Copy without overwrite throws if the target exists, so each name can be put
			// only once per test.
			File.Copy(TestData(name), path);
			return path;
		}

		static FilesAdapter Files(AndroidHost app) => (FilesAdapter)app.Find<ListView>("SelectionFileList").Adapter;

		/// <summary>The HomeView's child of type T (a MainView, the spinner, the help overlay...), or null.</summary>
		static T Child<T>(AndroidHost app) where T : View
		{
			return app.Run(() =>
			{
				var home = app.Find<HomeView>("Home");
				// LastOrDefault picks the child of that type added last, the one drawn on top;
				// null means none is attached, which is how the tests tell whether the viewer or
				// spinner is showing.
				return Enumerable.Range(0, home.ChildCount).Select(home.GetChildAt).OfType<T>().LastOrDefault();
			});
		}

		/// <summary>Waits until the list shows every item with its metadata and thumbnail.</summary>
		static View[] Rows(AndroidHost app, int count)
		{
			// Waits, with a timeout of 20000, until exactly count rows exist and every row's
			// preview has a bitmap; a count that never matches fails here instead of returning a
			// short array.
			Assert.True(app.Until(() =>
			{
				var list = app.Find<ListView>("SelectionFileList");
				return list.ChildCount == count && Enumerable.Range(0, count).All(i => list.GetChildAt(i).FindViewById<CSImageView>(Resource.Id.preview).BMP != null);
			}, 20000), "the rows never got their thumbnails");
			// The rows are read in a second Run after the wait, so the returned views are the ones
			// present once loading ended.
			return app.Run(() =>
			{
				var list = app.Find<ListView>("SelectionFileList");
				return Enumerable.Range(0, list.ChildCount).Select(list.GetChildAt).ToArray();
			});
		}

		static string Text(View row, int id) => row.FindViewById<TextView>(id).Text;

		/// <summary>
		/// Single throws if no row, or more than one row, has that title, so listed file names must
		/// be unique.
		/// </summary>
		static View Row(View[] rows, string fileName) => rows.Single(r => Text(r, Resource.Id.title) == fileName);

		/// <summary>Waits until a viewer is open and the spinner gone, and returns the viewer.</summary>
		static MainView OpenViewer(AndroidHost app)
		{
			// Both conditions must hold at once, so the returned viewer is not used while the
			// spinner still shows.
			Assert.True(app.Until(() => Child<MainView>(app) != null && Child<CSLoadingView>(app) == null), "no viewer opened");
			return Child<MainView>(app);
		}

		/// <summary>
		/// Empty when nothing is stored; tests compare it with the opened path, or with empty after
		/// the viewer closes.
		/// </summary>
		static string Recent => MainActivity.Defaults.GetString("recentPattern", "");

		[Fact]
		public void StartListsDevicePatternsWithAuthorSizeAndThumbnail()
		{
			// On a fresh data folder Launch seeds README.TXT and broadcasts a media scan for it,
			// yet the list stays empty, so the README is not listed.
			AndroidHost app = Launch();
			Assert.True(File.Exists(Path.Combine(Patterns, "README.TXT")));
			Assert.Contains(app.Activity.SentBroadcasts, i => i.Action == Intent.ActionMediaScannerScanFile && i.Data.Path.EndsWith("/Patterns/README.TXT"));
			Assert.Equal(0, app.Run(() => Files(app).Count));

			Put("mini.xsd");
			Put("min7.pat");
			// notes.txt must not appear: the row count of 2 checks that only the two pattern files
			// are listed.
			File.WriteAllText(Path.Combine(Patterns, "notes.txt"), "not listed");
			app = Launch();
			View[] rows = Rows(app, 2);
			app.Run(() =>
			{
				// Row order is not asserted, so titles are sorted before comparing.
				Assert.Equal(new[] { "min7.pat", "mini.xsd" }, rows.Select(r => Text(r, Resource.Id.title)).OrderBy(t => t));
				Assert.Equal("Analyst", Text(Row(rows, "mini.xsd"), Resource.Id.designer));
				Assert.Equal("Unknown", Text(Row(rows, "min7.pat"), Resource.Id.designer));
				Assert.All(rows, r => Assert.Equal("3x2", Text(r, Resource.Id.size)));
			});
			// Each listed file leaves a small PNG in the cache folder, named from
			// GetInternalFilePrefix of its full path.
			foreach (string name in new[] { "mini.xsd", "min7.pat" })
				Assert.True(File.Exists(Path.Combine(DataDirectory, "cache", CSPattern.GetInternalFilePrefix(Path.Combine(Patterns, name)) + ".small.png")));
		}

		[Fact]
		public void FileThatIsNoPatternLeavesTheOtherRowsLoading()
		{
			Put("mini.xsd");
			Put("min7.pat");
			// Three files with pattern extensions but junk contents sit beside the two real
			// patterns, which must still get metadata and an existing thumbnail.
			foreach (string name in new[] { "a.xsd", "b.pat", "c.xsd" })
				File.WriteAllText(Path.Combine(Patterns, name), "this is no pattern");
			AndroidHost app = Launch();
			Assert.True(app.Until(() => Files(app).Items.Where(i => i.Name.StartsWith("min")).All(i => i.MetaData != null
				&& File.Exists(i.MetaData.ThumbnailPath)), 20000), "a pattern after the broken files got no metadata or thumbnail");
		}

		[Fact]
		public void TapRowOpensPatternInViewerAndRemembersIt()
		{
			string path = Put("mini.xsd");
			AndroidHost app = Launch();
			app.Tap(Row(Rows(app, 1), "mini.xsd").FindViewById(Resource.Id.title));
			MainView viewer = OpenViewer(app);
			app.Run(() =>
			{
				Assert.Equal(path, viewer.StitchView.Pattern.FilePath);
				Assert.Equal(3, viewer.StitchView.Pattern.Width);
				Assert.Equal(2, viewer.StitchView.Pattern.Colors.Count);
				Assert.Equal(CSView.ToolModes.View, viewer.StitchView.ToolMode);
				// The viewer sits at x 0 once it is open.
				Assert.Equal(0f, viewer.GetX());
			});
			// Opening from the list stores the path as recent, which the restart test relies on.
			Assert.Equal(path, Recent);
		}

		[Fact]
		public void DeleteRowAsksThenRemovesFile()
		{
			Put("mini.xsd");
			string kept = Put("min7.pat");
			AndroidHost app = Launch();
			View row = Row(Rows(app, 2), "mini.xsd");
			// The first delete tap asks for confirmation; cancelButton dismisses it and the file
			// must survive.
			app.Tap(row.FindViewById(Resource.Id.deleteButton));
			app.Tap("cancelButton");
			Assert.True(File.Exists(Path.Combine(Patterns, "mini.xsd")));

			app.Tap(row.FindViewById(Resource.Id.deleteButton));
			// The confirming tap removes only mini.xsd; the list drops to min7.pat alone and no
			// viewer opens.
			app.Tap("deleteButton");
			Assert.False(File.Exists(Path.Combine(Patterns, "mini.xsd")));
			Assert.True(File.Exists(kept));
			Assert.Equal(new[] { "min7.pat" }, app.Run(() => Files(app).Items.Select(i => i.Name).ToArray()));
			Assert.Null(Child<MainView>(app));
		}

		[Fact]
		public void OpenWithCopiesIntoPatternsKeepingAnExistingFileAndOpens()
		{
			// Files outside Patterns; launching with such a path is how opening a file from
			// another app is driven.
			string outside = Path.Combine(DataDirectory, "Download");
			Directory.CreateDirectory(outside);
			File.Copy(TestData("mini.xsd"), Path.Combine(outside, "shared.xsd"));
			File.Copy(TestData("mini.xsd"), Path.Combine(outside, "kept.xsd"));

			// The viewer opens a byte-identical copy in Patterns, not the outside path, and that
			// copy becomes recent.
			AndroidHost app = Launch(Path.Combine(outside, "shared.xsd"));
			MainView viewer = OpenViewer(app);
			string copy = Path.Combine(Patterns, "shared.xsd");
			Assert.Equal(File.ReadAllBytes(TestData("mini.xsd")), File.ReadAllBytes(copy));
			Assert.Equal(copy, app.Run(() => viewer.StitchView.Pattern.FilePath));
			Assert.Equal(copy, Recent);

			// Patterns/kept.xsd is seeded with min.xsd's bytes first; opening the outside kept.xsd
			// leaves those bytes in place and opens them, so on a name clash the existing file
			// wins.
			string existing = Put("min.xsd", "kept.xsd");
			app = Launch(Path.Combine(outside, "kept.xsd"));
			viewer = OpenViewer(app);
			Assert.Equal(File.ReadAllBytes(TestData("min.xsd")), File.ReadAllBytes(existing));
			Assert.Equal(existing, app.Run(() => viewer.StitchView.Pattern.FilePath));
		}

		[Fact]
		public void RestartReopensThePatternOpenBefore()
		{
			string path = Put("mini.xsd");
			AndroidHost app = Launch();
			app.Tap(Row(Rows(app, 1), "mini.xsd").FindViewById(Resource.Id.title));
			OpenViewer(app);

			// Launching again without a path reopens the recent pattern that the row tap stored.
			app = Launch();
			MainView viewer = OpenViewer(app);
			Assert.Equal(path, app.Run(() => viewer.StitchView.Pattern.FilePath));
		}

		[Fact]
		public void BackArrowAndBackKeyCloseViewerAndBackOnListFinishes()
		{
			Put("mini.xsd");
			// Progress is saved as files/<name>.stats; it is absent while the viewer is open and
			// appears after the viewer closes.
			string stats = Path.Combine(DataDirectory, "files", "mini.xsd.stats");
			AndroidHost app = Launch();
			View title = Row(Rows(app, 1), "mini.xsd").FindViewById(Resource.Id.title);
			app.Tap(title);
			OpenViewer(app);
			Assert.False(File.Exists(stats));

			// FindText returns the centre of the drawn glyph, which is then tapped by coordinates.
			var arrow = app.FindText("\uE624");
			app.Tap(arrow.X, arrow.Y);
			Assert.Null(Child<MainView>(app));
			// The stats file may show up only after the viewer is gone, so it is polled for.
			Assert.True(app.Until(() => File.Exists(stats)), "progress was not committed");
			// Closing the viewer clears the recent pattern, so a restart would show the list.
			Assert.Equal("", Recent);

			title = Row(Rows(app, 1), "mini.xsd").FindViewById(Resource.Id.title);
			app.Tap(title);
			OpenViewer(app);
			app.Back();
			Assert.Null(Child<MainView>(app));
			Assert.Equal("", Recent);
			Assert.False(app.Finished);

			// Back and at once a tap on the row that the sliding viewer uncovers: the pattern opens again.
			View row = Row(Rows(app, 1), "mini.xsd");
			app.Tap(row.FindViewById(Resource.Id.title));
			OpenViewer(app);
			// Both calls run in one Run with no wait between them.
			app.Run(() => { app.Back(); row.PerformClick(); });
			OpenViewer(app);
			app.Back();

			// With only the list showing, Back finishes the activity.
			app.Back();
			Assert.True(app.Finished);
		}

		[Fact]
		public void SideMenuOpensAndClosesAndRateAsksForStorePage()
		{
			AndroidHost app = Launch();
			var menu = app.FindText("\uE625");
			app.Tap(menu.X, menu.Y);
			// An open menu shifts the file frame right by exactly the menu's width and adds a view
			// tagged overlay to Home.
			float menuWidth = app.Run(() => (float)app.Find("HomeMenuBox").Width);
			Assert.Equal(menuWidth, app.Run(() => app.Find("SelectFileFrame").GetX()));
			Assert.NotNull(app.Run(() => app.Find("Home").FindViewWithTag("overlay")));

			app.Tap("HomeMenu_RateButton");
			// The rate tap starts exactly one intent, a VIEW of the store page.
			Intent rate = app.Activity.StartedIntents.Single();
			Assert.Equal(Intent.ActionView, rate.Action);
			Assert.Equal("market://details?id=com.evtelio.viewer", rate.DataString);

			// A tap right of the menu lands on the overlay and closes the menu: the frame returns
			// to x 0 and the overlay is removed.
			app.Tap(menuWidth + 200, 400);
			Assert.Equal(0f, app.Run(() => app.Find("SelectFileFrame").GetX()));
			Assert.Null(app.Run(() => app.Find("Home").FindViewWithTag("overlay")));

			app.Tap(menu.X, menu.Y);
			// Back also closes an open menu without finishing the activity.
			app.Back();
			Assert.Equal(0f, app.Run(() => app.Find("SelectFileFrame").GetX()));
			Assert.False(app.Finished);

			// Through the launcher, the store page that the app starts is shown after the tap.
			app.Quit();
			// The launcher reads one command per line from Console.In and writes replies to
			// Console.Out; both streams are swapped here and restored in finally so later tests
			// keep the real ones.
			TextReader input = Console.In;
			TextWriter output = Console.Out;
			var shown = new StringWriter();
			try
			{
				Console.SetIn(new StringReader($"tap {(int)menu.X} {(int)menu.Y}\ntap HomeMenu_RateButton\nquit\n"));
				Console.SetOut(shown);
				// The launcher runs on the same DataDirectory, so it sees the state left by the
				// first part of this test.
				Launcher.Program.Main(new[] { "--data", DataDirectory });
			}
			finally
			{
				Console.SetIn(input);
				Console.SetOut(output);
			}
			// Carriage returns are stripped so the match does not depend on line endings; the
			// activity line must sit between two ok replies.
			Assert.Contains("ok\nactivity android.intent.action.VIEW market://details?id=com.evtelio.viewer\nok\n", shown.ToString().Replace("\r", ""));
		}

		[Fact]
		public void HelpShowsLanguagePageFallingBackToEnglishAndCloses()
		{
			Put("mini.xsd");
			AndroidHost app = Launch();
			var help = app.FindText("\uE627");
			app.Tap(help.X, help.Y);
			Assert.Equal("file:///android_asset/help/en.html", app.Find<WebView>("HelpView_Webkit").Url);
			app.Tap("HelpView_CloseButton");
			// Closing help removes the web view, so Find returns null.
			Assert.Null(app.Find("HelpView_Webkit"));

			// From the viewer's bar, with a language that has no page; Back closes help, not the viewer.
			CultureInfo culture = app.Run(() => CultureInfo.CurrentCulture);
			// The culture is changed inside app.Run and restored in finally, so a failing
			// assertion cannot leave fr-FR set for later tests.
			try
			{
				app.Run(() => CultureInfo.CurrentCulture = new CultureInfo("fr-FR"));
				app.Tap(Row(Rows(app, 1), "mini.xsd").FindViewById(Resource.Id.title));
				OpenViewer(app);
				help = app.FindText("\uE627");
				app.Tap(help.X, help.Y);
				// The URL is the same English page as before.
				Assert.Equal("file:///android_asset/help/en.html", app.Find<WebView>("HelpView_Webkit").Url);
			}
			finally
			{
				app.Run(() => CultureInfo.CurrentCulture = culture);
			}
			app.Back();
			Assert.Null(app.Find("HelpView_Webkit"));
			Assert.NotNull(Child<MainView>(app));
		}

		[Fact]
		public void FileThatIsNoPatternHidesSpinnerAndOpensNothing()
		{
			// A junk file outside Patterns: the spinner must go, no viewer is added and nothing is
			// stored as recent.
			string outside = Path.Combine(DataDirectory, "Download", "broken.xsd");
			Directory.CreateDirectory(Path.GetDirectoryName(outside));
			File.WriteAllText(outside, "this is no pattern");
			AndroidHost app = Launch(outside);
			Assert.True(app.Until(() => Child<CSLoadingView>(app) == null), "the spinner stayed");
			Assert.Null(Child<MainView>(app));
			Assert.Equal("", Recent);
		}
	}
}
