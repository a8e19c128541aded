// Part of the Android stand-in (stubs/Android): Android.Content.Res (assets, strings, display metrics).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Android.StandIn;
using Android.Util;

namespace Android.Content.Res
{
	/// <summary>Serves the files under Host.AppDirectory/Assets.</summary>
	public class AssetManager : Java.Lang.Object
	{
		internal static readonly AssetManager Instance = new AssetManager ();

		private AssetManager ()
		{
		}

		/// <summary>Opens an asset for reading; a missing one throws FileNotFoundException.</summary>
		public Stream Open (string fileName)
		{
			string path = Path.Combine (Host.AppDirectory, "Assets", fileName);
			if (!System.IO.File.Exists (path))
				throw new FileNotFoundException ("No asset " + fileName, path);
			return new FileStream (path, FileMode.Open, FileAccess.Read, FileShare.Read);
		}
	}

	/// <summary>
	/// Strings from Host.AppDirectory/Resources/values/Strings.xml (by the id's name in the app's
	/// Resource class) and the metrics of a 1280x800 px screen at 320 dpi.
	/// </summary>
	public class Resources : Java.Lang.Object
	{
		private static readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>> ();
		private readonly DisplayMetrics metrics = new DisplayMetrics ();

		internal Resources ()
		{
		}

		public virtual DisplayMetrics DisplayMetrics
		{
			get { return metrics; }
		}

		public virtual string GetString (int id)
		{
			string name = Host.ResourceName (id);
			if (name != null && name.StartsWith ("string/") && Strings ().TryGetValue (name.Substring (7), out string s))
				return s;
			// A missing string throws KeyNotFoundException in this stub, unlike Android, which
			// throws Resources.NotFoundException.
			throw new KeyNotFoundException ("String resource ID #0x" + id.ToString ("x") + (name != null ? " (" + name + ")" : "") + " not found");
		}

		private static Dictionary<string, string> Strings ()
		{
			// Only the unqualified values folder is read, so qualified folders such as values-fr
			// are never consulted, unlike Android, which picks the folder that matches the
			// device's configuration.
			string dir = Path.Combine (Host.AppDirectory, "Resources", "values");
			lock (tables) {
				if (tables.TryGetValue (dir, out var table))
					return table;
				table = new Dictionary<string, string> ();
				string path = Path.Combine (dir, "Strings.xml");
				if (!System.IO.File.Exists (path))
					path = Path.Combine (dir, "strings.xml");
				if (System.IO.File.Exists (path)) {
					var doc = new XmlDocument { PreserveWhitespace = true };
					doc.Load (path);
					foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName ("string"))
						table [e.GetAttribute ("name")] = Unescape (e.InnerText);
				}
				tables [dir] = table;
				return table;
			}
		}

		/// <summary>Android's reading of a string value: quotes keep whitespace, backslash escapes.</summary>
		private static string Unescape (string s)
		{
			var sb = new StringBuilder ();
			bool quoted = false, space = false;
			for (int i = 0; i < s.Length; i++) {
				char c = s [i];
				if (c == '\\' && i + 1 < s.Length) {
					char n = s [++i];
					if (n == 'u' && i + 4 < s.Length && int.TryParse (s.Substring (i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out int code)) {
						sb.Append ((char)code);
						i += 4;
					} else
						sb.Append (n == 'n' ? '\n' : n == 't' ? '\t' : n);
					space = false;
				} else if (c == '"') {
					quoted = !quoted;
					space = false;
				} else if (!quoted && char.IsWhiteSpace (c)) {
					if (!space && sb.Length > 0)
						sb.Append (' ');
					space = sb.Length > 0;
				} else {
					sb.Append (c);
					space = false;
				}
			}
			if (space)
				sb.Length--;
			return sb.ToString ();
		}
	}
}
