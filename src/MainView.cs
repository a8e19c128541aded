/*
 * A frame that finds its stitch view, tool bar, menu bar and widget by id and wires them together
 * once inflation finishes. Tool bar picks set the stitch view's tool mode, and menu bar picks open
 * popovers for the legend, options and project. Back and help taps are passed on as this view's
 * own events. Dispose commits the pattern's stats and finishes the widget before the views are
 * torn down.
 */
using System;
using System.Xml.Serialization;

using Android.App;
using Android.Content;
using Android.Views;
using Android.Util;
using Android.Widget;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Animation;
using Android.Views.Animations;

namespace Evtelio {
	public class MainView : FrameLayout {
		public event EventHandler BackButtonClick;
		public event EventHandler HelpButtonClick;
		
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom) {
			base.OnLayout(changed, left, top, right, bottom);
		}

		/// <summary>
		/// Read only in OnFinishInflate, so it takes effect only if it is true before that runs.
		/// </summary>
		public bool DisplayFrameRate = false;
		
		/// <summary>
		/// Each access searches the children by id again; none of these lookups is cached.
		/// </summary>
		public CSView StitchView {
			get { return FindViewById<CSView>(Resource.Id.StitchView); }
		}
		public CSToolBar ToolBar {
			get { return FindViewById<CSToolBar>(Resource.Id.ToolBar); }
		}
		public CSMenuBar MenuBar {
			get { return FindViewById<CSMenuBar>(Resource.Id.menuBar); }
		}
		public CSWidget Widget {
			get { return FindViewById<CSWidget>(Resource.Id.widget); }
		}

		
		public MainView(Context context) : base(context) { Initialize(); }
		public MainView(Context context, IAttributeSet attrs) : base(context, attrs) { Initialize(); }
		public MainView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { Initialize(); }
		
		void Initialize() {

		}
		
		protected override void Dispose(bool disposing) {
			// Found first: the frame can't look up its children after the base dispose.
			var stitchView = StitchView;
			StitchView.Pattern.Stats.Commit();
			
			// The widget is finished only when the layout contains one.
			if(Widget != null) {
				Widget.Finish();
			}
			
			base.Dispose(disposing);
			stitchView.Dispose();
		}
		
