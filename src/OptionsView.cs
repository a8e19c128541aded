/*
 * Builds the pattern options panel in code when it is constructed: a display mode bar, one switch
 * per stitch kind, the hatching controls, and switches for color, rulers, grid and centerlines,
 * stacked vertically in that order. Each switch is tagged with the name of a bool property of
 * StitchView.Options. Its starting state is read from that property by reflection, and
 * SwitchCheckedChange writes changes back the same way. The hatching switch, hatching mode bar,
 * marker selector and ColorFill switch enable or disable one another from the current hatching
 * options. Sizes are given in dp and scaled to pixels by DensityDpi / 160.
 */
using System;
using System.Text;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace Evtelio
{
    /// <summary>
    /// Available options for a pattern
    /// </summary>
    public class OptionsView : LinearLayout
    {
        #region Private fields
        /// <summary>
        /// Segment bar height in dp; at 480 dpi, 35 dp scales to 35 * 480 / 160 = 105 px.
        /// </summary>
        const int SegmentBarHeight = 35;
        const int SeparatorHeight = 22;       
        #endregion

        #region Private properties
        /// <summary>
        /// The stitch view
        /// </summary>
        CSView StitchView
        {
            get
            {
                // Looked up in the activity on every access, so Context must be an Activity and
                // the StitchView must already be in its layout when Initialize runs.
                return ((Android.App.Activity)Context).FindViewById<CSView>(Resource.Id.StitchView);
            }
        }
        #endregion        

        #region Constructor
        public OptionsView(Context context)
            : base(context)
        {
            Initialize();
        }
        public OptionsView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            Initialize();
        }
        public OptionsView(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            Initialize();
        }     

        /// <summary>
        /// Every constructor calls this. The order of the AddView calls sets the vertical order of
        /// the controls, and the marker selector and hatching bar are created early so handlers can
        /// capture them before they are added.
        /// </summary>
        void Initialize()
        {
            // Metrics
            var metrics = Resources.DisplayMetrics;
            // Converts dp to pixels: at 320 dpi, 10 dp becomes 20 px and 7 dp becomes 14 px.
            var vspace = (int)Math.Round(10f * (int)metrics.DensityDpi / 160f);
            var hspace = (int)Math.Round(7f * (int)metrics.DensityDpi / 160f);

            // Display mode
            var displayModeSegmentBar = new CSSegmentBar(Context)
            {
                LayoutParameters = new LinearLayout.LayoutParams(
                    LayoutParams.MatchParent,
                    (int)Math.Round(SegmentBarHeight * (int)metrics.DensityDpi / 160f))
            };
            ((LinearLayout.LayoutParams)displayModeSegmentBar.LayoutParameters).SetMargins(hspace, vspace, hspace, vspace);
            displayModeSegmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.options_display_mode_symbols), CSBarItem.ItemAlignment.Left, CSOptions.StitchDisplayMode.Symbols));
            displayModeSegmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.options_display_mode_stitches), CSBarItem.ItemAlignment.Left, CSOptions.StitchDisplayMode.Stitches));
            // Preselects the segment whose tag equals the current option; later changes are
            // written straight to StitchView.Options.
            displayModeSegmentBar.SelectedItem = displayModeSegmentBar.Items.FindItemByTag(StitchView.Options.StitchDisplay);
            displayModeSegmentBar.Change += (bar, selectedItem) =>
                {
                    StitchView.Options.StitchDisplay = (CSOptions.StitchDisplayMode)selectedItem.Tag;
                };
            // The display mode bar is enabled only when the rounded-up Factor exceeds 15: a Factor
            // of 15.2 rounds to 16 and enables it, while 15.0 disables it.
            int factor = (int)(Math.Ceiling(StitchView.Factor));
            displayModeSegmentBar.Disabled = factor <= 15;

            // Marker, for hatching
            var markerSelector = new CSMarkerSelector(Context);

            // Hatching display mode
            var hatchingDisplaySegmentBar = new CSSegmentBar(Context)
            {
                LayoutParameters = new LinearLayout.LayoutParams(
                    LayoutParams.MatchParent,
                    (int)Math.Round(SegmentBarHeight * (int)metrics.DensityDpi / 160f))
            };
            ((LinearLayout.LayoutParams)hatchingDisplaySegmentBar.LayoutParameters).SetMargins(hspace, vspace, hspace, vspace);
            hatchingDisplaySegmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.options_hatching_hatching), CSBarItem.ItemAlignment.Left, CSOptions.HatchingDisplayMode.Hatching));
            hatchingDisplaySegmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.options_hatching_filling), CSBarItem.ItemAlignment.Left, CSOptions.HatchingDisplayMode.Filling));
            hatchingDisplaySegmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.options_hatching_marker), CSBarItem.ItemAlignment.Left, CSOptions.HatchingDisplayMode.Marker));
            hatchingDisplaySegmentBar.SelectedItem = hatchingDisplaySegmentBar.Items.FindItemByTag(StitchView.Options.HatchingDisplay);
            // Changing the hatching mode enables the marker selector only while hatching is shown
            // in Marker mode, and disables the ColorFill switch while hatching is shown in any
            // other mode.
            hatchingDisplaySegmentBar.Change += (bar, selectedItem) =>
                {
                    StitchView.Options.HatchingDisplay = (CSOptions.HatchingDisplayMode)selectedItem.Tag;
                    markerSelector.Disabled = !StitchView.Options.ShowHatching || StitchView.Options.HatchingDisplay != CSOptions.HatchingDisplayMode.Marker;
                    // Update widget enabling/disabling color symbols switch
                    try
                    {
                        // ColorFill is added later in Initialize and is found by its tag when the
                        // event fires; any exception from the lookup or cast leaves the switch as
                        // it is.
                        var w = (CSSwitch)this.FindViewWithTag("ColorFill");
                        if (w != null)
                            w.Disabled = (StitchView.Options.ShowHatching && StitchView.Options.HatchingDisplay != CSOptions.HatchingDisplayMode.Marker);
                    }
                    catch { }
                };
            // The mode bar follows the ShowHatching option at build time and the hatching switch
            // afterwards.
            hatchingDisplaySegmentBar.Disabled = !StitchView.Options.ShowHatching;
            // Set up marker selector
            hspace = (int)Math.Round(10f * (int)metrics.DensityDpi / 160f);
            // Applies the same rule as the mode handler to set the starting state. This selector's
            // margins use a 10 dp horizontal gap instead of the 7 dp already applied to the
            // segment bars.
            markerSelector.Disabled = !StitchView.Options.ShowHatching || StitchView.Options.HatchingDisplay != CSOptions.HatchingDisplayMode.Marker;
            markerSelector.LayoutParameters = new LinearLayout.LayoutParams(
                LayoutParams.MatchParent,
                (int)Math.Round(30f * (int)metrics.DensityDpi / 160f));
            ((LinearLayout.LayoutParams)markerSelector.LayoutParameters).SetMargins(hspace, vspace, hspace, vspace);
            // The selected index is stored directly as the HatchingMarker option.
            markerSelector.SelectedIndex = StitchView.Options.HatchingMarker;
            markerSelector.Change += (sender) =>
                {
                    StitchView.Options.HatchingMarker = sender.SelectedIndex;
                };
            
            // Add views
            AddView(displayModeSegmentBar);
            
            // Item types
            var patternTypes = CSPattern.ItemType.None;
            // Builds the union of item kinds used by the pattern's colors, one flag at a time;
            // with no colors it stays None, and every stitch-kind switch below is disabled.
            if (StitchView != null)
            {
                foreach (var color in StitchView.Pattern.Colors)
                {
                    if ((color.HasItems & CSPattern.ItemType.Full) == CSPattern.ItemType.Full)
                        patternTypes |= CSPattern.ItemType.Full;
                    if ((color.HasItems & CSPattern.ItemType.Half) == CSPattern.ItemType.Half)
                        patternTypes |= CSPattern.ItemType.Half;
                    if ((color.HasItems & CSPattern.ItemType.Quarter) == CSPattern.ItemType.Quarter)
                        patternTypes |= CSPattern.ItemType.Quarter;
                    if ((color.HasItems & CSPattern.ItemType.ThreeQuarter) == CSPattern.ItemType.ThreeQuarter)
                        patternTypes |= CSPattern.ItemType.ThreeQuarter;
                    if ((color.HasItems & CSPattern.ItemType.Petit) == CSPattern.ItemType.Petit)
                        patternTypes |= CSPattern.ItemType.Petit;
                    if ((color.HasItems & CSPattern.ItemType.BackStitch) == CSPattern.ItemType.BackStitch)
                        patternTypes |= CSPattern.ItemType.BackStitch;
                    if ((color.HasItems & CSPattern.ItemType.FrenchKnot) == CSPattern.ItemType.FrenchKnot)
                        patternTypes |= CSPattern.ItemType.FrenchKnot;
                    if ((color.HasItems & CSPattern.ItemType.Bead) == CSPattern.ItemType.Bead)
                        patternTypes |= CSPattern.ItemType.Bead;
                }
            }
            
            // Each stitch-kind switch is disabled when no color uses that kind; for example, a
            // pattern with only full stitches and backstitches leaves the other six switches of
            // this group disabled.
            AddOptionSwitch("ShowFull", Resource.String.options_full_stitches, (patternTypes & CSPattern.ItemType.Full) != CSPattern.ItemType.Full);
            AddOptionSwitch("ShowHalf", Resource.String.options_half_stitches, (patternTypes & CSPattern.ItemType.Half) != CSPattern.ItemType.Half);
            AddOptionSwitch("ShowQuarter", Resource.String.options_quarter_stitches, (patternTypes & CSPattern.ItemType.Quarter) != CSPattern.ItemType.Quarter);
            AddOptionSwitch("ShowThreeQuarter", Resource.String.options_three_quarter_stitches, (patternTypes & CSPattern.ItemType.ThreeQuarter) != CSPattern.ItemType.ThreeQuarter);
            AddOptionSwitch("ShowPetits", Resource.String.options_petits, (patternTypes & CSPattern.ItemType.Petit) != CSPattern.ItemType.Petit);
            AddOptionSwitch("ShowBackstitch", Resource.String.options_backstitches, (patternTypes & CSPattern.ItemType.BackStitch) != CSPattern.ItemType.BackStitch);
            AddOptionSwitch("ShowFrenchKnots", Resource.String.options_french_knots, (patternTypes & CSPattern.ItemType.FrenchKnot) != CSPattern.ItemType.FrenchKnot);
            AddOptionSwitch("ShowBeads", Resource.String.options_beads, (patternTypes & CSPattern.ItemType.Bead) != CSPattern.ItemType.Bead);

            // Show hatching/filling
            AddSeparator();
            // Besides the reflection handler that AddOptionSwitch attaches, this switch drives the
            // hatching mode bar, the marker selector and the ColorFill switch.
            var hatchingSwitch = AddOptionSwitch("ShowHatching", Resource.String.options_hatching_hatching);
            hatchingSwitch.Change += (sender, e) =>
                {
                    var checked_ = ((CSSwitch)sender).Status;
                    hatchingDisplaySegmentBar.Disabled = !checked_;
                    markerSelector.Disabled = !StitchView.Options.ShowHatching || StitchView.Options.HatchingDisplay != CSOptions.HatchingDisplayMode.Marker;
                    // Update widget enabling/disabling color symbols switch
                    try
                    {
                        var w = (CSSwitch)this.FindViewWithTag("ColorFill");
                        if (w != null)
                            w.Disabled = (checked_ && StitchView.Options.HatchingDisplay != CSOptions.HatchingDisplayMode.Marker);
                    }
                    catch { }
                    // Leave the hatching tool when hatching gets hidden
                    if (!checked_)
                    {
                        try
                        {
                            // Turning hatching off also moves the toolbar back to its first item
                            // if the item tagged hatch is selected; any exception here is
                            // swallowed.
                            var toolBar = ((Android.App.Activity)Context).FindViewById<CSToolBar>(Resource.Id.ToolBar);
                            if (toolBar != null)
                            {
                                var hatchItem = toolBar.Items.FindItemByTag("hatch");
                                if (toolBar.SelectedIndex == toolBar.Items.IndexOf(hatchItem))
                                    toolBar.SelectedIndex = 0;
                            }
                        }
                        catch { }
                    }
                };
            // Added after the hatching switch so these controls appear below it.
            AddView(hatchingDisplaySegmentBar);
            AddView(markerSelector);

            // Color/Symbols
            AddSeparator();
            // ColorFill starts disabled when hatching is shown in a mode other than Marker,
            // matching the rule in the handlers above.
            AddOptionSwitch("ColorFill", Resource.String.options_color_symbols, StitchView.Options.ShowHatching && StitchView.Options.HatchingDisplay != CSOptions.HatchingDisplayMode.Marker);
            AddOptionSwitch("ColorSymbols", Resource.String.options_color_markers, false);

            // Rules and grid
            AddSeparator();
            AddOptionSwitch("ShowRulers", Resource.String.options_rulers, false);
            AddOptionSwitch("ShowGrid", Resource.String.options_grid, false);
            AddOptionSwitch("ShowCenterlines", Resource.String.options_centerlines, false);
        }

        /// <summary>
        /// Adds a dark gray line one dp tall, with 11 dp of margin above and below.
        /// </summary>
        void AddSeparator()
        {
            var metrics = Resources.DisplayMetrics;
            var separator = new View(Context);
            var vspace = (int)Math.Round(11f * (int)metrics.DensityDpi / 160f);
            separator.SetBackgroundColor(Color.Argb(255, 50, 50, 50));            
            AddView(separator);
            // The layout params are read back only after AddView, which gives the view default
            // LinearLayout params, a MarginLayoutParams, so the cast and SetMargins work.
            var separatorLP = (ViewGroup.MarginLayoutParams)separator.LayoutParameters;
            separatorLP.Width = ViewGroup.LayoutParams.MatchParent;
            // One dp, rounded: 480 dpi gives 3 px, and 240 dpi gives 1.5, which rounds to 2.
            separatorLP.Height = (int)Math.Round((int)metrics.DensityDpi / 160f);
            separatorLP.SetMargins(0, vspace, 0, vspace);
            separator.LayoutParameters = separatorLP;
        }
        /// <summary>
        /// Inflates a titled switch row, binds it to the Options property called name, and returns
        /// the switch so callers can attach extra handlers. The name must match a public bool
        /// property of StitchView.Options, or GetProperty yields null and the reflection call
        /// throws.
        /// </summary>
        CSSwitch AddOptionSwitch(string name, int titleRes, bool disabled = false)
        {
            var title = Resources.GetString(titleRes);
            // Inflating with this view as parent, but without attaching, gives the row
            // LinearLayout params from its layout before AddView.
            var optView = ((Android.App.Activity)Context).LayoutInflater.Inflate(Resource.Layout.option_view_switch, this, false);
            optView.FindViewById<CSTextView>(Resource.Id.title).Text = title;
            optView.FindViewById<CSSwitch>(Resource.Id.cSWitch).Disabled = disabled;
            // The starting status comes from the option and is set before the Change handler is
            // attached, so it is not written back even if setting Status raises Change.
            var value = StitchView != null ? (bool)StitchView.Options.GetType().GetProperty(name).GetValue(StitchView.Options) : false;
            optView.FindViewById<CSSwitch>(Resource.Id.cSWitch).Status = value;
            optView.FindViewById<CSSwitch>(Resource.Id.cSWitch).Change += SwitchCheckedChange;
            // The tag carries the property name that SwitchCheckedChange uses.
            optView.FindViewById<CSSwitch>(Resource.Id.cSWitch).Tag = name;
            AddView(optView);
            return optView.FindViewById<CSSwitch>(Resource.Id.cSWitch);
        }
        /// <summary>
        /// Shared handler for every option switch: copies the switch status into the Options
        /// property named by its tag, and ignores the change when there is no StitchView.
        /// </summary>
        void SwitchCheckedChange(object sender, EventArgs args)
        {
            if (StitchView != null)
            {
                var name = (string)((CSSwitch)sender).Tag;
                StitchView.Options.GetType().GetProperty(name).SetValue(StitchView.Options, ((CSSwitch)sender).Status);
            }
        }
        #endregion
    }
}
