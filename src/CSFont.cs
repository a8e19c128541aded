using System.Collections.Generic;

using Android.Graphics;

namespace Evtelio
{
	/// <summary>
	/// Registry of the loaded fonts by name ("glyphs", "symbols", "OpenSans", "OpenSans-Light").
	/// MainActivity fills it before the first view is built.
	/// </summary>
	public class CSFont
	{
		public static readonly Dictionary<string, CSFont> fonts = new Dictionary<string, CSFont>();

		public Typeface typeface;
	}
}