		/// <summary>
		/// Runs after the layout's children are inflated, so the id lookups below can find them.
		/// </summary>
		protected override void OnFinishInflate() {
			base.OnFinishInflate();
			
			if(DisplayFrameRate) {
				//Frame Rate
				TextView frameRateLabel = new TextView(Context);
				frameRateLabel.SetX(20);
				frameRateLabel.SetY(20);
				frameRateLabel.SetTextColor(Color.White);
				frameRateLabel.SetBackgroundColor(Color.Black);
				frameRateLabel.SetTextSize(Android.Util.ComplexUnitType.Sp, 18);
				ViewGroup.LayoutParams lp = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
				frameRateLabel.LayoutParameters = lp;
				AddView(frameRateLabel);
				// The renderer is given the label so it can show the frame rate.
				StitchView.Renderer.FrameRateView = frameRateLabel;
			}
			
			StitchView.Widget = Widget;
			
			Console.WriteLine("456");
			
			//Build the toolbar
			ToolBar.Items.Add(new CSBarItem("\ue638", "", CSBarItem.ItemAlignment.Left, "pan", false));
			
			// Group items hold sub items, and the tool mode follows the group's selected sub item.
			CSBarItem hatchItem = new CSBarItem("", "", CSBarItem.ItemAlignment.Left, "hatch", false);
			hatchItem.Items.Add(new CSBarItem("\ue639", "", CSBarItem.ItemAlignment.Left, "cell", false));
			hatchItem.Items.Add(new CSBarItem("\ue63f", "", CSBarItem.ItemAlignment.Left, "node", false));
			hatchItem.Items.Add(new CSBarItem("\ue63a", "", CSBarItem.ItemAlignment.Left, "line", false));
			hatchItem.Items.Add(new CSBarItem("\ue63b", "", CSBarItem.ItemAlignment.Left, "fill", false));
			ToolBar.Items.Add(hatchItem);
			
			CSBarItem parkingItem = new CSBarItem("", "", CSBarItem.ItemAlignment.Left, "parking", false);
			parkingItem.Items.Add(new CSBarItem("\ue643", "", CSBarItem.ItemAlignment.Left, "crop", false));
			parkingItem.Items.Add(new CSBarItem("\ue644", "", CSBarItem.ItemAlignment.Left, "diagonal", false));
			ToolBar.Items.Add(parkingItem);
			
			ToolBar.Items.Add(new CSBarItem("\ue63d", "", CSBarItem.ItemAlignment.Left, "eyedropper", false));
			
			ToolBar.Items.Add(new CSBarItem("\ue63e", "", CSBarItem.ItemAlignment.Left, "background", false));
			
			ToolBar.ItemSelect += delegate(CSToolBar sender, CSBarItem barItem) {
				if((string)barItem.Tag == "hatch") {
					// Choosing any hatch tool first turns on the hatching display.
					if(StitchView.Options.ShowHatching == false) {
						StitchView.Options.ShowHatching = true;
					}
					
					if((string)barItem.SelectedItem.Tag == "line") {
						StitchView.ToolMode = CSView.ToolModes.HatchLine;
					} else if((string)barItem.SelectedItem.Tag == "node") {
						StitchView.ToolMode = CSView.ToolModes.HatchNode;
					} else if((string)barItem.SelectedItem.Tag == "fill") {
						StitchView.ToolMode = CSView.ToolModes.Fill;
					} else {
						StitchView.ToolMode = CSView.ToolModes.HatchCell;
					}
				} else if((string)barItem.Tag == "parking") {
					// A parking sub item other than crop or diagonal leaves the tool mode
					// unchanged.
					if((string)barItem.SelectedItem.Tag == "crop") {
						StitchView.ToolMode = CSView.ToolModes.Crop;
					}
					if((string)barItem.SelectedItem.Tag == "diagonal") {
						StitchView.ToolMode = CSView.ToolModes.Diagonal;
					}
				} else if((string)barItem.Tag == "eyedropper") {
					StitchView.ToolMode = CSView.ToolModes.Eyedropper;
				} else {
					// Pan, background and any other tag fall back to plain View mode.
					StitchView.ToolMode = CSView.ToolModes.View;
				}
				
				if((string)barItem.Tag == "background") {
					// Inflated with the tool bar as parent only to get layout parameters, without
					// attaching it; the tool bar then shows it as a popup from the selected item.
					View toolBarMenu = ((Activity)Context).LayoutInflater.Inflate(Resource.Layout.ToolBarBackgroundMenu, ToolBar, false);
					ToolBar.PopupViewFromSelected(toolBarMenu);
				}
			};
			
			ToolBar.PopupViewDismiss += delegate(object sender, EventArgs e) {
				// Closing the background popup moves the selection back to the first item, pan, so
				// background does not stay selected.
				if(ToolBar.SelectedItem != null && (string)ToolBar.SelectedItem.Tag == "background") {
					ToolBar.SelectedIndex = 0;
				}
			};
			
			//Build the menu bar
			MenuBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.Legend), CSBarItem.ItemAlignment.Left, "legend", true));
			MenuBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.Options), CSBarItem.ItemAlignment.Left, "options", true));
			MenuBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.Project), CSBarItem.ItemAlignment.Left, "project", true));
			MenuBar.Items.Add(new CSBarItem("\ue627", "", CSBarItem.ItemAlignment.Right, "help", false));
			
			MenuBar.EnableBackButton = true;			
			MenuBar.BackButtonClick += delegate {
				if(BackButtonClick != null) {
					BackButtonClick(this, new EventArgs());
				}
			};
			
			MenuBar.ItemClick += delegate(CSBarItem item) {
				string itemTag = (string)item.Tag;
				
				// Tapping the item that is already selected closes the open popover instead of
				// opening it again.
				if(MenuBar.Items.IndexOf(item) == MenuBar.SelectedIndex) {
					CSPopoverView.DismissActive();
					return;
				}
				
				if(itemTag == "legend") {
					View legendView = ((Activity)Context).LayoutInflater.Inflate(Resource.Layout.Legend, null, false);
					CSPopoverView popover = new CSPopoverView(legendView, Context);
					// The legend popover is allowed its maximum height, unlike the options and
					// project popovers.
					popover.MaximizeHeight = true;
					popover.Show(item);
				} else if(itemTag == "options") {
					ScrollView optionsView = (ScrollView)((Activity)Context).LayoutInflater.Inflate(Resource.Layout.OptionsMenu, null, false);
					CSPopoverView popover = new CSPopoverView(optionsView, Context);
					popover.Show(item);
				} else if(itemTag == "project") {
					ProjectView projectView = (ProjectView)((Activity)Context).LayoutInflater.Inflate(Resource.Layout.Project, null, false);
					CSPopoverView popover = new CSPopoverView(projectView, Context);
					popover.Show(item);
				} else if(itemTag == "help") {
					if(HelpButtonClick != null) {
						HelpButtonClick(this, new EventArgs());
					}
				}
			};
			
			StitchView.LegendBlendRequest += delegate(CSColor color) {
				CSBarItem legendItem = MenuBar.Items.FindItemByTag("legend");
				// A blend request opens the legend popover anchored to its menu item and shows the
				// blend for the colour; it is ignored when the colour is null or no legend item
				// exists.
				if(legendItem != null && color != null) {
					View legendView = ((Activity)Context).LayoutInflater.Inflate(Resource.Layout.Legend, null, false);
					CSPopoverView popover = new CSPopoverView(legendView, Context);
					popover.MaximizeHeight = true;
					popover.Show(legendItem);
					LegendView lView = (LegendView)legendView;
					lView.ShowBlend(color);
				}
			};
		}
	}
}
