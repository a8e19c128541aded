/*
 * Loads a pattern file by choosing an adapter from the path's extension, after making sure a
 * shared table mapping font codes to Unicode points is loaded from an app asset. A path ending in
 * .xsd and one ending in .pat each use their own adapter, and the resulting pattern is initialized
 * only on full reads.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using Android.Content;
using System.Xml;

namespace Evtelio
{
	public class CSFormatReader
	{
		private CSPattern _pattern;
		public CSPattern pattern {
			get{ return _pattern;}
		}

		/// <summary>
		/// Keyed by font name, then by font code to Unicode code point; filled once and shared by
		/// every reader.
		/// </summary>
		public static Dictionary<string, Dictionary <UInt16, UInt16>> FontRelations;

		private static void LoadFontRelations ()
		{
			// A non-null table counts as already loaded, so later readers skip reparsing the
			// asset.
			if (FontRelations != null) {
				return;
			}

			FontRelations = new Dictionary<string, Dictionary <UInt16, UInt16>> ();

			string xmlContent;

			using (StreamReader sr = new StreamReader(MainActivity.CurrentInstance.Assets.Open("xml/FontRelations.xml"))) {
				xmlContent  = sr.ReadToEnd ();
			}

			XmlDocument xml = new XmlDocument ();
			xml.XmlResolver = null;
			xml.LoadXml (xmlContent);

			// Repeated font names merge into one inner map, and a repeated code keeps its first
			// value.
			foreach (var n in xml.LastChild.ChildNodes) {
				string name = (n as XmlElement).Attributes ["name"].Value;

				if (!FontRelations.ContainsKey (name)) {
					FontRelations.Add (name, new Dictionary<UInt16, UInt16> ());
				}

				foreach (var en in (n as XmlElement).ChildNodes) {
					UInt16 fontCode = Convert.ToUInt16 ((en as XmlElement).Attributes ["code"].Value);
					UInt16 unicodePoint = Convert.ToUInt16 ((en as XmlElement).InnerText);

					if (!FontRelations [name].ContainsKey (fontCode)) {
						FontRelations [name].Add (fontCode, unicodePoint);
					}
				}
			}
		}

		public CSFormatReader (string filePath, bool headerOnly = false)
		{
			LoadFontRelations ();

			Regex xsdRegex = new Regex (@"\.xsd$", RegexOptions.IgnoreCase);
			Regex patRegex = new Regex (@"\.pat$", RegexOptions.IgnoreCase);

			if (xsdRegex.Match (filePath).Success) {
				CSXSDFormatAdapter adapter = new CSXSDFormatAdapter (filePath, headerOnly);
				_pattern = adapter.pattern;
			}

			// Only the extension at the end of the path counts; a path matching neither leaves
			// pattern null.
			if (patRegex.Match (filePath).Success) {
				CSPCSFormatAdapter adapter = new CSPCSFormatAdapter (filePath, headerOnly);
				_pattern = adapter.pattern;
			}

			// A header-only read skips Init.
			if (_pattern != null && !headerOnly)
				_pattern.Init ();
			
		}	
	}
}
