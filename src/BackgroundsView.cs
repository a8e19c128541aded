/*
 * Shows a background picker panel: a "Pattern Default" row for the pattern's own canvas colour, a
 * list of fabric backgrounds loaded from an asset XML file, and a vertical opacity slider.
 * BackgroundsAdapter fills the list from a static item cache that is shared by all instances and
 * filled on first construction. It records the clicked row and raises ItemSelect. BackgroundsView
 * wires the adapter, the default row and the slider to the pattern in OnFinishInflate. It stores
 * the chosen row under "canvasIndex", with -1 meaning the default, and each slider change
 * recolours the canvas with the selected colour.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Graphics;
using System.IO;
using Android.Util;
using Android.App;
using System.Xml;

namespace Evtelio
{
	/// <summary>
	/// List adapter over the static Items cache; selectedIndex is -1 when no fabric row is
	/// selected.
	/// </summary>
	public class BackgroundsAdapter : BaseAdapter<BackgroundsAdapter.BackgroundsItem> {
		public class BackgroundsItem {
			public string Type;
			public string Title;
			public Color Color;
		}
		/// <summary>
		/// Loaded once per process by the first adapter constructed and reused by later instances,
		/// so later edits to the asset are not reread.
		/// </summary>
		public static List<BackgroundsItem> Items;

		public readonly CSPattern Pattern;
		public readonly Activity Activity;

		public event EventHandler ItemSelect;

		int selectedIndex = -1;
		public int SelectedIndex {
			get {
				return selectedIndex;
			}
		}

		public BackgroundsAdapter (Activity activity, CSPattern pattern, int selectedIndex) : base() {
			Pattern = pattern;
			Activity = activity;
			this.selectedIndex = selectedIndex;
			// Parses each child of the document's last top-level node into one item, taking its
			// type, title and color child elements by name; an item missing an element keeps that
			// field's default.
			if (Items == null) {
				Items = new List<BackgroundsItem> ();

				string readAll = "";
				using (StreamReader reader = new StreamReader (activity.Assets.Open ("xml/Fabrics.xml"))) {
					readAll = reader.ReadToEnd ();
				}

				if (readAll != "") {
					XmlDocument xml = new XmlDocument ();
					xml.LoadXml (readAll);

					foreach (XmlNode fabricNode in xml.LastChild.ChildNodes) {
						XmlElement fabricElement = (XmlElement)fabricNode;
						BackgroundsItem bgItem = new BackgroundsItem ();
						
						foreach (XmlNode node in fabricElement.ChildNodes) {
							if (node.Name == "type") bgItem.Type = node.InnerText;
							if (node.Name == "title") bgItem.Title = node.InnerText;
							if (node.Name == "color") {
								// A colour string that Color.ParseColor rejects is swallowed,
								// leaving the item's Color at its default value rather than
								// failing the whole load.
								try {
									bgItem.Color = Color.ParseColor (node.InnerText);
								} catch {}
							}
						}
						Items.Add (bgItem);
					}
				}
			}
		}

		public override View GetView (int position, View convertView, ViewGroup parent) {
			View view = convertView;
			// The click handler is attached only when a row is first inflated, so recycled rows
			// keep exactly one handler.
			if (view == null) {
				view = Activity.LayoutInflater.Inflate (Resource.Layout.BackgroundItemLayout, parent, false);
				view.Click += ItemViewClick;
			}

			CSTextView TypeText = view.FindViewById<CSTextView> (Resource.Id.backgroundItemType);
			TypeText.Text = Items [position].Type;

			CSTextView TitleText = view.FindViewById<CSTextView> (Resource.Id.backgroundItemTitle);
			TitleText.Text = Items [position].Title;

			View Border = view.FindViewById<View> (Resource.Id.backgroundBorderBottom);
			// The selected row gets the lighter bottom border (237) and every other row the darker
			// one (219); the default row in BackgroundsView uses the same pair.
			if (position == SelectedIndex) {
				Border.SetBackgroundColor (Color.Argb (255, 237, 237, 237));
			} else {
				Border.SetBackgroundColor (Color.Argb (255, 219, 219, 219));
			}

			view.SetBackgroundColor (Items [position].Color);

			// The position is stored in the Tag because recycled views move between positions;
			// ItemViewClick reads it to find which row was tapped.
			view.Tag = position;

			return view;
		}

		private void ItemViewClick (object sender, EventArgs e) {
			// Updates the selection before raising ItemSelect, so handlers see the new
			// SelectedIndex; NotifyDataSetChanged then redraws the borders.
			selectedIndex = (int)(sender as View).Tag;

			if (ItemSelect != null) {
				ItemSelect (this, new EventArgs ());
			}
			NotifyDataSetChanged ();
		}

		public override long GetItemId (int position) {
			return position;
		}

		public override int Count {
			get {
				return Items.Count;
			}
		}

		public override BackgroundsItem this[int position] {
			get {
				return new BackgroundsItem ();
			}
		}

		/// <summary>
		/// Clears the selection and redraws, so no list row shows the selected border; the default
		/// row's border is set by the caller.
		/// </summary>
		public void Deselect () {
			this.selectedIndex = -1;
			this.NotifyDataSetChanged ();
		}

	}

	/// <summary>
	/// Panel view that consumes every touch through OnTouch, so taps do not fall through to views
	/// beneath it.
	/// </summary>
	public class BackgroundsView : FrameLayout, View.IOnTouchListener, ICSToolBarPopup {
		public BackgroundsView (Context context) : base(context) {
			Initialize ();
		}

		public BackgroundsView (Context context, IAttributeSet attrs) : base(context, attrs) {
			Initialize ();
		}

		public BackgroundsView (Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
			Initialize ();
		}
			
		/// <summary>
		/// Looked up from the hosting Activity on each access, so Context must be an Activity that
		/// contains a StitchView.
		/// </summary>
		private CSView StitchView {
			get {
				return (this.Context as Activity).FindViewById<CSView> (Resource.Id.StitchView);
			}
		}

		private CSGlowSlider Slider {
			get {
				return FindViewById<CSGlowSlider> (Resource.Id.backgroundsOpacitySlider);
			}
		}

		private LinearLayout DefaultView {
			get {
				return (LinearLayout)FindViewById (Resource.Id.backgroundsDefault);
			}
		}

		/// <summary>
		/// Moves the left panel's margin to the side named by the tool bar, reusing whichever
		/// margin is currently nonzero. It places the slider at the left edge when RightAction is
		/// set and at the right edge otherwise.
		/// </summary>
		public void RightActionChanged (CSToolBar toolBar) {
			View leftPanel = FindViewById<LinearLayout> (Resource.Id.backgroundsLeftPanel);
			ViewGroup.MarginLayoutParams leftParams = (ViewGroup.MarginLayoutParams)leftPanel.LayoutParameters;
			int panelMargin = (leftParams.LeftMargin > 0) ? leftParams.LeftMargin : leftParams.RightMargin;

			ViewGroup.MarginLayoutParams sliderParams = (ViewGroup.MarginLayoutParams)Slider.LayoutParameters;

			if (toolBar.RightAction) {
				leftParams.SetMargins (panelMargin, 0, 0, 0);
				Slider.SetX (sliderParams.LeftMargin);
			} else {
				leftParams.SetMargins (0, 0, panelMargin, 0);
				Slider.SetX (this.Width - Slider.Width - sliderParams.RightMargin);
			}

			leftPanel.LayoutParameters = leftParams;
		}
			
		protected override void OnFinishInflate () {
			base.OnFinishInflate ();

			CSPattern pattern = StitchView.Pattern;
			var canvas = pattern.canvas;

			DefaultView.SetBackgroundColor (Color.Argb (255, canvas.DefaultRGB.R, canvas.DefaultRGB.G, canvas.DefaultRGB.B));
			DefaultView.FindViewById <CSTextView> (Resource.Id.backgroundItemType).Text = (canvas.Title != "") ? canvas.Title : "Untitled";
			DefaultView.FindViewById <CSTextView> (Resource.Id.backgroundItemTitle).Text = "Pattern Default";

			// The saved row index is passed to the adapter so the list restores its selected
			// border.
			int selectedIndex = StitchView.Pattern.Preferences.GetInt ("canvasIndex", -1);
			if (selectedIndex == -1) {
				View Border = DefaultView.FindViewById<View> (Resource.Id.backgroundBorderBottom);
				Border.SetBackgroundColor (Color.Argb (255, 237, 237, 237));
			} else {
				View Border = DefaultView.FindViewById<View> (Resource.Id.backgroundBorderBottom);
				Border.SetBackgroundColor (Color.Argb (255, 219, 219, 219));
			}

			ListView lv = FindViewById<ListView> (Resource.Id.backgroundsListView);
			BackgroundsAdapter adapter = new BackgroundsAdapter ((Context as Activity), StitchView.Pattern, selectedIndex);
			lv.Adapter = adapter;

			Slider.Max = 200;
			// Maps the saved factor onto a 0–200 slider: factor 0 gives Value 100, and factor 50
			// gives Value 50. The handler below turns it back with percent = 100 - Value, giving
			// 50 again.
			Slider.Value = Slider.Max - (StitchView.Pattern.Preferences.GetInt ("canvasFactor", 0) + 100);

			Slider.ValueChange += (CSGlowSlider slider) => {
				int percent = 100 - Slider.Value;
				// Recolours with the selected fabric's colour, or with the pattern's default RGB
				// when no row is selected.
				if (adapter.SelectedIndex >= 0) {
					var item = BackgroundsAdapter.Items [adapter.SelectedIndex];
					pattern.SetCustomCanvasColor (item.Color, percent);
				} else {
					CSRGB rgb = StitchView.Pattern.canvas.DefaultRGB;
					pattern.SetCustomCanvasColor (Color.Argb(255, rgb.R, rgb.G, rgb.B), percent);
				}
			};

			adapter.ItemSelect += (object sender, EventArgs e) => {
				var item = BackgroundsAdapter.Items [adapter.SelectedIndex];
				pattern.Preferences.SetInt ("canvasIndex", adapter.SelectedIndex);
				// Setting Value raises ValueChange, so this also applies the newly chosen colour
				// at percent 0.
				Slider.Value = 100;

				DefaultView.FindViewById <View> (Resource.Id.backgroundBorderBottom).SetBackgroundColor (Color.Argb (255, 219, 219, 219));
			};

			DefaultView.Click += (object sender, EventArgs e) => {
				// Deselect runs first so that the ValueChange raised by Slider.Value uses the
				// default colour before ResetCanvasColor runs.
				adapter.Deselect ();
				pattern.Preferences.SetInt ("canvasIndex", -1);
				Slider.Value = 100;
				pattern.ResetCanvasColor ();
				DefaultView.FindViewById <View> (Resource.Id.backgroundBorderBottom).SetBackgroundColor (Color.Argb (255, 237, 237, 237));
			};
		}

		void Initialize () {
			this.SetOnTouchListener (this);
		}

		public bool OnTouch (View v, MotionEvent e) {
			return true;
		}

	}

}
