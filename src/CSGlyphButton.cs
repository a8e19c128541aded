/*
 * Draws a touchable button made of an icon-font glyph, optionally followed by a text label, in
 * momentary or toggle style. Layout attributes seed the fields. Each property setter stores its
 * value and requests a redraw, and changes to glyph, text or spacing also request a relayout.
 * OnTouch turns a finger-up into a Checked flip for toggles and a Click event. OnMeasure widens
 * the view to fit glyph and text, and OnDraw paints them with an alpha that reflects the disabled
 * and unchecked states.
 */
using System;
using Android.App;
using Android.Runtime;
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Graphics;
using Android.Content.Res;

namespace Evtelio
{
	public class CSGlyphButton : View, View.IOnTouchListener
	{
		public delegate void ButtonEventDelegate(CSGlyphButton button);
		public event ButtonEventDelegate Change;
		public event ButtonEventDelegate Click;
		
		public enum ButtonStyle {
			Momentary, Toggle
		}
		
		private ButtonStyle _style = ButtonStyle.Momentary;
		public ButtonStyle Style {
			get {
				return _style;
			}
			set {
				_style = value;
				Invalidate();
			}
		}
		
		private bool _checked = false;
		public bool Checked {
			get {
				return _checked;
			}
			set {
				// Change fires only when the value really differs, including when OnTouch flips a
				// toggle.
				if(_checked != value) {
					_checked = value;
					Invalidate();
					if(Change != null)
						Change(this);
				}
			}
		}
		
		private bool _disabled = false;
		public bool Disabled {
			get {
				return _disabled;
			}
			set {
				_disabled = value;
				Invalidate();
			}
		}
		
		private string _glyph = "";
		public string Glyph {
			get {
				return _glyph;
			}
			set {
				_glyph = value;
				ForceLayout();
				Invalidate();
			}
		}
		
		private string _text = "";
		public string Text {
			get {
				return _text;
			}
			set {
				_text = (value == null) ? "" : value;
				ForceLayout();
				Invalidate();
			}
		}
		
		/// <summary>
		/// Kept as a float because attribute dimensions arrive as floats; the public property
		/// rounds it to whole pixels.
		/// </summary>
		private float _glyphSpacing;
		public int GlyphSpacing {
			get {
				return (int)Math.Round(_glyphSpacing);
			}
			set {
				_glyphSpacing = value;
				ForceLayout();
				Invalidate();
			}
		}
		
		private Color _color = Color.Black;
		public Color Color {
			get {
				return _color;
			}
			set {
				_color = value;
				Invalidate();
			}
		}

		private const float glyphSizeFactor = 0.8f;
		private const float textSizeFactor = 0.5f;

		public CSGlyphButton(Context context):
			base(context)
		{
			Initialize ();
		}

		public CSGlyphButton(Context context, IAttributeSet attrs):
			base(context, attrs)
		{
			TypedArray styled = Context.ObtainStyledAttributes(attrs, Resource.Styleable.Evtelio);
			_color = styled.GetColor(Resource.Styleable.Evtelio_color, (int)Color.Black);
			_glyph = styled.GetString(Resource.Styleable.Evtelio_glyph);
			_checked = styled.GetBoolean(Resource.Styleable.Evtelio_checked, false);
			_disabled = styled.GetBoolean(Resource.Styleable.Evtelio_disabled, false);
			_text = styled.GetString(Resource.Styleable.Evtelio_text);
			// The default spacing is 10 dp converted to pixels, for example 20 px at 320 dpi.
			_glyphSpacing = styled.GetDimension(Resource.Styleable.Evtelio_glyphSpacing, 10f * (int)Resources.DisplayMetrics.DensityDpi / 160f);
			// Strings missing from the attributes come back null and are replaced with empty
			// strings, so later code can compare against "".
			if(_text == null)
				_text = "";
			if(_glyph == null)
				_glyph = "";
			// Only the exact value "toggle" selects toggle mode; any other or missing value keeps
			// Momentary.
			if(styled.GetString(Resource.Styleable.Evtelio_style) == "toggle")
				_style = ButtonStyle.Toggle;
			// The TypedArray must be recycled once it has been read.
			styled.Recycle();
			Initialize ();
		}

		public CSGlyphButton (Context context, IAttributeSet attrs, int defStyle):
			base(context, attrs, defStyle)
		{
			Initialize ();
		}
		
		private void Initialize() {
			SetOnTouchListener (this);
		}
	
