/*
 * Builds a horizontal tab bar view whose tabs are CSBarItem objects, each drawn as a glyph
 * followed by a text label. Items live in an ItemCollection. On Add, the collection points each
 * item's Holder at the collection's owner and calls that owner's ItemAdded. The property setters
 * then call Holder.ItemRequestsUpdate, which for a CSTabBar invalidates the view. OnDraw splits
 * the width evenly, paints each tab and records its rectangle in bounds. Touches are later
 * hit-tested against those rectangles to change SelectedIndex and raise ItemSelect. A CSBarItem
 * can itself hold child items, and then its Text and Glyph come from the selected child.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Evtelio
{
    public class CSBarItem: ICSBarItemHolder {
		public enum ItemAlignment {Left, Right};
		/// <summary>
		/// List of items that wires each added item to an owner. The owner is a CSTabBar for
		/// top-level tabs, or a CSBarItem for its child items.
		/// </summary>
		public class ItemCollection: List<CSBarItem> {
			private ICSBarItemHolder holder;
			public ItemCollection (ICSBarItemHolder holder = null) : base () {
				this.holder = holder;
			}
			/// <summary>
			/// Hides List.Add rather than overriding it. Calls made through a List&lt;CSBarItem&gt;
			/// reference, or through AddRange, skip the Holder assignment and the ItemAdded
			/// notification.
			/// </summary>
			public new void Add (CSBarItem item) {
				base.Add (item);
				item.Holder = holder;
				
				if (holder != null) {
					holder.ItemAdded (item);
				}
			}
			/// <summary>
			/// Linear search that returns the first item whose Tag Equals the given tag, or null
			/// when none matches.
			/// </summary>
			public CSBarItem FindItemByTag (object tag) {
				foreach (CSBarItem item in this) {
					if (item.Tag.Equals (tag)) {
						return item;
					}
				}
				return null;
			}
		}
		public ItemCollection Items;
		public ICSBarItemHolder Holder;
		public object Tag;
		public Boolean Selectable;
		
		private string _glyph;
		private string _text;
		private int _glyphSpacing = -1;
		private ItemAlignment _alignment;
		private int _selectedIndex = -1;
		private Boolean _disabled = false;
		
		private ColorDrawable _selectedForeColor;
		private ColorDrawable _selectedBackColor;
		private ColorDrawable _foreColor;
		
		/// <summary>
		/// When the item has children, it shows the selected child's text instead of its own. The
		/// setter still stores into _text, which is used again only when Items is empty.
		/// </summary>
		public string Text {
			get {
				if (Items.Count > 0) {
					return Items [SelectedIndex].Text;
				} else {
					return _text;
				}
			} set {
				_text = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		public string Glyph {
			get {
				if (Items.Count > 0) {
					return Items [SelectedIndex].Glyph;
				} else {
					return _glyph;
				}
			} set {
				_glyph = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		public int GlyphSpacing {
			get {
				return _glyphSpacing;
			} set {
				_glyphSpacing = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		public ItemAlignment Alignment {
			get {
				return _alignment;
			} set {
				_alignment = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		public ColorDrawable ForeColor {
			get {
				return _foreColor;
			}
			set {
				_foreColor = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		public ColorDrawable SelectedForeColor {
			get {
				return _selectedForeColor;
			}
			set {
				_selectedForeColor = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		public ColorDrawable SelectedBackColor {
			get {
				return _selectedBackColor;
			}
			set {
				_selectedBackColor = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		/// <summary>
		/// Clamps only from above: with 3 children, 5 becomes 2 and 1 stays 1. With no children,
		/// any value becomes -1. Negative values are stored as given.
		/// </summary>
		public int SelectedIndex {
			get {
				return _selectedIndex;
			} set {
				_selectedIndex = value < Items.Count ? value : Items.Count - 1;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		/// <summary>
		/// The getter returns null for an out-of-range index. Assigning an item that is not a child
		/// falls back to the first child, or to -1 when there are none.
		/// </summary>
		public CSBarItem SelectedItem {
			get {
				if (SelectedIndex >= 0 && SelectedIndex < Items.Count) {
					return Items [SelectedIndex];
				} else {
					return null;
				}
			} set {
				if (Items.IndexOf (value) > -1) {
					SelectedIndex = Items.IndexOf (value);
				} else {
					SelectedIndex = Items.Count > 0 ? 0 : -1;
				}
			}
		}
		public Boolean Disabled {
			get {
				return _disabled;
			} set {
				_disabled = value;
				if (Holder != null) {
					Holder.ItemRequestsUpdate (this);
				}
			}
		}
		/// <summary>
		/// Items is created with this item as holder, so children added later report to this item's
		/// ItemAdded and ItemRequestsUpdate.
		/// </summary>
		public CSBarItem(
			string glyph = "", 
			string text = "", 
			ItemAlignment alignment = ItemAlignment.Left, 
			object tag = null, 
			Boolean selectable = false) {
			_glyph = glyph;
			_text = text;
			_alignment = alignment;
			Tag = tag;
			Selectable = selectable;
			
			Items = new ItemCollection (this);
		}
		/// <summary>
		/// Runs after Add has appended, so Count == 1 means the first child. Going through
		/// SelectedIndex also notifies this item's own Holder.
		/// </summary>
		public void ItemAdded (CSBarItem item) {
			// if we just added an item, select it
			if (Items.Count == 1) {
				SelectedIndex = 0;
			}
		}
		/// <summary>
		/// Update requests from children stop here, so a child's property change is not forwarded
		/// to the bar that holds this item.
		/// </summary>
		public void ItemRequestsUpdate (CSBarItem item) {
		}
	}
	
	public class CSTabBar: View, View.IOnTouchListener, GestureDetector.IOnGestureListener, ICSBarItemHolder
	{
		public delegate void ItemSelectDelegate (CSBarItem item);
		public event ItemSelectDelegate ItemSelect;
		
		public CSBarItem.ItemCollection Items;
		
		/// <summary>
		/// Hit rectangles captured by the last OnDraw, one per item in order. The list is empty
		/// before the first draw, so earlier touches select nothing.
		/// </summary>
		private List<Rect> bounds;
		private int selectedIndex = -1;
		
		private const int GlyphSpacing = 8;
		
		private GestureDetector gestures;
		
		/// <summary>
		/// Only an actual change invalidates and raises ItemSelect. Tapping the already selected
		/// tab therefore fires no event.
		/// </summary>
		public int SelectedIndex {
			get {
				return selectedIndex;
			} set {
				if (selectedIndex != value) {
					selectedIndex = value;
					this.Invalidate ();
					if (ItemSelect != null) {
						ItemSelect (Items [selectedIndex]);
					}
				}
			}
		}
		public CSTabBar(Context context): base(context) {
			Initialize ();
		}
		public CSTabBar(Context context, IAttributeSet attrs): base(context, attrs) {
			Initialize ();
		}
		public CSTabBar(Context context, IAttributeSet attrs, int defStyle): base(context, attrs, defStyle) {
			Initialize ();
		}
		/// <summary>
		/// Routes all touches through this view's OnTouch into a GestureDetector, which calls back
		/// into the IOnGestureListener methods below.
		/// </summary>
		private void Initialize (){
			Items = new CSBarItem.ItemCollection (this);
			bounds = new List<Rect> ();
			
			this.SetOnTouchListener (this);
			
			gestures = new GestureDetector (this);
		}
		protected override void OnDraw (Canvas canvas){
			base.OnDraw (canvas);
			
			if (Items.Count == 0) {
				return;
			}
			
			// Integer split: a width of 300 with 3 items gives 100 per tab. With a width of 301,
			// the last pixel column belongs to no tab.
			int interval = this.Width / Items.Count;
			
			this.bounds.Clear ();
			
			canvas.DrawARGB (255, 211, 211, 211);
			
			Paint glyph = new Paint ();
			glyph.SetTypeface (CSFont.fonts ["glyphs"].typeface);
			glyph.TextSize = Dp2Px (16.0f);
			glyph.AntiAlias = true;
			
			Paint text = new Paint ();
			text.SetTypeface (CSFont.fonts ["OpenSans-Light"].typeface);
			text.TextSize = Dp2Px (14.0f);
			text.AntiAlias = true;
			
			for (int i = 0; i < Items.Count; i++) {            
				// Tab i spans x from interval*i to interval*(i+1) over the full height. For i = 1
				// above, that is 100 to 200.
				Rect area = new Rect (interval * i, 0, (interval * i) + interval, this.Height);
				bounds.Add (area);
				
				// The selected tab gets a filled background and the selected foreground colour.
				// The others get ForeColor or a fixed default. Null colours fall back to fixed
				// ARGB values.
				if (selectedIndex == i) {
					Paint bg = new Paint ();
					bg.SetStyle (Android.Graphics.Paint.Style.Fill);
					if (Items [i].SelectedBackColor != null) {
						bg.Color = Items [i].SelectedBackColor.Color;
					} else {
						bg.SetARGB (255, 0x2a, 0x2a, 0x2a);
					}
					canvas.DrawRect (area, bg);
					
					bg.Dispose ();
					
					if (Items [i].SelectedForeColor != null) {
						glyph.Color = Items [i].SelectedForeColor.Color;
						text.Color = Items [i].SelectedForeColor.Color;
					} else {
						glyph.SetARGB (255, 255, 255, 255);
						text.SetARGB (255, 255, 255, 255);
					}
				} else {
					if (Items [i].ForeColor != null) {
						glyph.Color = Items [i].ForeColor.Color;
						text.Color = Items [i].ForeColor.Color;
					} else {
						glyph.SetARGB (255, 0x44, 0x44, 0x44);
						text.SetARGB (255, 0x44, 0x44, 0x44);
					}
				}
				
				// A negative per-item GlyphSpacing, as in the -1 default, means the bar-wide 8 dp
				// is used. The value is converted to pixels.
				int spacing = (int)Dp2Px (Items [i].GlyphSpacing >= 0 ? Items [i].GlyphSpacing : GlyphSpacing);
				
				// determine sizes
				Rect gbounds = new Rect ();
				glyph.GetTextBounds (Items [i].Glyph, 0, Items [i].Glyph.Length, gbounds);
				
				Rect tbounds = new Rect ();
				text.GetTextBounds (Items [i].Text, 0, Items [i].Text.Length, tbounds);
				
				int sumWidth = gbounds.Width () + tbounds.Width () + spacing;
				
				// Centres glyph, spacing and text as one block. With glyph 20, text 50 and spacing
				// 16, sumWidth is 86, so tab 1 starts the glyph at 100 + 50 - 43 = 107 and the
				// text at 107 + 20 + 16 = 143.
				int gx = (interval * i) + (interval / 2) - (sumWidth / 2);
				int gy = (this.Height / 2) - (gbounds.Height () / 2);
				
				// GetTextBounds is relative to the drawing origin with a negative Top. Subtracting
				// Left and Top turns the computed top-left corner into the origin DrawText
				// expects.
				canvas.DrawText (Items [i].Glyph, gx - gbounds.Left, gy - gbounds.Top, glyph);
				
				int tx = gx + (gbounds.Width () + spacing);
				int ty = (this.Height / 2) - (tbounds.Height () / 2);
				
				canvas.DrawText (Items [i].Text, tx - tbounds.Left, ty - tbounds.Top, text);
			}
			
			glyph.Dispose ();
			text.Dispose ();
		}
		/// <summary>
		/// Sets the field directly, so selecting the first added tab raises no ItemSelect event.
		/// </summary>
		public void ItemAdded (CSBarItem item) {
			if (Items.Count == 1) {
				selectedIndex = 0;
			}
			this.Invalidate ();
		}
		/// <summary>
		/// Any property change on a top-level item redraws the bar. With exactly one item, that
		/// item is also forced to be selected.
		/// </summary>
		public void ItemRequestsUpdate (CSBarItem item) {
			if (Items.Count == 1) {
				selectedIndex = 0;
			}
			this.Invalidate ();
		}
		/// <summary>
		/// Scales by density relative to 160 dpi. For example, 16 dp at 320 dpi gives 16 * 320 /
		/// 160 = 32 px.
		/// </summary>
		private float Dp2Px (float dpSize) {
			DisplayMetrics displayMetrics = this.Resources.DisplayMetrics;
			return dpSize * ((int)displayMetrics.DensityDpi) / 160f;
		}
		/// <summary>
		/// Selects on touch-down rather than on tap, using the rectangles from the last draw. The
		/// click sound plays even when the tab is already selected.
		/// </summary>
		public Boolean OnDown (MotionEvent e) {
			int index = -1;
			for (int i = 0; i < bounds.Count; i++) {
				Rect r = bounds [i];
				// Strict comparisons, so a touch exactly on a tab's edge hits neither neighbour.
				if (r.Left < e.GetX () && r.Right > e.GetX () && r.Top < e.GetY () && r.Bottom > e.GetY ()) {
					index = i;
					break;
				}
			}
			
			if (index > -1) {
				PlaySoundEffect (SoundEffects.Click);
				SelectedIndex = index;
			}
			
			// Returning true for the down event lets the detector keep receiving the rest of the
			// gesture.
			return true;
		}
		public Boolean OnFling (MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) {
			return false;
		}
		public void OnLongPress (MotionEvent e) {
			
		}
		public Boolean OnScroll (MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) {
			return false;
		}
		public void OnShowPress (MotionEvent e) {
			
		}
		public Boolean OnSingleTapUp (MotionEvent e) {
			return true;
		}
		public Boolean OnTouch (View v, MotionEvent e) {
			return gestures.OnTouchEvent (e);
		}
	}
}
