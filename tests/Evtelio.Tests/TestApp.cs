using System;
using System.IO;
using Android.StandIn;
using Evtelio;

namespace Evtelio.Tests
{
	/// <summary>
	/// A fresh data folder and a MainActivity set up as its start sequence does before any view
	/// exists (CurrentInstance, Defaults); pattern files are copied from shared/testdata.
	/// </summary>
	public class TestApp : IDisposable
	{
		public readonly string DataDirectory;

		public TestApp()
		{
			DataDirectory = Path.Combine(Path.GetTempPath(), "evtelio-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(DataDirectory);
			Host.DataDirectory = DataDirectory;
			MainActivity.CurrentInstance = new MainActivity();
			MainActivity.Defaults = new CSPreferences();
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
			try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
		}
	}
}
