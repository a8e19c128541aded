// Part of the Android stand-in (stubs/Android): shared preferences kept in shared_prefs/<name>.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Android.Content
{
	public interface ISharedPreferences : Android.Runtime.IJavaObject
	{
		IDictionary<string, object> All { get; }

		bool Contains (string key);

		ISharedPreferencesEditor Edit ();

		bool GetBoolean (string key, bool defValue);

		float GetFloat (string key, float defValue);

		int GetInt (string key, int defValue);

		string GetString (string key, string defValue);
	}

	public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
	{
		void Apply ();

		bool Commit ();

		ISharedPreferencesEditor PutBoolean (string key, bool value);

		ISharedPreferencesEditor PutFloat (string key, float value);

		ISharedPreferencesEditor PutInt (string key, int value);

		ISharedPreferencesEditor PutString (string key, string value);
	}

	/// <summary>
	/// One instance per file in the process, read when first opened. Values are readable at once
	/// after Apply/Commit, which both write the file before returning. A getter of the wrong type
	/// throws InvalidCastException, as Android throws ClassCastException.
	/// </summary>
	internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
	{
		private static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences> ();
		private readonly string path;
		private readonly Dictionary<string, object> map = new Dictionary<string, object> ();

		private SharedPreferences (string path)
		{
			this.path = path;
			if (!System.IO.File.Exists (path))
				return;
			var doc = new XmlDocument { PreserveWhitespace = true };
			doc.Load (path);
			foreach (XmlNode node in doc.DocumentElement.ChildNodes) {
				if (!(node is XmlElement e))
					continue;
				string name = e.GetAttribute ("name"), v = e.GetAttribute ("value");
				// Element kinds other than these five, such as set, are skipped in this stub,
				// whereas Android also reads string sets from set elements.
				switch (e.Name) {
				case "string": map [name] = e.InnerText; break;
				case "int": map [name] = int.Parse (v, CultureInfo.InvariantCulture); break;
				case "long": map [name] = long.Parse (v, CultureInfo.InvariantCulture); break;
				case "float": map [name] = float.Parse (v, CultureInfo.InvariantCulture); break;
				case "boolean": map [name] = v == "true"; break;
				}
			}
		}

		internal static SharedPreferences Open (string path)
		{
			path = Path.GetFullPath (path);
			lock (open) {
				if (!open.TryGetValue (path, out var prefs))
					open [path] = prefs = new SharedPreferences (path);
				return prefs;
			}
		}

		public IDictionary<string, object> All
		{
			get { lock (map) return new Dictionary<string, object> (map); }
		}

		public bool Contains (string key)
		{
			lock (map)
				return map.ContainsKey (key);
		}

		public ISharedPreferencesEditor Edit ()
		{
			return new Editor (this);
		}

		public bool GetBoolean (string key, bool defValue) => Get (key, defValue);

		public float GetFloat (string key, float defValue) => Get (key, defValue);

		public int GetInt (string key, int defValue) => Get (key, defValue);

		public string GetString (string key, string defValue) => Get (key, defValue);

		private T Get<T> (string key, T defValue)
		{
			lock (map)
				return map.TryGetValue (key, out object v) ? (T)v : defValue;
		}

		private void Save (Dictionary<string, object> changes)
		{
			lock (map) {
				foreach (var c in changes) {
					if (c.Value == null)
						map.Remove (c.Key);
					else
						map [c.Key] = c.Value;
				}
				var sb = new StringBuilder ("<?xml version='1.0' encoding='utf-8' standalone='yes' ?>\n<map>\n");
				foreach (var kv in map) {
					string name = Escape (kv.Key);
					switch (kv.Value) {
					case string s: sb.Append ($"    <string name=\"{name}\">{Escape (s)}</string>\n"); break;
					case int i: sb.Append ($"    <int name=\"{name}\" value=\"{i.ToString (CultureInfo.InvariantCulture)}\" />\n"); break;
					case long l: sb.Append ($"    <long name=\"{name}\" value=\"{l.ToString (CultureInfo.InvariantCulture)}\" />\n"); break;
					case float f: sb.Append ($"    <float name=\"{name}\" value=\"{f.ToString (CultureInfo.InvariantCulture)}\" />\n"); break;
					case bool b: sb.Append ($"    <boolean name=\"{name}\" value=\"{(b ? "true" : "false")}\" />\n"); break;
					}
				}
				sb.Append ("</map>\n");
				string temp = path + ".tmp";
				System.IO.File.WriteAllText (temp, sb.ToString ());
				System.IO.File.Move (temp, path, true);
			}
		}

		private static string Escape (string s)
		{
			return s.Replace ("&", "&amp;").Replace ("<", "&lt;").Replace (">", "&gt;").Replace ("\"", "&quot;");
		}

		private sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			private readonly SharedPreferences prefs;
			private readonly Dictionary<string, object> changes = new Dictionary<string, object> ();

			internal Editor (SharedPreferences prefs)
			{
				this.prefs = prefs;
			}

			public ISharedPreferencesEditor PutBoolean (string key, bool value) => Put (key, value);

			public ISharedPreferencesEditor PutFloat (string key, float value) => Put (key, value);

			public ISharedPreferencesEditor PutInt (string key, int value) => Put (key, value);

			/// <summary>A null value removes the key, as on Android.</summary>
			public ISharedPreferencesEditor PutString (string key, string value) => Put (key, value);

			public void Apply ()
			{
				// Apply writes the file before it returns in this stub, unlike Android, where
				// Apply updates memory at once and writes to disk in the background.
				Commit ();
			}

			public bool Commit ()
			{
				Dictionary<string, object> c;
				lock (changes) {
					c = new Dictionary<string, object> (changes);
					changes.Clear ();
				}
				prefs.Save (c);
				// Always true in this stub; a failed write throws instead of returning false as
				// Commit does on Android.
				return true;
			}

			private ISharedPreferencesEditor Put (string key, object value)
			{
				lock (changes)
					changes [key] = value;
				return this;
			}
		}
	}
}
