/*
 * Shows a content view in a PopupWindow beside a target rectangle inside a container view, and
 * draws a box with an arrow pointing at that target. Show(rect, location) resolves the side, pads
 * the view for the arrow, measures it against the screen size, and computes the popup offset, size
 * and arrowOffset. OnDraw later reads location and arrowOffset to paint the box and arrow.
 * Show(CSBarItem) derives the rectangle from a CSMenuBar and selects that item. The static
 * ActivePopover holds the shown popover: each Show dismisses it first, and the dismiss handler
 * clears it and deselects the bar item.
 */
using System;
using Android.Content;
using Android.Widget;
using Android.Views;
using Android.Util;
using Android.Runtime;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Evtelio
{
	public class CSPopoverView : LinearLayout
	{
		public static CSPopoverView ActivePopover;
		
		public bool MaximizeHeight = false;

		private const int containerMarginDP = 15;
		private View container;
		private Location location;


		// Where the arrow will point to
		private int arrowOffset;

		private PopupWindow popup;

		private CSBarItem barItem;

		public enum Location {
			Auto,
			Top,
			Left,
			Bottom,
			Right
		}

        public static void DismissActive()
        {
            if (ActivePopover != null)
            {
                try
                {
                    ActivePopover.Dismiss();
                }
                catch { }
            }
        }

		/// <summary>
		/// The base context comes from container when context is null, so at least one of them must
		/// be given. The content view becomes the only child, and OnDraw reads its fill colour from
		/// that child.
		/// </summary>
		public CSPopoverView(View view, Context context = null, View container = null) : base(context != null ? context : container.Context)
		{
			this.container = container;

			Orientation = Orientation.Vertical;
			LayoutParameters = new LayoutParams (100, 100);
			SetPadding(0, 0, 0, 0);

			// A LinearLayout is a ViewGroup, which skips OnDraw by default; without this the box
			// and arrow would not be painted.
			SetWillNotDraw (false);

			AddView (view);
		}


		/// <summary>
		/// At 320 dpi the arrow depth margin is round(15 * 320 / 160) = 30 px and the arrow
		/// half-width arrowSize is 24 px. With location Auto nothing is drawn.
		/// </summary>
		protected override void OnDraw (Canvas canvas)
		{
			base.OnDraw (canvas);

			var fillPaint = new Paint();
			Drawable background = GetChildAt(0).Background;
			if(background is ColorDrawable)
                fillPaint.Color = ((ColorDrawable)background).Color;
			else
				fillPaint.SetARGB(255, 255, 255, 255);

			fillPaint.SetStyle(Paint.Style.Fill);
			fillPaint.AntiAlias = true;

			var strokePaint = new Paint();
			strokePaint.SetARGB(0, 155, 155, 155);
			strokePaint.SetStyle(Paint.Style.Stroke);
			strokePaint.StrokeWidth = 1;
			strokePaint.AntiAlias = true;

			Android.Graphics.Rect box = null;

			DisplayMetrics metrics = Resources.DisplayMetrics;
			var margin = (int)System.Math.Round(containerMarginDP * (int)metrics.DensityDpi / 160f);

			float arrowSizeDP = 12;

			var arrowSize = (int)System.Math.Round(arrowSizeDP * (int)metrics.DensityDpi / 160);

			// The box leaves margin pixels free on the arrow side but reaches one pixel into them,
			// so the arrow's base overlaps the box.
			switch(location) {
			case Location.Left:
				box = new Android.Graphics.Rect(0, 0, Width - margin + 1, Height);
				break;
			case Location.Right:
				box = new Android.Graphics.Rect(margin - 1, 0, Width, Height);
				break;
			case Location.Top:
				box = new Android.Graphics.Rect(0, 0, Width, Height - margin + 1);
				break;
			case Location.Bottom:
				box = new Android.Graphics.Rect(0, margin - 1, Width, Height);
				break;
			}

			if(box != null) {
				canvas.DrawRect(box, fillPaint);
				canvas.DrawRect(box, strokePaint);
				box.Dispose();
			}

			// Each arrow is a triangle with its base on the box edge spanning arrowOffset plus and
			// minus arrowSize, and its tip on the view edge at arrowOffset.
			switch(location) {
			case Location.Left:
				Path rightArrow = new Path();
				rightArrow.MoveTo(Width - margin, arrowOffset + arrowSize);
				rightArrow.LineTo(Width, arrowOffset);
				rightArrow.LineTo(Width - margin, arrowOffset - arrowSize);
				
				canvas.DrawPath(rightArrow, fillPaint);
				canvas.DrawPath(rightArrow, strokePaint);
			    rightArrow.Dispose();
				break;
			case Location.Right:
				Path leftArrow = new Path();
				leftArrow.MoveTo(margin, arrowOffset + arrowSize);
				leftArrow.LineTo(0, arrowOffset);
				leftArrow.LineTo(margin, arrowOffset - arrowSize);
				
				canvas.DrawPath(leftArrow, fillPaint);
				canvas.DrawPath(leftArrow, strokePaint);
				leftArrow.Dispose();
				break;
			case Location.Top:
				Path bottomArrow = new Path();
				bottomArrow.MoveTo(arrowOffset + arrowSize, Height - margin);
				bottomArrow.LineTo(arrowOffset, Height);
				bottomArrow.LineTo(arrowOffset - arrowSize, Height - margin);
				
				canvas.DrawPath(bottomArrow, fillPaint);
				canvas.DrawPath(bottomArrow, strokePaint);
				bottomArrow.Dispose();
				break;
			case Location.Bottom:
				Path topArrow = new Path();
				topArrow.MoveTo(arrowOffset + arrowSize, margin);
				topArrow.LineTo(arrowOffset, 0);
				topArrow.LineTo(arrowOffset - arrowSize, margin);
				
				canvas.DrawPath(topArrow, fillPaint);
				canvas.DrawPath(topArrow, strokePaint);
				topArrow.Dispose();
				break;
			}

			fillPaint.Dispose ();
		}

		/// <summary>
		/// Does nothing if the holder is not a CSMenuBar or reports no bounds. barItem is stored
		/// before Show(rect, Bottom) because that branch reads it for compact sizing.
		/// </summary>
		public void Show(CSBarItem barItem) {			
			CSMenuBar holder = null;
			if(barItem.Holder is CSMenuBar) {
				holder = (CSMenuBar)barItem.Holder;
			} else {
				return;
			}

			var bounds = holder.GetItemBounds(barItem);

			if(bounds != null) {
				this.barItem = barItem;

				if(container == null) {
					container = holder;
				}

				var metrics = Resources.DisplayMetrics;

				if(CSAttributedView.IsCompactMode(container)) {
					float containerMarginDP = 15;
					var margin = (int)System.Math.Round(containerMarginDP * (int)metrics.DensityDpi / 160);
					bounds.Bottom -= margin;
				}

				Show(bounds, Location.Bottom);
				holder.Select(barItem, true);
			}
		}

		/// <summary>
		/// ShowAsDropDown offsets from the container's bottom-left corner, so y starts at
		/// -container.Height and each branch adds a container-relative top. Context must be an
		/// Activity, because its window manager supplies the screen size.
		/// </summary>
		public void Show(Android.Graphics.Rect rect, Location location = Location.Auto)
		{
			DismissActive ();

			popup = new PopupWindow(this, LayoutParams.WrapContent, LayoutParams.WrapContent);
			popup.SetBackgroundDrawable(new BitmapDrawable());
			popup.Focusable = true;

			var x = 0;
			var y = -container.Height;

			DisplayMetrics metrics = Resources.DisplayMetrics;
			float containerMarginDP = 15;
			var margin = (int)System.Math.Round(containerMarginDP * (int)metrics.DensityDpi / 160);

			float arrowSizeDP = 17;

			var arrowSize = (int)System.Math.Round(arrowSizeDP * (int)metrics.DensityDpi / 160);

            var manager = ((Android.App.Activity)Context).WindowManager;
            var display = manager.DefaultDisplay;

            var res = new Point();
            display.GetSize(res);
            
			// Takes the larger free space on each axis, then the axis whose space is larger. With
			// a 1000x800 container and rect left 600, right 700, top 100, bottom 150, the best
			// horizontal space is 600 and the best vertical space is 650, so Bottom is chosen.
			if(location == Location.Auto) {
				var horizontal = rect.Left > container.Width - rect.Right;
				var horizontalValue = horizontal ? rect.Left : container.Width - rect.Right;

				var vertical = rect.Top > container.Height - rect.Bottom;
				var verticalValue = vertical ? rect.Top : container.Height - rect.Bottom;

				if(horizontalValue > verticalValue) {
					this.location = horizontal ? Location.Left : Location.Right;
				} else {
					this.location = vertical ? Location.Top : Location.Bottom;
				}
			} else {
				this.location = location;
			}

			if(this.location == Location.Left) {
				SetPadding(1, 1, arrowSize, 1);
			}
			if(this.location == Location.Right) {
				SetPadding(arrowSize, 1, 1, 1);
			}
			if(this.location == Location.Top) {
				SetPadding(1, 1, 1, arrowSize);
			}
			if(this.location == Location.Bottom) {
				SetPadding(1, arrowSize, 1, 1);
			}

			// The screen size bounds the measure, so wide content and long text wrap within it.
			Measure (MeasureSpec.MakeMeasureSpec(res.X, MeasureSpecMode.AtMost), MeasureSpec.MakeMeasureSpec(res.Y, MeasureSpecMode.AtMost));

			var width = MeasuredWidth;
			// The popup is centered on the rect, clamped margin inside the container, and
			// arrowOffset is the rect's center measured from the popup's top. With rect top 200,
			// height 100, MeasuredHeight 300, container height 800: t = 100, y = -700, arrowOffset
			// = 150.
			if(this.location == Location.Left) {
				x += rect.Left - MeasuredWidth;

				var t = rect.Top + (rect.Height() / 2) - (MeasuredHeight / 2);
				if(t - margin < 0) {
					t = margin;
				}
				if(t + MeasuredHeight + margin > container.Height) {
					t = container.Height - MeasuredHeight - margin;
				}

				y += t;

				arrowOffset = (rect.Top + (rect.Height() / 2)) - (container.Height + y);
			}
			
			if(this.location == Location.Right) {
				x += rect.Right;

				var t = rect.Top + (rect.Height() / 2) - (MeasuredHeight / 2);
				if(t - margin < 0) {
					t = margin;
				}
				if(t + MeasuredHeight + margin > container.Height) {
					t = container.Height - MeasuredHeight - margin;
				}

				y += t;

				arrowOffset = (rect.Top + (rect.Height() / 2)) - (container.Height + y);
			}

			if(this.location == Location.Top) {
				y += rect.Top - MeasuredHeight;

				var l = rect.Left + (rect.Width() / 2) - (MeasuredWidth / 2);
				if(l - margin < 0) {
					l = margin;
				}
				if(l + MeasuredWidth + margin > container.Width) {
					l = container.Width - MeasuredWidth - margin;
				}

				x += l;

				arrowOffset = (rect.Left + (rect.Width() / 2)) - x;
			}

			// Compact mode for a bar item uses 90% of the container width, aligned to its right
			// edge.
			if(this.location == Location.Bottom) {
				if(width > container.Width - margin * 2) {
					width = container.Width - margin * 2;
				}

				if(CSAttributedView.IsCompactMode(container) && barItem != null) {
					width = (int)System.Math.Round((container.Width * 0.9f));
				}

				y += rect.Bottom;

				if(CSAttributedView.IsCompactMode(container) && barItem != null) {
					x = container.Width - width;
				} else {
					var l = rect.Left + (rect.Width() / 2) - (width / 2);
					if(l - margin < 0) {
						l = margin;
					}
					if(l + MeasuredWidth + margin > container.Width) {
						l = container.Width - width - margin;
					}
					x += l;
				}

				arrowOffset = (rect.Left + (rect.Width() / 2)) - x;
			}

			// container.Height + y is the popup's top, so this tests whether its bottom passes
			// margin above the container's bottom. If it does, or if MaximizeHeight is set, the
			// height becomes -y - margin so the popup ends exactly there.
			var height = MeasuredHeight;
			if(height + container.Height + y > container.Height - margin || MaximizeHeight) {
				height = -y - margin;
			}

			if(CSAttributedView.IsCompactMode(container) && barItem != null) {
				height = -y;
			}

			popup.Width = width;
			popup.Height = height;
			popup.ShowAsDropDown(container, x, y);
			
			// The handler runs on every dismissal, including one started by DismissActive.
			ActivePopover = this;
			popup.DismissEvent += delegate {
				if(barItem != null && barItem.Holder is CSMenuBar) {
					try {
						((CSMenuBar)barItem.Holder).Deselect(true);
					} catch {}
				}

				CSPopoverView.ActivePopover = null;
			};
		}

		public void Dismiss()
		{
			if(popup != null) {
				popup.Dismiss ();
				popup = null;
			}
		}
	}
}
