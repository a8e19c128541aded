// Part of the Android stand-in (stubs/Android): the host, which plays the Android system for the app (launch, screen, touch, keys).
using System;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Xml;
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace Android.StandIn
{
	/// <summary>
	/// Plays the Android system for one app: Launch reads the manifest, creates the launcher
	/// activity on the UI thread and runs its lifecycle; the screen (1280x800 px) shows the
	/// activity's content with the shown dialogs and popup windows above it, laid out and drawn
	/// when the UI thread is idle. Every call runs on the UI thread and returns when its queue is
	/// empty and the animations that end have ended; an exception thrown on the UI thread meanwhile
	/// is rethrown to the caller. One host runs at a time: Launch quits the one before.
	/// </summary>
	public sealed class AndroidHost
	{
		public const int ScreenWidth = 1280, ScreenHeight = 800;
		const int SettleMillis = 30000;
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static AndroidHost current;
		static int scheduled;
		View touchRoot;
		long downTime;

		AndroidHost()
		{
		}

		/// <summary>The launched activity.</summary>
		public Activity Activity { get; private set; }

		/// <summary>True once the activity has finished (Finish, or Back on its last level) and was destroyed.</summary>
		public bool Finished { get; private set; }

		/// <summary>
		/// Starts the app with dataDir as its data folder (files/, cache/, shared_prefs/, sdcard/):
		/// the manifest's launcher activity gets a MAIN intent, or with openFile a VIEW intent whose
		/// Data is that file's file:// Uri, then OnCreate, OnStart, OnResume; it is laid out and drawn.
		/// </summary>
		public static AndroidHost Launch(string dataDir, string openFile = null)
		{
			if (current != null) current.Quit();
			Reset();
			Host.DataDirectory = Directory.CreateDirectory(System.IO.Path.GetFullPath(dataDir)).FullName;
			Type type = LauncherActivity();
			Intent intent = openFile == null ? new Intent("android.intent.action.MAIN", null)
				: new Intent(Intent.ActionView, Android.Net.Uri.Parse(new Uri(System.IO.Path.GetFullPath(openFile)).AbsoluteUri));
			var host = current = new AndroidHost();
			try
			{
				host.Call(() =>
				{
					var activity = (Activity)Activator.CreateInstance(type);
					activity.Intent = intent;
					host.Activity = activity;
					activity.OnCreate(null);
					activity.OnStart();
					activity.OnResume();
				});
			}
			catch (Exception)
			{
				host.Finished = true;
				if (host.Activity != null) host.Activity.Ended = true;
				current = null;
				Reset();
				throw;
			}
			return host;
		}

		/// <summary>A touch and release at a screen point.</summary>
		public void Tap(float x, float y)
		{
			Touch(MotionEventActions.Down, x, y, false);
			Touch(MotionEventActions.Up, x, y, true);
		}

		/// <summary>A tap at the centre of the view with that id name (see Find); it must be shown.</summary>
		public void Tap(string idName)
		{
			PointF p = Centre(() => FindShown(idName));
			Tap(p.X, p.Y);
		}

		/// <summary>A tap at the centre of the view; it must be shown.</summary>
		public void Tap(View view)
		{
			PointF p = Centre(() => Shown(view, "The view"));
			Tap(p.X, p.Y);
		}

		/// <summary>A one-finger drag in steps of about 20 px, held still at the end before the release (no fling).</summary>
		public void Drag(float x1, float y1, float x2, float y2)
		{
			int steps = Math.Max(8, (int)(Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) / 20));
			Touch(MotionEventActions.Down, x1, y1, false);
			for (int i = 1; i <= steps; i++) Touch(MotionEventActions.Move, x1 + (x2 - x1) * i / steps, y1 + (y2 - y1) * i / steps, false);
			Touch(MotionEventActions.Move, x2, y2, false);
			Touch(MotionEventActions.Up, x2, y2, true);
		}

		/// <summary>A touch held still for 650 ms (a long press comes after 500 ms), then the release.</summary>
		public void LongPress(float x, float y)
		{
			Touch(MotionEventActions.Down, x, y, false);
			Thread.Sleep(650);
			Touch(MotionEventActions.Up, x, y, true);
		}

		public void LongPress(string idName)
		{
			PointF p = Centre(() => FindShown(idName));
			LongPress(p.X, p.Y);
		}

		/// <summary>Sets the text of the EditText with that id name.</summary>
		public void Type(string idName, string text)
		{
			Call(() =>
			{
				var edit = FindShown(idName) as EditText;
				if (edit == null) throw new InvalidOperationException("The view " + idName + " is no EditText");
				edit.Text = text;
			});
		}

		/// <summary>The Back key: dismisses the top dialog or focusable popup window, else OnBackPressed.</summary>
		public void Back()
		{
			Call(() =>
			{
				for (int i = Window.Overlays.Count - 1; i >= 0; i--)
				{
					var popup = Window.Overlays[i] as PopupWindow;
					if (popup != null && !popup.Focusable) continue;
					if (popup != null) popup.Dismiss();
					else ((Dialog)Window.Overlays[i]).Dismiss();
					return;
				}
				if (!Finished) Activity.OnBackPressed();
			});
		}

		/// <summary>Lets the app run for ms milliseconds, then waits as every call does.</summary>
		public void Wait(int ms)
		{
			Thread.Sleep(Math.Max(0, ms));
			Call(() => { });
		}

		/// <summary>Waits (at most timeoutMs) until the condition, tested on the UI thread, holds; false if it never did.</summary>
		public bool Until(Func<bool> condition, int timeoutMs = 10000)
		{
			var watch = Stopwatch.StartNew();
			while (true)
			{
				if (Run(condition)) return true;
				if (watch.ElapsedMilliseconds > timeoutMs) return false;
				Thread.Sleep(25);
			}
		}

		/// <summary>Runs the action on the UI thread and waits as every call does.</summary>
		public void Run(Action action)
		{
			Call(action);
		}

		public T Run<T>(Func<T> func)
		{
			T result = default(T);
			Call(() => { result = func(); });
			return result;
		}

		/// <summary>The first view with that id name (Resource.Id), searching the top dialog or popup first, then the activity; null if none.</summary>
		public View Find(string idName)
		{
			return Run(() => FindView(idName));
		}

		public T Find<T>(string idName) where T : View
		{
			return (T)Find(idName);
		}

		/// <summary>
		/// The screen point at the centre of the text last drawn by a shown view's OnDraw (the top
		/// window first, the last drawn first); null if no shown view drew it.
		/// </summary>
		public PointF FindText(string text)
		{
			return Run(() =>
			{
				foreach (object window in Window.Overlays.AsEnumerable().Reverse().Concat(new object[] { Activity }))
				{
					PointF found = FindText(window is Activity ? Activity.ContentFrame : RootOf(window), text);
					if (found != null) return found;
				}
				return null;
			});
		}

		static PointF FindText(View view, string text)
		{
			if (view.Visibility != ViewStates.Visible) return null;
			var group = view as ViewGroup;
			for (int i = group != null ? group.ChildCount - 1 : -1; i >= 0; i--)
			{
				PointF found = FindText(group.GetChildAt(i), text);
				if (found != null) return found;
			}
			Canvas.DrawCall call = view.LastDraw == null ? null : view.LastDraw.Calls.LastOrDefault(c => c.Text == text);
			if (call == null) return null;
			PointF o = ScreenOrigin(view);
			return new PointF(o.X + (call.Left + call.Right) / 2, o.Y + (call.Top + call.Bottom) / 2);
		}

		/// <summary>The view's rectangle on the screen (its translation included).</summary>
		public Rect Bounds(View view)
		{
			return Run(() =>
			{
				PointF o = ScreenOrigin(view);
				return new Rect((int)o.X, (int)o.Y, (int)o.X + view.Width, (int)o.Y + view.Height);
			});
		}

		/// <summary>
		/// The screen as text: each window's view tree, one view a line (class, #id name, screen
		/// bounds, gone/invisible, alpha, "text"), with the texts each app view drew in its last OnDraw.
		/// </summary>
		public string Dump()
		{
			return Run(() =>
			{
				var sb = new StringBuilder();
				sb.AppendLine("Activity " + Activity.GetType().FullName + (Finished ? " (finished)" : ""));
				DumpView(sb, Activity.ContentFrame, 1);
				foreach (object window in Window.Overlays)
				{
					sb.AppendLine(window.GetType().Name);
					DumpView(sb, RootOf(window), 1);
				}
				return sb.ToString();
			});
		}

		/// <summary>Leaves the app as a user leaving it, then ends it: OnPause, OnStop; the UI queue, animations and windows are dropped.</summary>
		public void Quit()
		{
			if (current != this) return;
			try
			{
				if (!Finished && Activity != null)
					UiThread.Run(() =>
					{
						Activity.OnPause();
						Activity.OnStop();
					});
			}
			finally
			{
				Finished = true;
				if (Activity != null) Activity.Ended = true;
				current = null;
				Reset();
			}
		}

		/// <summary>True while the view is in a window shown on the screen (the activity's or an overlay's).</summary>
		internal static bool IsAttached(View view)
		{
			AndroidHost host = current;
			if (host == null || host.Finished || view == null) return false;
			while (view.parent != null) view = view.parent;
			return host.Activity != null && view == host.Activity.ContentFrame || Window.ShownOverlays().Any(w => RootOf(w) == view);
		}

		/// <summary>The view's top-left corner on the screen.</summary>
		internal static PointF ScreenOrigin(View view)
		{
			float x = 0, y = 0;
			for (View v = view; v != null; v = v.parent)
			{
				x += v.Left + v.TranslationX;
				y += v.Top + v.TranslationY;
			}
			return new PointF(x, y);
		}

		/// <summary>Asks for a layout and draw pass on the UI thread (once, however often asked before it runs).</summary>
		internal static void Schedule()
		{
			if (Interlocked.Exchange(ref scheduled, 1) == 0) UiThread.Post(Traverse);
		}

		/// <summary>The activity started another one: it pauses, and resumes when that one returns (at once).</summary>
		internal static void ActivityStarted(Activity activity)
		{
			AndroidHost host = current;
			if (host == null || host.Activity != activity || host.Finished) return;
			UiThread.Post(() =>
			{
				activity.OnPause();
				activity.OnStop();
				activity.OnStart();
				activity.OnResume();
			});
		}

		static void Reset()
		{
			ValueAnimator.StopAll();
			UiThread.Clear();
			lock (Window.Overlays) Window.Overlays.Clear();
			UiThread.TakeError();
			Interlocked.Exchange(ref scheduled, 0);
		}

		static Type LauncherActivity()
		{
			string path = System.IO.Path.Combine(Host.AppDirectory, "Properties", "AndroidManifest.xml");
			var doc = new XmlDocument();
			doc.Load(path);
			const string ns = Inflation.AndroidNamespace;
			string package = doc.DocumentElement.GetAttribute("package"), name = null;
			foreach (XmlElement activity in doc.GetElementsByTagName("activity"))
				foreach (XmlElement filter in activity.GetElementsByTagName("intent-filter"))
					if (filter.GetElementsByTagName("action").Cast<XmlElement>().Any(a => a.GetAttribute("name", ns) == "android.intent.action.MAIN")
						&& filter.GetElementsByTagName("category").Cast<XmlElement>().Any(c => c.GetAttribute("name", ns) == "android.intent.category.LAUNCHER"))
						name = name ?? activity.GetAttribute("name", ns);
			if (name == null) throw new InvalidOperationException(path + " names no launcher activity");
			if (name.StartsWith(".")) name = package + name;
			Type type = FindType(name);
			if (type == null)
			{
				foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
					try { Assembly.Load(AssemblyName.GetAssemblyName(dll)); } catch (Exception) { }
				type = FindType(name);
			}
			if (type == null || !typeof(Activity).IsAssignableFrom(type)) throw new InvalidOperationException("No activity class " + name);
			return type;
		}

		static Type FindType(string name)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = a.IsDynamic ? null : a.GetType(name, false, true);
				if (t != null) return t;
			}
			return null;
		}

		/// <summary>
		/// Runs the action on the UI thread, waits until it settles and rethrows what the UI thread
		/// threw meanwhile; called on the UI thread (a host call inside another's action) it just runs.
		/// </summary>
		void Call(Action action, bool settle = true)
		{
			if (UiThread.IsCurrent)
			{
				action();
				return;
			}
			Exception error = null;
			try
			{
				UiThread.Run(action);
			}
			catch (Exception e)
			{
				error = e;
			}
			if (error == null && settle) Settle();
			Exception queued = UiThread.TakeError();
			if (error == null && queued != null) error = queued;
			if (error == null && Activity != null && Activity.IsFinishing && !Finished)
			{
				Finished = true;
				UiThread.Run(() =>
				{
					Activity.OnPause();
					Activity.OnStop();
					Activity.OnDestroy();
				});
			}
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
		}

		static void Settle()
		{
			var watch = Stopwatch.StartNew();
			while (true)
			{
				if (!UiThread.WaitIdle((int)Math.Max(1, SettleMillis - watch.ElapsedMilliseconds)))
					throw new TimeoutException("The UI thread stayed busy for " + SettleMillis + " ms");
				if (ValueAnimator.EndingCount == 0) return;
				if (watch.ElapsedMilliseconds > SettleMillis)
					throw new TimeoutException("Animations still ran after " + SettleMillis + " ms: " + ValueAnimator.DescribeEnding());
				Thread.Sleep(5);
			}
		}

		void Touch(MotionEventActions action, float x, float y, bool last)
		{
			Call(() =>
			{
				long now = clock.ElapsedMilliseconds;
				if (action == MotionEventActions.Down)
				{
					downTime = now;
					touchRoot = WindowAt(x, y);
				}
				View root = touchRoot;
				if (action == MotionEventActions.Up) touchRoot = null;
				if (root == null) return;
				MotionEvent e = MotionEvent.Obtain(downTime, now, action, x, y, 0);
				e.OffsetLocation(-root.Left, -root.Top);
				root.DispatchTouchEvent(e);
			}, last);
		}

		/// <summary>The window a touch goes to: the top overlay when it is under the point; a touch beside it dismisses it and goes nowhere.</summary>
		View WindowAt(float x, float y)
		{
			if (Window.Overlays.Count > 0)
			{
				object top = Window.Overlays[Window.Overlays.Count - 1];
				View root = RootOf(top);
				if (x >= root.Left && x < root.Right && y >= root.Top && y < root.Bottom) return root;
				if (top is PopupWindow) ((PopupWindow)top).Dismiss();
				else ((Dialog)top).Dismiss();
				return null;
			}
			return Finished ? null : Activity.ContentFrame;
		}

		static View RootOf(object window)
		{
			var dialog = window as Dialog;
			return dialog != null ? dialog.Frame : ((PopupWindow)window).ContentView;
		}

		View FindView(string idName)
		{
			int id = Host.ResourceId("id", idName);
			if (id == 0) throw new ArgumentException("The app's Resource.Id has no " + idName);
			for (int i = Window.Overlays.Count - 1; i >= 0; i--)
			{
				View found = RootOf(Window.Overlays[i]).FindViewById(id);
				if (found != null) return found;
			}
			return Activity.ContentFrame.FindViewById(id);
		}

		View FindShown(string idName)
		{
			View view = FindView(idName);
			if (view == null) throw new InvalidOperationException("No view " + idName + " on the screen");
			return Shown(view, "The view " + idName);
		}

		static View Shown(View view, string what)
		{
			for (View v = view; v != null; v = v.parent)
				if (v.Visibility != ViewStates.Visible) throw new InvalidOperationException(what + " is not visible");
			if (!IsAttached(view) || view.Width <= 0 || view.Height <= 0) throw new InvalidOperationException(what + " is not shown");
			return view;
		}

		PointF Centre(Func<View> find)
		{
			return Run(() =>
			{
				View v = find();
				PointF o = ScreenOrigin(v);
				return new PointF(o.X + v.Width / 2f, o.Y + v.Height / 2f);
			});
		}

		/// <summary>Lays out the windows whose trees asked for it, then calls OnDraw of every shown view marked by Invalidate.</summary>
		static void Traverse()
		{
			Interlocked.Exchange(ref scheduled, 0);
			AndroidHost host = current;
			if (host == null || host.Activity == null || host.Finished) return;
			View content = host.Activity.ContentFrame;
			if (content.LayoutRequested)
			{
				content.Measure(ViewGroup.Exactly(ScreenWidth), ViewGroup.Exactly(ScreenHeight));
				content.Layout(0, 0, ScreenWidth, ScreenHeight);
			}
			object[] overlays = Window.ShownOverlays();
			foreach (object window in overlays)
			{
				View root = RootOf(window);
				if (!root.LayoutRequested) continue;
				var popup = window as PopupWindow;
				if (popup == null)
				{
					root.Measure(AtMost(ScreenWidth), AtMost(ScreenHeight));
					int x = (ScreenWidth - root.MeasuredWidth) / 2, y = (ScreenHeight - root.MeasuredHeight) / 2;
					root.Layout(x, y, x + root.MeasuredWidth, y + root.MeasuredHeight);
				}
				else
				{
					root.Measure(WindowSpec(popup.Width, ScreenWidth), WindowSpec(popup.Height, ScreenHeight));
					int x = Math.Max(0, Math.Min(popup.OffsetX, ScreenWidth - root.MeasuredWidth));
					int y = Math.Max(0, Math.Min(popup.OffsetY, ScreenHeight - root.MeasuredHeight));
					root.Layout(x, y, x + root.MeasuredWidth, y + root.MeasuredHeight);
				}
			}
			Draw(content);
			foreach (object window in overlays) Draw(RootOf(window));
		}

		static int AtMost(int size)
		{
			return View.MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.AtMost);
		}

		static int WindowSpec(int size, int screen)
		{
			return size >= 0 ? ViewGroup.Exactly(size) : size == ViewGroup.LayoutParams.MatchParent ? ViewGroup.Exactly(screen) : AtMost(screen);
		}

		static void Draw(View view)
		{
			if (view.Visibility != ViewStates.Visible) return;
			if (view.IsDirty)
			{
				view.IsDirty = false;
				if (!view.WillNotDraw && view.Width > 0 && view.Height > 0)
				{
					var canvas = new Canvas(view.Width, view.Height);
					view.OnDraw(canvas);
					view.LastDraw = canvas;
				}
			}
			var group = view as ViewGroup;
			if (group != null)
				for (int i = 0; i < group.ChildCount; i++) Draw(group.GetChildAt(i));
		}

		/// <summary>The text in quotes, with line breaks and glyphs (private-use characters) as \n and \uXXXX.</summary>
		static string Quote(string text)
		{
			var sb = new StringBuilder("\"");
			foreach (char c in text)
				if (c == '\n') sb.Append("\\n");
				else if (c < ' ' || (c >= '\uE000' && c <= '\uF8FF')) sb.Append("\\u").Append(((int)c).ToString("X4"));
				else sb.Append(c);
			return sb.Append('"').ToString();
		}

		static void DumpView(StringBuilder sb, View view, int depth)
		{
			sb.Append(new string(' ', depth * 2)).Append(view.GetType().Name);
			string id = view.Id != View.NoId ? Host.ResourceName(view.Id) : null;
			if (id != null) sb.Append(" #").Append(id.Substring(id.IndexOf('/') + 1));
			PointF o = ScreenOrigin(view);
			sb.Append(" [").Append((int)o.X).Append(',').Append((int)o.Y).Append(',').Append((int)o.X + view.Width).Append(',').Append((int)o.Y + view.Height).Append(']');
			if (view.Visibility != ViewStates.Visible) sb.Append(' ').Append(view.Visibility.ToString().ToLowerInvariant());
			if (view.Alpha != 1f) sb.Append(" alpha=").Append(view.Alpha.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
			var text = view as TextView;
			if (text != null) sb.Append(' ').Append(Quote(text.Text));
			if (view.GetType().Assembly != typeof(View).Assembly && view.LastDraw != null)
			{
				string[] drawn = view.LastDraw.Calls.Where(c => c.Text != null)
					.Select(c => Quote(c.Text) + "@" + (int)(o.X + (c.Left + c.Right) / 2) + "," + (int)(o.Y + (c.Top + c.Bottom) / 2)).ToArray();
				if (drawn.Length > 0) sb.Append(" draws ").Append(string.Join(" ", drawn));
			}
			sb.AppendLine();
			var group = view as ViewGroup;
			if (group != null)
				for (int i = 0; i < group.ChildCount; i++) DumpView(sb, group.GetChildAt(i), depth + 1);
		}
	}
}
