/*
 * Draws a list-row icon from the glyphs font. BaseType picks the glyph, colour and size, and
 * FileType either adds a small XSD or PAT label or switches to the archive glyph. Setting either
 * property redraws the view. Every size scales with the view height, and the icons sit at the
 * right edge on a shared centre line.
 */
using System.IO;

using Android.App;
using Android.Runtime;
using Android.Widget;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Java.Lang;

namespace Evtelio
{
	public class FilesCloudIcon : View
	{
		public enum IconBaseType
		{
			File, Folder, Up
		}

		public enum IconFileType
		{
			None, XSD, PAT, ZIP
		}

		public IconFileType FileType
		{
			get { return fileType; }
			set
			{
				fileType = value;
				Invalidate();
			}
		}

		public IconBaseType BaseType
		{
			get { return baseType; }
			set
			{
				baseType = value;
				Invalidate();
			}
		}

		IconBaseType baseType;
		IconFileType fileType;
		
		/// <summary>
		/// Text sizes as fractions of the view height: at 100 px high, the Up glyph is 85 px, the
		/// folder 70 px and the file 60 px.
		/// </summary>
		const float textFactorUp = 0.85f;
		const float textfactorFolder = 0.7f;
		const float textfactorFile = 0.6f;
		
		public FilesCloudIcon(Context context) : base(context) { }

		public FilesCloudIcon(Context context, IAttributeSet attrs) :
			base(context, attrs)
		{
		}

		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

			string mainStr;
			Rect bounds = new Rect();
			
			Paint paint = new Paint();
			paint.SetTypeface(CSFont.fonts["glyphs"].typeface);
			paint.TextSize = this.Height * textfactorFolder;
			paint.GetTextBounds("\ue61b", 0, 1, bounds);
			// gw is the folder glyph's width at folder size; it fixes one centre line, Width - gw
			// / 2, for the folder, the file glyph and the label alike.
			var gw = bounds.Width();
			
			switch (BaseType)
			{
				case IconBaseType.Folder:
					paint.SetARGB(255, 46, 98, 204);
					mainStr = "\ue61b";
					paint.TextSize = this.Height * textfactorFolder;
					break;
					
				case IconBaseType.Up:
					paint.SetARGB(255, 46, 98, 204);
					mainStr = (FileType == IconFileType.ZIP) ? "\ue61d" : "\ue61c";
					paint.TextSize = this.Height * textFactorUp;
					break;
					
				default:
					if (FileType == IconFileType.ZIP)
					{
						paint.SetARGB(255, 46, 98, 204);
						paint.TextSize = this.Height * textfactorFolder;
						mainStr = "\ue61d";
					}
					else
					{
						paint.SetARGB(255, 42, 42, 42);
						paint.TextSize = this.Height * textfactorFile;
						mainStr = "\ue61a";
					}
					break;
			}
			
			paint.AntiAlias = true;
			paint.GetTextBounds(mainStr, 0, 1, bounds);
			
			// The Up glyph is right-aligned instead. Subtracting bounds.Left and bounds.Top places
			// the glyph's ink box, not its baseline, at x and y, since GetTextBounds measures from
			// the drawing origin.
			var x = BaseType == IconBaseType.Up ? (float)Width - bounds.Width() :
				Width - gw * 0.5f - bounds.Width() * 0.5f;
			var y = Height * 0.5f - bounds.Height() * 0.5f;
			
			canvas.DrawText(mainStr, x - bounds.Left, y - bounds.Top, paint);
			
			if (FileType != IconFileType.None && FileType != IconFileType.ZIP)
			{
				string str = "";
				if (FileType == IconFileType.XSD) str = "XSD";
				if (FileType == IconFileType.PAT) str = "PAT";
				
				Paint smallPaint = new Paint();
				
				smallPaint.SetARGB(255, 46, 98, 204);
				smallPaint.SetTypeface(CSFont.fonts["OpenSans"].typeface);
				smallPaint.TextSize = this.Height * 0.17f;
				smallPaint.AntiAlias = true;
				
				smallPaint.GetTextBounds(str, 0, str.Length, bounds);
				
				var sx = Width - gw * 0.5f - bounds.Width() * 0.5f;
				// The label text is 17 % of the height, and its centre sits 10 % of the height
				// below the view's middle.
				var sy = Height * 0.5f - bounds.Height() * 0.5f + Height * 0.1f;
				
				canvas.DrawText(str, sx - bounds.Left, sy - bounds.Top, smallPaint);
				
				smallPaint.Dispose();
			}
			
			bounds.Dispose();
			paint.Dispose();
		}
	}
}
