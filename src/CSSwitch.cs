/*
 * Draws an on/off switch as a horizontal line with a round knob, and flips Status when a touch is
 * released. The flip raises Change and starts a 150 ms animator. While transitionStatus is set,
 * OnDraw takes the knob position and a white-to-selected colour blend from transitionValue instead
 * of the resting state. Setting Status from code changes the state without animating.
 */
using System;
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
using Android.Runtime;

namespace Evtelio
{
	public class CSSwitch : View, View.IOnTouchListener
	{
		public event EventHandler Change;

		bool transitionStatus = false;
		float transitionValue = 0;
		ValueAnimator animator;

		bool status = false;
		public bool Status {
			get { return status; }
			// Change fires only when the value actually changes. The redraw is skipped while
			// animating, because the animator invalidates on each frame.
			set {
				if(value != status) {
					status = value;

					if(Change != null) {
						Change(this, new EventArgs());
					}
				}

				if(!transitionStatus) {
					Invalidate();
				}
			}
		}

		bool disabled = false;
		public bool Disabled {
			get { return disabled; }
			set {
				disabled = value;
				Invalidate ();
			}
		}
		
		public CSSwitch(Context context) : base(context) {
			Initialize();
		}
		
		public CSSwitch(Context context, IAttributeSet attrs) : base(context, attrs) {
			Initialize();
		}
		
		public CSSwitch(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			Initialize();
		}
		
		void Initialize() {
			SetOnTouchListener (this);
		}

		public bool OnTouch(View v, MotionEvent e) {
			if (e.Action == MotionEventActions.Up && !Disabled) {
				PlaySoundEffect(SoundEffects.Click);

				// A running animation is cancelled first (its end handler clears transitionStatus),
				// and the new one starts where the knob is.
				float from = transitionStatus ? transitionValue : (Status ? 1 : 0);
				if(animator != null) {
					animator.Cancel();
				}

				// Set before flipping Status, so the setter leaves redrawing to the animator.
				transitionStatus = true;

				Status = !Status;

				// Animates to 1 when turning on and to 0 when turning off, so transitionValue
				// also tracks the knob position.
				animator = ValueAnimator.OfFloat(new float[] { from, Status ? 1 : 0 });
				animator.SetInterpolator(new LinearInterpolator ());
				animator.Update += delegate(object sender, ValueAnimator.AnimatorUpdateEventArgs ev) {
					transitionValue = (float)ev.Animation.AnimatedValue;
					Invalidate();
				};
				animator.AnimationEnd += delegate {
					transitionStatus = false;
					Invalidate();
				};
				animator.SetDuration(150);
				animator.Start();
			}

			return true;
		}

		/// <summary>
		/// Blends only the RGB channels; the result is always fully opaque.
		/// </summary>
		Color ColorBlend(Color c1, Color c2, float amount) {
			var dr = c2.R - c1.R;
			var dg = c2.G - c1.G;
			var db = c2.B - c1.B;
			
			var toR = c1.R + (int)Math.Round(dr * amount);
			var toG = c1.G + (int)Math.Round(dg * amount);
			var toB = c1.B + (int)Math.Round(db * amount);

			return Color.Argb(255, toR, toG, toB);
		}

		protected override void OnDraw (Canvas canvas)
		{
			base.OnDraw (canvas);

			var linePaint = new Paint ();
			linePaint.SetStyle (Paint.Style.Stroke);
			linePaint.StrokeWidth = Height * 0.15f;
			linePaint.AntiAlias = true;

			var pointPaint = new Paint ();
			pointPaint.SetStyle (Paint.Style.Fill);
			pointPaint.AntiAlias = true;

			// With Height 40 and Width 100, baseX is 20 and the knob radius is 16. At rest the
			// knob centers at 16 (off) or 84 (on), while during animation it runs from 20 to 80.
			var baseX = Height * 0.5f;
			var baseCircleRadius = baseX * 0.8f;
			
			var pointX = Status ? Width - baseCircleRadius : baseCircleRadius;

			// Disabled draws grey at the resting position, even during an animation.
			if(Disabled) {
				pointPaint.Color = Color.Argb(255, 75, 75, 75);
				linePaint.Color = Color.Argb(255, 75, 75, 75);
			} else if(transitionStatus) {
				pointPaint.Color = ColorBlend (Color.White, Color.Argb(255, 248, 0, 255), transitionValue);
				linePaint.Color = ColorBlend (Color.White, Color.Argb(255, 248, 0, 255), transitionValue);

				var full = Width - baseX * 2;
				pointX = baseX + full * transitionValue;
			} else {
				pointPaint.Color = Status ? Color.Argb(255, 248, 0, 255) : Color.White;
				linePaint.Color = Status ? Color.Argb(255, 248, 0, 255) : Color.White;
			}
			
			canvas.DrawLine(baseCircleRadius * 0.5f, baseX, Width - (baseCircleRadius * 0.5f), baseX, linePaint);
			canvas.DrawCircle(pointX, baseX, baseCircleRadius, pointPaint);
		}
	}
}
