/*
 * Draws a vertical slider whose handle sits on a track between two end dots, each one view-width
 * from the ends. Touch input sets Value from the finger's height. Each change raises ValueChange
 * and redraws. While the handle is dragged, moveY holds its drawn position, and -1 means no drag.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.Runtime;
using Android.Util;

namespace Evtelio
{
	public class CSGlowSlider : View, View.IOnTouchListener
	{

		public delegate void ValueChangeHandler (CSGlowSlider slider);

		public event ValueChangeHandler ValueChange;

		/// <summary>
		/// Value/Max sets the handle's position, so Max must be nonzero.
		/// </summary>
		int _max = 100;
		public int Max {
			get {
				return _max;
			}
			set {
				_max = value;
				Invalidate ();
			}
		}

		int _value;
		public int Value {
			get { 
				return _value;
			}
			set {
				_value = value;
				// Raised on every assignment, including programmatic ones and assignments that
				// keep the same value.
				if (ValueChange != null) ValueChange (this);
				Invalidate ();
			}
		}

		float moveY = -1;
		float moveTouchY;

		public CSGlowSlider (Context context) : base(context) {
			Initialize ();
		}

		public CSGlowSlider (Context context, IAttributeSet attrs) : base(context, attrs) {
			Initialize ();
		}

		public CSGlowSlider (Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			Initialize ();
		}

		void Initialize () {
			this.SetOnTouchListener (this);
		}

		/// <summary>
		/// A Down within 10 dp of the handle starts a drag. On every Move or Up, Value is
		/// recomputed from the finger's y, whether or not a drag began on the handle. Example:
		/// Width 40, Height 440 gives a 360 px track, and y 130 gives (130-40)/360 = 0.25, so Max
		/// 200 yields 50.
		/// </summary>
		public bool OnTouch (View v, MotionEvent e) {
			float x = e.GetX ();
			float y = e.GetY ();

			float trackLength = this.Height - this.Width * 2;
			float valueFactor = (float)Value / (float)Max;

			float h = this.Width + trackLength * valueFactor;
			float hb = 10 * (int)Resources.DisplayMetrics.DensityDpi / 160;
			if (e.Action == MotionEventActions.Down && y > h - hb && y < h + hb) {
				moveY = h;
				moveTouchY = y;
			}

			if (e.Action == MotionEventActions.Move && moveY >= 0) {

				// During a drag, a finger beyond the track ends only re-bases moveTouchY and
				// returns before Value is updated.
				if (y < this.Width - hb || y > this.Height - this.Width + hb) {
					moveTouchY = y;
					return true;
				}

				float dy = y - moveTouchY;
				moveTouchY = y;

				moveY += dy;
				if (moveY < this.Width) {
					moveY = this.Width;
				}
				if (moveY > this.Height - this.Width) {
					moveY = this.Height - this.Width;
				}

			}

			if (e.Action == MotionEventActions.Up) {
				moveY = -1;
			}

			if (e.Action == MotionEventActions.Up || e.Action == MotionEventActions.Move) {
				y -= this.Width;

				if (y < 0) y = 0;

				float pct = y / trackLength;
				if (pct > 1) pct = 1;

				Value = (int)Math.Round (Max * pct);
			}

			return true;
		}

		protected override void OnDraw (Canvas canvas) {
			base.OnDraw (canvas);
			float width = this.Width;
			float height = this.Height;

			float trackLength = this.Height - this.Width * 2;

			Paint paint = new Paint ();
			paint.AntiAlias = true;
			paint.SetStyle (Paint.Style.Fill);

			float circleDiameter = width * 0.4f;

			paint.Color = Color.White;
			canvas.DrawCircle (width * 0.5f, width * 0.5f, circleDiameter * 0.5f, paint);
			paint.Color = Color.Black;
			canvas.DrawCircle (width * 0.5f, height - width * 0.5f, circleDiameter * 0.5f, paint);

			paint.SetStyle (Paint.Style.Stroke);
			paint.SetARGB (255, 89, 89, 89);
			paint.StrokeWidth = 2 * (int)Resources.DisplayMetrics.DensityDpi / 160;
			canvas.DrawLine (width * 0.5f, width, width * 0.5f, height - width, paint);

			float valueFactor = (float)Value / (float)Max;
			// While dragging, the handle follows moveY; otherwise its position comes from Value.
			float h = moveY >= 0 ? moveY : width + trackLength * valueFactor;

			paint.SetARGB (255, 68, 68, 68);
			paint.StrokeWidth = 8 * (int)Resources.DisplayMetrics.DensityDpi / 160;
			canvas.DrawLine (width * 0.1f, h, width * 0.9f, h, paint);

			paint.Dispose ();
		}

	}
}
