// Part of the Android stand-in (stubs/Android): android.widget (layouts, text views, list view and adapters, popup window).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
	public enum Orientation { Horizontal = 0, Vertical = 1 }

	public class FrameLayout : ViewGroup
	{
		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public GravityFlags Gravity;

			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height)
			{
				Gravity = gravity;
			}

			public LayoutParams(ViewGroup.LayoutParams source) : base(source)
			{
				var f = source as LayoutParams;
				if (f != null) Gravity = f.Gravity;
			}
		}

		public FrameLayout(Context context) : base(context)
		{
		}

		public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public FrameLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
		{
			return new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
		}

		internal override bool CheckLayoutParams(ViewGroup.LayoutParams p) { return p is LayoutParams; }
		internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) { return new LayoutParams(p); }

		/// <summary>Child layout comes in a later step of the stand-in.</summary>
		protected internal override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
		}
	}

	public class LinearLayout : ViewGroup
	{
		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public float Weight;
			public GravityFlags Gravity;

			public LayoutParams(int width, int height) : base(width, height)
			{
			}

			public LayoutParams(int width, int height, float weight) : base(width, height)
			{
				Weight = weight;
			}

			public LayoutParams(ViewGroup.LayoutParams source) : base(source)
			{
				var l = source as LayoutParams;
				if (l != null)
				{
					Weight = l.Weight;
					Gravity = l.Gravity;
				}
			}
		}

		Orientation orientation = Orientation.Horizontal;

		public LinearLayout(Context context) : base(context)
		{
		}

		public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public LinearLayout(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public Orientation Orientation { get { return orientation; } set { orientation = value; RequestLayout(); } }

		internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
		{
			return orientation == Orientation.Horizontal
				? new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
				: new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		}

		internal override bool CheckLayoutParams(ViewGroup.LayoutParams p) { return p is LayoutParams; }
		internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) { return new LayoutParams(p); }

		/// <summary>Child layout comes in a later step of the stand-in.</summary>
		protected internal override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
		}
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context)
		{
		}

		public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public ScrollView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public class TextView : View
	{
		string text = "";
		float textSize = -1;

		public TextView(Context context) : base(context)
		{
		}

		public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public TextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public string Text
		{
			get { return text; }
			set
			{
				text = value ?? "";
				RequestLayout();
				Invalidate();
			}
		}

		public Color CurrentTextColor { get; private set; } = Color.Black;
		public Typeface Typeface { get; private set; }
		public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Start;

		/// <summary>In pixels when read; a value set is in scaled pixels (sp), as in Android.</summary>
		public float TextSize
		{
			get { return textSize >= 0 ? textSize : 14f * Density; }
			set { SetTextSize(ComplexUnitType.Sp, value); }
		}

		float Density { get { return Context.Resources.DisplayMetrics.Density; } }

		public virtual void SetTextColor(Color color)
		{
			CurrentTextColor = color;
			Invalidate();
		}

		public virtual void SetTextSize(ComplexUnitType unit, float size)
		{
			textSize = (int)unit == 0 ? size : size * Density;
			RequestLayout();
			Invalidate();
		}

		public virtual void SetTypeface(Typeface tf, TypefaceStyle style)
		{
			Typeface = tf;
			RequestLayout();
			Invalidate();
		}
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context)
		{
		}

		public Button(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public Button(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context)
		{
		}

		public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public EditText(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public interface IAdapter
	{
		int Count { get; }
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface IListAdapter : IAdapter
	{
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
	{
		internal event System.Action DataSetChanged;

		public abstract int Count { get; }
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);

		public virtual void NotifyDataSetChanged()
		{
			if (DataSetChanged != null) DataSetChanged();
		}
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public abstract class AbsListView : AdapterView
	{
		protected AbsListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}

	public class ListView : AbsListView
	{
		IListAdapter adapter;
		internal readonly List<View> HeaderViews = new List<View>();
		/// <summary>Set when the adapter or its data changed; the rows are rebuilt at the next layout.</summary>
		internal bool DataChanged = true;
		internal int Selection;

		public ListView(Context context) : this(context, null, 0)
		{
		}

		public ListView(Context context, IAttributeSet attrs) : this(context, attrs, 0)
		{
		}

		public ListView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public IListAdapter Adapter
		{
			get { return adapter; }
			set
			{
				var old = adapter as BaseAdapter;
				if (old != null) old.DataSetChanged -= OnDataSetChanged;
				adapter = value;
				var current = value as BaseAdapter;
				if (current != null) current.DataSetChanged += OnDataSetChanged;
				OnDataSetChanged();
			}
		}

		public int DividerHeight { get; set; } = 2;

		public void AddHeaderView(View v)
		{
			HeaderViews.Add(v);
			OnDataSetChanged();
		}

		public void SetSelection(int position)
		{
			Selection = position;
			RequestLayout();
		}

		void OnDataSetChanged()
		{
			DataChanged = true;
			RequestLayout();
			Invalidate();
		}
	}

	public class PopupWindow : Java.Lang.Object
	{
		internal View Anchor;
		internal int OffsetX, OffsetY;
		internal Drawable Background;

		public PopupWindow(View contentView, int width, int height)
		{
			ContentView = contentView;
			Width = width;
			Height = height;
		}

		public event EventHandler DismissEvent;

		public View ContentView { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public bool Focusable { get; set; }
		public bool IsShowing { get; private set; }

		public void SetBackgroundDrawable(Drawable background) { Background = background; }

		public void ShowAsDropDown(View anchor, int xoff, int yoff)
		{
			if (IsShowing || ContentView == null) return;
			Anchor = anchor;
			OffsetX = xoff;
			OffsetY = yoff;
			IsShowing = true;
			Window.Overlays.Add(this);
			ContentView.RequestLayout();
		}

		public void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			Window.Overlays.Remove(this);
			if (DismissEvent != null) DismissEvent(this, EventArgs.Empty);
		}
	}
}

namespace Android.Webkit
{
	public class WebView : Android.Widget.FrameLayout
	{
		public WebView(Context context) : base(context)
		{
		}

		public WebView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public WebView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}

		public string Url { get; private set; }

		public virtual void LoadUrl(string url)
		{
			Url = url;
		}
	}
}
