/*
 * Draws a horizontal progress bar with its percentage printed to the right, and redraws whenever
 * Progress is set.
 */
using System;

using Android.Graphics;
using Android.Util;
using Android.Content;
using Android.Views;

namespace Evtelio {
	public class CSProgress : View {
		int progress;
		public int Progress {
			get { return progress; }
			set { progress = value; Invalidate(); }
		}
		
		public CSProgress (Context context) : base(context) { Initialize(); }
		public CSProgress(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public CSProgress(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }
		
		void Initialize() {
			
		}
		
		protected override void OnDraw (Canvas canvas) {
			base.OnDraw (canvas);
			
			Paint textPaint = new Paint();
			// The text size follows the view, at three quarters of its height.
			textPaint.TextSize = Height * 0.75f;
			textPaint.SetARGB(255, 109, 109, 109);
			textPaint.AntiAlias = true;
			
			//Font
			textPaint.SetTypeface(CSFont.fonts["OpenSans-Light"].typeface);
			
			Rect bounds = new Rect();
			textPaint.GetTextBounds("000%", 0, 4, bounds);
			// The label column is sized from "000%" plus half again, so its width stays fixed as
			// the digits change.
			float textWidth = bounds.Width() * 1.5f;
			
			Paint bkgPaint = new Paint();
			bkgPaint.SetARGB(255, 211, 211, 211);
			bkgPaint.SetStyle(Paint.Style.Fill);
			
			float barWidth = Width - textWidth;
			
			RectF barRect = new RectF();
			
			barRect.Set(0, 0, barWidth, Height);
			canvas.DrawRect(barRect, bkgPaint);
			
			// The fill covers Progress percent of the bar, so a 300 px bar at 40 fills 120 px.
			float progressWidth = (barWidth * Progress) / 100;
			
			bkgPaint.SetARGB(255, 51, 70, 104);
			barRect.Right = progressWidth;
			canvas.DrawRect(barRect, bkgPaint);
			
			string progressText = Progress.ToString() + "%";
			textPaint.GetTextBounds(progressText, 0, progressText.Length, bounds);
			// The label is centred horizontally in the column after the bar and vertically in the
			// view.
			float x = barWidth + textWidth * 0.5f - bounds.Width() * 0.5f;
			float y = Height * 0.5f - bounds.Height() * 0.5f;
			
			canvas.DrawText(progressText, x - bounds.Left, y - bounds.Top, textPaint);
			
		}
		
	}
}
