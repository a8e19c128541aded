/*
 * Text view that picks its typeface from the registered CSFont table, taking the name from XML
 * attributes or the Font property and keeping "OpenSans" when neither names a registered font.
 */
using System.Text;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Gestures;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Animation;
using Android.Views.Animations;
using Android.Util;
using Android.Content.PM;
using Android.Media;
using Android.Text;

using Java.IO;

namespace Evtelio
{
	/// <summary>
	/// TextView that applies one of the app's registered fonts, chosen from the font layout
	/// attribute or the Font property.
	/// </summary>
	public class CSTextView : TextView
	{
		public string Font { 
			get {
				return font;
			}
			set {
				// Names not in CSFont.fonts are ignored, leaving the current font and typeface
				// unchanged.
				if (CSFont.fonts.ContainsKey (value)) {
					font = value;
					SetTypeface (CSFont.fonts[font].typeface, TypefaceStyle.Normal);
				}
			}
		}

		/// <summary>
		/// Initialize looks this name up with no fallback, so "OpenSans" must be registered before
		/// any instance is created.
		/// </summary>
		string font = "OpenSans";

	    public CSTextView(Context context) : base(context) {
			Initialize ();
		}

		public CSTextView(Context context, IAttributeSet attrs) : base(context,attrs) {
			var styled = this.Context.ObtainStyledAttributes(attrs, Resource.Styleable.Evtelio);
			string attribute = styled.GetString (Resource.Styleable.Evtelio_font);
			styled.Recycle ();
			if (attribute != null) {
				if (CSFont.fonts.ContainsKey (attribute)) {
					font = attribute;
				}
			}
			Initialize ();
		}

		public CSTextView(Context context, IAttributeSet attrs, int defStyle) : base(context,attrs,defStyle){
			var styled = this.Context.ObtainStyledAttributes(attrs, Resource.Styleable.Evtelio);
			string attribute = styled.GetString (Resource.Styleable.Evtelio_font);
			styled.Recycle ();
			if (attribute != null) {
				if (CSFont.fonts.ContainsKey (attribute)) {
					font = attribute;
				}
			}

			Initialize ();
		}

		void Initialize() {
			SetTypeface (CSFont.fonts[font].typeface, TypefaceStyle.Normal);
		}

	}
}
