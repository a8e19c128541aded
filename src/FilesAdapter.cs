/*
 * Backs a list of pattern files that is filled either from the Patterns folder on each storage or
 * from a cloud folder, where folders and zip archives can be browsed. Setting Mode resets Cancel,
 * deletes any open archive copy and rebuilds the list. In local mode, rows appear at once, then
 * one background task reads pattern metadata and a second task renders missing previews behind it.
 * Both tasks stop on Cancel or on a mode change. Taps either raise ItemSelect for a local file or
 * download, open or extract cloud and archive items, and then select the resulting local file.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Net;
using Java.IO;
using Java.Lang;
using Java.Util;
using Java.Util.Concurrent;

using Dropbox.CoreApi.Android;

namespace Evtelio
{
	public class FilesAdapter : BaseAdapter<FilesItem>
	{
		public Activity Activity;
		public List<FilesItem> Items;
		
		/// <summary>
		/// Guards Items between the UI thread and the background tasks, which read the list one
		/// index at a time.
		/// </summary>
		Semaphore itemsSem;
		/// <summary>
		/// modeSem and cancelSem put every read and write of mode and cancel behind a lock, because
		/// the background tasks poll both to decide when to stop.
		/// </summary>
		Semaphore modeSem;
		Semaphore cancelSem;

		bool cancel;
		
		/// <summary>
		/// Shared by every adapter and kept across listings, keyed by the pattern's internal file
		/// prefix, so a file that was already read shows its details at once next time. Access is
		/// under a lock because the background tasks write to it.
		/// </summary>
		public static Dictionary<string, MetaData> MetaDataCache = new Dictionary<string, MetaData>();
		
		public class MetaData
		{
			public CSPattern Pattern;
			/// <summary>
			/// Stays empty until a cached preview image is known for the pattern.
			/// </summary>
			public string ThumbnailPath = "";
		}
		
		public enum FilesMode
		{
			Local, Dropbox
		}
		
		public delegate void ItemSelectDelegate(FilesItem item);
		public event ItemSelectDelegate ItemSelect;
		
		public delegate void LoadingStartDelegate(int messageId);
		public event LoadingStartDelegate LoadingStart;
		public event EventHandler LoadingComplete;
		
		FilesMode mode;
		
		public bool Cancel
		{
			get
			{	
				cancelSem.Acquire();
				bool val = cancel;
				cancelSem.Release();
				return val;
			}
			set
			{
				cancelSem.Acquire();
				cancel = value;
				cancelSem.Release();
			}
		}
		
		public FilesMode Mode
		{
			get
			{	
				modeSem.Acquire();
				FilesMode val = mode;
				modeSem.Release();
				return val;
			}
			set
			{
				// Cancel is cleared first so that tasks started by the new listing are not stopped
				// at once; tasks of an earlier local listing stop when they see a mode other than
				// Local.
				Cancel = false;
				
				// Changing the mode closes an open archive by deleting its local copy; a failed
				// delete is ignored.
				if (zipRealPath != "")
				try { System.IO.File.Delete(zipRealPath); } catch { }
				zipRealPath = "";
				
				modeSem.Acquire();
				mode = value;
				modeSem.Release();
				
				// The checks go through the Mode property, so the value is read under modeSem, the
				// same way the tasks read it.
				if (Mode == FilesMode.Local)
				{
					InitLocalMode(false);
				}
				
				if (Mode == FilesMode.Dropbox)
				{
					DropboxLoadFileList("/");
				}
			}
		}

		/// <summary>
		/// Holds the current cloud folder, or the cloud path of the archive while one is open;
		/// InitLocalMode empties it.
		/// </summary>
		string path = "";
		/// <summary>
		/// Captured from the parent in GetView so that ResetScroll has a list to scroll.
		/// </summary>
		ListView listView;
		/// <summary>
		/// Path of the cache-directory copy of the open archive; an empty value means no archive is
		/// open.
		/// </summary>
		string zipRealPath = "";

		
		public FilesAdapter(Activity activity)
		{
			Activity = activity;
			Items = new List<FilesItem>();
			itemsSem = new Semaphore(1);
			modeSem = new Semaphore(1);
			cancelSem = new Semaphore(1);
		}

		/// <summary>
		/// Returns true when the back press moved one cloud folder up, so the caller should not
		/// handle it further. Example: path /a/b gives /a, and path /a has its last slash at index
		/// 0, so it gives /.
		/// </summary>
		public bool OnBack()
		{
			if (Mode == FilesMode.Dropbox)
			{
				if (path != "/")
				{
					var path = this.path.LastIndexOf("/") == 0 ? "/" :
						this.path.Substring(0, this.path.LastIndexOf("/"));
					DropboxLoadFileList(path);
					return true;
				}
			}
			
			return false;
		}
		
		void ItemViewClick(object sender, EventArgs e)
		{
			// The Tag set in GetView gives the tapped item; the checks below are separate ifs
			// chosen by item type, directory flag and whether an archive is open.
			var item = (FilesItem)((View)sender).Tag;
			
			if (item.Type == FilesItem.ItemType.Local)
			{
				if (ItemSelect != null) ItemSelect(item);
			}
			
			if (item.IsDirectory && item.Type == FilesItem.ItemType.Dropbox)
			{
				DropboxLoadFileList(item.Path);
			}
			
			if (item.Type == FilesItem.ItemType.Up)
			{
				// Inside an archive, path is the archive's own cloud path, so /a/p.zip leads back
				// to /a, and the new listing deletes the archive copy. In local mode an Up tap
				// does nothing.
				var path = this.path.LastIndexOf("/") == 0 ? "/" :
					this.path.Substring(0, this.path.LastIndexOf("/"));
					
				if (mode == FilesMode.Dropbox)
				{
					DropboxLoadFileList(path);
				}
			}
			
			// While an archive is open, the cloud-typed items are entries inside it, and Path is
			// the entry name that is matched against the archive.
			if (item.Type == FilesItem.ItemType.Dropbox && zipRealPath != "")
			{
				// Extraction needs a writable Patterns folder; without one, localPath stays empty
				// and the tap is ignored.
				string localPath = "";
				var path = GetWritePath();
				if (path != "") localPath = path + "/" + item.Name;
				
				if (localPath != "")
				{
				
				if (LoadingStart != null) LoadingStart(Resource.String.fileloading);
				
				// Runs off the UI thread. It rescans the archive from the start and copies the
				// first entry whose name equals item.Path.
				Task.Factory.StartNew(() =>
				{
					var zip = new Java.Util.Zip.ZipInputStream(new FileStream(zipRealPath, FileMode.Open, FileAccess.Read));
					try
					{
						Java.Util.Zip.ZipEntry entry = null;
						while ((entry = zip.NextEntry) != null)
						{
							if (entry.Name == item.Path)
							{
								using (var localFile = new FileStream(localPath, FileMode.Create, FileAccess.Write))
								{
									// Read returns bytes of the current entry only and -1 at its
									// end, so the loop copies exactly one entry.
									int c = zip.Read();

									while (c != -1)
									{
										localFile.WriteByte((byte)c);
										c = zip.Read();
									}

									localFile.Close();
								}
								break;
							}
						}
					}
					catch { } // a broken entry or a failed write still ends the loading below
					
					zip.Close();
					
					// Completion and selection are raised on the UI thread. The broadcast asks the
					// media scanner to register the new file, and the file then opens as a local
					// item.
					Activity.RunOnUiThread(() => {
						if (LoadingComplete != null) LoadingComplete(this, new EventArgs());
						MainActivity.CurrentInstance.SendBroadcast(new Intent(
							Intent.ActionMediaScannerScanFile,
							Android.Net.Uri.Parse("file://" + localPath)));
						if (ItemSelect != null) ItemSelect(new FilesItem(localPath, FilesItem.ItemType.Local));
					});
				
				});
				}
			}
			
			if (!item.IsDirectory && item.Type == FilesItem.ItemType.Dropbox && zipRealPath == "")
			{
				// Captures the letters after the last dot, so Roses.PAT gives PAT and then pat.
				// Only files ending in .xsd, .pat or .zip are listed, so the group always has a
				// capture.
				var re = new Regex(@".*\.([A-Za-z]+)$", RegexOptions.IgnoreCase);
				var m = re.Match(item.Name);
				var zip = (m.Groups[1].Captures[0].Value.ToLower() == "zip");
					
				string localPath = "";
				// An archive goes to the cache directory as a temporary copy, which is deleted
				// when the listing or the mode changes; any other file goes to the Patterns
				// folder.
				var path = zip ? Activity.CacheDir.Path : GetWritePath();
				if (path != "") localPath = path + "/" + item.Name;
				
				if (localPath != "")
				{
					if (LoadingStart != null) LoadingStart(Resource.String.filedownloading);
					
					DBWrapper.DownloadFile(item.Path, localPath, () =>
					{
						if (LoadingComplete != null) LoadingComplete(this, new EventArgs());
						
						// An archive is not opened as a pattern. Its .xsd and .pat entries replace
						// the list under an Up row, and path takes the archive's cloud path so
						// that Up returns to its folder.
						if (zip)
						{
							this.zipRealPath = localPath;
							this.path = item.Path;
						
							Items.Clear();
							Items.Add(new FilesItem("", FilesItem.ItemType.Up));
							
							re = new Regex(@"\.(xsd|pat)$", RegexOptions.IgnoreCase);
							
							// A damaged archive leaves the list with whatever entries were read
							// before the error.
							try
							{
							var zipStream = new Java.Util.Zip.ZipInputStream(new FileStream(localPath, FileMode.Open, FileAccess.Read));
							Java.Util.Zip.ZipEntry entry = null;
							while ((entry = zipStream.NextEntry) != null)
							{
								m = re.Match(entry.Name);
								// Entries are typed as cloud items so that a tap extracts them;
								// Path holds the entry's name within the archive.
								if (m.Success) Items.Add(new FilesItem(entry.Name, FilesItem.ItemType.Dropbox) { Size = entry.Size });
							}
							zipStream.Close();
							} catch {};
							
							NotifyDataSetChanged();
							ResetScroll();
							return;
						}
						
						MainActivity.CurrentInstance.SendBroadcast(new Intent(
							Intent.ActionMediaScannerScanFile,
							Android.Net.Uri.Parse("file://" + localPath)));
						if (ItemSelect != null) ItemSelect(new FilesItem(localPath, FilesItem.ItemType.Local));
					});
				}
			}
		}

		
		/// <summary>
		/// The file is deleted before its row, so if the delete throws, the row stays.
		/// </summary>
		void DeleteLocalItem(FilesItem item)
		{
			System.IO.File.Delete(item.Path);
			
			var idx = Items.IndexOf(item);
			if (idx >= 0) Items.RemoveAt(idx);
			
			NotifyDataSetChanged();
		}
		
		/// <summary>
		/// Asks for confirmation in a dialog; only its delete button removes the file and the row.
		/// </summary>
		void ItemDeleteClick(CSGlyphButton button)
		{
			var item = (FilesItem)button.Tag;

			Dialog deleteDialog = new Dialog(this.Activity);
			deleteDialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
			deleteDialog.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
			deleteDialog.SetContentView(Resource.Layout.DeleteDialog);
			deleteDialog.Show();
	
			var delete = deleteDialog.FindViewById<CSButton>(Resource.Id.deleteButton);
			delete.Click += (sender, e) =>
			{
				DeleteLocalItem(item);
				deleteDialog.Dismiss();
			};
			
			var cancel = deleteDialog.FindViewById<CSButton>(Resource.Id.cancelButton);
			cancel.Click += (sender, e) =>
			{
				deleteDialog.Dismiss();
			};
		}
		
		/// <summary>
		/// Returns the Patterns folder of the last writable storage that has one, unless an
		/// internal storage has one, which wins and ends the search. The result is empty when no
		/// writable storage has the folder, and callers then skip writing.
		/// </summary>
		public static string GetWritePath()
		{
			var selected = "";
			var storages = StorageUtils.GetStorageList();
			for (int i = 0; i < storages.Count; i++)
			{
				var storage = storages[i];
				if (storage.readOnly) continue;
				Java.IO.File fpath = new Java.IO.File(storage.path);
				
				var file = new Java.IO.File(fpath, "Patterns");
				if (file.Exists())
				{
					selected = file.Path;
					if (storage.isInternal) break;
				}
			}
			
			return selected;
		}
		
		/// <summary>
		/// Deletes any open archive copy first, because a new folder listing leaves the archive
		/// view.
		/// </summary>
		void DropboxLoadFileList(string path = "/")
		{
			if (zipRealPath != "")
			{
				try { System.IO.File.Delete(zipRealPath); } catch { }
			}
			zipRealPath = "";
		
			this.path = path;

			if (LoadingStart != null) LoadingStart(Resource.String.dbloading);
			
			var re = new Regex(@"\.(xsd|pat|zip)$", RegexOptions.IgnoreCase);
			
			// The callback rebuilds Items under itemsSem: an Up row unless at the root, then every
			// directory and every file ending in .xsd, .pat or .zip, with its size.
			DBWrapper.GetFileList(path, 
				(metadata) =>
			{
				if (LoadingComplete != null) LoadingComplete(this, new EventArgs());
				
				itemsSem.Acquire();
				Items.Clear();
				
				if (path != "/") Items.Add(new FilesItem("", FilesItem.ItemType.Up));
				
				foreach (DropboxApi.Entry entry in metadata.Contents)
				{
					if (entry.IsDir || re.Match(entry.Path).Success)
					{
						Items.Add(new FilesItem(entry.Path, FilesItem.ItemType.Dropbox, entry.IsDir) {Size = entry.Bytes });
					}
				}
				itemsSem.Release();
				NotifyDataSetChanged();
				ResetScroll();
			});
		}

		/// <summary>
		/// Scrolls back to the first row after a new listing; does nothing before GetView has
		/// captured the list.
		/// </summary>
		void ResetScroll()
		{
			try { if (listView != null && Count > 0) listView.SetSelection(0); } catch { }
		}
		
		/// <summary>
		/// Rebuilds the local list without scrolling to the top, so the user keeps their position.
		/// </summary>
		public void Reload()
		{
			Cancel = false;
			InitLocalMode(true);
		}
		
		/// <summary>
		/// Lists .xsd and .pat files from the Patterns folder of every storage and creates the
		/// folder where it is missing. Rows appear at once with any cached metadata, and two
		/// background tasks fill in the rest.
		/// </summary>
		void InitLocalMode(bool reload = false)
		{
			path = "";
		
			var storages = StorageUtils.GetStorageList();
			Regex re = new Regex(@"\.(xsd|pat)$", RegexOptions.IgnoreCase);
			
			itemsSem.Acquire();
			Items.Clear();
			itemsSem.Release();
				
			for (int i = 0; i < storages.Count; i++)
			{
				var storage = storages[i];
				
				var file = new Java.IO.File(storage.path, "Patterns");
				if (!file.Exists())
				{
                    try
                    {
                        file.Mkdirs();

                        // The Android media scanner ignores empty folders, soooo put a readme.txt into the folders to trick it...
                        using (var f = new StreamWriter(file.Path + "/README.TXT"))
                        {
                            f.WriteLine("This folder was created automatically. Put your XSD and PAT files into this folder and they will appear in Crossy.");
                            f.Close();
                        }
                        MainActivity.CurrentInstance.SendBroadcast(new Intent(
                            Intent.ActionMediaScannerScanFile,
                            Android.Net.Uri.Parse("file://" + file.Path + "/README.TXT")));
                    }
                    catch { continue;} // folder creation fails, storage device probably has issues
				}
				
				// Takes files only, not subfolders; the pattern match is on the end of the full
				// path, so a.PAT counts.
				var files = new DirectoryInfo(file.Path).GetFiles();
				
				foreach (var f in files)
				{
					if (re.Match(f.FullName).Success)
					{
						var fileItem = new FilesItem(f.FullName, FilesItem.ItemType.Local);
						
						// A cache hit by prefix lets the row show designer and size without
						// rereading the file.
						var prefix = CSPattern.GetInternalFilePrefix(f.FullName);
						lock (MetaDataCache)
							if (MetaDataCache.ContainsKey(prefix))
							{
								fileItem.MetaData = MetaDataCache[prefix];
							}
						
						itemsSem.Acquire();
						Items.Add(fileItem);
						itemsSem.Release();
					}
				}
			}
			
			NotifyDataSetChanged();
			if (!reload) ResetScroll();
			
			// load patterns in background
			var metaDataTask = Task.Factory.StartNew(() =>
			{
				// Each step reads one item under itemsSem and checks the index again, since
				// another listing may have cleared the list in the meantime; a mode change or
				// Cancel ends the loop.
				for (int i = 0; i < Items.Count; i++)
				{
					if (Mode != FilesMode.Local || Cancel) break;
					
					itemsSem.Acquire();
					var item = i < Items.Count ? Items[i] : null;
					itemsSem.Release();
					if (item == null || Mode != FilesMode.Local || Cancel) break;
					
					if (item.MetaData == null) // haven't loaded this one yet
					{
						var m = new MetaData();
						var reader = new CSFormatReader(item.Path, true); // load metadata from file -- do not render it yet
						if (reader.pattern == null) continue; // no pattern: the row keeps its placeholders
						m.Pattern = reader.pattern;
						
						// If a preview image already sits in the cache directory, its path is
						// stored here and the thumbnail task skips this pattern.
						var imagefile = Activity.CacheDir + "/" + reader.pattern.InternalFilePrefix + ".small.png";
						if (System.IO.File.Exists(imagefile))
						{
							m.ThumbnailPath = imagefile;
						}
					
						// Loaders of an earlier listing may cache the same file at the same time, so
						// the entry is set, not added, under a lock.
						lock (MetaDataCache) MetaDataCache[reader.pattern.InternalFilePrefix] = m;
						item.MetaData = m;
						// notify main thread that we just loaded another one...
						try 
						{ 
							Activity.RunOnUiThread(() => { 
								NotifyDataSetChanged();
							});
						}
						catch { } // callback raised too late, activity is gone
					}
				}
			});
			
			// Renders missing previews in list order, staying behind the metadata task.
			Task.Factory.StartNew(() =>
			{
				for (int i = 0; i < Items.Count; i++)
				{
					if (Mode != FilesMode.Local || Cancel) break;
					
					itemsSem.Acquire();
					var item = i < Items.Count ? Items[i] : null;
					itemsSem.Release();
					if (item == null || Mode != FilesMode.Local) break;
					if (Cancel) break;
					
					// The wait ends when the metadata task is over, also when it stopped before
					// this item or could not read it; such an item gets no thumbnail.
					while (item.MetaData == null && !metaDataTask.IsCompleted) { System.Threading.Thread.Sleep(200); }
					if (item.MetaData == null) continue;
					
					// Only patterns without a known preview are rendered; the path stored
					// afterwards follows the same naming as the cache check in the metadata task.
					if (item.MetaData.ThumbnailPath == "")
					{
						var reader = new CSFormatReader(item.Path, false);
						CSPattern.GenerateCachedPreviews(reader.pattern, Activity);
						item.MetaData.ThumbnailPath = Activity.CacheDir + "/" + reader.pattern.InternalFilePrefix + ".small.png";
						// notify main thread that we just loaded another one...
						try 
						{ 
							Activity.RunOnUiThread(() => { 
								NotifyDataSetChanged();
							});
						}
						catch { } // callback raised too late, activity is gone
					}
				}
			});
		}
		
		public override long GetItemId(int position)
		{
			return position;
		}

		public override FilesItem this[int position]
		{
			get { return Items[position]; }
		}

		public override int Count
		{
			get
			{
				return Items.Count;
			}
		}

		/// <summary>
		/// Local files use a row layout with a delete button, and cloud, archive and Up rows share
		/// the other layout. A recycled view of the other type is dropped and a new one is
		/// inflated. Click handlers are attached only at inflation, so a reused view never carries
		/// them twice, and Tag is set on every call so those handlers act on the current item.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			if (listView == null && parent is ListView) listView = (ListView)parent;
		
			View view = convertView;

			var data = Items[position];
			
			if (view != null)
			{
				if (((FilesItem)view.Tag).Type != data.Type) // wrong type of recycled view
				{
					view.Dispose();
					view = null;
				}
			}

			if (view == null)
			{
				if (data.Type == FilesItem.ItemType.Local)
				{
					view = Activity.LayoutInflater.Inflate(Resource.Layout.FilesLocalItem, parent, false);
					view.FindViewById<CSGlyphButton>(Resource.Id.deleteButton).Click += ItemDeleteClick;
				}
				else
					view = Activity.LayoutInflater.Inflate(Resource.Layout.DataTransferListItem, parent, false);

				view.Click += ItemViewClick;
			}
	
			view.Tag = data;

			if (data.Type == FilesItem.ItemType.Local)
			{
				view.FindViewById<CSGlyphButton>(Resource.Id.deleteButton).Tag = data;
			}

			if (data.Type == FilesItem.ItemType.Up)
			{
				view.FindViewById<CSGlyphButton>(Resource.Id.dataTransferListItemFolder).Visibility = ViewStates.Invisible;
				view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemSize).Visibility = ViewStates.Gone;
				view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemName).Text = "..";
				view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).BaseType = FilesCloudIcon.IconBaseType.Up;
				// Inside an archive, the Up icon takes the archive look.
				view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).FileType = zipRealPath == "" ? FilesCloudIcon.IconFileType.None : FilesCloudIcon.IconFileType.ZIP;
				view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemName).SetTextColor(Color.Argb(255, 46, 98, 204));
			}
			
			var re = new Regex(@".*\.([A-Za-z]+)$", RegexOptions.IgnoreCase);
			
			if (data.Type == FilesItem.ItemType.Dropbox)
			{
				view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemName).Text = data.Name;
				view.FindViewById<CSGlyphButton>(Resource.Id.dataTransferListItemFolder).Visibility = ViewStates.Invisible;
				view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).FileType = FilesCloudIcon.IconFileType.None;
				
				if (data.IsDirectory)
				{
					view.FindViewById<CSGlyphButton>(Resource.Id.dataTransferListItemFolder).Visibility = ViewStates.Visible;
					view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemSize).Visibility = ViewStates.Gone;
					view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemName).SetTextColor(Color.Argb(255, 46, 98, 204));
					view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).BaseType = FilesCloudIcon.IconBaseType.Folder;
				}
				else
				{
					view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemSize).Visibility = ViewStates.Visible;
					view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemSize).Text = 
						Android.Text.Format.Formatter.FormatFileSize(Activity, data.Size);
					view.FindViewById<CSTextView>(Resource.Id.dataTransferListItemName).SetTextColor(Color.Argb(255, 42, 42, 42));
					view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).BaseType = FilesCloudIcon.IconBaseType.File;
				}
				
				// Uses the same extension capture as ItemViewClick to choose the icon's small
				// label or archive look.
				var m = re.Match(data.Name);
				if (m.Success)
				{
					switch (m.Groups[1].Captures[0].Value.ToLower())
					{
						case "xsd":
							view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).FileType = FilesCloudIcon.IconFileType.XSD;
							break;
						case "pat":
							view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).FileType = FilesCloudIcon.IconFileType.PAT;
							break;
						case "zip":
							view.FindViewById<FilesCloudIcon>(Resource.Id.dataTransferListItemIcon).FileType = FilesCloudIcon.IconFileType.ZIP;
							// Archives also show the folder marker, because tapping one opens its
							// entries as a list.
							view.FindViewById<CSGlyphButton>(Resource.Id.dataTransferListItemFolder).Visibility = ViewStates.Visible;
							break;
					}
				}
			}
			
			if (data.Type == FilesItem.ItemType.Local)
			{
				view.FindViewById<CSTextView>(Resource.Id.title).Text = data.Name;
				
				// Without metadata, the row shows placeholders and the preview's spinner; the
				// background tasks call NotifyDataSetChanged as they fill it in.
				if (data.MetaData != null)
				{
					// An empty author is shown as Unknown.
					view.FindViewById<CSTextView>(Resource.Id.designer).Text = 
						(data.MetaData.Pattern.info.author != "" ? data.MetaData.Pattern.info.author : 
						"Unknown");
					view.FindViewById<CSTextView>(Resource.Id.size).Text = data.MetaData.Pattern.Width.ToString() + "x" +
						data.MetaData.Pattern.Height.ToString();
				
					if (data.MetaData.ThumbnailPath != "" && System.IO.File.Exists(data.MetaData.ThumbnailPath))
					{
						// Decodes the thumbnail on every bind; the image view disposes the bitmap
						// it replaces.
						view.FindViewById<CSImageView>(Resource.Id.preview).BMP = BitmapFactory.DecodeFile(data.MetaData.ThumbnailPath);
					}
					else
					{
						view.FindViewById<CSImageView>(Resource.Id.preview).BMP = null;
					}
				}
				else
				{
					view.FindViewById<CSImageView>(Resource.Id.preview).BMP = null;
					view.FindViewById<CSTextView>(Resource.Id.designer).Text = "...";
					view.FindViewById<CSTextView>(Resource.Id.size).Text = "...";
				}
			}
			
			return view;
		}
	}
}
