// Part of the Android stand-in (stubs/Android): Android.OS, Android.Util, Android.Net, Android.Text.Format, Android.Resource.
using System;
using System.Globalization;
using System.IO;
using Android.StandIn;

namespace Android
{
	public sealed class Resource
	{
		public sealed class Color
		{
			public const int Transparent = 17170445;
		}
	}
}

namespace Android.OS
{
	public sealed class Bundle : Java.Lang.Object
	{
	}

	public interface IInterface : Android.Runtime.IJavaObject
	{
	}

	/// <summary>Fixed strings describing the stand-in device.</summary>
	public static class Build
	{
		public static string Board => "standin";
		public static string Device => "standin";
		public static string Manufacturer => "Stand-in";
		public static string Model => "Android stand-in";
		public static string Product => "standin";

		public static class VERSION
		{
			public static string Sdk => "19";
		}
	}

	/// <summary>The external storage is Host.DataDirectory/sdcard, always mounted and not removable.</summary>
	public static class Environment
	{
		public const string MediaMounted = "mounted";
		public const string MediaMountedReadOnly = "mounted_ro";

		public static Java.IO.File ExternalStorageDirectory => new Java.IO.File (Host.Folder (Host.DataDirectory, "sdcard"));
		public static string ExternalStorageState => MediaMounted;
		public static bool IsExternalStorageRemovable => false;
	}
}

namespace Android.Util
{
	public enum ComplexUnitType
	{
		Px = 0,
		Sp = 2
	}

	public enum DisplayMetricsDensity
	{
		Xhigh = 320
	}

	/// <summary>A 1280x800 px screen at 320 dpi (density 2).</summary>
	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density = 2f;
		public DisplayMetricsDensity DensityDpi = DisplayMetricsDensity.Xhigh;
		public int HeightPixels = 800;
		public float ScaledDensity = 2f;
		public int WidthPixels = 1280;
		public float Xdpi = 320f;
		public float Ydpi = 320f;
	}

	public static class Log
	{
		public static int Info (string tag, string msg)
		{
			Console.WriteLine ("I/" + tag + ": " + msg);
			return 0;
		}
	}
}

namespace Android.Net
{
	/// <summary>Keeps the string it was parsed from.</summary>
	public sealed class Uri : Java.Lang.Object
	{
		private readonly string text;

		private Uri (string text)
		{
			this.text = text;
		}

		public static Uri Parse (string uriString)
		{
			return new Uri (uriString);
		}

		/// <summary>The decoded path ("/sdcard/a.xsd" for "file:///sdcard/a.xsd").</summary>
		public string Path
		{
			get { return System.Uri.TryCreate (text, UriKind.Absolute, out var u) ? System.Uri.UnescapeDataString (u.AbsolutePath) : text; }
		}

		public override string ToString ()
		{
			return text;
		}
	}
}

namespace Android.Text.Format
{
	public static class Formatter
	{
		/// <summary>Bytes in B, KB, MB or GB (1000 steps) with up to two decimals, e.g. "1.5 MB".</summary>
		public static string FormatFileSize (Android.Content.Context context, long sizeBytes)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB" };
			double size = sizeBytes;
			int unit = 0;
			while (Math.Abs (size) >= 1000 && unit < units.Length - 1) {
				size /= 1000;
				unit++;
			}
			return size.ToString ("0.##", CultureInfo.InvariantCulture) + " " + units [unit];
		}
	}
}

// Namespaces the app imports without using a type of them.
namespace Android.Database { internal static class Placeholder { } }
namespace Android.Media { internal static class Placeholder { } }
namespace Android.Preferences { internal static class Placeholder { } }
namespace Android.Provider { internal static class Placeholder { } }
namespace Android.Text { internal static class Placeholder { } }
namespace Java.Net { internal static class Placeholder { } }
namespace Java.Text { internal static class Placeholder { } }
