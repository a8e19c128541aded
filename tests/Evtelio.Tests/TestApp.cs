using System;
using System.IO;
using Android.StandIn;
using Evtelio;

namespace Evtelio.Tests
{
	/// <summary>
	/// A fresh data folder and a MainActivity set up as its start sequence does before any view
	/// exists (CurrentInstance, Defaults); pattern files are copied from shared/testdata. Launch
	/// starts the app itself through the host, as the launcher does.
	/// </summary>
	public class TestApp : IDisposable
	{
		public readonly string DataDirectory;
		AndroidHost host;

		/// <summary>
		/// Each viewer keeps a pool thread polling for the navigator frame until it is closed, and
		/// the tool bar's long press and the stats' save are pool work: enough pool threads keep
		/// them on time while earlier tests' viewers still poll.
		/// </summary>
		static TestApp()
		{
			System.Threading.ThreadPool.GetMinThreads(out int workers, out int io);
			System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, 64), io);
		}

		public TestApp()
		{
			DataDirectory = Path.Combine(Path.GetTempPath(), "evtelio-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(DataDirectory);
			Host.DataDirectory = DataDirectory;
			MainActivity.CurrentInstance = new MainActivity();
			MainActivity.Defaults = new CSPreferences();
		}

		/// <summary>
		/// Starts the app in DataDirectory (MainActivity through OnCreate, OnStart, OnResume; with
		/// openFile, a VIEW intent for it) and returns the host that drives it; the app started
		/// before by this test is quit first, and Dispose quits this one.
		/// </summary>
		public AndroidHost Launch(string openFile = null)
		{
			if (host != null) host.Quit();
			return host = AndroidHost.Launch(DataDirectory, openFile);
		}

		public static string TestData(string name)
		{
			string dir = Environment.GetEnvironmentVariable("EVTELIO_TESTDATA");
			for (var d = new DirectoryInfo(AppContext.BaseDirectory); dir == null && d != null; d = d.Parent)
				if (Directory.Exists(Path.Combine(d.FullName, "shared", "testdata")))
					dir = Path.Combine(d.FullName, "shared", "testdata");
			return Path.Combine(dir, name);
		}

		/// <summary>Copies a test file into the data folder (under another name if given) and returns its path.</summary>
		public string Copy(string name, string asName = null)
		{
			string path = Path.Combine(DataDirectory, asName ?? name);
			File.Copy(TestData(name), path, true);
			return path;
		}

		public void Dispose()
		{
			if (host != null) host.Quit();
			try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
		}
	}
}
