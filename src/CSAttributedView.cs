/*
 * Provides a View base class whose CompactMode reports whether the screen is under 500
 * density-independent pixels on either side.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Graphics;
using Android.App;

namespace Evtelio
{
	public class CSAttributedView : View
	{
		public bool CompactMode {
			get {
				return CSAttributedView.IsCompactMode(this);
			}
		}

		public static bool IsCompactMode(View view) {
			DisplayMetrics metrics = view.Resources.DisplayMetrics;
			Point screenSize = new Point();
			((Activity)view.Context).WindowManager.DefaultDisplay.GetSize(screenSize);
			// Pixels become dp as px / DensityDpi × 160: 1080 px at 480 dpi gives 360, under 500,
			// so compact. The view's Context must be an Activity or the cast above throws.
			float screenWidth = (float)screenSize.X / (float)metrics.DensityDpi * 160;
			float screenHeight = (float)screenSize.Y / (float)metrics.DensityDpi * 160;
			return screenWidth < 500 || screenHeight < 500;
		}

		public CSAttributedView(Context context) : base(context)
		{
		}

		public CSAttributedView(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}


		public CSAttributedView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
		}
	}
}
