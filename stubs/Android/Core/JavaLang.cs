// Part of the Android stand-in (stubs/Android): java.lang (Object with boxing, Number, Integer, Thread, System).
using System;
using System.Globalization;

namespace Java.Lang
{
	/// <summary>
	/// Base of every Java object. A boxed string or number keeps its value, so the conversions
	/// round-trip and two boxes of equal values are Equal.
	/// </summary>
	public partial class Object : Android.Runtime.IJavaObject, IDisposable
	{
		internal object value;

		public Object ()
		{
		}

		internal Object (object value)
		{
			this.value = value;
		}

		/// <summary>
		/// Always zero in this stub, whereas Xamarin.Android gives the JNI reference of the
		/// object's Java peer.
		/// </summary>
		public IntPtr Handle
		{
			get { return IntPtr.Zero; }
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
		}

		public override string ToString ()
		{
			return value != null ? Convert.ToString (value, CultureInfo.InvariantCulture) : base.ToString ();
		}

		public override bool Equals (object obj)
		{
			if (value == null)
				return base.Equals (obj);
			return obj is Object o && value.Equals (o.value);
		}

		public override int GetHashCode ()
		{
			return value != null ? value.GetHashCode () : base.GetHashCode ();
		}

		public static implicit operator Object (string value) => value == null ? null : new Object (value);
		public static implicit operator Object (int value) => new Integer (value);
		/// <summary>
		/// Long, float, double and bool box into a plain Object here, not into Java.Lang.Long,
		/// Float, Double or Boolean as in Xamarin.Android.
		/// </summary>
		public static implicit operator Object (long value) => new Object (value);
		public static implicit operator Object (float value) => new Object (value);
		public static implicit operator Object (double value) => new Object (value);
		public static implicit operator Object (bool value) => new Object (value);

		public static explicit operator string (Object value) => value == null ? null : (string)value.value;
		public static explicit operator int (Object value) => Convert.ToInt32 (Unbox (value), CultureInfo.InvariantCulture);
		public static explicit operator long (Object value) => Convert.ToInt64 (Unbox (value), CultureInfo.InvariantCulture);
		public static explicit operator float (Object value) => Convert.ToSingle (Unbox (value), CultureInfo.InvariantCulture);
		public static explicit operator double (Object value) => Convert.ToDouble (Unbox (value), CultureInfo.InvariantCulture);
		public static explicit operator bool (Object value) => (bool)Unbox (value);

		private static object Unbox (Object o)
		{
			if (o == null)
				throw new NullReferenceException ();
			if (o.value == null)
				throw new InvalidCastException (o.GetType ().FullName + " holds no value");
			return o.value;
		}
	}

	public abstract class Number : Object
	{
		protected Number ()
		{
		}

		internal Number (object value) : base (value)
		{
		}
	}

	public sealed class Integer : Number
	{
		public Integer (int value) : base (value)
		{
		}
	}

	/// <summary>A Java thread: Start runs Run on a new background thread, once (a second Start throws, as Java's does).</summary>
	public class Thread : Object
	{
		System.Threading.Thread thread;

		public bool IsAlive
		{
			get { return thread != null && thread.IsAlive; }
		}

		public virtual void Run ()
		{
		}

		public virtual void Start ()
		{
			if (thread != null) throw new InvalidOperationException ("Thread already started");
			// This is a background thread, so unlike a default non-daemon Java thread it does not
			// keep the process alive.
			thread = new System.Threading.Thread (Run) { IsBackground = true, Name = GetType ().Name };
			thread.Start ();
		}

		public static void Sleep (long millis)
		{
			System.Threading.Thread.Sleep (TimeSpan.FromMilliseconds (millis));
		}
	}

	public static class JavaSystem
	{
		private static readonly long startMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds ();
		private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew ();

		/// <summary>Milliseconds since 1970, advancing monotonically from the first call.</summary>
		public static long CurrentTimeMillis ()
		{
			return startMillis + clock.ElapsedMilliseconds;
		}
	}
}
