/*
 * Loads thread vendor names and a cross-vendor colour code table from XML assets into static
 * lookups, and answers code conversions from them. Both Init methods must run before Convert or
 * Vendors are used, because the static fields stay null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Xml;

using Android;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Evtelio
{
	public class CSColorConverter {
		/// <summary>
		/// Entry i maps each vendor code to that vendor's colour code for one equivalent colour.
		/// codeIndexes maps a vendor, then a colour code, back to i.
		/// </summary>
		private static List<Dictionary<String, String>> colorCodes;
		private static Dictionary<String, Dictionary<String, int>> codeIndexes;
		
		/// <summary>
		/// With group 5 holding vendor A code X1 and vendor B code Y7, Convert("X1", "A", "B")
		/// finds index 5 and returns Y7. An unknown code or vendor, or an empty target code,
		/// returns null.
		/// </summary>
		public static String Convert (String code, String from, String to) {
			if (codeIndexes.ContainsKey (from) && codeIndexes [from].ContainsKey (code)) {
				int index = codeIndexes [from][code];
				if (colorCodes[index].ContainsKey (to) && colorCodes[index][to] != "") {
					return colorCodes [index][to];
				}
			}
			return null;
		}
		
		public static void Init () {
			colorCodes = new List<Dictionary<String, String>> ();
			codeIndexes = new Dictionary<String, Dictionary<String, int>> ();
			
			String xmlContent;
			using (StreamReader sr = new StreamReader (MainActivity.CurrentInstance.Assets.Open ("xml/Conversions.xml"))) {
				xmlContent = sr.ReadToEnd ();
			}
			XmlDocument xdoc = new XmlDocument ();
			// With no resolver, loading does not fetch external DTDs or entities.
			xdoc.XmlResolver = null;
			xdoc.LoadXml (xmlContent);
			
			// Each child of the document's last node is one group of equivalent colours. A group
			// that lists the same vendor twice makes Add throw.
			foreach (XmlElement color in xdoc.LastChild.ChildNodes) {
				
				Dictionary<String, String> vendors = new Dictionary<String, String> ();
				
				foreach (XmlElement vendor in color.ChildNodes) {
					String vendorCode = vendor.Attributes ["vendor"].Value;
					String vendorColor = vendor.InnerText.Trim ();
					vendors.Add (vendorCode,vendorColor);
					if (!codeIndexes.ContainsKey (vendorCode)) {
						codeIndexes.Add (vendorCode, new Dictionary<String, int> ());
					}
					// When a vendor code appears in several groups, the first group keeps the
					// index.
					if (!codeIndexes [vendorCode].ContainsKey (vendorColor)) {
						codeIndexes [vendorCode].Add (vendorColor, colorCodes.Count);
					}
				}
				
				colorCodes.Add (vendors);
			}
		}
	}
	public class CSVendor {
		public static Dictionary<String, CSVendor> Vendors;

		public String Code;
		public String Title;

		public static void Init () {
			Vendors = new Dictionary<String, CSVendor> ();

			String xmlContent;
			using (StreamReader sr = new StreamReader (MainActivity.CurrentInstance.Assets.Open ("xml/Vendors.xml"))) {
				xmlContent = sr.ReadToEnd ();
			}
		
			XmlDocument xdoc = new XmlDocument ();
			xdoc.XmlResolver = null;
			xdoc.LoadXml (xmlContent);
		
			foreach (XmlElement vendor in xdoc.LastChild.ChildNodes) {
				// The code attribute is both the key and the stored Code, and the trimmed text is
				// the title. A repeated code makes Add throw.
				Vendors.Add (vendor.Attributes ["code"].Value, new CSVendor (vendor.Attributes ["code"].Value, vendor.InnerText.Trim ()));
			}
		}

		public CSVendor (String code, String title) {
			Code = code;
			Title = title;
		}
		
		public override string ToString () {
			return Title;
		}
	}
}
