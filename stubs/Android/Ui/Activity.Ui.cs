// Part of the Android stand-in (stubs/Android): the view side of Activity (content view, inflater, window manager) and Dialog.
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	public partial class Activity
	{
		LayoutInflater layoutInflater;
		IWindowManager windowManager;
		FrameLayout contentFrame;

		/// <summary>Android's content frame (android.R.id.content): holds the content view; the host lays it over the whole screen.</summary>
		internal FrameLayout ContentFrame
		{
			get { return contentFrame ?? (contentFrame = new FrameLayout(this) { Id = 16908290 }); }
		}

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
			ContentFrame.RemoveAllViews();
			if (view != null) ContentFrame.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
		}

		public virtual void SetContentView(int layoutResID)
		{
			ContentFrame.RemoveAllViews();
			LayoutInflater.Inflate(layoutResID, ContentFrame, true);
		}

		public View FindViewById(int id)
		{
			return ContentFrame.FindViewById(id);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		/// <summary>Records the intent; the other activity comes to the front and at once returns (OnPause ... OnResume).</summary>
		public override void StartActivity(Intent intent)
		{
			base.StartActivity(intent);
			AndroidHost.ActivityStarted(this);
		}
	}

	/// <summary>A window over the activity while shown: its content sits in a frame centred on the screen.</summary>
	public class Dialog : Java.Lang.Object
	{
		internal readonly FrameLayout Frame;

		public Dialog(Context context)
		{
			Context = context;
			Window = new Window(context);
			Frame = new FrameLayout(context);
		}

		public Context Context { get; }
		public Window Window { get; }
		public bool IsShowing { get; private set; }

		public bool RequestWindowFeature(int featureId) { return true; }

		public void SetContentView(int layoutResID)
		{
			Frame.RemoveAllViews();
			LayoutInflater.From(Context).Inflate(layoutResID, Frame, true);
		}

		public void SetContentView(View view)
		{
			Frame.RemoveAllViews();
			if (view != null) Frame.AddView(view);
		}

		public View FindViewById(int id)
		{
			return Frame.FindViewById(id);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public void Show()
		{
			if (IsShowing) return;
			IsShowing = true;
			Android.Views.Window.AddOverlay(this);
			Frame.RequestLayout();
		}

		public void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			Android.Views.Window.RemoveOverlay(this);
		}
	}
}
