/*
 * Drives the app's Dropbox tab through the host against an account folder built for each test:
 * each test launches the app, taps the second file tab and reads the file list's adapter and
 * visible rows. The constructor fills the folder and points EVTELIO_DROPBOX_DIR at it, and Dispose
 * clears the variable before the base cleanup. The tests cover sign-in and its stored token,
 * browsing folders, downloading a pattern, opening a zip archive, and a failing call that restarts
 * sign-in. The helpers poll with host.Until because listing and downloading finish after the tap
 * returns.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Android.Graphics;
using Android.StandIn;
using Android.Widget;
using Evtelio;
using Xunit;

namespace Evtelio.Tests
{
	/// <summary>
	/// The Dropbox tab on an account folder in the data folder (EVTELIO_DROPBOX_DIR):
	/// mini.xsd, notes.txt, Archive.zip (mini8.pat, readme.txt, set/min.xsd) and Sets/ (mini7.pat,
	/// More/min7.pat).
	/// </summary>
	public class DropboxTests : TestApp, IDisposable
	{
		readonly string account;

		public DropboxTests()
		{
			account = System.IO.Path.Combine(DataDirectory, "dropbox");
			// One call builds both Sets and Sets/More, because creating a nested folder also
			// creates its missing parents.
			Directory.CreateDirectory(System.IO.Path.Combine(account, "Sets", "More"));
			File.Copy(TestData("mini.xsd"), System.IO.Path.Combine(account, "mini.xsd"));
			// This file is not a pattern, and no expected row list contains notes.txt, so every
			// listing also checks that it is left out.
			File.WriteAllText(System.IO.Path.Combine(account, "notes.txt"), "not a pattern");
			File.Copy(TestData("mini7.pat"), System.IO.Path.Combine(account, "Sets", "mini7.pat"));
			File.Copy(TestData("min7.pat"), System.IO.Path.Combine(account, "Sets", "More", "min7.pat"));
			// The archive mixes a root pattern, a pattern inside a folder (set/min.xsd) and a text
			// entry; the archive test expects only mini8.pat and min.xsd to be listed.
			using (var zip = ZipFile.Open(System.IO.Path.Combine(account, "Archive.zip"), ZipArchiveMode.Create))
			{
				zip.CreateEntryFromFile(TestData("mini8.pat"), "mini8.pat");
				zip.CreateEntryFromFile(TestData("min.xsd"), "set/min.xsd");
				using (var w = new StreamWriter(zip.CreateEntry("readme.txt").Open())) w.Write("text");
			}
			// This is set last, once the folder is complete, because the session's sign-in treats
			// an existing folder as success.
			Environment.SetEnvironmentVariable("EVTELIO_DROPBOX_DIR", account);
		}

		/// <summary>
		/// Because the class lists IDisposable again, the interface call reaches this method rather
		/// than the hidden base one. The variable is cleared first so that no later test sees an
		/// account, and then the base cleanup runs.
		/// </summary>
		public new void Dispose()
		{
			Environment.SetEnvironmentVariable("EVTELIO_DROPBOX_DIR", null);
			base.Dispose();
		}

		static FilesAdapter Adapter(AndroidHost host)
		{
			return (FilesAdapter)host.Find<ListView>("SelectionFileList").Adapter;
		}

		/// <summary>Asserts that the Dropbox list shows these rows ("name", folders "name/") within 10 s.</summary>
		static void AssertRows(AndroidHost host, string expected)
		{
			// This yields an empty string outside Dropbox mode, so the wait passes through sign-in
			// and the local list without matching. At the root, for example, it gives "Archive.zip
			// Sets/ mini.xsd".
			Func<string> rows = () => Adapter(host).Mode != FilesAdapter.FilesMode.Dropbox ? "" :
				string.Join(" ", Adapter(host).Items.Select(i => i.Name + (i.IsDirectory ? "/" : "")));
			host.Until(() => rows() == expected);
			// The result of Until is ignored; if the wait ran out, this Equal reports the rows
			// that were actually shown.
			Assert.Equal(expected, host.Run(rows));
		}

		static void TapTab(AndroidHost host, int index)
		{
			Rect b = host.Bounds(host.Find("FileTabs"));
			// Taps the middle of the index-th half of the bar, at (2·index+1)/4 of its width; for
			// index 1 on a bar 400 wide starting at 0, that is x = 300.
			host.Tap(b.Left + b.Width() * (2 * index + 1) / 4f, (b.Top + b.Bottom) / 2f);
		}

		/// <summary>The shown row with that name.</summary>
		static Android.Views.View Row(AndroidHost host, string name)
		{
			ListView list = host.Find<ListView>("SelectionFileList");
			// Only laid-out children are searched, so the row must be on screen; First throws when
			// no shown row has that name.
			return host.Run(() => Enumerable.Range(0, list.ChildCount).Select(list.GetChildAt).First(r => ((FilesItem)r.Tag).Name == name));
		}

		/// <summary>Starts the app with a stored token and taps the Dropbox tab.</summary>
		AndroidHost LaunchLinked()
		{
			// The token is stored before Launch so the app starts with a linked session and the
			// tab needs no sign-in.
			MainActivity.Defaults.SetString("dropboxToken", "stored-token");
			var host = Launch();
			TapTab(host, 1);
			return host;
		}

		/// <summary>What the row with that name shows: its size ("-" when hidden), icon and file tag.</summary>
		static string RowShows(AndroidHost host, string name)
		{
			var row = Row(host, name);
			return host.Run(() =>
			{
				var size = row.FindViewById<CSTextView>(Resource.Id.dataTransferListItemSize);
				var icon = row.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon);
				// A folder, for example, gives "- Folder None": its size is hidden, it has a
				// folder icon and it carries no file tag.
				return (size.Visibility == Android.Views.ViewStates.Visible ? size.Text : "-") + " " + icon.BaseType + " " + icon.FileType;
			});
		}

		static string Patterns(string name)
		{
			// Downloaded and extracted patterns are expected to land in this Patterns folder under
			// external storage.
			return System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Patterns", name);
		}

		/// <summary>Waits until the viewer shows the pattern at path.</summary>
		static bool ViewerShows(AndroidHost host, string path)
		{
			// This returns the result of Until rather than asserting, so callers wrap it in
			// Assert.True.
			return host.Until(() =>
			{
				var view = host.Activity.FindViewById<CSView>(Resource.Id.StitchView);
				return view != null && view.Pattern != null && view.Pattern.FilePath == path;
			});
		}

		[Fact]
		public void SignInStoresTokenOpensDropboxTabAndIsKeptAfterRestart()
		{
			var host = Launch();
			int tabDuringSignIn = -1;
			// Records the tab index at the moment sign-in begins; the handler is removed in
			// finally because the event is static and would otherwise outlive this host.
			Action started = () => tabDuringSignIn = host.Find<CSTabBar>("FileTabs").SelectedIndex;
			DBWrapper.AuthenticationStarted += started;
			try
			{
				TapTab(host, 1);
			}
			finally
			{
				DBWrapper.AuthenticationStarted -= started;
			}
			// The tab stays on the first one while sign-in runs and switches only after sign-in
			// succeeds.
			Assert.Equal(0, tabDuringSignIn);
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			Assert.Equal(1, host.Find<CSTabBar>("FileTabs").SelectedIndex);
			// Exactly one intent was started: the sign-in activity.
			Assert.Single(host.Activity.StartedIntents);
			string token = MainActivity.Defaults.GetString("dropboxToken", "");
			Assert.NotEqual("", token);

			host = Launch();
			TapTab(host, 1);
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			// With the stored token, the second launch starts no sign-in and keeps the same token.
			Assert.Empty(host.Activity.StartedIntents);
			Assert.Equal(token, MainActivity.Defaults.GetString("dropboxToken", ""));
		}

		[Fact]
		public void BrowseListsFoldersAndPatternsWithSizesAndGoesUp()
		{
			var host = LaunchLinked();
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			long size = new FileInfo(System.IO.Path.Combine(account, "mini.xsd")).Length;
			Assert.Equal(Android.Text.Format.Formatter.FormatFileSize(host.Activity, size) + " File XSD", RowShows(host, "mini.xsd"));
			Assert.Equal("- Folder None", RowShows(host, "Sets"));

			host.Tap(Row(host, "Sets"));
			AssertRows(host, ".. More/ mini7.pat");
			host.Tap(Row(host, "More"));
			AssertRows(host, ".. min7.pat");
			// Every subfolder shows a ".." row, which goes up one level.
			host.Tap(Row(host, ".."));
			AssertRows(host, ".. More/ mini7.pat");
			// The folder row reuses the view that showed min7.pat: no PAT tag may stay on it.
			Assert.Equal("- Folder None", RowShows(host, "More"));
			// Back inside a subfolder goes up a level instead of closing the app, which Finished
			// confirms.
			host.Back();
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			Assert.False(host.Finished);
		}

		[Fact]
		public void DownloadSavesPatternIntoPatternsAndOpensIt()
		{
			var host = LaunchLinked();
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			host.Tap(Row(host, "mini.xsd"));
			Assert.True(ViewerShows(host, Patterns("mini.xsd")));
			// The saved file must match the account's bytes exactly.
			Assert.Equal(File.ReadAllBytes(System.IO.Path.Combine(account, "mini.xsd")), File.ReadAllBytes(Patterns("mini.xsd")));
		}

		[Fact]
		public void ZipListsPatternEntriesExtractsTappedOneAndIsDeletedOnLeaving()
		{
			var host = LaunchLinked();
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			host.Tap(Row(host, "Archive.zip"));
			AssertRows(host, ".. mini8.pat min.xsd");
			// The whole archive is downloaded into the cache folder under its own name before its
			// entries are listed.
			string cached = System.IO.Path.Combine(host.Activity.CacheDir.Path, "Archive.zip");
			Assert.True(File.Exists(cached));

			// An entry in a folder of the archive (set/min.xsd).
			host.Tap(Row(host, "min.xsd"));
			Assert.True(ViewerShows(host, Patterns("min.xsd")));
			Assert.Equal(File.ReadAllBytes(TestData("min.xsd")), File.ReadAllBytes(Patterns("min.xsd")));

			host.Back(); // closes the viewer
			host.Back(); // leaves the archive
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			// Leaving the archive deletes its cached copy.
			Assert.False(File.Exists(cached));
		}

		[Fact]
		public void FailingCallRestartsSignInOnce()
		{
			var host = LaunchLinked();
			AssertRows(host, "Archive.zip Sets/ mini.xsd");
			// Deleting Sets after it was listed makes the next metadata call for it throw the 404
			// IOException.
			Directory.Delete(System.IO.Path.Combine(account, "Sets"), true);
			host.Tap(Row(host, "Sets"));
			// A new token replacing the stored one shows that the failure started sign-in again,
			// which succeeds because the account folder still exists.
			host.Until(() => MainActivity.Defaults.GetString("dropboxToken", "") != "stored-token");
			AssertRows(host, "Archive.zip mini.xsd");
			// This wait gives a repeated sign-in time to start; a single intent in all proves that
			// sign-in ran only once.
			host.Wait(500);
			Assert.Single(host.Activity.StartedIntents);
			Assert.Equal(1, host.Find<CSTabBar>("FileTabs").SelectedIndex);
		}
	}
}
