/*
 * Horizontal selector that draws one evenly spaced dot per item with its text label above it, plus
 * a highlighted dot for the selected item. Dragging that dot and releasing snaps to the nearest
 * item through a 200 ms animation. The animation ends by setting SelectedIndex, which raises
 * Select. moveX holds the dragged or animated x and is -1 when the dot rests on its item.
 */
using System;
using System.Linq;

using Android.Animation;
using Android.Content;
using Android.Views;
using Android.Content.Res;
using Android.Widget;
using Android.Graphics;
using Android.Runtime;
using Android.Graphics.Drawables;
using Android.Views.Animations;
using Android.Gestures;
using Android.Util;

namespace Evtelio
{
	public class CSOptionSlider : View, ICSBarItemHolder, View.IOnTouchListener {

		public delegate void SelectDelegate (CSBarItem item);
		public event SelectDelegate Select;

		public CSBarItem.ItemCollection Items;
		private PointF moveLast = null;
		private float moveX = -1;
		private int targetSelectedIndex = -1;
		private int selectedIndex = -1;

		/// <summary>
		/// The first item added selects index 0 directly, without raising Select.
		/// </summary>
		public void ItemAdded (CSBarItem item) {
			if (selectedIndex == -1) selectedIndex = 0;
			this.Invalidate ();
		}

		public int SelectedIndex {
			get {
				return selectedIndex;
			}
			// An empty list forces -1 and an index past the end wraps to 0. Select is raised on
			// every set with a nonnegative index, even when the index does not change.
			set {
				if (Items.Count == 0) {
					selectedIndex = -1;

				} else if (value >= Items.Count) {
					selectedIndex = 0;

				} else {
					selectedIndex = value;

				}

				this.Invalidate ();

				if (selectedIndex >= 0 && Select != null) Select (Items [selectedIndex]);
			}
		}

		public void ItemRequestsUpdate (CSBarItem item) {
			this.Invalidate ();
		}

		public CSOptionSlider (Context context) : base(context) {
			Initialize ();
		}

		public CSOptionSlider (Context context, IAttributeSet attrs) : base(context, attrs) {
			Initialize ();
		}

		public CSOptionSlider (Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			Initialize ();
		}

		void Initialize () {
			this.Items = new CSBarItem.ItemCollection (this);
			this.SetOnTouchListener (this);
		}

		public bool OnTouch (View v, MotionEvent e) {
			// With one item or none, there is nothing to move to, so touches are consumed and
			// ignored.
			if (Items.Count <= 1) return true;

			PointF p = new PointF (e.GetX (0), e.GetY (0));

			// Dot diameter is half the height, and dot centres run from d/2 to Width - d/2.
			// Example: Width 300, Height 40 gives d = 20, length 280, and spacing 140 for three
			// items.
			float circleDiameter = this.Height * 0.5f;
			float length = this.Width - circleDiameter;
			float spacing = Items.Count > 1 ? length / (Items.Count - 1) : 0;
			float x = circleDiameter * 0.5f + spacing * SelectedIndex;

			// A drag starts only when Down lands within one diameter of the selected dot's centre.
			if (e.Action == MotionEventActions.Down && p.X > x - circleDiameter && p.X < x + circleDiameter) {
				moveLast = p;
				moveX = x;
			}
				
			if (e.Action == MotionEventActions.Move && moveLast != null) {
				float dx = p.X - moveLast.X;

				moveLast = p;

				moveX += dx;
				if (moveX < circleDiameter * 0.5f) {
					moveX = circleDiameter * 0.5f;
				}
					
				if (moveX > this.Width - circleDiameter * 0.5f) {
					moveX = this.Width - circleDiameter * 0.5f;
				}

				this.Invalidate ();
			}

			if (e.Action == MotionEventActions.Up) {
				moveLast = null;

				// Rounds to the nearest item. In the example above, a release at x 200 gives
				// (200-10)/140 ≈ 1.36, which rounds to index 1 before being clamped to the valid
				// range.
				targetSelectedIndex = (int)Math.Round ((p.X - circleDiameter * 0.5f) / spacing);
				if (targetSelectedIndex < 0) targetSelectedIndex = 0;
				if (targetSelectedIndex >= Items.Count) targetSelectedIndex = Items.Count - 1;

				// Animates when the target changes or a drag was in progress, starting from the
				// current drag position or the resting centre.
				if (targetSelectedIndex != SelectedIndex || moveX > -1) {
					if (moveX == -1) moveX = x;

					float nx = circleDiameter * 0.5f + spacing * targetSelectedIndex;
					ValueAnimator animator = ValueAnimator.OfFloat (moveX, nx);
					animator.SetInterpolator (new DecelerateInterpolator ());
					animator.SetDuration (200);
					animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs ae) => {
						moveX = (float)ae.Animation.AnimatedValue;
						this.Invalidate ();
					};
					animator.AnimationEnd += (object sender, EventArgs ae) => {
						moveX = -1;
						if (targetSelectedIndex > -1) {
							SelectedIndex = targetSelectedIndex;
						}
					};
					animator.Start ();

				}
				moveLast = null;
				// moveX is cleared after the animator's start value has been read; the animator's
				// update callbacks set it again on the following frames.
				moveX = -1;
				this.Invalidate ();
			}

