/*
 * A Button whose typeface comes from the shared CSFont.fonts table. The font is chosen in code
 * through Font or in layout XML through the font attribute, and OpenSans is used when neither
 * names a known entry.
 */
using Android.Widget;
using Android.Content;
using Android.Util;
using Android.Graphics;

namespace Evtelio {
	public class CSButton : Button {	
		private string font = "OpenSans";

		public string Font {
			get { return font; }
			// Unknown names are ignored, so the current font and typeface stay as they were.
			set { 
				//Fallback
				if(CSFont.fonts.ContainsKey(value)) {
					font = value;
					SetTypeface(CSFont.fonts[font].typeface, TypefaceStyle.Normal);
				}
			}
		}
		
		public CSButton (Context context) : base(context) { Initialize(); }
		
		public CSButton (Context context, IAttributeSet attrs) : base (context, attrs) { 
			//Check for font attribute
			var styled = Context.ObtainStyledAttributes(attrs, Resource.Styleable.Evtelio);
			string aFont = styled.GetString(Resource.Styleable.Evtelio_font);
			styled.Recycle();
			// The attribute overrides the default only when it names a loaded font; Initialize
			// then applies whichever name is held.
			if(aFont != null && CSFont.fonts.ContainsKey(aFont)) { this.font = aFont; }
			
			Initialize(); 
		}

		public CSButton (Context context, IAttributeSet attrs, int defStyle) : base (context, attrs, defStyle) { 
			//Check for font attribute
			var styled = Context.ObtainStyledAttributes(attrs, Resource.Styleable.Evtelio);
			string aFont = styled.GetString(Resource.Styleable.Evtelio_font);
			styled.Recycle();
			if(aFont != null && CSFont.fonts.ContainsKey(aFont)) { this.font = aFont; }
			
			Initialize(); 
		}
		
		void Initialize() {
			SetTypeface(CSFont.fonts[font].typeface, TypefaceStyle.Normal);
		}

	}
}
