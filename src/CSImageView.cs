/*
 * Shows a bitmap scaled to fit and centred, or a turning grey arc while no bitmap is set.
 * Assigning BMP drives the state: null starts the endless spinner animator, a bitmap stops it, and
 * going from no bitmap to a bitmap starts an 800 ms fade from alpha 0 to 255. The animators only
 * set fields and invalidate, and OnDraw reads those fields. The view owns its bitmap and disposes
 * it.
 */
using System.Runtime.CompilerServices;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Graphics;
using Android.Util;
using Android.Animation;

using Java.Lang;

namespace Evtelio
{
	public class CSImageView : View
	{
		ValueAnimator fadeinAnimator;
		
		Bitmap bmp;
		public Bitmap BMP
		{
			get { return bmp; }
			// The previous bitmap is disposed before the swap, so callers must not reuse a bitmap
			// they assigned earlier. The fade runs only from null to a bitmap; one bitmap
			// replacing another is drawn at once.
			set
			{
				if (bmp != null) bmp.Dispose();
				bool fadein = bmp == null && value != null;
				if (fadein) fadeinAlpha = 0;
				bmp = value;
				
				if (bmp == null && spinnerAnimator == null) StartSpinner();
				if (bmp != null && spinnerAnimator != null)
				{
					spinnerAnimator.Cancel();
					spinnerAnimator.Dispose();
					spinnerAnimator = null;
				}
				
				Invalidate();
				
				// start fadin animation
				if (fadein)
				{
					// An unfinished fade is cancelled so that only one animator writes
					// fadeinAlpha.
					if (fadeinAnimator != null) fadeinAnimator.Cancel();
					fadeinAnimator = ValueAnimator.OfInt(new int[] { 0, 255 });
					fadeinAnimator.SetInterpolator(new Android.Views.Animations.DecelerateInterpolator());
					fadeinAnimator.SetDuration(800);
					fadeinAnimator.Update += (sender, e) =>
					{
						fadeinAlpha = (int)e.Animation.AnimatedValue;
						Invalidate();
					};
					fadeinAnimator.AnimationEnd += (sender, e) =>
					{
						fadeinAlpha = -1;
					};
					fadeinAnimator.AnimationCancel += (a, b) =>
					{
						fadeinAnimator.Dispose();
						fadeinAnimator = null;
					};
					fadeinAnimator.Start();
				}
			}
		}
		
		/// <summary>
		/// -1 means no fade, so OnDraw paints at alpha 255; values from 0 to 255 are the current
		/// fade step.
		/// </summary>
		int fadeinAlpha = -1;
		
		RectF spinnerRect = new RectF();
		float spinnerPos;
		ValueAnimator spinnerAnimator;
		
		void StartSpinner()
		{
			// A running fade is cancelled because there is no bitmap left to fade in.
			if (fadeinAnimator != null) fadeinAnimator.Cancel();
			
			spinnerAnimator = ValueAnimator.OfFloat(new float[] { 0, 360 });
			spinnerAnimator.SetInterpolator(new Android.Views.Animations.LinearInterpolator());
			spinnerAnimator.SetDuration(1300);
			// -1 repeats the animation forever; it is cancelled when a bitmap is set or the view
			// is disposed.
			spinnerAnimator.RepeatCount = -1;
			spinnerAnimator.RepeatMode = ValueAnimatorRepeatMode.Restart;
			spinnerAnimator.Update += (sender, e) =>
			{
				spinnerPos = (float)e.Animation.AnimatedValue;
				Invalidate();
			};
			spinnerAnimator.Start();
		}
		
	
		public CSImageView(Context context) : base(context) { Initialize(); }

		public CSImageView(Context context, IAttributeSet attrs) :
			base(context, attrs) { Initialize(); }

		public CSImageView(Context context, IAttributeSet attrs, int defStyle) :
			base(context, attrs, defStyle) { Initialize(); }

		void Initialize()
		{
			StartSpinner();
		}

		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			base.OnLayout(changed, left, top, right, bottom);
			
			// The arc radius is 15 density-independent pixels: at 480 dpi, 15 * 480 / 160 = 45 px,
			// so the arc fills a 90 px square centred in the view.
			var r = 15 * (int)this.Context.Resources.DisplayMetrics.DensityDpi / 160f;
			spinnerRect.Left = this.Width * 0.5f - r;
			spinnerRect.Right = this.Width * 0.5f + r;
			spinnerRect.Top = this.Height * 0.5f - r;
			spinnerRect.Bottom = this.Height * 0.5f + r;
		}
		
		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);
			
			if (BMP == null)
			{
				if (spinnerAnimator == null) return;
				
				var paint = new Paint();
				paint.SetStyle(Paint.Style.Stroke);
				paint.StrokeWidth = 4;
				paint.AntiAlias = true;
				paint.Color = Color.Gray;
				// A 320-degree arc leaves a 40-degree gap, and starting it at spinnerPos, which
				// runs from 0 to 360 every 1.3 s, makes it turn.
				canvas.DrawArc(spinnerRect, spinnerPos, 320, false, paint);
				
				return;
			}

			// Fits the bitmap inside the view and keeps its aspect ratio. Example: a 300x200 view
			// and a 400x400 bitmap give rh 300 > 200, so rh = 200, rw = 200, offx 50 and offy 0.
			float rw = this.Width;
			float rh = rw * BMP.Height / BMP.Width;
			if (rh > this.Height)
			{
				rh = this.Height;
				rw = rh * BMP.Width / BMP.Height;
			}
			
			var offx = this.Width * 0.5f - rw * 0.5f;
			var offy = this.Height * 0.5f - rh * 0.5f;

			var dest = new RectF(offx, offy, offx + rw, offy + rh);

			var bitmapPaint = new Paint();
			bitmapPaint.AntiAlias = true;
			bitmapPaint.FilterBitmap = true;
			
			if (fadeinAlpha >= 0) bitmapPaint.Alpha = fadeinAlpha;
			else bitmapPaint.Alpha = 255;

			canvas.DrawBitmap(BMP, null, dest, bitmapPaint);
			
			bitmapPaint.Dispose();
			dest.Dispose();
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			
			// Cancelling the endless spinner stops its updates from invalidating a disposed view.
			if (bmp != null) bmp.Dispose();
			if (spinnerRect != null) spinnerRect.Dispose();
			if (spinnerAnimator != null) spinnerAnimator.Cancel();
		}
	}
}
