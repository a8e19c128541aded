// Part of the Android stand-in (stubs/Android): the view side of Activity (content view, inflater, window manager) and Dialog.
using Android.Content;
using Android.Views;

namespace Android.App
{
	public partial class Activity
	{
		LayoutInflater layoutInflater;
		IWindowManager windowManager;

		/// <summary>The view given to SetContentView (the host lays it out on the screen).</summary>
		internal View ContentView;

		public virtual LayoutInflater LayoutInflater
		{
			get { return layoutInflater ?? (layoutInflater = new LayoutInflater(this)); }
		}

		public virtual IWindowManager WindowManager
		{
			get { return windowManager ?? (windowManager = new WindowManagerStandIn(this)); }
		}

		public virtual void SetContentView(View view)
		{
			ContentView = view;
			if (view != null) view.RequestLayout();
		}

		public virtual void SetContentView(int layoutResID)
		{
			SetContentView(LayoutInflater.Inflate(layoutResID, null));
		}

		public View FindViewById(int id)
		{
			return ContentView != null ? ContentView.FindViewById(id) : null;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}
	}

	public class Dialog : Java.Lang.Object
	{
		View contentView;

		public Dialog(Context context)
		{
			Context = context;
			Window = new Window(context);
		}

		public Context Context { get; }
		public Window Window { get; }
		public bool IsShowing { get; private set; }
		internal View ContentView { get { return contentView; } }

		public bool RequestWindowFeature(int featureId) { return true; }

		public void SetContentView(int layoutResID)
		{
			SetContentView(LayoutInflater.From(Context).Inflate(layoutResID, null));
		}

		public void SetContentView(View view)
		{
			contentView = view;
		}

		public View FindViewById(int id)
		{
			return contentView != null ? contentView.FindViewById(id) : null;
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public void Show()
		{
			if (IsShowing) return;
			IsShowing = true;
			Android.Views.Window.Overlays.Add(this);
			if (contentView != null) contentView.RequestLayout();
		}

		public void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			Android.Views.Window.Overlays.Remove(this);
		}
	}
}