			return true;
		}

		protected override void OnDraw (Canvas canvas) {
			base.OnDraw (canvas);

			float circleDiameter = this.Height * 0.5f;
			Rect textBounds = new Rect ();
			Paint paint = new Paint ();
			paint.StrokeWidth = 2 * (int)Resources.DisplayMetrics.DensityDpi / 160;
			paint.Color = Color.Argb (255, 183, 183, 183);
			paint.SetStyle (Paint.Style.Fill);
			paint.AntiAlias = true;

			Paint textPaint = new Paint ();
			textPaint.SetTypeface (CSFont.fonts ["OpenSans"].typeface);
			textPaint.TextSize = circleDiameter * 0.65f;
			textPaint.Color = Color.Black;
			textPaint.AntiAlias = true;

			float x = circleDiameter;
			float y = circleDiameter + circleDiameter * 0.5f;

			float length = this.Width - circleDiameter;
			canvas.DrawLine (x, y, x + length, y, paint);

			if (Items.Count == 0) {
				textBounds.Dispose ();
				paint.Dispose ();
				textPaint.Dispose ();
				return;
			}

			float spacing = Items.Count > 1 ? (length) / (Items.Count - 1) : 0;

			x = circleDiameter * 0.5f;
			foreach (CSBarItem item in this.Items) {
				paint.Color = Color.Argb (255, 183, 183, 183);
				paint.SetStyle (Paint.Style.Fill);
				canvas.DrawCircle (x, y, circleDiameter * 0.5f, paint);

				// Each label is centred over its dot but clamped inside the view. Offsetting by
				// the bounds' Left and Top puts the glyph box's top edge at y 0.
				textPaint.GetTextBounds (item.Text, 0, item.Text.Length, textBounds);
				float tx = x - textBounds.Width () * 0.5f;
				if (tx < 0) tx = 0;
				if (tx + textBounds.Width () > this.Width) tx = this.Width - textBounds.Width ();
				float ty = 0;
				canvas.DrawText (item.Text, tx - textBounds.Left, ty - textBounds.Top, textPaint);

				x += spacing;
			}

			// The highlighted dot is drawn last, over the item dots, at the drag or animation
			// position if one is active.
			if (moveX > -1) {
				x = moveX;
			} else {
				x = circleDiameter * 0.5f + spacing * SelectedIndex;
			}
			paint.Color = Color.Argb (255, 248, 0, 255);
			paint.SetStyle (Paint.Style.Fill);
			canvas.DrawCircle (x, y, circleDiameter * 0.5f, paint);

			textBounds.Dispose ();
			paint.Dispose ();
			textPaint.Dispose ();

		}

	}
}
