/*
 * Holds the display options for a stitch view and keeps each one in two preference stores: the
 * pattern's own Preferences and the shared MainActivity.Defaults. Every public setter updates its
 * field and then writes the value to both stores, so a change also becomes the default for other
 * patterns. The HatchingDisplay and ShowHatching setters also ask the view's renderer to rebuild
 * all vertices. LoadFromPreferences reads every option back in one pass, writing the fields
 * directly. The constructor needs a CSView whose Context is a MainActivity.
 */
using System.Linq;

using Android.Util;
using Android.Views;
using Android.App;
using Android.Content;

namespace Evtelio
{
	public class CSOptions
	{
		/// <summary>
		/// Members start at 1, so there is no zero value. The mode is stored as an int under
		/// "stitchDisplay".
		/// </summary>
		public enum StitchDisplayMode
		{
			Symbols = 1,
			Stitches = 2
		}
		public enum HatchingDisplayMode
		{
			Null = 0,
			Hatching = 1,
			Filling = 2,
			Marker = 3
		}

		/// <summary>
		/// Symbols is the fallback that LoadFromPreferences keeps when neither store has a value.
		/// </summary>
		private StitchDisplayMode stitchDisplay = StitchDisplayMode.Symbols;
		public StitchDisplayMode StitchDisplay
		{
			get
			{
				return stitchDisplay;
			}
			set
			{
				stitchDisplay = value;
				SavePreferencesValue ("stitchDisplay", (int)stitchDisplay);
			}
		}
		private bool showFull = true;
		private bool showHalf = true;
		private bool showQuarter = true;
		private bool showThreeQuarter = true;
		private bool showPetits = true;
		private bool showBackstitch = true;
		private bool showFrenchKnots = true;
		private bool showBeads = true;
		private bool showHatching = true;
		/// <summary>
		/// Hatching is the fallback that LoadFromPreferences keeps when neither store has an int
		/// under "hatchingDisplay".
		/// </summary>
		private HatchingDisplayMode hatchingDisplay = HatchingDisplayMode.Hatching;
		private bool colorFill = true;
		private bool showGrid = true;
		private bool showRulers = true;
		private bool showCenterlines = true;

		public HatchingDisplayMode HatchingDisplay
		{
			get
			{
				return hatchingDisplay;
			}
			set
			{
				// The field must be set before UpdateVertices runs, so that the rebuild sees the
				// new mode. The value is saved only after the rebuild.
				hatchingDisplay = value;
				stitchView.Renderer.UpdateVertices (CSRenderer.FactoryTarget.All);
				SavePreferencesValue ("hatchingDisplay", (int)hatchingDisplay);
			}
		}

		/// <summary>
		/// Backed by hatchingMarker at the end of the class, which starts at 0. Unlike
		/// HatchingDisplay, this setter does not rebuild vertices.
		/// </summary>
		public int HatchingMarker
		{
			get
			{
				return hatchingMarker;
			}
			set
			{
				hatchingMarker = value;
				SavePreferencesValue ("hatchingMarker", hatchingMarker);
			}
		}

		/// <summary>
		/// Derived and never stored. It is true when any of the five stitch kinds is shown;
		/// backstitch, French knots and beads do not count. For example, with only ShowPetits true
		/// it still returns true.
		/// </summary>
		public bool ShowStitches
		{
			get
			{
				return ShowFull || ShowHalf || ShowQuarter || ShowThreeQuarter || ShowPetits;
			}
		}

		public bool ShowFull
		{
			get
			{
				return showFull;
			}
			set
			{
				showFull = value;
				SavePreferencesValue ("showFull", showFull);
			}
		}

		public bool ShowHalf
		{
			get
			{
				return showHalf;
			}
			set
			{
				showHalf = value;
				SavePreferencesValue ("showHalf", showHalf);
			}
		}

		public bool ShowQuarter
		{
			get
			{
				return showQuarter;
			}
			set
			{
				showQuarter = value;
				SavePreferencesValue ("showQuarter", showQuarter);
			}
		}

		public bool ShowThreeQuarter
		{
			get
			{
				return showThreeQuarter;
			}
			set
			{
				showThreeQuarter = value;
				SavePreferencesValue ("showThreeQuarter", showThreeQuarter);
			}
		}

		public bool ShowPetits
		{
			get
			{
				return showPetits;
			}
			set
			{
				showPetits = value;
				SavePreferencesValue ("showPetits", showPetits);
			}
		}

		public bool ShowBackstitch
		{
			get
			{
				return showBackstitch;
			}
			set
			{
				showBackstitch = value;
				SavePreferencesValue ("showBackstitch", showBackstitch);
			}
		}

		public bool ShowFrenchKnots
		{
			get
			{
				return showFrenchKnots;
			}
			set
			{
				showFrenchKnots = value;
				SavePreferencesValue ("showFrenchKnots", showFrenchKnots);
			}
		}

		public bool ShowBeads
		{
			get
			{
				return showBeads;
			}
			set
			{
				showBeads = value;
				SavePreferencesValue ("showBeads", showBeads);
			}
		}