		public bool OnTouch(View v, MotionEvent e) {
			// Only the finger-up action does anything, and returning true for every event keeps
			// the view receiving the whole gesture. Toggle buttons play the click and flip
			// Checked, which fires Change, before Click fires. Momentary buttons play a sound only
			// when a Click handler is attached.
			if (e.Action == MotionEventActions.Up && !Disabled) {
				if(Style == ButtonStyle.Toggle) {
					PlaySoundEffect(SoundEffects.Click);
					Checked = !Checked;
				}
				if(Click != null) {
					if(Style != ButtonStyle.Toggle)
						PlaySoundEffect(SoundEffects.Click);
					Click(this);
				}
			}
			return true;
		}
			
		protected override void OnMeasure (int widthMeasureSpec, int heightMeasureSpec)
		{
			base.OnMeasure (widthMeasureSpec, heightMeasureSpec);
			int heightAvailable = MeasuredHeight - PaddingTop - PaddingBottom;
			// With no text the view is made square, as wide as the height the base measure chose.
			int width = MeasuredHeight;
			if(Text == "") {
				SetMeasuredDimension(width, MeasuredHeight);
				return;
			}

			Paint paint = new Paint();
			paint.SetTypeface(CSFont.fonts["glyphs"].typeface);
			// Glyph and text sizes follow the height inside the padding: with 100 px available the
			// glyph is 80 px and the text 50 px. The width adds left padding, glyph ink width,
			// spacing, text ink width and right padding.
			paint.TextSize = heightAvailable * glyphSizeFactor;
			paint.GetTextBounds(Glyph, 0, Glyph.Length, bounds);
			width = PaddingLeft + bounds.Width() + GlyphSpacing;
			
			paint.SetTypeface(CSFont.fonts["OpenSans-Light"].typeface);
			paint.TextSize = heightAvailable * textSizeFactor;
			paint.GetTextBounds(Text, 0, Text.Length, bounds);
			width += bounds.Width() + PaddingRight;
			
			SetMeasuredDimension(width, MeasuredHeight);
			
			paint.Dispose ();
		}

		private Rect bounds = new Rect();
		
		protected override void OnDraw (Canvas canvas)
		{
			base.OnDraw (canvas);

			if(Glyph == "")
				return;

			int heightAvailable = Height - PaddingTop - PaddingBottom;
			
			float glyphSize = heightAvailable * glyphSizeFactor;
			
			// Set up paints
			Paint paint = new Paint();
			paint.SetTypeface(CSFont.fonts["glyphs"].typeface);
			paint.TextSize = glyphSize;
			paint.AntiAlias = true;
			// Disabled draws at alpha 50, an unchecked toggle at alpha 100, and momentary or
			// checked buttons in the full Color.
			if(Disabled)
				paint.SetARGB(50, Color.R, Color.G, Color.B);
			else if(Style == ButtonStyle.Momentary)
				paint.Color = Color;
			else if(Checked)
				paint.Color = Color;
			else
				paint.SetARGB(100, Color.R, Color.G, Color.B);
			
			paint.GetTextBounds(Glyph, 0, 1, bounds);
			// Without text the glyph is centred in a square Height wide at the left. With text the
			// glyph starts at PaddingLeft, and the label begins after the glyph's width plus
			// GlyphSpacing.
			int left = (Text == "") ? Height : PaddingLeft + bounds.Width();
			float x = (Text == "") ? left/2f - bounds.Width()/2f : PaddingLeft;
			float y = PaddingTop + heightAvailable / 2f - bounds.Height() / 2f;
			// Subtracting the bounds offsets puts the ink box, not the baseline, at x,y, so the
			// glyph is centred vertically.
			canvas.DrawText(Glyph, x - bounds.Left, y - bounds.Top, paint);
			if(Text != "") {
				left += GlyphSpacing;
				paint.SetTypeface(CSFont.fonts["OpenSans-Light"].typeface);
				paint.TextSize = heightAvailable * textSizeFactor;
				paint.GetTextBounds(Text, 0, Text.Length, bounds);
				// The label is centred vertically on its own ink height, separately from the
				// glyph.
				float textY = PaddingTop + heightAvailable / 2f - bounds.Height() / 2f;
				canvas.DrawText(Text, left - bounds.Left, textY - bounds.Top, paint);
				left += bounds.Width() + PaddingRight;
			}
			
			paint.Dispose ();
		}
	}
}
