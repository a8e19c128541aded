/*
 * Shows one shared overlay at a time over a FrameLayout: a translucent white veil with a spinning
 * arc and a caption, which swallows every touch aimed at the views beneath. The static Show and
 * Hide calls manage the single activeView. Show adds the overlay and fades it in, while an
 * animated Hide waits, fades it out and then removes it. Each fade checks activeView and the
 * hiding flag, so Show and Hide may be called in any order and the later call wins.
 */
using System;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Util;
using Android.Views.Animations;
using Android.Animation;

using System.Xml.Serialization;
using System.Threading.Tasks;
using System.Threading;

namespace Evtelio {
	public class CSLoadingView : View, View.IOnTouchListener {
		
		public static void Show(FrameLayout rootFrame, int textResourceId = Resource.String.loading) {
			Show(rootFrame, rootFrame.Resources.GetString(textResourceId));
		}
		
		public static void Show(FrameLayout rootFrame, string text) {
			// An overlay on another frame is removed at once, without fading, before a new one is
			// built for this frame.
			if(activeView != null && activeView.Parent != rootFrame) {
				Hide(false);
			}
			
			// Calling Show again on the same frame only replaces the text and does not fade in
			// again; it keeps an overlay that an earlier Hide is about to fade out.
			if(activeView == null) {
				CSLoadingView view = activeView = new CSLoadingView(rootFrame.Context);
				activeView.Alpha = 0;
				rootFrame.AddView(activeView);
				
				// The overlay takes the frame's current width and height in pixels, so the frame
				// must already be laid out for the overlay to cover anything.
				ViewGroup.LayoutParams lp = activeView.LayoutParameters;
				lp.Width = rootFrame.Width;
				lp.Height = rootFrame.Height;
				activeView.LayoutParameters = lp;
				
				ValueAnimator animator = ValueAnimator.OfFloat(new float[] { 0f, 1f} );
				animator.SetInterpolator(new LinearInterpolator());
				animator.Update += delegate(object sender, ValueAnimator.AnimatorUpdateEventArgs ev) {
					// A Hide within the fade in may already have removed this overlay.
					if(activeView == view) {
						view.Alpha = (float)ev.Animation.AnimatedValue;
					}
				};
				animator.SetDuration(150);
				animator.Start();
			}
			
			// Clearing hiding cancels a pending animated Hide: its fade then holds alpha at 1, and
			// its end handler leaves the overlay in place.
			activeView.hiding = false;
			activeView.Text = text;
		}
		
		public static void Hide(bool animated = true) {
			if(activeView == null) { return; }
			
			if(animated) {
				CSLoadingView view = activeView;
				view.hiding = true;
				// The 250 ms wait runs off the UI thread, and the fade is started back on the UI
				// thread through the view's Activity.
				Task.Factory.StartNew(() => {
					Thread.Sleep(250);
					((Activity)view.Context).RunOnUiThread(() => {
						ValueAnimator animator = ValueAnimator.OfFloat(new float[] { 1f, 0f});
						animator.SetInterpolator(new LinearInterpolator());
						animator.Update += delegate(object sender, ValueAnimator.AnimatorUpdateEventArgs ev) {
							if(activeView == view) {
								view.Alpha = view.hiding ? (float)ev.Animation.AnimatedValue : 1f;
							}
						};
						animator.AnimationEnd += delegate {
							// A Show or non animated Hide within the delay or the fade may
							// already have kept, cleared or replaced this overlay, so it is
							// removed only while it is still the one being hidden.
							if(activeView == view && view.hiding) {
								((FrameLayout)activeView.Parent).RemoveView(activeView);
								activeView.Dispose();
								activeView = null;
							}
						};
						animator.SetDuration(150);
						animator.Start();
					});
				});
			} else {
				((FrameLayout)activeView.Parent).RemoveView(activeView);
				activeView.Dispose();
				activeView = null;
			}
		}
		
