// Part of the Android stand-in (stubs/Android): java.io.File, java.util (Locale, Semaphore, zip) and java.nio buffers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Java.IO
{
	/// <summary>A file path; the checks hand on to System.IO.</summary>
	public class File : Java.Lang.Object
	{
		public File (string path)
		{
			Path = path.Length > 1 ? path.TrimEnd ('/') : path;
		}

		public File (string parent, string child) : this (System.IO.Path.Join (parent, child))
		{
		}

		public File (File parent, string child) : this (parent.Path, child)
		{
		}

		public string Path { get; }

		public bool Exists ()
		{
			return System.IO.File.Exists (Path) || Directory.Exists (Path);
		}

		public bool Mkdirs ()
		{
			if (Exists ())
				return false;
			try {
				Directory.CreateDirectory (Path);
				return true;
			} catch (IOException) {
				return false;
			} catch (UnauthorizedAccessException) {
				return false;
			}
		}

		public override string ToString ()
		{
			return Path;
		}
	}
}

namespace Java.Util
{
	public class Locale : Java.Lang.Object
	{
		private readonly CultureInfo culture;

		private Locale (CultureInfo culture)
		{
			this.culture = culture;
		}

		public static Locale Default
		{
			get { return new Locale (CultureInfo.CurrentCulture); }
		}

		/// <summary>Two-letter language code; "en" for the invariant culture.</summary>
		public string Language
		{
			get
			{
				string l = culture.TwoLetterISOLanguageName;
				return l == "iv" ? "en" : l;
			}
		}
	}
}

namespace Java.Util.Concurrent
{
	/// <summary>A counting semaphore; Release may raise the count above the initial permits.</summary>
	public class Semaphore : Java.Lang.Object
	{
		private readonly System.Threading.SemaphoreSlim semaphore;

		public Semaphore (int permits)
		{
			semaphore = new System.Threading.SemaphoreSlim (permits, int.MaxValue);
		}

		public virtual void Acquire ()
		{
			semaphore.Wait ();
		}

		public virtual void Release ()
		{
			semaphore.Release ();
		}
	}
}

namespace Java.Util.Zip
{
	public class ZipEntry : Java.Lang.Object
	{
		internal ZipEntry (string name, long size)
		{
			Name = name;
			Size = size;
		}

		public string Name { get; }

		public long Size { get; }
	}

	/// <summary>Reads the entries of a zip stream one after another (System.IO.Compression underneath).</summary>
	public class ZipInputStream : Java.Lang.Object
	{
		private readonly ZipArchive archive;
		private readonly IEnumerator<ZipArchiveEntry> entries;
		private Stream current;

		public ZipInputStream (Stream stream)
		{
			archive = new ZipArchive (stream, ZipArchiveMode.Read);
			entries = archive.Entries.GetEnumerator ();
		}

		/// <summary>Moves to the next entry, or null after the last.</summary>
		public ZipEntry NextEntry
		{
			get
			{
				current?.Dispose ();
				current = null;
				if (!entries.MoveNext ())
					return null;
				current = entries.Current.Open ();
				return new ZipEntry (entries.Current.FullName, entries.Current.Length);
			}
		}

		/// <summary>The next byte of the current entry, or -1 at its end.</summary>
		public int Read ()
		{
			return current == null ? -1 : current.ReadByte ();
		}

		public void Close ()
		{
			current?.Dispose ();
			current = null;
			archive.Dispose ();
		}
	}
}

namespace Java.Nio
{
	public abstract class Buffer : Java.Lang.Object
	{
		internal IntPtr address;
		internal int position;

		public Buffer Position (int newPosition)
		{
			position = newPosition;
			return this;
		}

		public IntPtr GetDirectBufferAddress ()
		{
			return address;
		}
	}

	public abstract class ByteBuffer : Buffer
	{
		/// <summary>A buffer over zeroed native memory of the given size, freed when collected or disposed.</summary>
		public static ByteBuffer AllocateDirect (int capacity)
		{
			return new DirectByteBuffer (capacity);
		}

		public ByteBuffer Order (ByteOrder order)
		{
			return this;
		}
	}

	internal sealed class DirectByteBuffer : ByteBuffer
	{
		internal readonly int Capacity;

		internal DirectByteBuffer (int capacity)
		{
			Capacity = capacity;
			unsafe {
				address = (IntPtr)NativeMemory.AllocZeroed ((nuint)Math.Max (capacity, 1));
			}
			GC.AddMemoryPressure (Math.Max (capacity, 1));
		}

		~DirectByteBuffer ()
		{
			Dispose (false);
		}

		protected override void Dispose (bool disposing)
		{
			if (address == IntPtr.Zero)
				return;
			unsafe {
				NativeMemory.Free ((void*)address);
			}
			address = IntPtr.Zero;
			GC.RemoveMemoryPressure (Math.Max (Capacity, 1));
		}
	}

	public sealed class ByteOrder : Java.Lang.Object
	{
		private static readonly ByteOrder native = new ByteOrder ();

		private ByteOrder ()
		{
		}

		public static ByteOrder NativeOrder ()
		{
			return native;
		}
	}
}
