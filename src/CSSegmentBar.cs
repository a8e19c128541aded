/*
 * Draws a row of equal-width outlined segments with centered text, one of them selected, and
 * selects a segment when a touch is released on it. OnDraw rebuilds itemBounds on each pass, and
 * OnTouch hit-tests against those bounds, so taps use the layout from the last draw. A tap starts
 * a 100 ms animator whose value fades the tapped segment's colour from white to the selected
 * colour. The item collection notifies the bar of additions and updates through ItemAdded and
 * ItemRequestsUpdate.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Graphics.Drawables.Shapes;
using Android.Graphics.Drawables;
using Android.Animation;
using Android.Views.Animations;
using Android.Content.Res;
using System.Linq;
using Android.Runtime;

namespace Evtelio
{
	public class CSSegmentBar : View, ICSBarItemHolder, View.IOnTouchListener
	{
		public delegate void ChangeDelegate(CSSegmentBar bar, CSBarItem selectedItem);
		public event ChangeDelegate Change;
		
		public CSBarItem.ItemCollection Items;

		bool disabled = false;
		public bool Disabled {
			get { return disabled; }
			set {
				disabled = value;
				Invalidate ();
			}
		}

		int selectedIndex = -1;
		public int SelectedIndex {
			get { return selectedIndex; }
			// Out-of-range values and the current index are ignored, and Change fires only on a
			// real change. While a transition runs, its animator redraws each frame, so the setter
			// skips Invalidate.
			set {
				if(value < Items.Count && value >= 0 && selectedIndex != value) {
					selectedIndex = value;

					if(Change != null) {
						Change(this, Items[selectedIndex]);
					}
				}
				if(itemTransitionIndex == -1) {
					Invalidate ();
				}
			}
		}

		public CSBarItem SelectedItem {
			get {
				if(SelectedIndex < 0 || SelectedIndex >= Items.Count) {
					return null;
				}

				return Items[SelectedIndex];
			}
			// An item not in Items falls back to the first segment, or to -1 when the bar is
			// empty.
			set {
				if(Items.IndexOf(value) > -1) {
					SelectedIndex = Items.IndexOf(value);
				} else {
					SelectedIndex = Items.Count > 0 ? 0 : -1;
				}
			}
		}

		private List<RectF> itemBounds = new List<RectF>();

		private const float itemMargin = 3; // DP

		private int itemTransitionIndex = -1;
		private float itemTransitionValue = 0;
		private ValueAnimator transitionAnimator;
		
		public CSSegmentBar(Context context) : base(context) {
			Initialize();
		}
		
		public CSSegmentBar(Context context, IAttributeSet attrs) : base(context, attrs) {
			Initialize();
		}
		
		public CSSegmentBar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			Initialize();
		}
		
		void Initialize() {
			this.SetOnTouchListener (this);

			Items = new CSBarItem.ItemCollection (this);
		}

		/// <summary>
		/// The first item is selected by writing the field directly, so Change is not raised.
		/// </summary>
		public void ItemAdded(CSBarItem item) {
			if(Items.Count == 1) {
				selectedIndex = 0;
			} else {
				Invalidate();
			}
		}

		public void ItemRequestsUpdate(CSBarItem item) {
			Invalidate ();
		}

		/// <summary>
		/// Every touch is consumed, and only the release of the first pointer is acted on. Tapping
		/// the already selected segment, or a gap between segments, does nothing.
		/// </summary>
		public bool OnTouch(View v, MotionEvent e) {
			if(Disabled) {
				return true;
			}

			var point = new PointF(e.GetX(0), e.GetY(0));

			if(e.Action == MotionEventActions.Up) {
				for(var i = 0; i < itemBounds.Count; i++) {
					if(PointInRect(point, itemBounds[i])) {
						if(SelectedIndex == i) {
							break;
						}

						PlaySoundEffect(SoundEffects.Click);

						// Cancelling runs the old animator's handlers, which reset
						// itemTransitionIndex, so the new index must be set after this. Setting it
						// before SelectedIndex makes the setter skip its own Invalidate.
						if(transitionAnimator != null) {
							transitionAnimator.Cancel();
						}

						itemTransitionIndex = i;
						SelectedIndex = i;
						transitionAnimator = ValueAnimator.OfFloat(0, 1);
						transitionAnimator.SetDuration(100);
						transitionAnimator.SetInterpolator(new LinearInterpolator ());
						transitionAnimator.Update += delegate(object sender, ValueAnimator.AnimatorUpdateEventArgs ev) {
							itemTransitionValue = (float)ev.Animation.AnimatedValue;
							Invalidate();
						};
						transitionAnimator.AnimationEnd += delegate {
							itemTransitionIndex = -1;
							transitionAnimator = null;

							Invalidate();
						};
						transitionAnimator.AnimationCancel += delegate {
							itemTransitionIndex = -1;
							transitionAnimator = null;

							Invalidate();
						};
						transitionAnimator.Start();
						break;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// With Width 900, three items and 320 dpi, itemWidth is 300 and margin is 6, so the second
		/// segment spans 306 to 594.
		/// </summary>
		protected override void OnDraw (Canvas canvas)
		{
			var metrics = Resources.DisplayMetrics;

			itemBounds.Clear();

			var itemWidth = (float)Width / (float)Items.Count;

			var margin = itemMargin * (int)metrics.DensityDpi / 160;

			var typePaint = new Paint ();
			typePaint.SetTypeface (CSFont.fonts ["OpenSans-Light"].typeface);
			typePaint.TextSize = Height * 0.34f;
			typePaint.AntiAlias = true;

			var strokePaint = new Paint ();
			strokePaint.SetStyle (Paint.Style.Stroke);
			strokePaint.AntiAlias = true;
			strokePaint.StrokeWidth = 1f * (int)metrics.DensityDpi / 160f;

			var textRect = new Rect ();

			for(var i = 0; i < Items.Count; i++) {
				var item = Items[i];
				if(itemTransitionIndex == i && !Disabled) {
					typePaint.Color = ColorBlend (Color.White, Color.Argb(255, 248, 0, 255), itemTransitionValue);
					strokePaint.Color = ColorBlend (Color.White, Color.Argb(255, 248, 0, 255), itemTransitionValue);
				} else if(i == selectedIndex) {
					typePaint.Color = Disabled ? Color.Argb(100, 255, 255, 255) : Color.Argb(255, 248, 0, 255);
					strokePaint.Color = Disabled ? Color.Argb(100, 255, 255, 255) : Color.Argb(255, 248, 0, 255);
				} else {
					typePaint.Color = Disabled ? Color.Argb(30, 255, 255, 255) : Color.White;
					strokePaint.Color = Disabled ? Color.Argb(30, 255, 255, 255) : Color.White;
				}

				var width = itemWidth - margin * 2;
				var height = (float)Height;
				var left = i * itemWidth + margin;
				var top = (float)0;

				var bounds = new RectF(left, top, left + width, top + height);
				canvas.DrawRect(bounds, strokePaint);

				typePaint.GetTextBounds(item.Text, 0, item.Text.Length, textRect);

				var textLeft = left + width * 0.5f - textRect.Width() * 0.5f;
				// This centers the text's top-to-baseline height vertically. With height 100 and
				// textRect.Top -24: textTop = 50 - 12 = 38, and the baseline is drawn at 38 + 24 =
				// 62.
				var textTop = height * 0.5f - Math.Abs(textRect.Top) * 0.5f;
				
				canvas.DrawText(item.Text, textLeft, textTop - textRect.Top, typePaint);

				itemBounds.Add (bounds);
			}
		}

		/// <summary>
		/// Interpolates each channel, alpha included, linearly: amount 0 gives c1 and 1 gives c2.
		/// For G going from 255 to 0 at 0.25: 255 + round(-63.75) = 191.
		/// </summary>
		Color ColorBlend(Color c1, Color c2, float amount) {
			var da = c2.A - c1.A;
			var dr = c2.R - c1.R;
			var dg = c2.G - c1.G;
			var db = c2.B - c1.B;

			var toA = c1.A + (int)Math.Round(da * amount);
			var toR = c1.R + (int)Math.Round(dr * amount);
			var toG = c1.G + (int)Math.Round(dg * amount);
			var toB = c1.B + (int)Math.Round(db * amount);
			
			return Color.Argb(toA, toR, toG, toB);
		}

		bool PointInRect(PointF point, RectF rect) {
			return point.X >= rect.Left && point.X <= rect.Right && point.Y >= rect.Top && point.Y <= rect.Bottom;
		}
	}
}
