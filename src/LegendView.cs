/*
 * Shows a pattern's color legend as a list whose stitch type can be switched, with an options menu
 * for choosing the conversion vendor and for clearing every color highlight. The constructors
 * build the LegendAdapter from the activity's StitchView pattern, and OnFinishInflate later
 * connects that adapter to the inflated list and menus, so the StitchView must already exist when
 * this view is constructed. Tapping a color's contents button calls ShowBlend, which slides in a
 * panel listing that color's blend threads. OnTouch lets the user drag that panel right, then
 * either snaps it back or slides it out and removes it.
 */
using System;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Widget;
using Android.Views;
using Android.Animation;

namespace Evtelio
{
    /// <summary>
    /// Acts as its own touch listener for the blend panels that ShowBlend adds; every cast of
    /// Context assumes it is an Activity.
    /// </summary>
    public class LegendView : FrameLayout, View.IOnTouchListener
    {
        #region Private properties
        /// <summary>
        /// X of the touch inside the dragged panel when the finger went down; it stays unchanged
        /// during the drag because GetX is relative to the panel, which moves with the finger.
        /// </summary>
        float dragLastX;
        /// <summary>
        /// These views are looked up on every access rather than cached; the child lookups need the
        /// layout inflated, so they only work from OnFinishInflate on.
        /// </summary>
        CSSegmentBar TypeSelector
        {
            get
            {
                return FindViewById<CSSegmentBar>(Resource.Id.legendTypeSelector);
            }
        }
        CSView StitchView
        {
            get
            {
                // Found through the hosting activity rather than this view's children, so the
                // StitchView may sit anywhere in the activity layout.
                return ((Android.App.Activity)Context).FindViewById<CSView>(Resource.Id.StitchView);
            }
        }
        ListView LegendList
        {
            get
            {
                return FindViewById<ListView>(Resource.Id.legendList);
            }
        }
        CSMenuBar OptionsMenu
        {
            get
            {
                return FindViewById<CSMenuBar>(Resource.Id.legendOptions);
            }
        }
        /// <summary>
        /// Right-aligned menu item that clears every highlight; its Disabled state follows whether
        /// any color is highlighted, both after a clear and after each highlight click in the list.
        /// </summary>
        CSBarItem UnhighlightItem;
        /// <summary>
        /// Created in Initialize during construction, before OnFinishInflate assigns it to the
        /// list.
        /// </summary>
        LegendAdapter legendAdapter;
        #endregion
        #region Public methods
        /// <summary>
        /// Drags a blend panel horizontally and settles it on release; returning true for every
        /// event keeps the Move and Up events of the gesture coming to this listener.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down)
            {
                dragLastX = e.GetX();
            }
            if (e.Action == MotionEventActions.Move)
            {
                var newX = e.GetX();
                var currentX = v.GetX();
                // The finger's offset from the grab point moves the panel: grabbed at x 50, an
                // event reporting 80 shifts the panel 30 pixels right.
                var nextX = currentX + (newX - dragLastX);
                // Clamped so the panel cannot be dragged left of its resting position.
                if (nextX < 0) nextX = 0;
                v.SetX(nextX);
            }
            if (e.Action == MotionEventActions.Up)
            {
                var x = v.GetX();
                // Released less than half its width away, the panel snaps back; Width / 2 is
                // integer division, so a 601 pixel panel released at 250 returns to 0 over 200 ms.
                // A panel at exactly 0 is left alone by both branches.
                if (x > 0 && x < v.Width / 2)
                {
                    var animator = ValueAnimator.OfInt((int)x, 0);
                    animator.SetDuration(200);
                    animator.SetInterpolator(new Android.Views.Animations.AccelerateDecelerateInterpolator());
                    animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs ae) =>
                    {
                        v.SetX((int)ae.Animation.AnimatedValue);
                    };
                    animator.Start();

                }
                // From half the width on, the panel slides out to x = Width: a 600 pixel panel
                // released at 300 goes to 600, then is taken out of the content frame and
                // disposed, which lets ShowBlend open another one.
                if (x > 0 && x >= v.Width / 2)
                {
                    var animator = ValueAnimator.OfInt((int)x, v.Width);
                    animator.SetDuration(200);
                    animator.SetInterpolator(new Android.Views.Animations.LinearInterpolator());
                    animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs ae) =>
                    {
                        v.SetX((int)ae.Animation.AnimatedValue);
                    };
                    animator.AnimationEnd += (object sender, EventArgs ae) =>
                    {
                        FindViewById<FrameLayout>(Resource.Id.legendContentFrame).RemoveView(v);
                        v.Dispose();
                    };
                    animator.Start();
                }
            }
            return true;
        }

        /// <summary>
        /// Runs once the child views exist: fills the type selector with the three legend modes,
        /// whose tags become the adapter Mode, and builds the options menu.
        /// </summary>
        protected override void OnFinishInflate()
        {
            base.OnFinishInflate();
            TypeSelector.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.legend_stitch), CSBarItem.ItemAlignment.Left, LegendAdapter.LegendMode.Stitches));
            TypeSelector.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.legend_backstitch), CSBarItem.ItemAlignment.Left, LegendAdapter.LegendMode.Backstitch));
            TypeSelector.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.legend_beads), CSBarItem.ItemAlignment.Left, LegendAdapter.LegendMode.Beads));
            TypeSelector.Change += (bar, selectedItem) =>
            {
                legendAdapter.Mode = (LegendAdapter.LegendMode)selectedItem.Tag;
            };

            // The vendor code saved in the pattern preferences under legendVendor becomes the
            // adapter's conversion target and preselects the matching vendor entry.
            var vendor = StitchView.Pattern.Preferences.GetString("legendVendor", "");
            legendAdapter.ConversionVendorCode = vendor;
            LegendList.Adapter = legendAdapter;
            // Vendor entries are sub-items of this menu item, each tagged with its vendor code,
            // which ItemChange reads back.
            var vendors = new CSBarItem("", "", CSBarItem.ItemAlignment.Left, "vendor");
            OptionsMenu.Items.Add(vendors);
            foreach (var item in CSVendor.Vendors.Values)
            {
                var v = new CSBarItem("", item.Title, CSBarItem.ItemAlignment.Left, item.Code);
                vendors.Items.Add(v);
                if (item.Code == vendor)
                    vendors.SelectedItem = v;
            }
            UnhighlightItem = new CSBarItem("\uE628", "", CSBarItem.ItemAlignment.Right);
            UnhighlightItem.Disabled = !StitchView.Pattern.Colors.HasHightlighted;
            OptionsMenu.Items.Add(UnhighlightItem);
            // Clearing highlights redraws the list, lets the pattern commit the change, rebuilds
            // all vertices, then disables the menu item and the view-mode widget button again.
            OptionsMenu.ItemClick += (item) =>
            {
                if (item == UnhighlightItem)
                {
                    foreach (var color in StitchView.Pattern.Colors)
                        color.Highlighted = false;
                    legendAdapter.NotifyDataSetChanged();
                    StitchView.Pattern.CommitColorHighlights();
                    StitchView.Renderer.UpdateVertices(CSRenderer.FactoryTarget.All);
                    UnhighlightItem.Disabled = !StitchView.Pattern.Colors.HasHightlighted;
                    UpdateWidgetColorUnhighlight();
                }
            };
            // A vendor choice updates the adapter and is stored under the same preference key read
            // above, so it is restored the next time the legend is inflated.
            OptionsMenu.ItemChange += (item) =>
            {
                var code = (string)item.SelectedItem.Tag;
                legendAdapter.ConversionVendorCode = code;
                StitchView.Pattern.Preferences.SetString("legendVendor", code);
            };
        }

        #endregion
        #region Private methods
        /// <summary>
        /// Acts only in View tool mode with a widget shown; copies the highlight state onto the
        /// widget's clear-highlight button, if it has one.
        /// </summary>
        void UpdateWidgetColorUnhighlight()
        {
            if (StitchView != null && StitchView.ToolMode == CSView.ToolModes.View && StitchView.Widget != null)
            {
                var w = StitchView.Widget.FindViewById<CSGlyphButton>(Resource.Id.clearHighlightButton);
                if (w != null)
                    w.Disabled = !StitchView.Pattern.Colors.HasHightlighted;
            }
        }

        /// <summary>
        /// Called from every constructor; it reads StitchView.Pattern, so the activity layout must
        /// already contain the StitchView.
        /// </summary>
        void Initialize()
        {
            // Show legend
            legendAdapter = new LegendAdapter((Android.App.Activity)Context, StitchView.Pattern);
            // Callbacks
            legendAdapter.HighlightClick += (sender) =>
            {
                UnhighlightItem.Disabled = !StitchView.Pattern.Colors.HasHightlighted;
                UpdateWidgetColorUnhighlight();
            };
            legendAdapter.ContentsButtonClick += (color) =>
            {
                ShowBlend(color);
            };
        }

        /// <summary>
        /// Slides in a panel listing the color's blend threads; while one panel tagged BlendSlider
        /// is open, further calls return at once.
        /// </summary>
        public void ShowBlend(CSColor color)
        {
            var contentFrame = FindViewById<FrameLayout>(Resource.Id.legendContentFrame);
            if (contentFrame.FindViewWithTag("BlendSlider") != null) return; // Only one at a time
            // Inflated against this view without attaching, then added to the content frame and
            // placed just past its right edge before the slide-in.
            var blendView = (LinearLayout)((Android.App.Activity)Context).LayoutInflater.Inflate(Resource.Layout.legend_view_blend, this, false);
            contentFrame.AddView(blendView);
            blendView.SetX(contentFrame.Width);
            blendView.SetOnTouchListener(this);
            blendView.Tag = "BlendSlider";
            blendView.FindViewById<LegendColorSample>(Resource.Id.colorSample).Color = color;
            foreach (var blend in color.Blends)
            {
                // The vendor title comes from the known vendor table when the code is listed
                // there, otherwise from the blend's own stored title.
                var vendorTitle = CSVendor.Vendors.ContainsKey(blend.VendorCode) ? CSVendor.Vendors[blend.VendorCode].Title : blend.VendorTitle;
                var colorCode = blend.ColorCode;
                // Convert if required
                if (legendAdapter.ConversionVendorCode != null && legendAdapter.ConversionVendorCode != blend.VendorCode)
                {
                    // When the target vendor differs from the blend's, the code is converted; if
                    // no conversion is found, the original code and vendor title are shown.
                    var converted = CSColorConverter.Convert(colorCode, blend.VendorCode, legendAdapter.ConversionVendorCode);
                    if (converted != null)
                    {
                        colorCode = converted;
                        vendorTitle = CSVendor.Vendors[legendAdapter.ConversionVendorCode].Title;
                    }
                }
                var row = MainActivity.CurrentInstance.LayoutInflater.Inflate(Resource.Layout.legend_view_blend_row, null);
                row.FindViewById<TextView>(Resource.Id.blendView).Text = vendorTitle.TrimEnd();
                row.FindViewById<TextView>(Resource.Id.blendCode).Text = colorCode.TrimEnd();

                // Each row's strand widget gets the blend's strand count, the color's item kinds
                // and the current legend mode.
                row.FindViewById<LegendColorStrands>(Resource.Id.strandsLeft).Strands = blend.Strands;
                row.FindViewById<LegendColorStrands>(Resource.Id.strandsLeft).Types = color.HasItems;
                row.FindViewById<LegendColorStrands>(Resource.Id.strandsLeft).Mode = legendAdapter.Mode;
                blendView.FindViewById<LinearLayout>(Resource.Id.blends).AddView(row);
            }

            // Animates from the frame's right edge to 0 in 400 ms, so the panel slides over the
            // legend from the right.
            var animator = ValueAnimator.OfInt(contentFrame.Width, 0);
            animator.SetDuration(400);
            animator.SetInterpolator(new Android.Views.Animations.AccelerateDecelerateInterpolator());
            animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs e) =>
            {
                blendView.SetX((int)e.Animation.AnimatedValue);
            };
            animator.Start();
        }

        public LegendView(Context context)
            : base(context)
        {
            Initialize();
        }

        public LegendView(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            Initialize();
        }

        public LegendView(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            Initialize();
        }
        #endregion
    }
}
