/*
 * Holds one list row, which is a local file, a cloud or archive entry, or the Up row; as a Java
 * object it can be stored in a view's Tag.
 */
using System;
using System.IO;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Util;
using Java.Lang;
using Dropbox.CoreApi.Android;

namespace Evtelio
{
	public class FilesItem : Java.Lang.Object
	{
		public enum ItemType
		{
			Local, Dropbox, Up
		}
		
		public bool IsDirectory;
		public string Path;
		public long Size;
		public FilesAdapter.MetaData MetaData;
		public ItemType Type;

		public string Name
		{
			// An Up row always shows ..; other rows show the last path segment, so /a/b.pat gives
			// b.pat.
			get
			{
				if (Type == ItemType.Up) return "..";
				else return System.IO.Path.GetFileName(Path);
			}
		}

		public FilesItem(string path = "", ItemType type = ItemType.Local, bool isDirectory = false)
		{
			Path = path;
			Type = type;
			IsDirectory = isDirectory;
		}
	}
}
