// Part of the Android stand-in (stubs/Android): the host's UI looper and its folders and resource map.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Android.StandIn
{
	/// <summary>
	/// The UI thread: one background thread running a queue of actions, each due at a time.
	/// </summary>
	public static class UiThread
	{
		private static readonly object gate = new object ();
		private static readonly PriorityQueue<Action, (long, long)> queue = new PriorityQueue<Action, (long, long)> ();
		private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew ();
		private static readonly System.Threading.Thread thread;
		private static long sequence;
		private static bool busy;

		/// <summary>The last exception thrown by a queued action (printed, not rethrown on the loop).</summary>
		public static Exception LastError { get; set; }

		static UiThread ()
		{
			thread = new System.Threading.Thread (Loop) { IsBackground = true, Name = "UI" };
			thread.Start ();
		}

		public static bool IsCurrent
		{
			get { return System.Threading.Thread.CurrentThread == thread; }
		}

		public static void Post (Action a)
		{
			PostDelayed (a, 0);
		}

		public static void PostDelayed (Action a, long delayMillis)
		{
			lock (gate) {
				queue.Enqueue (a, (clock.ElapsedMilliseconds + Math.Max (0, delayMillis), sequence++));
				System.Threading.Monitor.PulseAll (gate);
			}
		}

		/// <summary>
		/// Runs a on the UI thread and waits until it and every action queued meanwhile and due has
		/// run; inline when already on the UI thread. An exception of a is rethrown here.
		/// </summary>
		public static void Run (Action a)
		{
			if (IsCurrent) {
				a ();
				return;
			}
			Exception error = null;
			bool done = false;
			Post (() => {
				try {
					a ();
				} catch (Exception e) {
					error = e;
					LastError = e;
				} finally {
					lock (gate) {
						done = true;
						System.Threading.Monitor.PulseAll (gate);
					}
				}
			});
			lock (gate) {
				while (!done)
					System.Threading.Monitor.Wait (gate);
			}
			WaitIdle ();
			if (error != null)
				ExceptionDispatchInfo.Capture (error).Throw ();
		}

		/// <summary>Returns and forgets the last exception of a queued action.</summary>
		public static Exception TakeError ()
		{
			lock (gate) {
				Exception e = LastError;
				LastError = null;
				return e;
			}
		}

		/// <summary>Drops every queued action (the host's Quit: nothing of the old app runs on).</summary>
		internal static void Clear ()
		{
			lock (gate)
				queue.Clear ();
		}

		/// <summary>Waits (at most maxMillis) until no action is running or due; false when the time ran out first.</summary>
		public static bool WaitIdle (int maxMillis = 5000)
		{
			if (IsCurrent)
				return true;
			long end = clock.ElapsedMilliseconds + maxMillis;
			lock (gate) {
				while (busy || (queue.TryPeek (out _, out var key) && key.Item1 <= clock.ElapsedMilliseconds)) {
					long left = end - clock.ElapsedMilliseconds;
					if (left <= 0)
						return false;
					System.Threading.Monitor.Wait (gate, (int)Math.Min (left, 50));
				}
			}
			return true;
		}

		private static void Loop ()
		{
			while (true) {
				Action a;
				lock (gate) {
					while (true) {
						if (queue.TryPeek (out a, out var key)) {
							long wait = key.Item1 - clock.ElapsedMilliseconds;
							if (wait <= 0)
								break;
							System.Threading.Monitor.Wait (gate, (int)Math.Min (wait, int.MaxValue));
						} else
							System.Threading.Monitor.Wait (gate);
					}
					queue.Dequeue ();
					busy = true;
				}
				try {
					a ();
				} catch (Exception e) {
					LastError = e;
					Console.Error.WriteLine ("UI thread: " + e);
				}
				lock (gate) {
					busy = false;
					System.Threading.Monitor.PulseAll (gate);
				}
			}
		}
	}

	/// <summary>
	/// The folders the stand-in reads and writes, and the map between resource ids and names.
	/// </summary>
	public static class Host
	{
		private static string appDirectory;
		private static string dataDirectory;
		private static Type resourceClass;
		private static Dictionary<int, string> names;
		private static Dictionary<string, int> ids;

		static Host ()
		{
			System.Text.Encoding.RegisterProvider (System.Text.CodePagesEncodingProvider.Instance);
		}

		/// <summary>Runs the static constructor as soon as the stand-in is loaded, before the app reads files.</summary>
#pragma warning disable CA2255
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Touch ()
		{
			System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor (typeof (Host).TypeHandle);
		}
#pragma warning restore CA2255

		/// <summary>Where the app's Assets/ and Resources/ lie (default: the build output).</summary>
		public static string AppDirectory
		{
			get { return appDirectory ?? AppContext.BaseDirectory; }
			set { appDirectory = value; }
		}

		/// <summary>Holds files/, cache/, shared_prefs/ and sdcard/ (default: ./appdata).</summary>
		public static string DataDirectory
		{
			get { return dataDirectory ?? Path.Combine (System.Environment.CurrentDirectory, "appdata"); }
			set { dataDirectory = value; }
		}

		/// <summary>The app's generated Resource class (default: found among the loaded assemblies).</summary>
		public static Type ResourceClass
		{
			get
			{
				if (resourceClass == null)
					resourceClass = AppDomain.CurrentDomain.GetAssemblies ()
						.Where (a => !a.IsDynamic)
						.SelectMany (a => { try { return a.GetExportedTypes (); } catch { return Type.EmptyTypes; } })
						.FirstOrDefault (t => t.Name == "Resource" && t.IsClass && !(t.Namespace ?? "").StartsWith ("Android")
							&& t.GetNestedType ("String") != null);
				return resourceClass;
			}
			set
			{
				lock (typeof (Host)) {
					resourceClass = value;
					names = null;
					ids = null;
				}
			}
		}

		/// <summary>"kind/name" for a resource id (e.g. "layout/MainView"), or null.</summary>
		public static string ResourceName (int id)
		{
			Load ();
			return names != null && names.TryGetValue (id, out var name) ? name : null;
		}

		/// <summary>The id of a resource by kind ("id", "layout", "string", "attr"...) and name; 0 when absent.</summary>
		public static int ResourceId (string kind, string name)
		{
			Load ();
			return ids != null && ids.TryGetValue (kind + "/" + name, out var id) ? id : 0;
		}

		/// <summary>The data folder's subfolder, created on demand.</summary>
		internal static string Folder (string dataDirectory, string name)
		{
			return Directory.CreateDirectory (Path.Combine (dataDirectory, name)).FullName;
		}

		private static void Load ()
		{
			lock (typeof (Host)) {
				if (names != null || ResourceClass == null)
					return;
				var newNames = new Dictionary<int, string> ();
				var newIds = new Dictionary<string, int> ();
				foreach (Type nested in ResourceClass.GetNestedTypes (BindingFlags.Public | BindingFlags.NonPublic)) {
					if (nested.Name == "Styleable")
						continue;
					string kind = nested.Name == "Attribute" ? "attr" : nested.Name.ToLowerInvariant ();
					foreach (FieldInfo f in nested.GetFields (BindingFlags.Public | BindingFlags.Static)) {
						if (!f.IsLiteral || f.FieldType != typeof (int))
							continue;
						int id = (int)f.GetRawConstantValue ();
						string key = kind + "/" + f.Name;
						newNames.TryAdd (id, key);
						newIds.TryAdd (key, id);
					}
				}
				ids = newIds;
				names = newNames;
			}
		}
	}
}
