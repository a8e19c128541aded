/*
 * Builds an XML report describing the app, the device and its settings, and returns it as one
 * string. Sections are appended to a single report root in a fixed order: version, application,
 * system, hardware, storages, then preferences. The storage pass probes each storage root for a
 * Patterns folder and collects matching files. Those collected files are read back at the end, so
 * their per-file preferences follow the global defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;

using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.App;

namespace Evtelio
{
	public class CSReport
	{
		public static string Generate (Context context)
		{
			// Every element is added through x.LastChild chains. x.LastChild is the report root,
			// because the declaration comes first. x.LastChild.LastChild is the newest section,
			// and one more level is that section's newest child. Children must be appended right
			// after their parent and before the next section, or they land under the wrong parent.
			XmlDocument x = new XmlDocument ();

			// Declaration
			x.AppendChild (x.CreateXmlDeclaration ("1.0", "UTF-8", ""));

			// Report Element
			x.AppendChild (x.CreateElement ("report"));

			// Version
			x.LastChild.AppendChild (x.CreateElement ("version"));
			x.LastChild.LastChild.InnerText = "1";

			// Application Element
			x.LastChild.AppendChild (x.CreateElement ("application"));
			// Flags 0 asks for basic package info only; VersionCode is the integer version, not
			// the display name.
			Android.Content.PM.PackageInfo pInfo = context.PackageManager.GetPackageInfo (context.PackageName, 0);

			x.LastChild.LastChild.AppendChild (x.CreateElement ("package"));
			x.LastChild.LastChild.LastChild.InnerText = context.PackageName;
			x.LastChild.LastChild.AppendChild (x.CreateElement ("version"));
			x.LastChild.LastChild.LastChild.InnerText = pInfo.VersionCode.ToString();

			// System Element
			x.LastChild.AppendChild (x.CreateElement ("system"));
			x.LastChild.LastChild.AppendChild (x.CreateElement ("sdk"));
			x.LastChild.LastChild.LastChild.InnerText = Android.OS.Build.VERSION.Sdk;
			x.LastChild.LastChild.AppendChild (x.CreateElement ("device"));
			x.LastChild.LastChild.LastChild.InnerText = Android.OS.Build.Device;
			x.LastChild.LastChild.AppendChild (x.CreateElement ("manufacturer"));
			x.LastChild.LastChild.LastChild.InnerText = Android.OS.Build.Manufacturer;
			x.LastChild.LastChild.AppendChild (x.CreateElement ("model"));
			x.LastChild.LastChild.LastChild.InnerText = Android.OS.Build.Model;
			x.LastChild.LastChild.AppendChild (x.CreateElement ("product"));
			x.LastChild.LastChild.LastChild.InnerText = Android.OS.Build.Product;

			// Patterns Element
			List<FilesItem> patterns = new List<FilesItem> ();
			// Anchored at the end and case-insensitive, so only the extension counts: "a.PAT" and
			// "b.xsd" match, "c.pat.bak" does not.
			Regex patternRegex = new Regex ("\\.(xsd|pat)$", RegexOptions.IgnoreCase);

			// Hardware Element
			x.LastChild.AppendChild (x.CreateElement ("hardware"));

			// Memory Element
			try {
				// Any exception in this block is swallowed, so the hardware element may stay empty
				// or hold only availMemory; both values are in bytes.
				ActivityManager.MemoryInfo mi = new ActivityManager.MemoryInfo ();
				ActivityManager activityManager = (ActivityManager)context.GetSystemService ("activity");
				activityManager.GetMemoryInfo (mi);

				x.LastChild.LastChild.AppendChild (x.CreateElement ("availMemory"));
				x.LastChild.LastChild.LastChild.InnerText = mi.AvailMem.ToString ();
				x.LastChild.LastChild.AppendChild (x.CreateElement ("totalMemory"));
				x.LastChild.LastChild.LastChild.InnerText = mi.TotalMem.ToString ();
			} catch {
				
			}

			// Storage Element
			x.LastChild.AppendChild (x.CreateElement ("storages"));

			// One detected element per storage root, whose attributes record internal, read-only
			// and whether a Patterns subfolder exists, and whose text is the root path.
			foreach (StorageUtils.StorageInfo storage in StorageUtils.GetStorageList ()) {
				x.LastChild.LastChild.AppendChild (x.CreateElement ("detected"));

				Java.IO.File pats = new Java.IO.File (storage.path, "Patterns");

				XmlAttribute xAttr = x.CreateAttribute ("internal");
				xAttr.Value = (storage.isInternal ? "True" : "False");
				x.LastChild.LastChild.LastChild.Attributes.Append (xAttr);

				xAttr = x.CreateAttribute ("readonly");
				xAttr.Value = (storage.readOnly ? "True" : "False");
				x.LastChild.LastChild.LastChild.Attributes.Append (xAttr);

				xAttr = x.CreateAttribute ("direxists");
				xAttr.Value = (pats.Exists () ? "True" : "False");
				x.LastChild.LastChild.LastChild.Attributes.Append (xAttr);

				x.LastChild.LastChild.LastChild.InnerText = storage.path;

				// Only files directly inside the folder are listed; subfolders are not searched.
				if (pats.Exists ()) {
					DirectoryInfo di = new DirectoryInfo (pats.Path);
					FileInfo[] files = di.GetFiles ();

					foreach (FileInfo f in files) {
						if (patternRegex.Match(f.FullName).Success) {
							patterns.Add (new FilesItem (f.FullName, FilesItem.ItemType.Local, false));
						}
					}
				}
			}

			// Preferences Element
			x.LastChild.AppendChild (x.CreateElement ("preferences"));

			// Defaults
			x.LastChild.LastChild.AppendChild (x.CreateElement ("defaults"));
			// Each global default becomes an item with a name attribute and ToString of its value,
			// except the one key skipped below.
			foreach (string kv in MainActivity.Defaults.All.Keys) {
				if (kv == "dropboxToken") {
					continue;
				}

				x.LastChild.LastChild.LastChild.AppendChild (x.CreateElement ("item"));

				XmlAttribute xAttr = x.CreateAttribute ("name");
				xAttr.Value = kv;
				x.LastChild.LastChild.LastChild.LastChild.Attributes.Append (xAttr);
				x.LastChild.LastChild.LastChild.LastChild.InnerText = MainActivity.Defaults.All [kv].ToString();
			}

			// Patterns
			foreach (FilesItem i in patterns) {
				// Each collected pattern file gets its own pattern element holding its preference
				// entries, named after the FilesItem.
				CSPreferences prefs = new CSPreferences (i.Name);

				x.LastChild.LastChild.AppendChild (x.CreateElement ("pattern"));

				XmlAttribute xAttr = x.CreateAttribute ("name");
				xAttr.Value = i.Name;
				x.LastChild.LastChild.LastChild.Attributes.Append (xAttr);

				foreach (string kv in prefs.All.Keys) {
					x.LastChild.LastChild.LastChild.AppendChild (x.CreateElement ("item"));
					xAttr = x.CreateAttribute ("name");
					xAttr.Value = kv;
					x.LastChild.LastChild.LastChild.LastChild.Attributes.Append (xAttr);
					x.LastChild.LastChild.LastChild.LastChild.InnerText = prefs.All[kv].ToString();
				}
			}

			// OuterXml includes the declaration and carries no indentation.
			return x.OuterXml;
		}
	}
}
