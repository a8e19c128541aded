/*
 * Lists the storage locations the app can use. It starts with Android's primary external storage
 * and adds further FUSE-mounted paths found in /proc/mounts. Each path appears once, with flags
 * for read-only mounting and for being internal rather than removable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Evtelio
{
	public class StorageUtils 
	{
		public class StorageInfo
		{
			public String path;
			public Boolean readOnly;
			public Boolean isInternal;

			public StorageInfo (String path, Boolean readOnly, Boolean isInternal)
			{
				this.path = path;
				this.readOnly = readOnly;
				this.isInternal = isInternal;
			}
		}

		public static List<StorageInfo> GetStorageList ()
		{
			List<StorageInfo> storageList = new List<StorageInfo> ();

			List<String> recognized = new List<String> ();


			// first get the "external storage"
			String primaryPath = Android.OS.Environment.ExternalStorageDirectory.Path;
			Boolean primaryRemovable = Android.OS.Environment.IsExternalStorageRemovable;
			String primaryState = Android.OS.Environment.ExternalStorageState;
			// The primary storage is listed only when it is mounted, whether writable or
			// read-only. It counts as internal when it is not removable.
			Boolean primaryAvailable = primaryState == Android.OS.Environment.MediaMounted || primaryState == Android.OS.Environment.MediaMountedReadOnly;
			Boolean primaryReadOnly = primaryState == Android.OS.Environment.MediaMountedReadOnly;

			// add primary first
			if (primaryAvailable) {
				storageList.Add (new StorageInfo (primaryPath, primaryReadOnly, !primaryRemovable));
				recognized.Add (primaryPath);
			}


			// now parse /proc/mounts for others
			try {
				using (System.IO.StreamReader sr = new System.IO.StreamReader("/proc/mounts"))
				{
					String line;
					while ((line = sr.ReadLine()) != null)
					{
						// Fields are separated by spaces: index 1 is the mount point, 2 the
						// filesystem type and 3 the comma-separated options. A line with fewer
						// fields throws, which ends parsing but keeps the entries found so far.
						String[] split = line.Split(' ');
						if (split[1].Contains("/storage") && (split[1].Contains("emulated") || split[1].Contains("sdcard")) && !split[1].Contains ("legacy")) {
							// For "/dev/fuse /storage/emulated/0 fuse rw,nosuid 0 0", this adds
							// /storage/emulated/0 as writable and internal, unless the primary
							// path already added it.
							if (split[2] == "fuse"  && !recognized.Contains(split[1])) {
								// read only flag
								Boolean ro = Array.IndexOf ((split[3]).Split(','), "ro") >= 0;

								// add it
								Boolean emu = split[1].Contains ("emulated");
								storageList.Add (new StorageInfo (split[1], ro, emu));
								recognized.Add (split[1]);
							}
						}
					}
				}
			} catch {
			}

			return storageList;
			}
		}


}