		public bool ShowHatching
		{
			get
			{
				return showHatching;
			}
			set
			{
				showHatching = value;
				// Hatching visibility changes the geometry, so vertices are rebuilt before the
				// value is saved.
				stitchView.Renderer.UpdateVertices (CSRenderer.FactoryTarget.All);
				SavePreferencesValue ("showHatching", showHatching);
			}
		}

		public bool ColorFill
		{
			get
			{
				return colorFill;
			}
			set
			{
				colorFill = value;
				SavePreferencesValue ("colorFill", colorFill);
			}
		}

		/// <summary>
		/// This is the only flag that starts false. All other show and fill flags start true.
		/// </summary>
		private bool colorSymbols;
		public bool ColorSymbols
		{
			get
			{
				return colorSymbols;
			}
			set
			{
				colorSymbols = value;
				SavePreferencesValue ("colorSymbols", colorSymbols);
			}
		}



		public bool ShowRulers
		{
			get
			{
				return showRulers;
			}
			set
			{
				showRulers = value;
				SavePreferencesValue ("showRulers", showRulers);
			}
		}

		public bool ShowGrid
		{
			get
			{
				return showGrid;
			}
			set
			{
				showGrid = value;
				SavePreferencesValue ("showGrid", showGrid);
			}
		}

		public bool ShowCenterlines
		{
			get
			{
				return showCenterlines;
			}
			set
			{
				showCenterlines = value;
				SavePreferencesValue ("showCenterlines", showCenterlines);
			}
		}

		/// <summary>
		/// For each key, the pattern's value wins, then the shared default, then the field's
		/// current value. For example, if the pattern file lacks "showGrid" and the defaults hold
		/// false, showGrid becomes false; if neither store has it, it stays true. Fields are
		/// assigned directly, so nothing is saved back and no vertex rebuild happens here. Stored
		/// ints are cast to the enums without a range check.
		/// </summary>
		public void LoadFromPreferences ()
		{
			stitchDisplay = (StitchDisplayMode)LoadPreferencesInt ("stitchDisplay", (int)stitchDisplay);
			hatchingDisplay = (HatchingDisplayMode)LoadPreferencesInt ("hatchingDisplay", (int)hatchingDisplay);
			showFull = LoadPreferencesBoolean ("showFull", showFull);
			showHalf = LoadPreferencesBoolean ("showHalf", showHalf);
			showQuarter = LoadPreferencesBoolean ("showQuarter", showQuarter);
			showThreeQuarter = LoadPreferencesBoolean ("showThreeQuarter", showThreeQuarter);
			showPetits = LoadPreferencesBoolean ("showPetits", showPetits);
			showBackstitch = LoadPreferencesBoolean ("showBackstitch", showBackstitch);
			showFrenchKnots = LoadPreferencesBoolean ("showFrenchKnots", showFrenchKnots);
			showBeads = LoadPreferencesBoolean ("showBeads", showBeads);
			showHatching = LoadPreferencesBoolean ("showHatching", showHatching);
			hatchingMarker = LoadPreferencesInt ("hatchingMarker", hatchingMarker);
			colorFill = LoadPreferencesBoolean ("colorFill", colorFill);
			colorSymbols = LoadPreferencesBoolean ("colorSymbols", colorSymbols);
			showGrid = LoadPreferencesBoolean ("showGrid", showGrid);
			showRulers = LoadPreferencesBoolean ("showRulers", showRulers);
			showCenterlines = LoadPreferencesBoolean ("showCenterlines", showCenterlines);
		}

		CSView stitchView;
		MainActivity activity;

		public CSOptions (CSView stitchView)
		{
			this.stitchView = stitchView;
			// The cast throws InvalidCastException if the view's context is not a MainActivity.
			this.activity = (MainActivity)stitchView.Context;
		}

		/// <summary>
		/// Writes the pattern store first, then the shared defaults.
		/// </summary>
		private void SavePreferencesValue (string name, bool value)
		{
			stitchView.Pattern.Preferences.SetBoolean (name, value);
			MainActivity.Defaults.SetBoolean (name, value);
		}

		private void SavePreferencesValue (string name, int value)
		{
			stitchView.Pattern.Preferences.SetInt (name, value);
			MainActivity.Defaults.SetInt (name, value);
		}

		/// <summary>
		/// The shared default is read first and passed as the fallback for the pattern lookup,
		/// giving the order pattern, then defaults, then defaultValue.
		/// </summary>
		private bool LoadPreferencesBoolean (string name, bool defaultValue)
		{
			CSPreferences defaults = MainActivity.Defaults;
			return stitchView.Pattern.Preferences.GetBoolean (name, defaults.GetBoolean (name, defaultValue));
		}

		private int LoadPreferencesInt (string name, int defaultValue)
		{
			CSPreferences defaults = MainActivity.Defaults;
			return stitchView.Pattern.Preferences.GetInt (name, defaults.GetInt (name, defaultValue));
		}

		private int hatchingMarker;
	}
}
