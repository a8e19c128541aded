/*
 * A floating vertical toolbar view that paints itself on a canvas. It draws a bar holding a move
 * handle, a pin control, one square per item and, outside compact mode, a resize corner, plus a
 * horizontal strip showing one item's other variants. OnDraw lays everything out and stores the
 * hit rectangles that OnTouch tests, so touches do nothing until one draw has run. A Down records
 * what was pressed, Move drags or resizes the bar, and Up commits the action: selecting an item,
 * toggling Docked, or choosing a variant through HidePopup. Position, width and docked state are
 * saved in MainActivity.Defaults and read back in Initialize and OnLayout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Provider;
using Java.IO;
using Java.Net;
using Java.Text;
using Java.Util;
using Java.Lang;
using Android.Animation;
using Android.Views.Animations;

namespace Evtelio
{
    public class CSToolBar: FrameLayout, ICSBarItemHolder, View.IOnTouchListener
    {
		/// <summary>
		/// Raised by the SelectedIndex setter whenever it is given a non-negative index, even if
		/// that index is already selected.
		/// </summary>
		public delegate void ItemSelectDelegate(CSToolBar sender, CSBarItem barItem);
		public event ItemSelectDelegate ItemSelect;

		/// <summary>
		/// Built in Initialize with this view as its ICSBarItemHolder.
		/// </summary>
		public CSBarItem.ItemCollection Items;

		const string moveGlyph = "\ue633";
		const string pinOutGlyph = "\ue634";
		const string pinInGlyph = "\ue635";
		const float defaultBarWidth = 50.0f;

		const float separatorHeight = 1.0f;

		/// <summary>
		/// Top-left corner of the bar in view pixels. While docked, OnDraw ignores X and draws at
		/// Width - BarWidth.
		/// </summary>
		private PointF barOrigin = new PointF(0, 0);
		/// <summary>
		/// Stored width in pixels, used outside compact mode. BarWidth replaces it with a
		/// height-derived value in compact mode.
		/// </summary>
		private float barWidth;

		private View popupView;

		/// <summary>
		/// Side that RightAction reported at the last draw or layout, so OnDraw can tell a hosted
		/// popup when the side flips.
		/// </summary>
		private bool prevRightAction = false;

		/// <summary>
		/// Last touch point of an active drag. Non-null means a drag is in progress, which also
		/// stops OnTouch from treating the touch as outside the bar.
		/// </summary>
		private PointF moveOffset;
		private PointF resizeOffset;

		/// <summary>
		/// What the current Down hit. Up acts on it and then clears it.
		/// </summary>
		private CSBarItem downItem;
		private int downPopupItemIndex = -1;
		private bool downPinControl = false;

		System.Timers.Timer longPressTimer;

		/// <summary>
		/// Rebuilt on every draw in the same order as Items, so an index into this list is also an
		/// index into Items.
		/// </summary>
		List<RectF> itemRects = new List<RectF>();

		RectF barRect;
		RectF popupRect;
		RectF moveControlRect;
		RectF pinControlRect;
		RectF resizeControlRect;

		/// <summary>
		/// Item whose variant strip is open, or -1 when no strip is open.
		/// </summary>
		int popupItemIndex = -1;

		ValueAnimator popupAnimator;
		/// <summary>
		/// Fraction of the strip's width that is drawn (0 to 1). popupOpacity is the alpha of the
		/// strip's glyphs.
		/// </summary>
		float popupVisibility = 0;
		float popupOpacity = 0;

		int _selectedIndex = -1;
		public event EventHandler PopupViewDismiss;
		public CSBarItem SelectedItem
		{
			// Returns null when there are no items or nothing is selected.
			get
			{
				if (Items.Count <= 0 || SelectedIndex < 0)
					return null;
				else
					return Items[SelectedIndex];
			}
		}
		public int SelectedIndex
		{
			get
			{
				return _selectedIndex;
			}
			// Any assignment, including the current value, removes the hosted popup view and
			// redraws.
			set
			{
				if (popupView != null)
				{
					RemoveView(popupView);
					popupView.Dispose();
					popupView = null;
					if (PopupViewDismiss != null)
						PopupViewDismiss(this, new EventArgs());
				}
				_selectedIndex = value;
				if (_selectedIndex >= 0 && ItemSelect != null)
					ItemSelect(this, Items[_selectedIndex]);
				Invalidate();
			}
		}

		public bool RightAction
		{
			// True when the bar's center lies in the left half of the view, so the strip and popup
			// open to the right. A docked bar always returns false and opens to the left. Example:
			// Width 1000, X 100, BarWidth 80 gives 140 < 500, so true.
			get
			{
				if (Docked)
					return false;
				else {
					int windowCenter = Width / 2;
					return (barOrigin.X + BarWidth / 2.0f < windowCenter);
				}
			}
		}
		public bool CompactMode
		{
			get
			{
				// Each row is allotted 40 dp, with three extra rows for the controls. At
				// DensityDpi 320 a row is 80 px, so 5 items need 640 px, and a view 600 px tall is
				// compact.
				return (((40.0f) * (int)this.Resources.DisplayMetrics.DensityDpi / 160.0f) * (Items.Count + 3) > Height);
			}
		}
		float BarWidth
		{
			get
			{
				// In compact mode the width is derived from the view height. Example: Height 600
				// with 5 items gives 600 / 7.5 = 80.
				if (CompactMode)
					return Height / (Items.Count + 2.5f);
				else
					return barWidth;
			}
		}
		float BarHeight
		{
			get
			{
				// The two control rows take 0.75 width each, which is 1.5 in total, and each item
				// takes one width. The non-compact extra of 1.25 leaves room for the resize row.
				// Example: width 80 with 5 items gives 620. The 1 px separators are not counted.
				if (CompactMode)
					return BarWidth * (Items.Count + 1.75f);
				else
					return BarWidth * (Items.Count + 2.75f);
			}
		}


		ValueAnimator dockedAnimator;
		bool _docked = false;
		public bool Docked
		{
			get { return _docked; }
			set
			{
				if (_docked == value)
					return;

				// Docking slides X to the right edge over 150 ms and sets _docked only when the
				// slide ends. Until then Docked still reads false and drawing follows barOrigin.X.
				if (value)
				{
					float newOriginX = Width - BarWidth;
					float oldOriginX = barOrigin.X;
					dockedAnimator = ValueAnimator.OfFloat(oldOriginX, newOriginX);
					dockedAnimator.SetInterpolator(new AccelerateDecelerateInterpolator());
					dockedAnimator.SetDuration(150);
					dockedAnimator.Update += delegate(object sender, ValueAnimator.AnimatorUpdateEventArgs e) {
						barOrigin.X = (float)e.Animation.AnimatedValue;
						Invalidate();
					};
					dockedAnimator.AnimationEnd += delegate(object sender, EventArgs e) {
						_docked = true;
						MainActivity.Defaults.SetBoolean("toolbarDocked", _docked);
						Invalidate();
					};
					dockedAnimator.Start();
				}
				else
				{
					// Undocking clears the flag at once, then slides the bar 10 dp in from the
					// right edge and saves the new origin when the slide ends.
					_docked = false;
					MainActivity.Defaults.SetBoolean("toolbarDocked", _docked);

					var metrics = Resources.DisplayMetrics;
					float oldOriginX = Width - BarWidth;
					float newOriginX = Width - BarWidth - (10) * (int)metrics.DensityDpi / 160.0f;
					dockedAnimator = ValueAnimator.OfFloat(oldOriginX, newOriginX);
					dockedAnimator.SetInterpolator(new AccelerateDecelerateInterpolator());
					dockedAnimator.SetDuration(150);
					dockedAnimator.Update += delegate(object sender, ValueAnimator.AnimatorUpdateEventArgs e) {
						barOrigin.X = (float)e.Animation.AnimatedValue;
						Invalidate();
					};
					dockedAnimator.AnimationEnd += delegate(object a, EventArgs b) {
						MainActivity.Defaults.SetFloat("toolbarOriginX", barOrigin.X);
						MainActivity.Defaults.SetFloat("toolbarOriginY", barOrigin.Y);
					};
					dockedAnimator.Start();
				}
				Invalidate();
			}
		}
		/// <summary>
		/// Holder callbacks from the item collection; each one just schedules a redraw.
		/// </summary>
		public void ItemAdded(CSBarItem item)
		{
			Invalidate();
		}
		public void ItemRequestsUpdate(CSBarItem item)
		{
			Invalidate();
		}
        public CSToolBar(Context context) : base(context)
        {
            Initialize();
        }
        public CSToolBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }
        public CSToolBar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }
        private void Initialize()
        {
			SetOnTouchListener(this);
			// FrameLayout is a ViewGroup, and Android skips OnDraw for a ViewGroup unless this
			// flag is cleared.
			this.SetWillNotDraw (false);

			Items = new CSBarItem.ItemCollection(this);

			SetBackgroundColor(Color.Transparent);

            _docked = MainActivity.Defaults.GetBoolean("toolbarDocked", _docked);

			var metrics = Resources.DisplayMetrics;
			// Converts 50 dp to pixels, for example 100 px at DensityDpi 320. A saved
			// "toolbarWidth" takes precedence over this value.
			float initialBarWidth = defaultBarWidth * (int)metrics.DensityDpi / 160.0f;
			barWidth = MainActivity.Defaults.GetFloat("toolbarWidth", initialBarWidth);
        }

		/// <summary>
		/// Closes the strip in two steps: the glyphs fade out over 50 ms, then the strip collapses
		/// over 100 ms. setSelectedItem is a variant index within the item whose strip is open.
		/// When it is not -1, it is applied only after the collapse, and that item then becomes the
		/// toolbar's selection. Does nothing when no strip is open.
		/// </summary>
		public void HidePopup(int setSelectedItem = -1)
		{
			if (popupItemIndex < 0)
				return;
			// The index is captured because a drag may set popupItemIndex to -1 while the
			// animation is still running.
			int hideItemIndex = popupItemIndex;
			popupAnimator = ValueAnimator.OfFloat(1.0f, 0.0f);
			popupAnimator.SetInterpolator(new LinearInterpolator());
			popupAnimator.SetDuration(50);
			popupAnimator.Update += delegate(object OpaAnim, ValueAnimator.AnimatorUpdateEventArgs OpaEv) {
				popupOpacity = (float)OpaEv.Animation.AnimatedValue;
				Invalidate();
			};
			popupAnimator.AnimationEnd += delegate(object OpaAnim, EventArgs OpaEv) {
				popupAnimator.Dispose();
				popupAnimator = ValueAnimator.OfFloat(1.0f, 0.0f);
				popupAnimator.SetInterpolator(new LinearInterpolator());
				popupAnimator.SetDuration(100);
				popupAnimator.Update += delegate(object visAnim, ValueAnimator.AnimatorUpdateEventArgs visEv) {
					popupVisibility = (float)visEv.Animation.AnimatedValue;
					Invalidate();
				};
				popupAnimator.AnimationEnd += delegate(object visAnim, EventArgs visEv) {
					if (setSelectedItem > -1)
					{
						Items[hideItemIndex].SelectedIndex = setSelectedItem;
						SelectedIndex = hideItemIndex;
					}

					popupItemIndex = -1;
					Invalidate();
				};
				popupAnimator.Start();
			};
			popupAnimator.Start();
		}

		/// <summary>
		/// The animators are created on the UI thread, so this may also be called from another
		/// thread. The index and the zeroed visibility are set right away so the next draw
		/// already lays out the strip.
		/// </summary>
		public void ShowPopup(int itemIndex)
		{
			popupItemIndex = itemIndex;
			popupVisibility = 0.0f;
			popupOpacity = 0.0f;

			((Activity)this.Context).RunOnUiThread(new Action(delegate() {
				// Mirrors HidePopup in reverse: the strip widens over 150 ms, then its glyphs fade
				// in over 150 ms.
				popupAnimator = ValueAnimator.OfFloat(0.0f, 1.0f);
				popupAnimator.SetInterpolator(new AccelerateInterpolator());
				popupAnimator.SetDuration(150);
				popupAnimator.Update += delegate(object visAnim, ValueAnimator.AnimatorUpdateEventArgs visEv) {
					popupVisibility = (float)visEv.Animation.AnimatedValue;
					Invalidate();
				};
				popupAnimator.AnimationEnd += delegate(object visAnim, EventArgs visEv) {
					popupAnimator.Dispose();
					popupAnimator = ValueAnimator.OfFloat(0.0f, 1.0f);
					popupAnimator.SetInterpolator(new DecelerateInterpolator());
					popupAnimator.SetDuration(150);
					popupAnimator.Update += delegate(object OpaAnim, ValueAnimator.AnimatorUpdateEventArgs OpaEv) {
						popupOpacity = (float)OpaEv.Animation.AnimatedValue;
						Invalidate();
					};
					popupAnimator.Start();
				};
				popupAnimator.Start();
			}));
		}

		/// <summary>
		/// Needs a valid SelectedIndex and itemRects filled by an earlier draw. The view is 80% of
		/// the bar's height and starts 10% down, so it is centered vertically on the bar. It sits
		/// to the right of the selected item, or to its left by its own width. OnDraw repeats this
		/// placement on every draw.
		/// </summary>
		public void PopupViewFromSelected(View view)
		{
			popupView = view;
			RectF selectedRect = itemRects[SelectedIndex];
			var layout = popupView.LayoutParameters;
			layout.Height = (int)System.Math.Round(BarHeight * 0.8f);
			popupView.LayoutParameters = layout;

			float viewX = (RightAction ? selectedRect.Right : (selectedRect.Left - popupView.Width));
			float viewY = (barOrigin.Y + BarHeight * 0.1f);

			popupView.SetX(viewX);
			popupView.SetY(viewY);

			AddView(popupView); 
			Invalidate();
		}

		private bool PointInRect(PointF point, RectF rect)
		{
			// Edges are inclusive, so a point on a shared border matches whichever rectangle is
			// tested first.
			return (point.X >= rect.Left && point.X <= rect.Right && point.Y >= rect.Top && point.Y <= rect.Bottom);
		}

		public bool OnTouch(View v, MotionEvent e)
		{
			// No draw has happened yet, so there are no hit areas to test.
			if (barRect == null)
				return false;

			PointF point = new PointF(e.GetX(0), e.GetY(0));
			// A touch outside both the bar and the strip, with no drag running, closes the strip
			// and the hosted view. Returning false lets the touch pass on to other views.
			if (!PointInRect(point, barRect) && (popupRect == null || !PointInRect(point, popupRect)) && moveOffset == null && resizeOffset == null)
			{
				HidePopup();
				if (popupView != null)
				{
					RemoveView(popupView);
					popupView.Dispose();
					popupView = null;
					if (PopupViewDismiss != null)
						PopupViewDismiss(this, new EventArgs());
				}
				return false;
			}

			if (e.Action == MotionEventActions.Down)
			{
				downItem = null;
				downPopupItemIndex = -1;
				downPinControl = false;
				moveOffset = null;
				resizeOffset = null;
				// Checks run in a fixed priority order: move handle, resize corner, pin, strip
				// slot, then item square.
				if (moveControlRect != null && PointInRect(point, moveControlRect))
					moveOffset = new PointF(point.X, point.Y);
				else if (resizeControlRect != null && PointInRect(point, resizeControlRect))
					resizeOffset = new PointF(point.X, point.Y);
				else if (pinControlRect != null && PointInRect(point, pinControlRect))
					downPinControl = true;
				else if (popupItemIndex >= 0 && popupRect != null && PointInRect(point, popupRect))
				{
					var item = Items[popupItemIndex];
					float thisRectItemsX = 0;
					// The strip leaves out the currently selected variant, so a slot counter is
					// kept apart from the variant index. Example: with 4 variants and variant 1
					// selected, slots 0, 1 and 2 map to variants 0, 2 and 3.
					for (int i = 0; i < item.Items.Count; i++)
					{
						if (i == item.SelectedIndex)
							continue;
						RectF testRect = new RectF(popupRect.Left + thisRectItemsX * BarWidth, popupRect.Top, popupRect.Left + thisRectItemsX * BarWidth + BarWidth, popupRect.Bottom);
						if (PointInRect(point, testRect))
						{
							downPopupItemIndex = i;
							break;
						}
						thisRectItemsX++;
					}
				}
				else
				{
					for (int i = 0; i < itemRects.Count; i++)
					{
						if (PointInRect(point, itemRects[i]))
						{
							downItem = Items[i];
							break;
						}
					}
				}

				// Only items with more than one variant start the 500 ms long-press timer. If it
				// fires, downItem is cleared so the following Up does not also select the item.
				// It fires on a pool thread and acts on the UI thread, and only while it is still
				// the timer of the current touch.
				if (downItem != null && downItem.Items.Count > 1)
				{
					// The local copy lets a callback from an earlier touch tell that it has been
					// replaced and do nothing.
					System.Timers.Timer timer = longPressTimer = new System.Timers.Timer(500);
					longPressTimer.Elapsed += delegate
					{
						((Activity)this.Context).RunOnUiThread(new Action(delegate() {
							timer.Dispose();
							if (longPressTimer != timer)
								return;
							if (downItem != null)
							{
								ShowPopup(Items.IndexOf(downItem));
								downItem = null;
							}
							longPressTimer = null;
						}));
					};
					longPressTimer.Start();
				}

			}
			if (e.Action == MotionEventActions.Move && resizeOffset != null)
			{
				// Any resize closes the strip at once, without the hide animation.
				popupItemIndex = -1;
				// The finger's vertical movement is divided by the height-to-width ratio so the
				// bar's bottom follows the finger. Example: a ratio of 7.75 (5 items) and a drag
				// of 77.5 px add 10 px of width.
				float deltaY = (point.Y - resizeOffset.Y) / (BarHeight / barWidth);
				resizeOffset.X = point.X;
				resizeOffset.Y = point.Y;
				float heightRatio = BarHeight/barWidth;
				float oldBarWidth = barWidth;
				barWidth = barWidth + deltaY;		
				// Keeps the bottom inside the view, then enforces a minimum width of 30 dp.
				if (barOrigin.Y + BarHeight > Height)
					barWidth = (Height - barOrigin.Y)/heightRatio;

				float minBarWidth = 30.0f * (int)this.Resources.DisplayMetrics.DensityDpi / 160.0f;

				if (barWidth < minBarWidth)
					barWidth = minBarWidth;

				// When the bar sits in the right half, X moves left by the growth so the bar's
				// right edge stays in place.
				if (!RightAction)
					barOrigin.X -= (barWidth - oldBarWidth);

				Invalidate();
			}
			if (e.Action == MotionEventActions.Move && moveOffset != null)
			{
				popupItemIndex = -1;
				float deltaX = e.GetX(0) - moveOffset.X;
				float deltaY = e.GetY(0) - moveOffset.Y;
				moveOffset.X = e.GetX(0);
				moveOffset.Y = e.GetY(0);

				float barLeft = barOrigin.X + deltaX;
				float barTop = barOrigin.Y + deltaY;

				// Clamps the bar inside the view. A docked bar moves only vertically.
				if (barLeft + BarWidth > Width)
					barLeft = Width - BarWidth;
				if (barLeft < 0)
					barLeft = 0;
				if (barTop + BarHeight > Height)
					barTop = Height - BarHeight;
				if (barTop < 0)
					barTop = 0;

				if (!Docked)
					barOrigin.X = barLeft;
				barOrigin.Y = barTop;

				Invalidate();
			}
			if (e.Action == MotionEventActions.Up)
			{
				// Saves the layout only when a drag or resize took place.
				if (moveOffset != null || resizeOffset != null)
				{
					MainActivity.Defaults.SetFloat("toolbarOriginX", barOrigin.X);
					MainActivity.Defaults.SetFloat("toolbarOriginY", barOrigin.Y);
					MainActivity.Defaults.SetFloat("toolbarWidth", barWidth);
				}
				moveOffset = null;
				resizeOffset = null;
				if (longPressTimer != null)
				{
					longPressTimer.Stop();
					longPressTimer.Dispose();
					longPressTimer = null;
				}
				// If the long-press timer already opened the strip, downItem was cleared, so this
				// release does not also select the item.
				if (downItem != null)
				{
					PlaySoundEffect(SoundEffects.Click);
					HidePopup();
					SelectedIndex = Items.IndexOf(downItem);
				}
				if (downPinControl)
				{
					PlaySoundEffect(SoundEffects.Click);
					HidePopup();
					Docked = !Docked;
				}
				// A variant is applied through HidePopup, so the selection changes only after the
				// strip has collapsed.
				if (downPopupItemIndex >= 0)
				{
					PlaySoundEffect(SoundEffects.Click);
					HidePopup(downPopupItemIndex);
					downPopupItemIndex = -1;
				}
				downPinControl = false;
				downItem = null;
			}
			// Every touch handled here raises this view above its siblings.
			BringToFront();
			return true;
		}
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			base.OnLayout (changed, left, top, right, bottom);
			// Restores the saved origin. When nothing is saved, the bar sits 10 dp from the right
			// edge and 20% down the free height.
			if (changed && Width > 0)
			{
				var metrics = Resources.DisplayMetrics;
				float initialBarOriginX = (Width - BarWidth) - (10) * (int)metrics.DensityDpi / 160.0f;
				float initialBarOriginY = (Height - BarHeight) * 0.2f;
				barOrigin.X = MainActivity.Defaults.GetFloat("toolbarOriginX", initialBarOriginX);
				barOrigin.Y = MainActivity.Defaults.GetFloat("toolbarOriginY", initialBarOriginY);

				// When the bar is taller than the view, the width is shrunk to fit and the bar is
				// centered vertically. Example: Height 600 with 5 items gives width 600 / 8.5 ≈
				// 70.6.
				if (BarHeight > Height)
				{
					barWidth = Height / (Items.Count + 3.5f);
					barOrigin.Y = Height * 0.5f - BarHeight * 0.5f;
					MainActivity.Defaults.SetFloat("toolbarOriginY", barOrigin.Y);
					MainActivity.Defaults.SetFloat("toolbarWidth", barWidth);
				}

				// A saved origin that no longer fits, for example after rotation, is reset and
				// saved again.
				if (barOrigin.X + BarWidth > Width)
				{
					barOrigin.X = initialBarOriginX;
					MainActivity.Defaults.SetFloat("toolbarOriginX", barOrigin.X);
				}
				if (barOrigin.Y + BarHeight > Height)
				{
					barOrigin.Y = Height * 0.5f - BarHeight * 0.5f;
					MainActivity.Defaults.SetFloat("toolbarOriginY", barOrigin.Y);
				}
				// Syncing the side here keeps the first draw from reporting a side change.
				prevRightAction = RightAction;
			}
        }
		protected override void OnDraw(Android.Graphics.Canvas canvas)
		{
			base.OnDraw (canvas);

			// Tells a hosted popup that implements ICSToolBarPopup when the bar crosses the view's
			// center line.
			if (prevRightAction != RightAction)
			{
				prevRightAction = RightAction;
				if (popupView != null && popupView is ICSToolBarPopup)
				{
					((ICSToolBarPopup)popupView).RightActionChanged(this);
				}
			}
			var metrics = Resources.DisplayMetrics;

			// Drops the strip's hit area once the strip has closed, so OnTouch no longer treats it
			// as part of the bar.
			if (popupItemIndex == -1 && popupRect != null)
			{
				popupRect.Dispose();
				popupRect = null;
			}

			itemRects.Clear();

			Paint antiAliasPaint;



			antiAliasPaint = new Paint();
			antiAliasPaint.SetTypeface(CSFont.fonts["glyphs"].typeface);
			antiAliasPaint.AntiAlias = true;

			Paint solidPaint;

			solidPaint = new Paint();
			solidPaint.SetStyle(Paint.Style.Fill);

			Rect bounds = new Rect();

			float oX;
			float oY;

			float oTop = barOrigin.Y;
			float thisHeight = 0;
			// Layout runs top to bottom from oTop: a move row and a pin row, each 0.75 width tall,
			// then one square per item followed by a 1 px gap.
			float oLeft = Docked ? (Width - BarWidth) : barOrigin.X;

			oX = oLeft;
			oY = barOrigin.Y;
			solidPaint.SetARGB(255, 130, 130, 130);
			barRect = new RectF(oX, oY, oX + BarWidth, oY + BarHeight);
			canvas.DrawRect(barRect, solidPaint);

			antiAliasPaint.SetARGB(255, 255, 255, 0);
			antiAliasPaint.TextSize = BarWidth * 0.3f;
			antiAliasPaint.GetTextBounds(moveGlyph, 0, 1, bounds);
			thisHeight = BarWidth * 0.75f;
			oX = (oLeft + (BarWidth / 2.0f)) - (bounds.Width() / 2);			
			oY = (oTop + (thisHeight / 2.0f)) - (bounds.Height() / 2);

			// oX and oY place the glyph's bounding box at the cell's center. Subtracting
			// bounds.Left and Top turns that box position into the origin DrawText expects.
			canvas.DrawText(moveGlyph, oX - bounds.Left, oY - bounds.Top, antiAliasPaint);
			moveControlRect = new RectF(oLeft, oTop, oLeft + BarWidth, oTop + thisHeight);
			oTop += thisHeight;


			antiAliasPaint.SetARGB(255, 0, 0, 0);
			antiAliasPaint.TextSize = (BarWidth * 0.4f);
			antiAliasPaint.GetTextBounds(Docked ? pinInGlyph : pinOutGlyph, 0, 1, bounds);
			thisHeight = BarWidth * 0.75f;
			oX = (oLeft + (BarWidth / 2.0f)) - (bounds.Width() / 2);			
			oY = (oTop + (thisHeight / 2.0f)) - (bounds.Height() / 2);

			canvas.DrawText(Docked ? pinInGlyph : pinOutGlyph, oX - bounds.Left, oY - bounds.Top, antiAliasPaint);
			pinControlRect = new RectF(oLeft, oTop, oLeft + BarWidth, oTop + thisHeight);
			oTop += thisHeight;

			for (int i = 0; i < Items.Count; i++)
			{
				CSBarItem barItem = Items[i];

				thisHeight = BarWidth;

				if (i == SelectedIndex)
					solidPaint.SetARGB(255, 0, 0, 0);
				else
					solidPaint.SetARGB(255, 68, 68, 68);
				canvas.DrawRect(new RectF(oLeft, oTop, oLeft + BarWidth, oTop + BarWidth), solidPaint);

				// Items that have more than one variant get a small corner triangle, inset 2 dp,
				// on the side where their strip opens.
				if (barItem.Items.Count > 1)
				{
					solidPaint.SetARGB(255, 255, 255, 255);
					Android.Graphics.Path path = new Android.Graphics.Path();
					float e = (2) * (int)metrics.DensityDpi / 160.0f;
					float pathsize = BarWidth * 0.12f;
					if (RightAction)
					{
						path.MoveTo(oLeft + BarWidth - e, oTop + thisHeight - e);
						path.LineTo(oLeft + BarWidth - e, oTop + thisHeight - pathsize - e);
						path.LineTo(oLeft + BarWidth - e - pathsize, oTop + thisHeight - e);
						path.LineTo(oLeft + BarWidth - e, oTop + thisHeight - e);
					}
					else
					{
						path.MoveTo(oLeft + e, oTop + thisHeight - e);
						path.LineTo(oLeft + e, oTop + thisHeight - pathsize - e);
						path.LineTo(oLeft + pathsize + e, oTop + thisHeight - e);
						path.LineTo(oLeft + e, oTop + thisHeight - e);
					}
					path.Close();
					canvas.DrawPath(path, solidPaint);
				}

				antiAliasPaint.SetARGB(255, 255, 255, 255);
				antiAliasPaint.TextSize = (BarWidth * 0.5f);
				antiAliasPaint.GetTextBounds(barItem.Glyph, 0, 1, bounds);
				oX = (oLeft + (BarWidth / 2.0f)) - (bounds.Width() / 2);			
				oY = (oTop + (thisHeight / 2.0f)) - (bounds.Height() / 2);

				canvas.DrawText(barItem.Glyph, oX - bounds.Left, oY - bounds.Top, antiAliasPaint);

				itemRects.Add(new RectF(oLeft, oTop, oLeft + BarWidth, oTop + thisHeight));
				// The strip holds one cell per non-selected variant. It grows outward from the
				// item as popupVisibility rises, drawn as a darker rectangle 1 px larger with a
				// white rectangle on top.
				if (popupItemIndex == i)
				{
					float thisRectWidth = BarWidth * (barItem.Items.Count - 1);
					float popupLeft = oLeft + (RightAction ? BarWidth : (0 - thisRectWidth));
					popupRect = new RectF(popupLeft, oTop, popupLeft + thisRectWidth, oTop + thisHeight);

					if (RightAction)
					{
						float visibleWidth = thisRectWidth * popupVisibility;
						solidPaint.Color = Android.Graphics.Color.Argb(255, 68, 68, 68);
						canvas.DrawRect(new RectF(popupLeft, oTop - 1, popupLeft + visibleWidth + 1, oTop + thisHeight + 1), solidPaint);
						solidPaint.Color = Android.Graphics.Color.White;
						canvas.DrawRect(new RectF(popupLeft, oTop, popupLeft + visibleWidth, oTop + thisHeight), solidPaint);
					}
					else
					{
						float visibleWidth = thisRectWidth * popupVisibility;
						float visibleLeft = popupLeft + (thisRectWidth - visibleWidth);
						solidPaint.Color = Android.Graphics.Color.Argb(255, 68, 68, 68);
						canvas.DrawRect(new RectF(visibleLeft - 1, oTop - 1, visibleLeft + visibleWidth, oTop + thisHeight + 1), solidPaint);
						solidPaint.Color = Android.Graphics.Color.White;
						canvas.DrawRect(new RectF(visibleLeft, oTop, visibleLeft + visibleWidth, oTop + thisHeight), solidPaint);
					}

					for (int j = 0; j < barItem.Items.Count; j++)
					{
						if (j == barItem.SelectedIndex)
							continue;
						// The glyphs fade in with popupOpacity, and the selected variant is
						// skipped in the same way as in OnTouch.
						antiAliasPaint.SetARGB((int)(255.0f * popupOpacity), 0, 0, 0);
						antiAliasPaint.TextSize = (BarWidth * 0.5f);
						antiAliasPaint.GetTextBounds(barItem.Items[j].Glyph, 0, 1, bounds);
						oX = (popupLeft + (BarWidth / 2.0f)) - (bounds.Width() / 2);			
						oY = (oTop + (thisHeight / 2.0f)) - (bounds.Height() / 2);

						canvas.DrawText(barItem.Items[j].Glyph, oX - bounds.Left, oY - bounds.Top, antiAliasPaint);
						popupLeft += BarWidth;
					}
				}

				oTop += thisHeight + separatorHeight;
			}

			if (!CompactMode)
			{
				thisHeight = BarWidth;

				float e = (2) * (int)metrics.DensityDpi / 160.0f;
				// The corner glyph is picked by the side the bar opens to and drawn at the bottom
				// corner on that side. The hit area covers the bar's bottom square.
				string resizeGlyph = RightAction ? "\ue637" : "\ue636";
				antiAliasPaint.SetARGB(255, 255, 255, 255);
				antiAliasPaint.TextSize = (BarWidth * 0.25f);
				antiAliasPaint.GetTextBounds(resizeGlyph, 0, 1, bounds);
				if (RightAction)
					oX = oLeft + BarWidth - (e) - (bounds.Width());
				else
					oX = oLeft + (e);
				oY = (barOrigin.Y + BarHeight) - e - (bounds.Height());
				canvas.DrawText(resizeGlyph, oX - bounds.Left, oY - bounds.Top, antiAliasPaint);
				resizeControlRect = new RectF(oLeft, barRect.Bottom - thisHeight, oLeft + BarWidth, barRect.Bottom);
			}
			else
			{
				// Compact mode has no resize control, so resizing is impossible there.
				resizeControlRect = null;
			}

			// Places the hosted view on every draw so it follows the bar. A grey box and a
			// triangle 0.16 width deep, pointing at the selected item, are painted behind it.
			if (popupView != null)
			{
				RectF selectedRect = itemRects[SelectedIndex];
				var layout = popupView.LayoutParameters;
				layout.Height = (int)System.Math.Round(BarHeight * 0.8f);
				popupView.LayoutParameters = layout;

				float viewX = (RightAction ? selectedRect.Right : (selectedRect.Left - popupView.Width));
				float viewY = (barOrigin.Y + BarHeight * 0.1f);

				popupView.SetX(viewX);
				popupView.SetY(viewY);

				solidPaint.SetARGB(255, 163, 163, 163);
				canvas.DrawRect(new RectF(viewX, viewY, viewX + popupView.Width, viewY + popupView.Height), solidPaint);
				Android.Graphics.Path popupArrow = new Android.Graphics.Path();
				if (RightAction)
				{
					float middleOfItem = selectedRect.Top + selectedRect.Height() * 0.5f;
					popupArrow.MoveTo(selectedRect.Right + BarWidth * 0.16f, middleOfItem);
					popupArrow.LineTo(selectedRect.Right, middleOfItem - BarWidth * 0.16f);
					popupArrow.LineTo(selectedRect.Right, middleOfItem + BarWidth * 0.16f);
				}
				else
				{
					float middleOfItem = selectedRect.Top + selectedRect.Height() * 0.5f;
					popupArrow.MoveTo(selectedRect.Left - BarWidth * 0.16f, middleOfItem);
					popupArrow.LineTo(selectedRect.Left, middleOfItem - BarWidth * 0.16f);
					popupArrow.LineTo(selectedRect.Left, middleOfItem + BarWidth * 0.16f);
				}
				popupArrow.Close();
				solidPaint.Color = Android.Graphics.Color.Black;
				solidPaint.AntiAlias = true;
				canvas.DrawPath(popupArrow, solidPaint);
			}
			// The paints are created on each draw and disposed of here.
			solidPaint.Dispose();
			antiAliasPaint.Dispose();
		}
    }
}
