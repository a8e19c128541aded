// Part of the Android stand-in (stubs/Android): Android.Content (Context, ContextWrapper, Intent, file modes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.StandIn;

namespace Android.Content
{
	/// <summary>
	/// The app's environment: its data folder (taken from Host.DataDirectory when the context is
	/// made), assets, resources and package. Intents it starts or broadcasts are recorded.
	/// </summary>
	public abstract partial class Context : Java.Lang.Object
	{
		internal readonly string dataDirectory;
		private Resources resources;

		protected Context ()
		{
			dataDirectory = Host.DataDirectory;
		}

		/// <summary>Intents given to StartActivity, in order.</summary>
		public List<Intent> StartedIntents { get; } = new List<Intent> ();

		/// <summary>Intents given to SendBroadcast, in order.</summary>
		public List<Intent> SentBroadcasts { get; } = new List<Intent> ();

		public virtual AssetManager Assets
		{
			get { return AssetManager.Instance; }
		}

		public virtual Resources Resources
		{
			get { return resources ?? (resources = new Resources ()); }
		}

		public virtual Java.IO.File CacheDir
		{
			get { return new Java.IO.File (Host.Folder (dataDirectory, "cache")); }
		}

		public virtual string PackageName
		{
			get { return Manifest.Read ().package; }
		}

		public virtual PackageManager PackageManager
		{
			get { return new StandInPackageManager (); }
		}

		/// <summary>"activity" gives an ActivityManager; other services are unknown (null).</summary>
		public virtual Java.Lang.Object GetSystemService (string name)
		{
			// Only "activity" is known here; Android returns a manager for each of its service
			// names, but in this stub every other name gives null.
			return name == "activity" ? new ActivityManager () : null;
		}

		public virtual Stream OpenFileInput (string name)
		{
			return new FileStream (FilePath (name), FileMode.Open, FileAccess.Read);
		}

		/// <summary>Every mode is accepted; the file is written anew.</summary>
		public virtual Stream OpenFileOutput (string name, FileCreationMode mode)
		{
			// The mode argument is ignored, whereas Android applies it, for instance making a
			// WorldReadable file readable by other apps.
			return new FileStream (FilePath (name), FileMode.Create, FileAccess.Write);
		}

		public virtual ISharedPreferences GetSharedPreferences (string name, FileCreationMode mode)
		{
			return SharedPreferences.Open (Path.Combine (Host.Folder (dataDirectory, "shared_prefs"), name + ".xml"));
		}

		public virtual void StartActivity (Intent intent)
		{
			// The intent is only recorded and no activity is started, unlike Android, which
			// launches the matching activity.
			lock (StartedIntents)
				StartedIntents.Add (intent);
		}

		public virtual void SendBroadcast (Intent intent)
		{
			lock (SentBroadcasts)
				SentBroadcasts.Add (intent);
		}

		private string FilePath (string name)
		{
			if (name.Contains ('/'))
				throw new ArgumentException ("File " + name + " contains a path separator");
			return Path.Combine (Host.Folder (dataDirectory, "files"), name);
		}
	}

	public class ContextWrapper : Context
	{
	}

	[Flags]
	public enum FileCreationMode
	{
		Private = 0,
		WorldReadable = 1
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionMediaScannerScanFile = "android.intent.action.MEDIA_SCANNER_SCAN_FILE";

		public Intent (string action, Android.Net.Uri uri)
		{
			Action = action;
			Data = uri;
		}

		public virtual string Action { get; set; }

		public virtual Android.Net.Uri Data { get; set; }

		public virtual string DataString
		{
			get { return Data?.ToString (); }
		}
	}

	/// <summary>The package name and version read from the app's Properties/AndroidManifest.xml.</summary>
	internal static class Manifest
	{
		private static string readFrom;
		private static (string, int, string) values;

		internal static (string package, int versionCode, string versionName) Read ()
		{
			string path = Path.Combine (Host.AppDirectory, "Properties", "AndroidManifest.xml");
			lock (typeof (Manifest)) {
				if (readFrom != path) {
					values = ("", 0, "");
					if (System.IO.File.Exists (path)) {
						var doc = new XmlDocument ();
						doc.Load (path);
						XmlElement m = doc.DocumentElement;
						const string ns = "http://schemas.android.com/apk/res/android";
						int.TryParse (m.GetAttribute ("versionCode", ns), out int code);
						values = (m.GetAttribute ("package"), code, m.GetAttribute ("versionName", ns));
					}
					readFrom = path;
				}
				return values;
			}
		}
	}
}

namespace Android.Content.PM
{
	public enum PackageInfoFlags
	{
	}

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName;
		public int VersionCode;
		public string VersionName;
	}

	public abstract class PackageManager : Java.Lang.Object
	{
		public abstract PackageInfo GetPackageInfo (string packageName, PackageInfoFlags flags);
	}

	internal sealed class StandInPackageManager : PackageManager
	{
		/// <summary>
		/// The package name is not looked up, so any name gets this app's manifest values, whereas
		/// Android throws NameNotFoundException for a package that is not installed.
		/// </summary>
		public override PackageInfo GetPackageInfo (string packageName, PackageInfoFlags flags)
		{
			var m = Manifest.Read ();
			return new PackageInfo { PackageName = packageName, VersionCode = m.versionCode, VersionName = m.versionName };
		}
	}
}
