/*
 * Wraps one Android SharedPreferences file with typed getters and setters. Each setter opens its
 * own editor and calls Apply, which updates the in-memory values at once and writes to disk in the
 * background. A non-empty prefix gives a file named prefix plus ".prefs"; an empty prefix selects
 * the "Evtelio.defaults" file. Integer lists are kept as one semicolon-separated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.Content;
using Android.App;
using JavaObject = Java.Lang.Object;

namespace Evtelio
{
	public class CSPreferences
	{
		private string fileName;
		private ISharedPreferences prefs;

		public IDictionary<string, object> All
		{
			get
			{
				return prefs.All;
			}
		}
		public bool GetBoolean (string name, bool defaultValue = false)
		{
			return prefs.GetBoolean (name, defaultValue);
		}
		public void SetBoolean (string name, bool value)
		{
			ISharedPreferencesEditor editor = prefs.Edit ();
			editor.PutBoolean(name, value);
			editor.Apply ();
		}
		public float GetFloat (string name, float defaultValue = 0f)
		{
			return prefs.GetFloat (name, defaultValue);
		}
		public void SetFloat (string name, float value)
		{
			ISharedPreferencesEditor editor = prefs.Edit ();
			editor.PutFloat(name, value);
			editor.Apply ();
		}
		public int GetInt (string name, int defaultValue = 0)
		{
			return prefs.GetInt (name, defaultValue);
		}
		public void SetInt (string name, int value)
		{
			ISharedPreferencesEditor editor = prefs.Edit ();
			editor.PutInt(name, value);
			editor.Apply ();
		}
		public string GetString (string name, string defaultValue = "")
		{
			return prefs.GetString (name, defaultValue);
		}
		public void SetString (string name, string value)
		{
			ISharedPreferencesEditor editor = prefs.Edit ();
			editor.PutString(name, value);
			editor.Apply ();
		}
		/// <summary>
		/// A missing key and a stored empty string are treated alike and return defaultValue, or a
		/// new empty list when that is null. Otherwise "3;5;8" becomes [3, 5, 8]. Convert.ToInt32
		/// throws FormatException on any part that is not a number.
		/// </summary>
		public List<int> GetListOfInt (string name, List<int> defaultValue = null)
		{
			string s = prefs.GetString (name, "");
			if (s == "")
				return defaultValue == null ? new List<int>() : defaultValue;
			string[] parts = s.Split (new char[]{ ';' });
			List<int> ret = new List<int> ();
			for (int i = 0; i < parts.Length; i++)
				ret.Add (Convert.ToInt32 (parts [i]));
			return ret;
		}
		/// <summary>
		/// The loop builds ";3;5;8", and the Substring drops the leading separator. An empty list
		/// stores "", which GetListOfInt reads back as its default.
		/// </summary>
		public void SetListOfInt (string name, List<int> value)
		{
			string s = "";
			foreach (int i in value)
				s = s + ";" + i.ToString ();
			ISharedPreferencesEditor editor = prefs.Edit ();
			editor.PutString(name, s.Length > 0 ? s.Substring (1) : "");
			editor.Apply ();
		}

		public bool IsSet (string name)
		{
			return prefs.Contains (name);
		}

		public CSPreferences (string fileNamePrefix = "")
		{
			if (fileNamePrefix != "")
				fileName = fileNamePrefix + ".prefs";
			else
				fileName = "Evtelio.defaults";
			// MainActivity.CurrentInstance must already be set, because the file is opened through
			// it in private mode.
			prefs = MainActivity.CurrentInstance.GetSharedPreferences (fileName, FileCreationMode.Private);
		}
	}
}
