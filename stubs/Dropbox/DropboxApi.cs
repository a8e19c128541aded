// Stand-in for the Dropbox Core API (stubs/Dropbox): the API object. A local folder, named by the environment
// variable EVTELIO_DROPBOX_DIR, stands for the account; Dropbox paths ("/", "/a/b.xsd") are paths inside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dropbox.CoreApi.Android.Session;

namespace Dropbox.CoreApi.Android
{
	public class DropboxApi
	{
		public ISession Session { get; }

		public DropboxApi(ISession session)
		{
			Session = session;
		}

		/// <summary>The folder that stands for the account, or null when none is set.</summary>
		internal static string AccountDirectory
		{
			get { return System.Environment.GetEnvironmentVariable("EVTELIO_DROPBOX_DIR"); }
		}

		/// <summary>Copies the bytes of the file at path into output.</summary>
		public DropboxFileInfo GetFile(string path, string rev, Stream output, object listener)
		{
			using (var input = File.OpenRead(LocalPath(path)))
				input.CopyTo(output);
			return new DropboxFileInfo();
		}

		/// <summary>The entry at path; a folder's entry holds its children in Contents.</summary>
		public Entry Metadata(string path, int fileLimit, string hash, bool list, string rev)
		{
			string local = LocalPath(path);
			if (!Directory.Exists(local))
				return new Entry(path, new FileInfo(local).Length, false, null);
			string parent = path.TrimEnd('/');
			var contents = new DirectoryInfo(local).GetFileSystemInfos().OrderBy(i => i.Name, StringComparer.Ordinal)
				.Select(i => new Entry(parent + "/" + i.Name, i is FileInfo f ? f.Length : 0, i is DirectoryInfo, null)).ToList();
			return new Entry(path, 0, true, contents);
		}

		/// <summary>The local path of a Dropbox path; a path the account lacks fails as the service's 404 does.</summary>
		private string LocalPath(string path)
		{
			string local = Path.Combine(AccountDirectory ?? "", path.TrimStart('/'));
			if (AccountDirectory == null || (!File.Exists(local) && !Directory.Exists(local)))
				throw new IOException("404 Not Found: " + path);
			return local;
		}

		public class DropboxFileInfo
		{
		}

		public class Entry
		{
			public long Bytes { get; }
			public IList<Entry> Contents { get; }
			public bool IsDir { get; }
			public string Path { get; }

			internal Entry(string path, long bytes, bool isDir, IList<Entry> contents)
			{
				Path = path;
				Bytes = bytes;
				IsDir = isDir;
				Contents = contents;
			}
		}
	}
}
