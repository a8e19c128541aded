// Part of the Android stand-in (stubs/Android): Android.App (Activity lifecycle and UI thread, ActivityManager).
using System;
using Android.Content;
using Android.OS;
using Android.StandIn;

namespace Android.App
{
	/// <summary>
	/// An activity. The host calls the lifecycle methods on the UI thread; the app overrides them
	/// (protected override).
	/// </summary>
	public partial class Activity : Android.Views.ContextThemeWrapper
	{
		/// <summary>The intent that started the activity (a VIEW intent when a file is opened with the app).</summary>
		public virtual Intent Intent { get; set; }

		public bool IsFinishing { get; private set; }

		protected internal virtual void OnCreate (Bundle savedInstanceState)
		{
		}

		protected internal virtual void OnStart ()
		{
		}

		protected internal virtual void OnResume ()
		{
		}

		protected internal virtual void OnPause ()
		{
		}

		protected internal virtual void OnStop ()
		{
		}

		protected internal virtual void OnDestroy ()
		{
		}

		/// <summary>The Back key: finishes the activity unless overridden.</summary>
		public virtual void OnBackPressed ()
		{
			Finish ();
		}

		public virtual void Finish ()
		{
			IsFinishing = true;
		}

		/// <summary>Set when the host quit the app: what its threads still send to the UI thread is dropped, as in an ended process.</summary>
		internal bool Ended;

		/// <summary>Runs the action at once when on the UI thread, else queues it there.</summary>
		public void RunOnUiThread (Action action)
		{
			if (Ended)
				return;
			if (UiThread.IsCurrent)
				action ();
			else
				UiThread.Post (action);
		}
	}

	public class ActivityManager : Java.Lang.Object
	{
		internal ActivityManager ()
		{
		}

		/// <summary>Fills in the memory the .NET runtime sees as total and still available.</summary>
		public virtual void GetMemoryInfo (MemoryInfo outInfo)
		{
			GCMemoryInfo gc = GC.GetGCMemoryInfo ();
			outInfo.TotalMem = gc.TotalAvailableMemoryBytes;
			outInfo.AvailMem = Math.Max (0, gc.TotalAvailableMemoryBytes - Math.Max (gc.MemoryLoadBytes, System.Environment.WorkingSet));
		}

		public class MemoryInfo : Java.Lang.Object
		{
			public long AvailMem;
			public long TotalMem;

			public MemoryInfo ()
			{
			}
		}
	}
}
