/*
 * Draws a row of seven fixed colour swatches and lets the user pick one by tapping, raising Change
 * when the pick differs. Each item takes a square cell as wide as the view is tall, and the
 * leftover width is spread evenly between the cells. OnDraw and OnTouch repeat the same layout
 * arithmetic, so the two must change together. Disabled fades the row and ignores taps.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Util;

using System.Collections.Generic;

using Object = Java.Lang.Object;

namespace Evtelio {
	public class CSMarkerSelector : View, View.IOnTouchListener {
		public event ChangeDelegate Change;
		public delegate void ChangeDelegate(CSMarkerSelector sender);
		
		List<Color> colors = new List<Color>();
		
		private int selectedIndex;
		public int SelectedIndex {
			get { return selectedIndex; }
			set { 
				// Change fires only when the value actually changes, but the view redraws on every
				// set.
				bool indexChanged = !(value == selectedIndex);
				selectedIndex = value; 
				
				if(indexChanged && Change != null) {
					Change(this);
				}
				
				Invalidate(); 
			}
		}
		
		bool disabled;
		public bool Disabled { 
			get { return disabled; }
			set { disabled = value; Invalidate(); }
		}
		
		public CSMarkerSelector(Context context) : base(context) { Initialize(); }
		public CSMarkerSelector(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public CSMarkerSelector(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }
		
		void Initialize() {
			colors.Add(Color.Argb(255, 255, 0, 255));
			colors.Add(Color.Argb(255, 0, 255, 0));
			colors.Add(Color.Argb(255, 0, 255, 255));
			colors.Add(Color.Argb(255, 255, 255, 0));
			colors.Add(Color.Argb(255, 255, 0, 0));
			colors.Add(Color.Argb(255, 0, 0, 255));
			colors.Add(Color.Argb(255, 10, 10, 10));
	
			SetOnTouchListener(this);
		}
		
		protected override void OnDraw(Canvas canvas) {
			base.OnDraw(canvas);
			
			float itemWidth = Height;
			int itemCount = colors.Count;
			// The gaps share the width the cells leave over: with Width 700 and Height 70 the
			// cells take 7 × 70 = 490, so each of the 6 gaps is 35.
			float itemMargin = (Width - (itemWidth * itemCount)) / (itemCount - 1);
			float cornerRadius = 5 * (int)this.Resources.DisplayMetrics.DensityDpi / 160f;
			
			// When disabled, the swatches and the outline drop to alpha 40 of 255.
			int concealAlpha = (Disabled) ? 40 : 255;
			
			Paint paint = new Paint();
			paint.SetStyle(Paint.Style.Fill);
			paint.AntiAlias = true;
			
			Paint strokePaint = new Paint();
			strokePaint.SetStyle(Paint.Style.Stroke);
			strokePaint.AntiAlias = true;
			strokePaint.StrokeWidth = (int)this.Resources.DisplayMetrics.DensityDpi / 160f;
			strokePaint.Color = Color.White;
			strokePaint.Alpha = concealAlpha;
			
			float drawPos = 0;
			RectF drawRect = new RectF();
			int i = 0;
			foreach(Color c in colors) {
				paint.Color = c;
				paint.Alpha = concealAlpha;
				
				// Each swatch fills 75% of its cell in both directions and is centred in the cell.
				float drawWidth = (itemWidth * 0.75f);
				float drawHeight = Height * 0.75f;
				
				float drawX = (drawPos + itemWidth * 0.5f) - drawWidth * 0.5f;
				float drawY = (Height * 0.5f) - drawHeight * 0.5f;
				
				drawRect.Set(drawX, drawY, drawX + drawWidth, drawY + drawHeight);
				
				canvas.DrawRoundRect(drawRect, cornerRadius, cornerRadius, paint);
				
				if(SelectedIndex == i) {
					// The outline is inset by half the stroke width so the whole stroke stays
					// inside the cell.
					drawWidth = itemWidth - strokePaint.StrokeWidth;
					drawHeight = Height - strokePaint.StrokeWidth;
					drawX = drawPos + strokePaint.StrokeWidth * 0.5f;
					drawY = strokePaint.StrokeWidth * 0.5f;
					drawRect.Set(drawX, drawY, drawX + drawWidth, drawY + drawHeight);
					canvas.DrawRoundRect(drawRect, cornerRadius * 1.25f, cornerRadius * 1.25f, strokePaint);
				}
				
				drawPos += itemWidth + itemMargin;
				i++;
			}
		}
		
		public bool OnTouch(View v, MotionEvent e) {
			// Only the release of a touch selects, and only while enabled; the event is consumed
			// either way.
			if(e.Action == MotionEventActions.Up && Disabled == false) {
				PointF touchPoint = new PointF(e.GetX(), e.GetY());
								
				float itemWidth = Height;
				int itemCount = colors.Count;
				float itemMargin = (Width - (itemWidth * itemCount)) / (itemCount - 1);
				
				float drawPos = 0;
				
				for(int i = 0; i < itemCount; i++) {
					float left = drawPos;
					float right = drawPos + itemWidth;
					
					// The hit test uses X alone with strict bounds, so a tap in a gap or exactly
					// on a cell edge selects nothing.
					if(touchPoint.X > left && touchPoint.X < right) {
						PlaySoundEffect(SoundEffects.Click);
						SelectedIndex = i;
						break;
					}

					drawPos += itemWidth + itemMargin;
				}
			}
			
			return true;
		}
	}
}
