/*
 * Draws a pattern's preview bitmap scaled to fit inside the view, keeping its aspect ratio and
 * centring it. Nothing is drawn when there is no pattern or bitmap, and assigning Pattern triggers
 * a redraw.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Graphics.Drawables;
using Android.Util;


namespace Evtelio
{
	public class ProjectPatternPreview : View
	{
		CSPattern pattern;
		
		public CSPattern Pattern {
			get {
				return pattern;
			}
			set {
				pattern = value;
				this.Invalidate ();
			}
		}

		public ProjectPatternPreview (Context context) : base (context)
		{
			Initialize ();
		}

		public ProjectPatternPreview (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Initialize ();
		}

		public ProjectPatternPreview (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Initialize ();
		}

		void Initialize ()
		{
		}

		protected override void OnLayout (bool changed, int left, int top, int right, int bottom)
		{
			base.OnLayout (changed, left, top, right, bottom);
		}

		protected override void OnDraw (Android.Graphics.Canvas canvas)
		{
			base.OnDraw (canvas);
			
			if (Pattern == null) return;
			if (Pattern.PreviewBitmap == null) return;

			float imageWidth = Width;
			// Fits the width first and then shrinks to the height if needed. Example: a 200×100
			// view and a 400×300 bitmap give 200×150, which is too tall, so the image becomes
			// about 133×100 with a 33 px horizontal offset.
			float imageHeight = imageWidth * Pattern.PreviewBitmap.Height / Pattern.PreviewBitmap.Width;
			if (imageHeight > Height) {
				imageHeight = Height;
				imageWidth = imageHeight * Pattern.PreviewBitmap.Width / Pattern.PreviewBitmap.Height;
			}

			float offX = Width * 0.5f - imageWidth * 0.5f;
			float offY = Height * 0.5f - imageHeight * 0.5f;
			RectF rect = new RectF(offX, offY, offX + imageWidth, offY + imageHeight);
			Paint paint = new Paint();
			paint.AntiAlias = true;
			paint.FilterBitmap = true;

			canvas.DrawBitmap(Pattern.PreviewBitmap, null, rect, paint);

			paint.Dispose();
			rect.Dispose();
		}

	}

}
