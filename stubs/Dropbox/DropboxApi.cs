// Stand-in for the Dropbox Core API (stubs/Dropbox): the API object; with no account linked it is never asked for files.
using System;
using System.Collections.Generic;
using System.IO;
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

		public DropboxFileInfo GetFile(string path, string rev, Stream output, object listener)
		{
			throw new NotSupportedException("No Dropbox account in the stand-in.");
		}

		public Entry Metadata(string path, int fileLimit, string hash, bool list, string rev)
		{
			throw new NotSupportedException("No Dropbox account in the stand-in.");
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
		}
	}
}
