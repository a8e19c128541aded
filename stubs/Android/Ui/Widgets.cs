// Part of the Android stand-in (stubs/Android): android.widget (layouts, text views, list view and adapters, popup window).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.StandIn;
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

		/// <summary>The largest child plus padding; match_parent children are measured again to the final size.</summary>
		protected internal override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			int maxWidth = 0, maxHeight = 0;
			var matching = new List<View>();
			for (int i = 0; i < ChildCount; i++)
			{
				View child = GetChildAt(i);
				if (child.Visibility == ViewStates.Gone) continue;
				MeasureChildWithMargins(child, widthMeasureSpec, 0, heightMeasureSpec, 0);
				MarginLayoutParams lp = Margins(child);
				maxWidth = Math.Max(maxWidth, child.MeasuredWidth + lp.LeftMargin + lp.RightMargin);
				maxHeight = Math.Max(maxHeight, child.MeasuredHeight + lp.TopMargin + lp.BottomMargin);
				if (lp.Width == ViewGroup.LayoutParams.MatchParent || lp.Height == ViewGroup.LayoutParams.MatchParent) matching.Add(child);
			}
			SetMeasuredDimension(ResolveSize(maxWidth + PaddingLeft + PaddingRight, widthMeasureSpec),
				ResolveSize(maxHeight + PaddingTop + PaddingBottom, heightMeasureSpec));
			if (MeasureSpec.GetMode(widthMeasureSpec) == MeasureSpecMode.Exactly && MeasureSpec.GetMode(heightMeasureSpec) == MeasureSpecMode.Exactly) return;
			foreach (View child in matching)
			{
				MarginLayoutParams lp = Margins(child);
				int w = lp.Width == ViewGroup.LayoutParams.MatchParent
					? Exactly(MeasuredWidth - PaddingLeft - PaddingRight - lp.LeftMargin - lp.RightMargin)
					: ChildMeasureSpec(widthMeasureSpec, PaddingLeft + PaddingRight + lp.LeftMargin + lp.RightMargin, lp.Width);
				int h = lp.Height == ViewGroup.LayoutParams.MatchParent
					? Exactly(MeasuredHeight - PaddingTop - PaddingBottom - lp.TopMargin - lp.BottomMargin)
					: ChildMeasureSpec(heightMeasureSpec, PaddingTop + PaddingBottom + lp.TopMargin + lp.BottomMargin, lp.Height);
				child.Measure(w, h);
			}
		}

		/// <summary>Each child at its measured size, placed by its layout_gravity (top left by default).</summary>
		protected internal override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			int width = right - left, height = bottom - top, offsetY = ScrollOffsetY;
			for (int i = 0; i < ChildCount; i++)
			{
				View child = GetChildAt(i);
				if (child.Visibility == ViewStates.Gone) continue;
				MarginLayoutParams lp = Margins(child);
				var f = lp as LayoutParams;
				int g = f != null ? (int)f.Gravity : 0;
				int w = child.MeasuredWidth, h = child.MeasuredHeight;
				int x = PaddingLeft + lp.LeftMargin, y = PaddingTop + lp.TopMargin;
				if ((g & 7) == (int)GravityFlags.CenterHorizontal) x = PaddingLeft + (width - PaddingLeft - PaddingRight - w) / 2 + lp.LeftMargin - lp.RightMargin;
				else if ((g & 7) == (int)GravityFlags.Right) x = width - PaddingRight - w - lp.RightMargin;
				if ((g & 0x70) == (int)GravityFlags.CenterVertical) y = PaddingTop + (height - PaddingTop - PaddingBottom - h) / 2 + lp.TopMargin - lp.BottomMargin;
				else if ((g & 0x70) == (int)GravityFlags.Bottom) y = height - PaddingBottom - h - lp.BottomMargin;
				child.Layout(x, y - offsetY, x + w, y - offsetY + h);
			}
		}

		internal virtual int ScrollOffsetY { get { return 0; } }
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

		/// <summary>android:gravity of the layout: where the children sit as a block.</summary>
		internal GravityFlags LayoutGravity;
		int totalLength;

		internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
		{
			return orientation == Orientation.Horizontal
				? new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent)
				: new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		}

		internal override bool CheckLayoutParams(ViewGroup.LayoutParams p) { return p is LayoutParams; }
		internal override ViewGroup.LayoutParams GenerateLayoutParams(ViewGroup.LayoutParams p) { return new LayoutParams(p); }

		/// <summary>
		/// Android's measure: children one after another along the orientation, then the space left
		/// (or missing) shared out by weight; a weighted child of size 0 in an exact layout gets its
		/// share only.
		/// </summary>
		protected internal override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			bool vertical = orientation == Orientation.Vertical;
			int mainSpec = vertical ? heightMeasureSpec : widthMeasureSpec, crossSpec = vertical ? widthMeasureSpec : heightMeasureSpec;
			int mainPadding = vertical ? PaddingTop + PaddingBottom : PaddingLeft + PaddingRight;
			int crossPadding = vertical ? PaddingLeft + PaddingRight : PaddingTop + PaddingBottom;
			bool exact = MeasureSpec.GetMode(mainSpec) == MeasureSpecMode.Exactly;
			int total = 0, maxCross = 0;
			float totalWeight = 0;
			var skipped = new HashSet<View>();
			for (int i = 0; i < ChildCount; i++)
			{
				View child = GetChildAt(i);
				if (child.Visibility == ViewStates.Gone) continue;
				LayoutParams lp = Params(child);
				totalWeight += lp.Weight;
				int main = Main(lp, vertical);
				if (exact && main == 0 && lp.Weight > 0)
				{
					skipped.Add(child);
					total += MainMargins(lp, vertical);
					continue;
				}
				if (main == 0 && lp.Weight > 0) SetMain(lp, vertical, ViewGroup.LayoutParams.WrapContent);
				int used = totalWeight == 0 ? total : 0;
				MeasureChildWithMargins(child, widthMeasureSpec, vertical ? 0 : used, heightMeasureSpec, vertical ? used : 0);
				SetMain(lp, vertical, main);
				total += MainSize(child, vertical) + MainMargins(lp, vertical);
				maxCross = Math.Max(maxCross, CrossSize(child, vertical) + CrossMargins(lp, vertical));
			}
			int mainSize = ResolveSize(total + mainPadding, mainSpec);
			int delta = mainSize - total - mainPadding;
			if (totalWeight > 0 && (delta != 0 || skipped.Count > 0))
			{
				float weightLeft = totalWeight;
				total = 0;
				for (int i = 0; i < ChildCount; i++)
				{
					View child = GetChildAt(i);
					if (child.Visibility == ViewStates.Gone) continue;
					LayoutParams lp = Params(child);
					if (lp.Weight > 0)
					{
						int share = (int)(lp.Weight * delta / weightLeft);
						delta -= share;
						weightLeft -= lp.Weight;
						int size = Math.Max(0, (skipped.Contains(child) ? 0 : MainSize(child, vertical)) + share);
						int cross = ChildMeasureSpec(crossSpec, crossPadding + CrossMargins(lp, vertical), vertical ? lp.Width : lp.Height);
						if (vertical) child.Measure(cross, Exactly(size));
						else child.Measure(Exactly(size), cross);
					}
					total += MainSize(child, vertical) + MainMargins(lp, vertical);
					maxCross = Math.Max(maxCross, CrossSize(child, vertical) + CrossMargins(lp, vertical));
				}
			}
			totalLength = total + mainPadding;
			int crossSize = ResolveSize(maxCross + crossPadding, crossSpec);
			if (vertical) SetMeasuredDimension(crossSize, mainSize);
			else SetMeasuredDimension(mainSize, crossSize);
			if (MeasureSpec.GetMode(crossSpec) == MeasureSpecMode.Exactly) return;
			// Android's uniform cross size: match_parent children take the size the layout settled on.
			for (int i = 0; i < ChildCount; i++)
			{
				View child = GetChildAt(i);
				LayoutParams lp = Params(child);
				if (child.Visibility == ViewStates.Gone || (vertical ? lp.Width : lp.Height) != ViewGroup.LayoutParams.MatchParent) continue;
				int cross = Exactly(crossSize - crossPadding - CrossMargins(lp, vertical));
				if (vertical) child.Measure(cross, Exactly(child.MeasuredHeight));
				else child.Measure(Exactly(child.MeasuredWidth), cross);
			}
		}

		/// <summary>Children in a row or column, the block placed by the layout's gravity, each across by its layout_gravity.</summary>
		protected internal override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			bool vertical = orientation == Orientation.Vertical;
			int width = right - left, height = bottom - top;
			int pos = vertical ? PaddingTop : PaddingLeft;
			int mainGravity = vertical ? (int)LayoutGravity & 0x70 : (int)LayoutGravity & 7;
			int space = (vertical ? height : width) - totalLength;
			if (mainGravity == (vertical ? (int)GravityFlags.CenterVertical : (int)GravityFlags.CenterHorizontal)) pos += space / 2;
			else if (mainGravity == (vertical ? (int)GravityFlags.Bottom : (int)GravityFlags.Right)) pos += space;
			for (int i = 0; i < ChildCount; i++)
			{
				View child = GetChildAt(i);
				if (child.Visibility == ViewStates.Gone) continue;
				LayoutParams lp = Params(child);
				int w = child.MeasuredWidth, h = child.MeasuredHeight;
				int g = (int)(lp.Gravity != GravityFlags.NoGravity ? lp.Gravity : LayoutGravity);
				if (vertical)
				{
					int x = PaddingLeft + lp.LeftMargin;
					if ((g & 7) == (int)GravityFlags.CenterHorizontal) x = PaddingLeft + (width - PaddingLeft - PaddingRight - w) / 2 + lp.LeftMargin - lp.RightMargin;
					else if ((g & 7) == (int)GravityFlags.Right) x = width - PaddingRight - w - lp.RightMargin;
					pos += lp.TopMargin;
					child.Layout(x, pos, x + w, pos + h);
					pos += h + lp.BottomMargin;
				}
				else
				{
					int y = PaddingTop + lp.TopMargin;
					if ((g & 0x70) == (int)GravityFlags.CenterVertical) y = PaddingTop + (height - PaddingTop - PaddingBottom - h) / 2 + lp.TopMargin - lp.BottomMargin;
					else if ((g & 0x70) == (int)GravityFlags.Bottom) y = height - PaddingBottom - h - lp.BottomMargin;
					pos += lp.LeftMargin;
					child.Layout(pos, y, pos + w, y + h);
					pos += w + lp.RightMargin;
				}
			}
		}

		static LayoutParams Params(View child)
		{
			return child.LayoutParameters as LayoutParams ?? new LayoutParams(child.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent));
		}

		static int Main(LayoutParams lp, bool vertical) { return vertical ? lp.Height : lp.Width; }
		static void SetMain(LayoutParams lp, bool vertical, int value) { if (vertical) lp.Height = value; else lp.Width = value; }
		static int MainSize(View child, bool vertical) { return vertical ? child.MeasuredHeight : child.MeasuredWidth; }
		static int CrossSize(View child, bool vertical) { return vertical ? child.MeasuredWidth : child.MeasuredHeight; }
		static int MainMargins(LayoutParams lp, bool vertical) { return vertical ? lp.TopMargin + lp.BottomMargin : lp.LeftMargin + lp.RightMargin; }
		static int CrossMargins(LayoutParams lp, bool vertical) { return vertical ? lp.LeftMargin + lp.RightMargin : lp.TopMargin + lp.BottomMargin; }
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

		int scrollY;

		/// <summary>The child is as tall as it wants; a drag moves it up and down within the view.</summary>
		internal override void MeasureChildWithMargins(View child, int widthSpec, int widthUsed, int heightSpec, int heightUsed)
		{
			MarginLayoutParams lp = Margins(child);
			child.Measure(ChildMeasureSpec(widthSpec, PaddingLeft + PaddingRight + lp.LeftMargin + lp.RightMargin + widthUsed, lp.Width),
				MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
		}

		internal override int ScrollOffsetY
		{
			get
			{
				View child = GetChildAt(0);
				int range = child == null ? 0 : child.MeasuredHeight + Margins(child).TopMargin + Margins(child).BottomMargin + PaddingTop + PaddingBottom - Height;
				return scrollY = Math.Max(0, Math.Min(scrollY, range));
			}
		}

		internal override bool ScrollsVertically { get { return true; } }

		internal override void ScrollByPixels(int dy)
		{
			scrollY += dy;
			RequestLayout();
		}

		public override bool OnTouchEvent(MotionEvent e) { return DragScroll(e); }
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
			// A size in sp is multiplied by the display density alone, so the user's font scale
			// setting has no effect here; Android converts sp with the scaled density, which
			// includes that setting.
			textSize = unit == ComplexUnitType.Px ? size : size * Density;
			RequestLayout();
			Invalidate();
		}

		/// <summary>
		/// The style argument is ignored in this stub and only the typeface is kept; Android
		/// applies the requested bold or italic style to the typeface it sets.
		/// </summary>
		public virtual void SetTypeface(Typeface tf, TypefaceStyle style)
		{
			Typeface = tf;
			RequestLayout();
			Invalidate();
		}

		/// <summary>The text's plausible size (Paint's measure), wrapped into the width it gets.</summary>
		protected internal override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			var paint = new Paint { TextSize = TextSize };
			string[] lines = text.Split('\n');
			float widest = 0;
			foreach (string line in lines) widest = Math.Max(widest, paint.MeasureText(line));
			int width = ViewGroup.ResolveSize((int)Math.Ceiling(widest) + PaddingLeft + PaddingRight, widthMeasureSpec);
			float room = Math.Max(1, width - PaddingLeft - PaddingRight);
			int count = 0;
			// Each text line counts as its measured width divided by the room, rounded up, so
			// wrapping is by width share and not at word boundaries as in Android's line breaking.
			foreach (string line in lines) count += Math.Max(1, (int)Math.Ceiling(paint.MeasureText(line) / room));
			// Line height is a fixed 1.25 times the text size; Android takes it from the font's
			// metrics and line spacing.
			int height = count * (int)Math.Ceiling(TextSize * 1.25f) + PaddingTop + PaddingBottom;
			SetMeasuredDimension(width, ViewGroup.ResolveSize(height, heightMeasureSpec));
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

		internal override bool ClickableByDefault { get { return true; } }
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

		internal override bool ClickableByDefault { get { return true; } }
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

	/// <summary>
	/// Rows from the header views and the adapter's GetView, laid out from the first visible
	/// position down to the bottom edge (convertView: the row shown before at that position, or
	/// another unused one). Every layout rebinds the rows; NotifyDataSetChanged asks for one. A drag
	/// scrolls.
	/// </summary>
	public class ListView : AbsListView
	{
		IListAdapter adapter;
		internal readonly List<View> HeaderViews = new List<View>();
		readonly Dictionary<int, int> rowHeights = new Dictionary<int, int>();
		Dictionary<int, View> shown = new Dictionary<int, View>();
		int firstPosition, firstTop, dividerHeight = 2;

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
				firstPosition = firstTop = 0;
				shown.Clear();
				OnDataSetChanged();
			}
		}

		public int DividerHeight { get { return dividerHeight; } set { dividerHeight = value; RequestLayout(); } }

		public void AddHeaderView(View v)
		{
			HeaderViews.Add(v);
			OnDataSetChanged();
		}

		public void SetSelection(int position)
		{
			firstPosition = position;
			firstTop = 0;
			RequestLayout();
		}

		void OnDataSetChanged()
		{
			rowHeights.Clear();
			RequestLayout();
			Invalidate();
		}

		int Total { get { return HeaderViews.Count + (adapter != null ? adapter.Count : 0); } }

		internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
		{
			return new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		}

		/// <summary>Fills its width; its height is the spec's, or the rows' when wrapping.</summary>
		protected internal override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			int width = GetDefaultSize(0, widthMeasureSpec);
			MeasureSpecMode mode = MeasureSpec.GetMode(heightMeasureSpec);
			int height = MeasureSpec.GetSize(heightMeasureSpec);
			if (mode != MeasureSpecMode.Exactly)
			{
				int rowsHeight = PaddingTop + PaddingBottom;
				for (int pos = 0; pos < Total && (mode == MeasureSpecMode.AtMost ? rowsHeight < height : pos < 1); pos++)
				{
					View row = pos < HeaderViews.Count ? HeaderViews[pos] : adapter.GetView(pos - HeaderViews.Count, null, this);
					MeasureRow(row, width);
					rowsHeight += row.MeasuredHeight + (pos > 0 ? dividerHeight : 0);
				}
				height = mode == MeasureSpecMode.AtMost ? Math.Min(rowsHeight, height) : rowsHeight;
			}
			SetMeasuredDimension(width, height);
		}

		void MeasureRow(View row, int width)
		{
			ViewGroup.LayoutParams lp = row.LayoutParameters ?? GenerateDefaultLayoutParams();
			row.Measure(ChildMeasureSpec(Exactly(width), PaddingLeft + PaddingRight, lp.Width),
				lp.Height >= 0 ? Exactly(lp.Height) : MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified));
		}

		protected internal override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			Normalize();
			int gap = Fill();
			if (gap > 0 && (firstPosition > 0 || firstTop < 0))
			{
				firstTop += gap;
				Normalize();
				Fill();
			}
		}

		/// <summary>Lays the rows out; returns the space left below the last row when the list ends above the bottom edge.</summary>
		int Fill()
		{
			var old = shown;
			var unused = new List<View>();
			foreach (var entry in old) if (entry.Key >= HeaderViews.Count) unused.Add(entry.Value);
			shown = new Dictionary<int, View>();
			DetachAllViews();
			int y = PaddingTop + firstTop, end = Height - PaddingBottom, pos = firstPosition;
			for (; pos < Total && y < end; pos++)
			{
				View row;
				if (pos < HeaderViews.Count) row = HeaderViews[pos];
				else
				{
					View convert;
					if (!old.TryGetValue(pos, out convert) || !unused.Contains(convert)) convert = unused.Count > 0 ? unused[0] : null;
					unused.Remove(convert);
					row = adapter.GetView(pos - HeaderViews.Count, convert, this);
				}
				if (row.parent != null) break;
				AddView(row);
				MeasureRow(row, Width);
				row.Layout(PaddingLeft, y, PaddingLeft + row.MeasuredWidth, y + row.MeasuredHeight);
				rowHeights[pos] = row.MeasuredHeight;
				shown[pos] = row;
				y += row.MeasuredHeight + dividerHeight;
			}
			return pos >= Total ? end - (y - dividerHeight) : 0;
		}

		int RowHeight(int pos)
		{
			int h;
			if (rowHeights.TryGetValue(pos, out h)) return h;
			foreach (int known in rowHeights.Values) return known;
			return 1;
		}

		void Normalize()
		{
			firstPosition = Math.Max(0, Math.Min(firstPosition, Total - 1));
			while (firstTop > 0 && firstPosition > 0)
			{
				firstPosition--;
				firstTop -= RowHeight(firstPosition) + dividerHeight;
			}
			if (firstPosition == 0 && firstTop > 0) firstTop = 0;
			while (firstPosition < Total - 1 && firstTop + RowHeight(firstPosition) + dividerHeight <= 0)
			{
				firstTop += RowHeight(firstPosition) + dividerHeight;
				firstPosition++;
			}
		}

		internal override bool ScrollsVertically { get { return true; } }

		internal override void ScrollByPixels(int dy)
		{
			firstTop -= dy;
			RequestLayout();
		}

		public override bool OnTouchEvent(MotionEvent e) { return DragScroll(e); }
	}

	public class PopupWindow : Java.Lang.Object
	{
		internal View Anchor;
		/// <summary>Where the window's top-left corner goes on the screen.</summary>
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

		/// <summary>Below the anchor's bottom-left corner on the screen, moved by the offsets (kept on the screen when laid out).</summary>
		public void ShowAsDropDown(View anchor, int xoff, int yoff)
		{
			if (IsShowing || ContentView == null) return;
			Anchor = anchor;
			Android.Graphics.PointF origin = AndroidHost.ScreenOrigin(anchor);
			OffsetX = (int)origin.X + xoff;
			OffsetY = (int)origin.Y + anchor.Height + yoff;
			IsShowing = true;
			Window.AddOverlay(this);
			ContentView.RequestLayout();
		}

		public void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			Window.RemoveOverlay(this);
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
			// Only the URL is recorded in this stub: nothing is fetched or drawn, while Android's
			// WebView loads and renders the page.
			Url = url;
		}
	}
}