		RectF spinnerRect = new RectF();
		Paint spinnerPaint = new Paint();
		ValueAnimator spinnerAnimator;
		float spinnerPos;
		
		Paint textPaint = new Paint();
		const float textMargin = 10;
		Rect textBounds = new Rect();
		string text;
		public string Text {
			get { return text; }
			// An empty string falls back to the loading text resource, and every change redraws.
			set { text = value; if(text == "") { text = Resources.GetString(Resource.String.loading); } Invalidate(); }
		}
		
		static CSLoadingView activeView = null;
		bool hiding;
		
		
		
		public CSLoadingView(Context context) : base(context) { Initialize(); }
		public CSLoadingView(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public CSLoadingView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }
		
		/// <summary>
		/// Consuming every touch keeps taps from reaching the views under the overlay.
		/// </summary>
		public bool OnTouch(View v, MotionEvent e) {
			return true;		
		}
		
		void Initialize() {
			SetOnTouchListener(this);
			
			text = Resources.GetString(Resource.String.loading);
			
			//Spinner
			spinnerPaint.SetStyle(Paint.Style.Stroke);
			spinnerPaint.StrokeWidth = 4;
			spinnerPaint.AntiAlias = true;
			spinnerPaint.Color = Color.DarkGray;
			
			//Text
			textPaint.SetTypeface(CSFont.fonts["OpenSans"].typeface);
			textPaint.AntiAlias = true;
			// Scaled from 15 at the 160 dpi baseline, so at 320 dpi the text is 30 px.
			textPaint.TextSize = 15f * (int)this.Context.Resources.DisplayMetrics.DensityDpi / 160f;
			textPaint.Color = Color.DarkGray;
			
			//Animate
			spinnerAnimator = ValueAnimator.OfFloat(new float[] { 0f, 360f} );
			spinnerAnimator.SetInterpolator(new LinearInterpolator());
			spinnerAnimator.SetDuration(1300);
			// A repeat count of -1 spins forever, one full turn every 1300 ms, redrawing on each
			// update until Dispose cancels it.
			spinnerAnimator.RepeatCount = -1;
			spinnerAnimator.RepeatMode = ValueAnimatorRepeatMode.Restart;
			spinnerAnimator.Update += delegate(object sender, ValueAnimator.AnimatorUpdateEventArgs e) {
				spinnerPos = (float)e.Animation.AnimatedValue;
				Invalidate();
			};
			spinnerAnimator.Start();
		}
		
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom) {
			base.OnLayout(changed, left, top, right, bottom);
			
			//Layout
			float size = 15f * (int)this.Context.Resources.DisplayMetrics.DensityDpi / 160f;
			
			spinnerRect.Left = Width * 0.5f - size;
			spinnerRect.Right = Width * 0.5f + size;
			spinnerRect.Top = Height * 0.5f - size;
			spinnerRect.Bottom = Height * 0.5f + size;
		}
		
		protected override void OnDraw (Canvas canvas) {
			base.OnDraw (canvas);
			
			canvas.DrawARGB(205, 255, 255, 255);
			
			if(spinnerAnimator == null) { return; }
			
			//Spinner
			canvas.DrawArc(spinnerRect, spinnerPos, 320, false, spinnerPaint);
			
			//Text
			textPaint.GetTextBounds(text, 0, text.Length, textBounds);
			
			float textX = Width * 0.5f - textBounds.Width() * 0.5f;
			float textY = spinnerRect.Bottom + (textMargin * (int)this.Context.Resources.DisplayMetrics.DensityDpi / 160);
			
			// Text bounds are measured from the baseline, so subtracting Left and Top puts the
			// text's top left corner at textX, textY, a scaled margin below the spinner.
			canvas.DrawText(text, textX - textBounds.Left, textY - textBounds.Top, textPaint);
		}
		
		protected override void Dispose (bool disposing) {
			base.Dispose (disposing);
			spinnerAnimator.Cancel();
		}
		
	}
}
