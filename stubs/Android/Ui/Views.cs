// Part of the Android stand-in (stubs/Android): android.view (View, ViewGroup, LayoutParams, MotionEvent, GestureDetector, LayoutInflater, Window, Display).
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.StandIn;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum SoundEffects { Click = 0 }
	public enum WindowFeatures { NoTitle = 1 }
	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, PointerDown = 5, PointerUp = 6, Mask = 255 }
	public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = -2147483648 }

	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0, CenterHorizontal = 1, Left = 3, Right = 5, FillHorizontal = 7, CenterVertical = 16, Center = 17,
		Top = 48, Bottom = 80, FillVertical = 112, Fill = 119, Start = 8388611, End = 8388613
	}

	public interface IViewParent
	{
		IViewParent Parent { get; }
		void RequestLayout();
	}

	public interface ISurfaceHolder
	{
	}

	public class View : Java.Lang.Object
	{
		public interface IOnTouchListener
		{
			bool OnTouch(View v, MotionEvent e);
		}

		public static class MeasureSpec
		{
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) { return (size & 0x3FFFFFFF) | (int)mode; }
			public static MeasureSpecMode GetMode(int measureSpec) { return (MeasureSpecMode)(measureSpec & unchecked((int)0xC0000000)); }
			public static int GetSize(int measureSpec) { return measureSpec & 0x3FFFFFFF; }
		}

		public const int NoId = -1;

		readonly Context context;
		internal readonly IAttributeSet Attributes;
		internal ViewGroup parent;
		internal IOnTouchListener TouchListener;
		internal bool IsDirty = true, LayoutRequested = true, WillNotDraw;
		/// <summary>What the last OnDraw drew (the host's Dump lists its texts).</summary>
		internal Canvas LastDraw;
		ViewGroup.LayoutParams layoutParams;
		ViewStates visibility = ViewStates.Visible;
		float alpha = 1f, translationX, translationY;
		int left, top, right, bottom, measuredWidth, measuredHeight, paddingLeft, paddingTop, paddingRight, paddingBottom;

		public View(Context context) : this(context, null, 0)
		{
		}

		public View(Context context, IAttributeSet attrs) : this(context, attrs, 0)
		{
		}

		public View(Context context, IAttributeSet attrs, int defStyle)
		{
			this.context = context;
			Attributes = attrs;
		}

		public event EventHandler Click;

		public Context Context { get { return context; } }
		public Resources Resources { get { return context.Resources; } }
		public int Id { get; set; } = NoId;
		public Java.Lang.Object Tag { get; set; }
		public bool Enabled { get; set; } = true;
		public IViewParent Parent { get { return parent; } }
		public Drawable Background { get; set; }
		public ViewStates Visibility
		{
			get { return visibility; }
			set
			{
				if (visibility == value) return;
				bool relayout = value == ViewStates.Gone || visibility == ViewStates.Gone;
				visibility = value;
				if (relayout) RequestLayout();
				Invalidate();
			}
		}
		public float Alpha { get { return alpha; } set { alpha = value; Invalidate(); } }
		public float TranslationX { get { return translationX; } set { translationX = value; Invalidate(); } }
		public float TranslationY { get { return translationY; } set { translationY = value; Invalidate(); } }
		public ViewGroup.LayoutParams LayoutParameters { get { return layoutParams; } set { layoutParams = value; RequestLayout(); } }
		public int Left { get { return left; } }
		public int Top { get { return top; } }
		public int Right { get { return right; } }
		public int Bottom { get { return bottom; } }
		public int Width { get { return right - left; } }
		public int Height { get { return bottom - top; } }
		public int MeasuredWidth { get { return measuredWidth; } }
		public int MeasuredHeight { get { return measuredHeight; } }
		public int PaddingLeft { get { return paddingLeft; } }
		public int PaddingTop { get { return paddingTop; } }
		public int PaddingRight { get { return paddingRight; } }
		public int PaddingBottom { get { return paddingBottom; } }

		public virtual float GetX() { return left + translationX; }
		public virtual float GetY() { return top + translationY; }
		public virtual void SetX(float x) { TranslationX = x - left; }
		public virtual void SetY(float y) { TranslationY = y - top; }

		public virtual void SetPadding(int left, int top, int right, int bottom)
		{
			paddingLeft = left;
			paddingTop = top;
			paddingRight = right;
			paddingBottom = bottom;
			RequestLayout();
		}

		public virtual void SetBackgroundColor(Color color)
		{
			Background = new ColorDrawable(color);
			Invalidate();
		}

		public void SetWillNotDraw(bool willNotDraw) { WillNotDraw = willNotDraw; }
		public void SetOnTouchListener(IOnTouchListener l) { TouchListener = l; }
		public virtual void PlaySoundEffect(SoundEffects soundConstant) { }
		public virtual void Invalidate()
		{
			IsDirty = true;
			AndroidHost.Schedule();
		}

		public virtual void ForceLayout() { LayoutRequested = true; }

		/// <summary>As Android: the request stops at an ancestor that has one pending (it is being laid out).</summary>
		public virtual void RequestLayout()
		{
			LayoutRequested = true;
			if (parent != null && !parent.LayoutRequested) parent.RequestLayout();
			AndroidHost.Schedule();
		}

		public virtual void BringToFront()
		{
			if (parent != null) parent.BringChildToFront(this);
		}

		public virtual bool PerformClick()
		{
			if (Click == null) return false;
			PlaySoundEffect(SoundEffects.Click);
			Click(this, EventArgs.Empty);
			return true;
		}

		/// <summary>The touch listener first, then OnTouchEvent (Android's View.dispatchTouchEvent).</summary>
		public virtual bool DispatchTouchEvent(MotionEvent e)
		{
			if (TouchListener != null && Enabled && TouchListener.OnTouch(this, e)) return true;
			return OnTouchEvent(e);
		}

		/// <summary>A clickable view (a Click subscriber, or a Button) takes the touch; a release inside it clicks.</summary>
		public virtual bool OnTouchEvent(MotionEvent e)
		{
			// This stub clicks at once on any release inside the bounds, unlike Android, which
			// posts the click and skips it if the press left the view, beyond a slop, during the
			// gesture.
			bool clickable = Click != null || ClickableByDefault;
			if (clickable && Enabled && e.Action == MotionEventActions.Up
				&& e.GetX() >= 0 && e.GetY() >= 0 && e.GetX() < Width && e.GetY() < Height) PerformClick();
			return clickable;
		}

		internal virtual bool ClickableByDefault { get { return false; } }

		public void Measure(int widthMeasureSpec, int heightMeasureSpec)
		{
			measured = true;
			lastWidthSpec = widthMeasureSpec;
			lastHeightSpec = heightMeasureSpec;
			// This stub does not check that OnMeasure called SetMeasuredDimension, unlike Android,
			// which throws an IllegalStateException when it did not.
			OnMeasure(widthMeasureSpec, heightMeasureSpec);
		}

		bool measured;
		int lastWidthSpec, lastHeightSpec;

		public static int GetDefaultSize(int size, int measureSpec)
		{
			return MeasureSpec.GetMode(measureSpec) == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(measureSpec);
		}

		protected internal virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
		{
			// The default here measures from 0, unlike Android, which starts from the suggested
			// minimum size given by the background and the minimum width and height.
			SetMeasuredDimension(GetDefaultSize(0, widthMeasureSpec), GetDefaultSize(0, heightMeasureSpec));
		}

		protected internal void SetMeasuredDimension(int measuredWidth, int measuredHeight)
		{
			this.measuredWidth = measuredWidth;
			this.measuredHeight = measuredHeight;
		}

		public void Layout(int l, int t, int r, int b)
		{
			bool changed = l != left || t != top || r != right || b != bottom;
			if (changed)
			{
				int oldWidth = Width, oldHeight = Height;
				left = l;
				top = t;
				right = r;
				bottom = b;
				if (oldWidth != Width || oldHeight != Height) OnSizeChanged(Width, Height, oldWidth, oldHeight);
				Invalidate();
			}
			if (changed || LayoutRequested)
			{
				OnLayout(changed, l, t, r, b);
				// A child that asked for layout during OnLayout (its LayoutParameters or
				// Visibility set there) gets a second pass, as Android's ViewRootImpl runs one.
				var group = this as ViewGroup;
				if (measured && group != null && group.ChildLayoutRequested())
				{
					Measure(lastWidthSpec, lastHeightSpec);
					OnLayout(false, l, t, r, b);
				}
			}
			LayoutRequested = false;
		}

		protected internal virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
		protected internal virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
		protected internal virtual void OnDraw(Canvas canvas) { }
		protected internal virtual void OnFinishInflate() { }

		public View FindViewById(int id)
		{
			return id == NoId ? null : FindViewTraversal(id);
		}

		public T FindViewById<T>(int id) where T : View
		{
			return (T)FindViewById(id);
		}

		public View FindViewWithTag(Java.Lang.Object tag)
		{
			return tag == null ? null : FindViewWithTagTraversal(tag);
		}

		internal virtual View FindViewTraversal(int id)
		{
			return Id == id ? this : null;
		}

		internal virtual View FindViewWithTagTraversal(Java.Lang.Object tag)
		{
			return TagEquals(Tag, tag) ? this : null;
		}

		/// <summary>Java's equals: boxes of strings and numbers compare by value.</summary>
		static bool TagEquals(Java.Lang.Object a, Java.Lang.Object b)
		{
			return a != null && a.Equals(b);
		}
	}

	public abstract class ViewGroup : View, IViewParent
	{
		public class LayoutParams : Java.Lang.Object
		{
			public const int FillParent = -1;
			public const int MatchParent = -1;
			public const int WrapContent = -2;
			public int Width;
			public int Height;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			public LayoutParams(LayoutParams source) : this(source.Width, source.Height)
			{
			}
		}

		public class MarginLayoutParams : LayoutParams
		{
			public int LeftMargin, TopMargin, RightMargin, BottomMargin;

			public MarginLayoutParams(int width, int height) : base(width, height)
			{
			}

			public MarginLayoutParams(LayoutParams source) : base(source)
			{
				var m = source as MarginLayoutParams;
				if (m != null) SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
			}

			public virtual void SetMargins(int left, int top, int right, int bottom)
			{
				LeftMargin = left;
				TopMargin = top;
				RightMargin = right;
				BottomMargin = bottom;
			}
		}

		/// <summary>
		/// This stub uses a fixed 16 px, unlike Android, whose touch slop comes from
		/// ViewConfiguration and is scaled by the screen density.
		/// </summary>
		const float TouchSlop = 16f;
		readonly List<View> children = new List<View>();
		View touchTarget;
		float dragDownY, dragLastY;
		bool dragging;

		protected ViewGroup(Context context) : this(context, null, 0)
		{
		}

		protected ViewGroup(Context context, IAttributeSet attrs) : this(context, attrs, 0)
		{
		}

		protected ViewGroup(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			WillNotDraw = true;
		}

		public int ChildCount { get { return children.Count; } }

		public View GetChildAt(int index)
		{
			return index >= 0 && index < children.Count ? children[index] : null;
		}

		public int IndexOfChild(View child)
		{
			return children.IndexOf(child);
		}

		public virtual void AddView(View child)
		{
			AddView(child, -1);
		}

		public virtual void AddView(View child, int index)
		{
			AddView(child, index, child.LayoutParameters ?? GenerateDefaultLayoutParams());
		}

		public virtual void AddView(View child, LayoutParams @params)
		{
			AddView(child, -1, @params);
		}

		public virtual void AddView(View child, int index, LayoutParams @params)
		{
			if (child == null) throw new ArgumentNullException(nameof(child));
			if (child.parent != null)
				throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			if (!CheckLayoutParams(@params)) @params = GenerateLayoutParams(@params);
			child.LayoutParameters = @params;
			child.parent = this;
			// An index past the end appends the child in this stub, unlike Android, which throws
			// IndexOutOfBoundsException for an index greater than the child count.
			if (index < 0 || index > children.Count) children.Add(child);
			else children.Insert(index, child);
			RequestLayout();
			Invalidate();
		}

		public virtual void RemoveView(View view)
		{
			if (view == null || !children.Remove(view)) return;
			view.parent = null;
			if (touchTarget == view) touchTarget = null;
			RequestLayout();
			Invalidate();
		}

		public virtual void RemoveViewAt(int index)
		{
			RemoveView(GetChildAt(index));
		}

		public virtual void RemoveAllViews()
		{
			foreach (View child in children) child.parent = null;
			children.Clear();
			touchTarget = null;
			RequestLayout();
			Invalidate();
		}

		/// <summary>Takes every child off without asking for a layout; the touch target stays if it comes back (ListView's rebinding).</summary>
		internal void DetachAllViews()
		{
			foreach (View child in children) child.parent = null;
			children.Clear();
		}

		public virtual void BringChildToFront(View child)
		{
			if (!children.Remove(child)) return;
			children.Add(child);
			RequestLayout();
			Invalidate();
		}

		internal virtual LayoutParams GenerateDefaultLayoutParams()
		{
			return new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
		}

		/// <summary>
		/// Android's dispatch: on Down the topmost visible child under the point that takes the
		/// event becomes the target and gets the rest of the gesture; unhandled events fall to this
		/// view's listener and OnTouchEvent. InterceptTouch (the scrolling views) can take the
		/// gesture over, the child then getting Cancel.
		/// </summary>
		public override bool DispatchTouchEvent(MotionEvent e)
		{
			if (e.Action == MotionEventActions.Down || (touchTarget != null && touchTarget.parent != this)) touchTarget = null;
			bool intercepted = e.Action == MotionEventActions.Down || touchTarget != null ? InterceptTouch(e) : true;
			bool handled = false, newTarget = false;
			if (!intercepted && e.Action == MotionEventActions.Down)
				for (int i = children.Count - 1; i >= 0; i--)
				{
					View child = children[i];
					if (child.Visibility != ViewStates.Visible || !HitsChild(child, e.GetX(), e.GetY())) continue;
					if (DispatchToChild(child, e))
					{
						touchTarget = child;
						handled = newTarget = true;
						break;
					}
				}
			if (touchTarget == null) handled = base.DispatchTouchEvent(e);
			else if (!newTarget)
			{
				if (intercepted)
				{
					var cancel = MotionEvent.Obtain(e);
					cancel.Action = MotionEventActions.Cancel;
					DispatchToChild(touchTarget, cancel);
					touchTarget = null;
					handled = true;
				}
				else handled = DispatchToChild(touchTarget, e);
			}
			if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Cancel) touchTarget = null;
			return handled;
		}

		static bool HitsChild(View child, float x, float y)
		{
			float left = child.Left + child.TranslationX, top = child.Top + child.TranslationY;
			return x >= left && y >= top && x < left + child.Width && y < top + child.Height;
		}

		static bool DispatchToChild(View child, MotionEvent e)
		{
			var local = MotionEvent.Obtain(e);
			local.OffsetLocation(-(child.Left + child.TranslationX), -(child.Top + child.TranslationY));
			return child.DispatchTouchEvent(local);
		}

		/// <summary>Views that scroll vertically (ScrollView, ListView) take a drag past the touch slop.</summary>
		internal virtual bool InterceptTouch(MotionEvent e)
		{
			if (!ScrollsVertically) return false;
			switch (e.Action)
			{
				case MotionEventActions.Down:
					dragDownY = dragLastY = e.GetY();
					dragging = false;
					break;
				case MotionEventActions.Move:
					if (!dragging && Math.Abs(e.GetY() - dragDownY) > TouchSlop)
					{
						dragging = true;
						dragLastY = e.GetY();
					}
					break;
				default:
					dragging = false;
					break;
			}
			return dragging;
		}

		internal virtual bool ScrollsVertically { get { return false; } }
		internal virtual void ScrollByPixels(int dy) { }

		/// <summary>OnTouchEvent of the scrolling views: a drag scrolls the content.</summary>
		internal bool DragScroll(MotionEvent e)
		{
			if (e.Action == MotionEventActions.Down) dragDownY = dragLastY = e.GetY();
			else if (e.Action == MotionEventActions.Move)
			{
				// A drag scrolls only while the finger moves in this stub, unlike Android's
				// ScrollView and ListView, which also fling with the release velocity.
				ScrollByPixels((int)Math.Round(dragLastY - e.GetY()));
				dragLastY = e.GetY();
			}
			return true;
		}

		/// <summary>Android's getChildMeasureSpec.</summary>
		internal static int ChildMeasureSpec(int spec, int padding, int childDimension)
		{
			MeasureSpecMode mode = MeasureSpec.GetMode(spec);
			int size = Math.Max(0, MeasureSpec.GetSize(spec) - padding);
			if (childDimension >= 0) return MeasureSpec.MakeMeasureSpec(childDimension, MeasureSpecMode.Exactly);
			// An unspecified parent spec gives the child size 0 in this stub; Android does the
			// same only for apps targeting before API 23, and later targets pass the remaining
			// size along.
			if (mode == MeasureSpecMode.Unspecified) return MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
			if (childDimension == LayoutParams.MatchParent) return MeasureSpec.MakeMeasureSpec(size, mode);
			return MeasureSpec.MakeMeasureSpec(size, MeasureSpecMode.AtMost);
		}

		/// <summary>Android's resolveSize.</summary>
		internal static int ResolveSize(int size, int spec)
		{
			switch (MeasureSpec.GetMode(spec))
			{
				case MeasureSpecMode.Exactly: return MeasureSpec.GetSize(spec);
				case MeasureSpecMode.AtMost: return Math.Min(size, MeasureSpec.GetSize(spec));
				default: return size;
			}
		}

		internal static int Exactly(int size)
		{
			return MeasureSpec.MakeMeasureSpec(Math.Max(0, size), MeasureSpecMode.Exactly);
		}

		internal static MarginLayoutParams Margins(View child)
		{
			return child.LayoutParameters as MarginLayoutParams ?? new MarginLayoutParams(child.LayoutParameters ?? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent));
		}

		internal virtual void MeasureChildWithMargins(View child, int widthSpec, int widthUsed, int heightSpec, int heightUsed)
		{
			MarginLayoutParams lp = Margins(child);
			child.Measure(ChildMeasureSpec(widthSpec, PaddingLeft + PaddingRight + lp.LeftMargin + lp.RightMargin + widthUsed, lp.Width),
				ChildMeasureSpec(heightSpec, PaddingTop + PaddingBottom + lp.TopMargin + lp.BottomMargin + heightUsed, lp.Height));
		}

		internal virtual bool CheckLayoutParams(LayoutParams p)
		{
			return p != null;
		}

		internal virtual LayoutParams GenerateLayoutParams(LayoutParams p)
		{
			return p;
		}

		internal bool ChildLayoutRequested()
		{
			foreach (View child in children)
				if (child.LayoutRequested && child.Visibility != ViewStates.Gone) return true;
			return false;
		}

		internal override View FindViewTraversal(int id)
		{
			if (Id == id) return this;
			foreach (View child in children)
			{
				View found = child.FindViewTraversal(id);
				if (found != null) return found;
			}
			return null;
		}

		internal override View FindViewWithTagTraversal(Java.Lang.Object tag)
		{
			View found = base.FindViewWithTagTraversal(tag);
			for (int i = 0; found == null && i < children.Count; i++) found = children[i].FindViewWithTagTraversal(tag);
			return found;
		}
	}

	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float[] xs, ys;
		float offsetX, offsetY;

		internal MotionEvent(long downTime, long eventTime, MotionEventActions action, float[] xs, float[] ys)
		{
			DownTime = downTime;
			EventTime = eventTime;
			Action = action;
			this.xs = xs;
			this.ys = ys;
		}

		public MotionEventActions Action { get; set; }
		public long DownTime { get; }
		public long EventTime { get; }
		public int PointerCount { get { return xs.Length; } }
		public float RawX { get { return xs[0] - offsetX; } }
		public float RawY { get { return ys[0] - offsetY; } }

		public float GetX() { return xs[0]; }
		public float GetX(int pointerIndex) { return xs[pointerIndex]; }
		public float GetY() { return ys[0]; }
		public float GetY(int pointerIndex) { return ys[pointerIndex]; }

		public void OffsetLocation(float deltaX, float deltaY)
		{
			for (int i = 0; i < xs.Length; i++)
			{
				xs[i] += deltaX;
				ys[i] += deltaY;
			}
			offsetX += deltaX;
			offsetY += deltaY;
		}

		/// <summary>
		/// This stub does nothing, so the event stays usable, unlike Android, which returns the
		/// event to a pool and throws if it is recycled twice.
		/// </summary>
		public void Recycle() { }

		public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState)
		{
			return new MotionEvent(downTime, eventTime, action, new[] { x }, new[] { y });
		}

		public static MotionEvent Obtain(MotionEvent other)
		{
			var e = new MotionEvent(other.DownTime, other.EventTime, other.Action, (float[])other.xs.Clone(), (float[])other.ys.Clone());
			e.offsetX = other.offsetX;
			e.offsetY = other.offsetY;
			return e;
		}
	}

	public class GestureDetector : Java.Lang.Object
	{
		public interface IOnGestureListener
		{
			bool OnDown(MotionEvent e);
			bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
			void OnLongPress(MotionEvent e);
			bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
			void OnShowPress(MotionEvent e);
			bool OnSingleTapUp(MotionEvent e);
		}

		/// <summary>
		/// These thresholds are fixed pixel values in this stub, unlike Android's GestureDetector,
		/// which takes them from ViewConfiguration scaled by the screen density.
		/// </summary>
		const float TouchSlop = 16f, MinFlingVelocity = 100f;
		const int ShowPressMillis = 100, LongPressMillis = 500;
		readonly IOnGestureListener listener;
		MotionEvent down;
		bool scrolling, longPressed;
		int pressGeneration;
		float lastX, lastY, velocityX, velocityY;
		long lastTime;

		public GestureDetector(IOnGestureListener listener)
		{
			this.listener = listener;
		}

		public GestureDetector(Context context, IOnGestureListener listener) : this(listener)
		{
		}

		public virtual bool OnTouchEvent(MotionEvent e)
		{
			float x = e.GetX(), y = e.GetY();
			switch (e.Action)
			{
				case MotionEventActions.Down:
					down = MotionEvent.Obtain(e);
					scrolling = longPressed = false;
					lastX = x;
					lastY = y;
					lastTime = e.EventTime;
					velocityX = velocityY = 0;
					int generation = ++pressGeneration;
					MotionEvent pressed = down;
					UiThread.PostDelayed(() => { if (generation == pressGeneration) listener.OnShowPress(pressed); }, ShowPressMillis);
					UiThread.PostDelayed(() =>
					{
						if (generation != pressGeneration) return;
						longPressed = true;
						listener.OnLongPress(pressed);
					}, LongPressMillis);
					return listener.OnDown(e);
				case MotionEventActions.Move:
					if (down == null || longPressed) return false;
					if (!scrolling)
					{
						float tx = x - down.GetX(), ty = y - down.GetY();
						if (tx * tx + ty * ty <= TouchSlop * TouchSlop) return false;
						scrolling = true;
						pressGeneration++;
					}
					float dx = lastX - x, dy = lastY - y;
					long dt = Math.Max(1, e.EventTime - lastTime);
					// Velocity here comes from the last Move alone; for example, 30 px in 10 ms
					// gives 3000 px/s. This differs from Android, whose GestureDetector estimates
					// velocity with a VelocityTracker over the recent events.
					velocityX = -dx * 1000f / dt;
					velocityY = -dy * 1000f / dt;
					lastX = x;
					lastY = y;
					lastTime = e.EventTime;
					return listener.OnScroll(down, e, dx, dy);
				case MotionEventActions.Up:
					pressGeneration++;
					if (down == null || longPressed) return false;
					if (!scrolling) return listener.OnSingleTapUp(e);
					if (Math.Abs(velocityX) > MinFlingVelocity || Math.Abs(velocityY) > MinFlingVelocity)
						return listener.OnFling(down, e, velocityX, velocityY);
					return false;
				case MotionEventActions.Cancel:
					pressGeneration++;
					down = null;
					return false;
			}
			return false;
		}
	}

	public class LayoutInflater : Java.Lang.Object
	{
		public LayoutInflater(Context context)
		{
			Context = context;
		}

		public virtual Context Context { get; }

		public static LayoutInflater From(Context context)
		{
			var activity = context as Android.App.Activity;
			return activity != null ? activity.LayoutInflater : new LayoutInflater(context);
		}

		public virtual View Inflate(int resource, ViewGroup root)
		{
			return Inflate(resource, root, root != null);
		}

		/// <summary>Reads Resources/layout/&lt;name&gt;.xml (see Inflation); returns root when the view was attached to it.</summary>
		public virtual View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			return Inflation.Inflate(Context, resource, root, attachToRoot);
		}
	}

	public class Window : Java.Lang.Object
	{
		/// <summary>The shown dialogs and popup windows, lowest first; the host lays them over the activity content.</summary>
		internal static readonly List<Java.Lang.Object> Overlays = new List<Java.Lang.Object>();

		internal static void AddOverlay(Java.Lang.Object window)
		{
			lock (Overlays) Overlays.Add(window);
			AndroidHost.Schedule();
		}

		internal static void RemoveOverlay(Java.Lang.Object window)
		{
			lock (Overlays) Overlays.Remove(window);
			AndroidHost.Schedule();
		}

		/// <summary>A copy of the shown overlays, lowest first (safe on any thread).</summary>
		internal static Java.Lang.Object[] ShownOverlays()
		{
			lock (Overlays) return Overlays.ToArray();
		}

		internal int BackgroundResource;

		internal Window(Context context)
		{
			Context = context;
		}

		public Context Context { get; }

		public virtual void SetBackgroundDrawableResource(int resId)
		{
			// This stub only stores the id, unlike Android, which loads the drawable and sets it
			// as the window background.
			BackgroundResource = resId;
		}
	}

	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	internal sealed class WindowManagerStandIn : Java.Lang.Object, IWindowManager
	{
		public WindowManagerStandIn(Context context)
		{
			DefaultDisplay = new Display(context);
		}

		public Display DefaultDisplay { get; }
	}

	public class Display : Java.Lang.Object
	{
		readonly Context context;

		internal Display(Context context)
		{
			this.context = context;
		}

		public void GetSize(Point outSize)
		{
			DisplayMetrics metrics = context.Resources.DisplayMetrics;
			outSize.X = metrics.WidthPixels;
			outSize.Y = metrics.HeightPixels;
		}
	}

	public class SurfaceView : View
	{
		public SurfaceView(Context context) : base(context)
		{
		}

		public SurfaceView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public SurfaceView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}
}

namespace Android.Views.InputMethods
{
	/// <summary>Placeholder: the app imports this namespace without using it.</summary>
	public sealed class InputMethodManager : Java.Lang.Object
	{
		InputMethodManager()
		{
		}
	}
}

namespace Android.Gestures
{
	/// <summary>Placeholder: the app imports this namespace without using it.</summary>
	public sealed class Gesture : Java.Lang.Object
	{
	}
}
