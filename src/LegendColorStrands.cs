/*
 * A custom view that draws a row of glyph and number pairs for one legend entry. In Stitches mode
 * it draws one pair for each stitch flag set in Types, showing that type's strand count. In
 * Backstitch mode it draws a single backstitch pair. Every property setter calls Invalidate so the
 * view redraws. The pairs run left to right, sharing a running x offset passed by reference into
 * DrawStrands.
 */
using System;

using Java.Lang;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;
using Android.Views;

namespace Evtelio
{
	public class LegendColorStrands : View
	{
		private CSPattern.ItemType types;
		public CSPattern.ItemType Types
		{
			get
			{
				return types;
			}
			set
			{
				types = value;
				this.Invalidate ();
			}
		}
		private CSPattern.FlossStrands strands;
		public CSPattern.FlossStrands Strands
		{
			get
			{
				return strands;
			}
			set
			{
				strands = value;
				this.Invalidate ();
			}
		}
		private LegendAdapter.LegendMode mode;
		public LegendAdapter.LegendMode Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
				this.Invalidate ();
			}
		}
		private Color color = Color.Black;
		public Color Color
		{
			get
			{
				return color;
			}
			set
			{
				color = value;
				this.Invalidate ();
			}
		}

		public LegendColorStrands (Context context) : base (context)
		{
			Initialize ();
		}

		public LegendColorStrands (Context context, IAttributeSet attrs) : base (context, attrs)
		{
			Android.Content.Res.TypedArray a = Context.ObtainStyledAttributes (attrs, Resource.Styleable.Evtelio);
			// Index 3 of the Evtelio styleable is read as the text color, falling back to black
			// when the attribute is absent.
			color = a.GetColor (Resource.Styleable.Evtelio_color, (int)Color.Black);
			a.Recycle ();
			Initialize ();
		}

		public LegendColorStrands (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle)
		{
			Android.Content.Res.TypedArray a = Context.ObtainStyledAttributes (attrs, Resource.Styleable.Evtelio);
			color = a.GetColor (Resource.Styleable.Evtelio_color, (int)Color.Black);
			a.Recycle ();
			Initialize ();
		}

		private void Initialize ()
		{
		}

		protected override void OnDraw (Canvas canvas)
		{
			base.OnDraw (canvas);
			// Null means nothing is drawn, even in Backstitch mode.
			if (types == CSPattern.ItemType.Null)
				return;

			int offset = 0;
			// The order of these checks fixes the order on screen: full, half, three-quarter,
			// quarter, petit, French knot. Each flag is tested on its own, so several pairs can
			// appear.
			if (Mode == LegendAdapter.LegendMode.Stitches) {
				if ((types & CSPattern.ItemType.Full) == CSPattern.ItemType.Full)
					DrawStrands (canvas, ref offset, '\uE600', strands.Full);
				if ((types & CSPattern.ItemType.Half) == CSPattern.ItemType.Half)
					DrawStrands (canvas, ref offset, '\uE602', strands.Half);
				if ((types & CSPattern.ItemType.ThreeQuarter) == CSPattern.ItemType.ThreeQuarter)
					DrawStrands (canvas, ref offset, '\uE607', strands.ThreeQuarter);
				if ((types & CSPattern.ItemType.Quarter) == CSPattern.ItemType.Quarter)
					DrawStrands (canvas, ref offset, '\uE603', strands.Quarter);
				if ((types & CSPattern.ItemType.Petit) == CSPattern.ItemType.Petit)
					DrawStrands (canvas, ref offset, '\uE60B', strands.Petit);
				if ((types & CSPattern.ItemType.FrenchKnot) == CSPattern.ItemType.FrenchKnot)
					DrawStrands (canvas, ref offset, '\uE60F', strands.FrenchKnot);
			}
			// In Backstitch mode the Types flags are not consulted beyond the Null check above.
			if (Mode == LegendAdapter.LegendMode.Backstitch)
				DrawStrands (canvas, ref offset, '\uE611', strands.BackStitch);
		}

		/// <summary>
		/// Text sizes follow the view's height: the glyph is 65 percent of it and the number 85
		/// percent. The glyph is drawn in Color at alpha 200 and the number fully opaque. On
		/// return, offset points past the number and its trailing gap.
		/// </summary>
		void DrawStrands (Canvas canvas, ref int offset, char glyph, int count)
		{
			string sCount = count.ToString ();
			string sGlyph = new string (glyph, 1);
			DisplayMetrics metrics = Resources.DisplayMetrics;

			Paint paintGlyph = new Paint ();
			paintGlyph.SetTypeface (CSFont.fonts ["glyphs"].typeface);
			paintGlyph.TextSize = Height * 0.65f;
			paintGlyph.SetARGB (200, Color.R, Color.G, Color.B);
			paintGlyph.AntiAlias = true;

			Paint paintText = new Paint ();
			paintText.SetTypeface (CSFont.fonts ["OpenSans-Light"].typeface);
			paintText.TextSize = Height * 0.85f;
			paintText.Color = Color;
			paintText.AntiAlias = true;

			Rect rGlyph = new Rect ();
			paintGlyph.GetTextBounds (sGlyph, 0, sGlyph.Length, rGlyph);

			Rect rText = new Rect ();
			paintText.GetTextBounds (sCount, 0, sCount.Length, rText);

			// Each string is centred vertically by its own ink bounds. DrawText takes a baseline,
			// so Top is subtracted: with Height 40 and glyph bounds Top -20 and height 20, y is 10
			// and the baseline is 30.
			int y = Height / 2 - rGlyph.Height () / 2;
			int y2 = Height / 2 - rText.Height () / 2;
			// Subtracting Left puts the glyph's visible edge exactly at offset.
			canvas.DrawText (sGlyph, offset - rGlyph.Left, y - rGlyph.Top, paintGlyph);
			// Gaps scale with Xdpi over 160 using integer math: 8 units after the glyph and 20
			// after the number. At an Xdpi of 320 those are 16 and 40 pixels.
			offset += (rGlyph.Width () + 8 * (int)metrics.Xdpi / 160);
			canvas.DrawText (sCount, offset - rText.Left, y2 - rText.Top, paintText);
			offset += (20 * (int)metrics.Xdpi / 160);
		}
	}
}
