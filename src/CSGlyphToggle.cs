/*
 * A view that shows its items as equal-width cells, each with a glyph drawn in the glyphs font.
 * Lifting a finger selects the cell under it, which raises ItemSelect and redraws with a black
 * backing behind the selected glyph.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Views;
using Android.Util;
using Android.Graphics;

namespace Evtelio
{
	public class CSGlyphToggle : View, View.IOnTouchListener, ICSBarItemHolder
	{
		private int selectedIndex;

		public CSBarItem.ItemCollection Items;

		/// <summary>
		/// Setting an item that is not in Items is ignored. A found item sets the index without
		/// raising ItemSelect or redrawing.
		/// </summary>
		public CSBarItem SelectedItem {
			get
			{
				if (Items.Count <= 0 || SelectedIndex < 0) return null;
				return Items[SelectedIndex];
			}
			set
			{
				int index = Items.IndexOf(value);
				if (index >= 0) selectedIndex = index;
			}
		}

		public int SelectedIndex {
			get
			{
				return selectedIndex;
			}
			set
			{
				// There is no range check, and ItemSelect fires even when the index is unchanged.
				selectedIndex = value;
				if (ItemSelect != null) ItemSelect(this, SelectedItem);
				this.Invalidate();
			}
		}

		public delegate void ItemSelectDelegate(CSGlyphToggle sender, CSBarItem barItem);
		public event ItemSelectDelegate ItemSelect;

		public void ItemAdded(CSBarItem item)
		{
			Invalidate();
		}

		public void ItemRequestsUpdate(CSBarItem item)
		{
			Invalidate();
		}

		public CSGlyphToggle(Context context) : base(context)
		{
			Initialize();
		}
		public CSGlyphToggle(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			Initialize();
		}
		public CSGlyphToggle(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			Initialize();
		}

		private void Initialize()
		{
			this.SetOnTouchListener(this);
			this.Items = new CSBarItem.ItemCollection(this);
			this.SetBackgroundColor(Color.Transparent);
		}

		public bool OnTouch(View v, MotionEvent e)
		{
			System.Drawing.PointF position = new System.Drawing.PointF(e.GetX(0), e.GetY(0));
			if (e.Action == MotionEventActions.Up)
			{
				// Example: a width of 300 with 3 items gives cells 100 wide, so x = 250 selects
				// index 2.
				int index = (int)Math.Floor(position.X / itemWidth);
				if (index >= 0 && index < Items.Count)
				{
					this.PlaySoundEffect(SoundEffects.Click);
					SelectedIndex = index;
				}
			}
			// Every event is consumed, which keeps the Up action coming to this view.
			return true;
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

			if (Items.Count == 0) return;

			float viewHeight = this.Height;
			// Glyphs are sized to 70% of the view height.
			float itemSize = this.Height * 0.7f;

			Paint labelPaint = new Paint();
			labelPaint.SetTypeface(CSFont.fonts["glyphs"].typeface);
			labelPaint.TextSize = itemSize;
			labelPaint.Color = Color.White;
			labelPaint.AntiAlias = true;

			Paint bgPaint = new Paint();
			bgPaint.SetStyle(Paint.Style.Fill);
			bgPaint.Color = Color.Black;

			Rect textBounds = new Rect();

			for (int i = 0; i < Items.Count; i++)
			{
				CSBarItem barItem = Items[i];

				if (i == SelectedIndex)
				{
					canvas.DrawRect(i * itemWidth, 0, i * itemWidth + itemWidth, viewHeight, bgPaint);
				}

				labelPaint.GetTextBounds(barItem.Glyph, 0, barItem.Glyph.Length, textBounds);
				float x = i * itemWidth + itemWidth * 0.5f - textBounds.Width() * 0.5f;
				float y = viewHeight * 0.5f - textBounds.Height() * 0.5f;
				// Subtracting the bounds' left and top turns the box's top-left target into the
				// baseline origin that DrawText expects.
				canvas.DrawText(barItem.Glyph, x - textBounds.Left, y - textBounds.Top, labelPaint);
			}
			labelPaint.Dispose();
			bgPaint.Dispose();
			textBounds.Dispose();
		}

		private float itemWidth
		{
			get
			{
				// Cells share the width evenly; OnDraw stops before using this when Items is
				// empty.
				return (float)this.Width / (float)Items.Count;
			}
		}
	}
}
