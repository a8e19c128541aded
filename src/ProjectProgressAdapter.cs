/*
 * Drives the progress screen: a summary header built by BuildGlobalView and a list with one row
 * per custom timer, last entry first. The constructor merges the item types used by any color into
 * one flag set that decides which per-type tiles appear. GetView rebinds a reused row to its
 * counter and stores the counter index in tags on the row, its delete button and its start/stop
 * control. The click handlers read that index back, change Pattern.Stats, and call
 * NotifyDataSetChanged so visible rows are rebound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace Evtelio
{
	public class ProjectProgressAdapter : BaseAdapter<object>
	{
		public readonly CSPattern Pattern;
		public readonly Context Context;

		/// <summary>
		/// Union of item types found on any color; it decides which tiles appear in rows and in the
		/// summary.
		/// </summary>
		private CSPattern.ItemType hasItems;
		/// <summary>
		/// Maps each type to the label shown on summary tiles; its keys also drive tile enumeration
		/// in both builders.
		/// </summary>
		private Dictionary<CSPattern.ItemType, string> itemTypes = new Dictionary<CSPattern.ItemType, string> ();

		public ProjectProgressAdapter (Context context, CSPattern pattern)
		{
			Pattern = pattern;
			Context = context;

			// Example: one color with Full and another with Petit | Bead give hasItems = Full |
			// Petit | Bead.
			foreach (CSColor c in Pattern.Colors) {
				if ((c.HasItems & CSPattern.ItemType.Full) == CSPattern.ItemType.Full) {
					hasItems |= CSPattern.ItemType.Full;
				}
				if ((c.HasItems & CSPattern.ItemType.Half) == CSPattern.ItemType.Half) {
					hasItems |= CSPattern.ItemType.Half;
				}
				if ((c.HasItems & CSPattern.ItemType.Quarter) == CSPattern.ItemType.Quarter) {
					hasItems |= CSPattern.ItemType.Quarter;
				}
				if ((c.HasItems & CSPattern.ItemType.ThreeQuarter) == CSPattern.ItemType.ThreeQuarter) {
					hasItems |= CSPattern.ItemType.ThreeQuarter;
				}
				if ((c.HasItems & CSPattern.ItemType.Petit) == CSPattern.ItemType.Petit) {
					hasItems |= CSPattern.ItemType.Petit;
				}
				if ((c.HasItems & CSPattern.ItemType.BackStitch) == CSPattern.ItemType.BackStitch) {
					hasItems |= CSPattern.ItemType.BackStitch;
				}
				if ((c.HasItems & CSPattern.ItemType.FrenchKnot) == CSPattern.ItemType.FrenchKnot) {
					hasItems |= CSPattern.ItemType.FrenchKnot;
				}
				if ((c.HasItems & CSPattern.ItemType.Bead) == CSPattern.ItemType.Bead) {
					hasItems |= CSPattern.ItemType.Bead;
				}
			}

			// Strings
			itemTypes.Add (CSPattern.ItemType.Full, Context.Resources.GetString (Resource.String.iconFull));
			itemTypes.Add (CSPattern.ItemType.Half, Context.Resources.GetString (Resource.String.iconHalf));
			itemTypes.Add (CSPattern.ItemType.Quarter, Context.Resources.GetString (Resource.String.iconQuarter));
			itemTypes.Add (CSPattern.ItemType.ThreeQuarter, Context.Resources.GetString (Resource.String.iconThreeQuarter));
			itemTypes.Add (CSPattern.ItemType.Petit, Context.Resources.GetString (Resource.String.iconPetit));
			itemTypes.Add (CSPattern.ItemType.FrenchKnot, Context.Resources.GetString (Resource.String.iconFrenchKnot));
			itemTypes.Add (CSPattern.ItemType.Bead, Context.Resources.GetString (Resource.String.iconBead));
			itemTypes.Add (CSPattern.ItemType.BackStitch, Context.Resources.GetString (Resource.String.iconBackStitch));
		}

		public override long GetItemId (int position)
		{
			return position;
		}

		public override object this [int position] {
			get {
				return new object ();
			}
		}

		public override int Count {
			get {
				// Rows come from Stats.Counters, while the header from BuildGlobalView reads
				// DefaultCounter.
				return Pattern.Stats.Counters.Count;
			}
		}

		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			View v = convertView;

			// Build
			if (v == null) {
				// Built only for a fresh view, because click handlers and tiles from
				// BuildCounterView stay on recycled views. Only values and tags are rewritten
				// below.
				v = BuildCounterView (parent);
			}

			// Reversed index: with 3 counters, position 0 shows Counters[2]. The three tags below
			// must be rewritten on every bind, because a recycled row may have shown another
			// counter and the handlers read them at click time.
			int adj = Pattern.Stats.Counters.Count - position - 1;
			CSPatternStats.StatsCounter counter = Pattern.Stats.Counters [adj];

			// Change Header
			v.Tag = new Java.Lang.Integer (adj);
			v.FindViewById<CSGlyphButton>(Resource.Id.counterDelete).Tag = new Java.Lang.Integer (adj);
			v.FindViewById<LinearLayout> (Resource.Id.counterControl).Tag = new Java.Lang.Integer (adj);

			// Status true means running, which shows a different glyph on a highlight background;
			// otherwise the background is black.
			v.FindViewById<CSGlyphButton>(Resource.Id.counterControlGlyph).Glyph = (counter.Status ? "\uE61F" : "\uE61E");
			v.FindViewById<LinearLayout> (Resource.Id.counterControl).SetBackgroundColor (counter.Status ? Color.ParseColor("#FFD400F9") : Color.Black);

			// TotalTime is read as seconds.
			TimeSpan ts = TimeSpan.FromSeconds(counter.TotalTime);
			string timeText = FormatTimeSpan(ts);
			v.FindViewById<CSTextView> (Resource.Id.counterLabel).Text = timeText;

			string started = counter.StartTime.ToShortDateString () + " " + counter.StartTime.ToShortTimeString ();
			LinearLayout si = v.FindViewById<LinearLayout> (Resource.Id.counterStarted);
			si.FindViewById<CSTextView> (Resource.Id.counterInfoItemTitle).Text = Context.Resources.GetString (Resource.String.labelStart);
			si.FindViewById<CSTextView> (Resource.Id.counterInfoItemValue).Text = started;

			// A running counter shows the running label in place of its last-used time.
			string lastUsed = (counter.Status ? Context.Resources.GetString (Resource.String.labelRunning) : counter.LastTime.ToShortDateString () + " " + counter.LastTime.ToShortTimeString ());
			LinearLayout li = v.FindViewById<LinearLayout> (Resource.Id.counterLast);
			li.FindViewById<CSTextView> (Resource.Id.counterInfoItemTitle).Text = Context.Resources.GetString (Resource.String.labelLastUsed);
			li.FindViewById<CSTextView> (Resource.Id.counterInfoItemValue).Text = lastUsed;

			// Details
			LinearLayout data = v.FindViewById<LinearLayout> (Resource.Id.counterList);
			for (int j = 0; j < data.ChildCount; j++) {
				for (int k = 0; k < ((ViewGroup)data.GetChildAt (j)).ChildCount; k++) {
					View tile = ((ViewGroup)data.GetChildAt (j)).GetChildAt (k);

					// Same rule as the calendar rows: counter total over pattern total times 100,
					// rounded. It is 100 without a positive pattern total and is never below 0.
					int row = (int)((Java.Lang.Number)tile.Tag);
					int percentComplete = Pattern.Totals [row] > 0 ? (int)Math.Round ((double)counter.Totals [row] / Pattern.Totals [row] * 100.0) : 100;
					percentComplete = (percentComplete < 0 ? 0 : percentComplete);
					// Example: with 80 of 320 done, the tile reads "80 (25%)".
					tile.FindViewById<CSTextView> (Resource.Id.counterItemValue).Text = ((int)Math.Round(counter.Totals [row])).ToString("N0") + " (" + percentComplete.ToString () + "%)";
				}
			}

			return v;
		}

		/// <summary>
		/// Shows days, hours and minutes and drops seconds; "%d" is unpadded days, while "hh" and
		/// "mm" use two digits. Example: 93784 seconds is 1 day 02:03:04 and formats as 1, 02 and
		/// 03, each followed by its localized abbreviation.
		/// </summary>
		private string FormatTimeSpan(TimeSpan timeSpan) {
			return timeSpan.ToString ("%d") + Context.Resources.GetString (Resource.String.labelDayAbrev) + " " +
				timeSpan.ToString ("hh") + Context.Resources.GetString (Resource.String.labelHourAbrev) + " " +
				timeSpan.ToString ("mm") + Context.Resources.GetString (Resource.String.labelMinuteAbrev);
		}

		private void CounterDeleteClick (CSGlyphButton button)
		{
			// The tag holds the counter index set in GetView.
			int index = (int)((Java.Lang.Number)button.Tag);

			// Removes the timer, then NotifyDataSetChanged rebinds rows. Later indexes shift down,
			// which is why tags are reassigned on each bind.
			Pattern.Stats.DeleteCustomCounter (index);
			NotifyDataSetChanged ();
		}

		private void CounterControlClick (object sender, EventArgs e)
		{
			// The sender is the row's control layout, whose tag GetView set to the counter index.
			int index = (int)((Java.Lang.Number)((LinearLayout)sender).Tag);
			CSPatternStats.StatsCounter counter = Pattern.Stats.Counters [index];

			// Toggles the timer: a running one stops and a stopped one starts.
			if (counter.Status) {
				counter.Stop ();
			} else {
				counter.Start ();
			}

			// Commit is called after the toggle and before NotifyDataSetChanged redraws the rows.
			Pattern.Stats.Commit ();
			NotifyDataSetChanged ();
		}

		/// <summary>
		/// Bound to the header menu's ItemClick in BuildGlobalView. The clicked item is ignored, so
		/// any menu item adds a new timer.
		/// </summary>
		private void CounterAddClick (CSBarItem barItem)
		{
			Pattern.Stats.AddCustomCounter ();
			NotifyDataSetChanged ();
		}

		private View BuildCounterView (ViewGroup parent)
		{
			// Handlers are attached once per built view. Since they read the tags when clicked, a
			// reused row never needs them rebound.
			View v = ((Activity)Context).LayoutInflater.Inflate (Resource.Layout.projectProgressData, parent, false);

			// Bind Controls
			v.FindViewById<CSGlyphButton>(Resource.Id.counterDelete).Click += CounterDeleteClick;
			v.FindViewById<LinearLayout>(Resource.Id.counterControl).Click += CounterControlClick;


			// Build Lists

			int j = 0;
			LinearLayout layoutData = v.FindViewById<LinearLayout> (Resource.Id.counterList);
			// Clears any children from the layout file so only generated tiles remain.
			layoutData.RemoveAllViews ();

			LinearLayout subLayout = null;
			// Two tiles per horizontal row: j = 0, 2, 4 start new rows, so three present types
			// give rows of two and one.
			foreach (CSPattern.ItemType t in itemTypes.Keys) {
				if ((hasItems & t) == t) {

					// Create new layout every other item
					if ((j % 2) == 0) {
						subLayout = new LinearLayout (Context);
						subLayout.Orientation = Orientation.Horizontal;
						layoutData.AddView (subLayout);

						// Read only after AddView, which gives the row default layout parameters
						// from its parent.
						ViewGroup.LayoutParams lp = subLayout.LayoutParameters;
						lp.Width = ViewGroup.LayoutParams.MatchParent;
						lp.Height = ViewGroup.LayoutParams.WrapContent;

						subLayout.LayoutParameters = lp;
					}

					// Inflate item and add it
					View item = ((Activity)Context).LayoutInflater.Inflate (Resource.Layout.projectProgressDataItem, subLayout, false);
					// The tag is the type's integer value, which GetView uses to index
					// Pattern.Totals and the counter's Totals. Full and any unlisted type take the
					// final glyph branch below.
					item.Tag = new Java.Lang.Integer ((int)t);
						subLayout.AddView (item);

					// Bind
					if (t.Equals (CSPattern.ItemType.Half)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE602";
					} else if (t.Equals (CSPattern.ItemType.Quarter)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE603";
					} else if (t.Equals (CSPattern.ItemType.ThreeQuarter)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE607";
					} else if (t.Equals (CSPattern.ItemType.Petit)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE60B";
					} else if (t.Equals (CSPattern.ItemType.FrenchKnot)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE60F";
					} else if (t.Equals (CSPattern.ItemType.Bead)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE610";
					} else if (t.Equals (CSPattern.ItemType.BackStitch)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE611";
					} else {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE600";
					}
					j++;
				}
			}

			return v;
		}

		/// <summary>
		/// Builds the summary header: reset button, timer menu with an add item, the default
		/// counter's start and elapsed time, per-type totals and overall progress. Each call
		/// inflates a new view with new handlers.
		/// </summary>
		public View BuildGlobalView (ViewGroup parent)
		{
			View v = ((Activity)Context).LayoutInflater.Inflate (Resource.Layout.projectProgressGlobal, parent, false);

			// Reset dialog
			v.FindViewById<CSButton>(Resource.Id.globalReset).Click += (object sender, EventArgs e) => {
				// A new confirm dialog is created per click. Show runs before any open popover is
				// dismissed, and the Yes and No handlers are bound on the dialog's own content.
				Dialog d = new Dialog(Context);
				d.RequestWindowFeature((int)WindowFeatures.NoTitle);
				d.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
				d.SetContentView(Resource.Layout.confirmDialog);
				d.Show();
                CSPopoverView.DismissActive();

				d.FindViewById<CSButton>(Resource.Id.dialogActionYes).Click += (object a, EventArgs b) => {
					// Clears all stats, then refreshes every vertex set of the stitch view if the
					// activity holds one. FindViewById returns null when the current layout lacks
					// it.
					Pattern.Stats.Clear();

					CSView view = ((Activity)Context).FindViewById<CSView>(Resource.Id.StitchView);
					if (view != null)
						view.Renderer.UpdateVertices(CSRenderer.FactoryTarget.All);

					d.Dismiss();
				};
			
				d.FindViewById<CSButton>(Resource.Id.dialogActionNo).Click += (object a, EventArgs b) => {
					d.Dismiss();
				};
			};

			// Update Header
			CSMenuBar m = v.FindViewById<CSMenuBar> (Resource.Id.counterMenu);
			// Right-aligned add item; its click reaches CounterAddClick through ItemClick.
			m.Items.Add (new CSBarItem ("\uE621", "", CSBarItem.ItemAlignment.Right));
			m.ItemClick += CounterAddClick;
			m.Title = Context.Resources.GetString (Resource.String.labelTimers);

			// Default Counter
			string started = Pattern.Stats.DefaultCounter.StartTime.ToShortDateString () + " " + Pattern.Stats.DefaultCounter.StartTime.ToShortTimeString ();
			LinearLayout si = v.FindViewById<LinearLayout> (Resource.Id.counterDefaultStarted);
			si.FindViewById<CSTextView> (Resource.Id.counterInfoItemTitle).Text = Context.Resources.GetString (Resource.String.labelStart);
			si.FindViewById<CSTextView> (Resource.Id.counterInfoItemValue).Text = started;

			// Elapsed shows the default counter's TotalTime in seconds, formatted by
			// FormatTimeSpan.
			TimeSpan ts = TimeSpan.FromSeconds(Pattern.Stats.DefaultCounter.TotalTime);
			string timeText = FormatTimeSpan(ts);
			LinearLayout li = v.FindViewById<LinearLayout> (Resource.Id.counterDefaultLast);
			li.FindViewById<CSTextView> (Resource.Id.counterInfoItemTitle).Text = Context.Resources.GetString (Resource.String.labelElapsed);
			li.FindViewById<CSTextView> (Resource.Id.counterInfoItemValue).Text = timeText;

			// Colors Table
			int i = 0;
			LinearLayout data = v.FindViewById<LinearLayout> (Resource.Id.counterDefaultList);

			LinearLayout subLayout = null;
			// Running sums over present types only, used for the overall percentage below.
			float total = 0;
			float stitched = 0;
			foreach (CSPattern.ItemType t in itemTypes.Keys) {
				if ((hasItems & t) == t) {

					// Create new layout every other item
					if ((i % 2) == 0) {
						subLayout = new LinearLayout (Context);
						subLayout.Orientation = Orientation.Horizontal;
						data.AddView (subLayout);

						ViewGroup.LayoutParams lp = subLayout.LayoutParameters;
						lp.Width = ViewGroup.LayoutParams.MatchParent;
						lp.Height = ViewGroup.LayoutParams.WrapContent;

						subLayout.LayoutParameters = lp;
					}

					// Inflate item and add it
					View item = ((Activity)Context).LayoutInflater.Inflate (Resource.Layout.projectProgressStatsItem, subLayout, false);
					// Uses the stats tile layout, which also shows the type's label from
					// itemTypes.
					item.Tag = new Java.Lang.Integer ((int)t);
					subLayout.AddView (item);

					// Bind
					item.FindViewById<CSTextView> (Resource.Id.counterItemLabel).Text = itemTypes [t];
					if (t.Equals (CSPattern.ItemType.Half)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE602";
					} else if (t.Equals (CSPattern.ItemType.Quarter)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE603";
					} else if (t.Equals (CSPattern.ItemType.ThreeQuarter)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE607";
					} else if (t.Equals (CSPattern.ItemType.Petit)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE60B";
					} else if (t.Equals (CSPattern.ItemType.FrenchKnot)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE60F";
					} else if (t.Equals (CSPattern.ItemType.Bead)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE610";
					} else if (t.Equals (CSPattern.ItemType.BackStitch)) {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE611";
					} else {
						item.FindViewById<CSGlyphButton> (Resource.Id.counterItemGlyph).Glyph = "\uE600";
					}
					// Shows the amount done against the pattern total, both rounded: 120.4 of 300
					// reads "120 (300)".
					item.FindViewById<CSTextView> (Resource.Id.counterItemValue).Text = ((int)Math.Round(Pattern.Stats.DefaultCounter.Totals [(int)t])).ToString("N0") + " (" + ((int)Math.Round(Pattern.Totals [(int)t])).ToString("N0") + ")";

					total += Pattern.Totals [(int)t];
					stitched += Pattern.Stats.DefaultCounter.Totals [(int)t];
					i++;
				}
			}

			// Example: totals 300 and 100 with 120 and 80 done give 200 / 400 * 100 = 50. When the
			// summed total is not positive the result is 100.
			int completePercentage = (total > 0 ? (int)Math.Round((double)stitched / total * 100) : 100);
			v.FindViewById<CSProgress>(Resource.Id.counterProgress).Progress = completePercentage;

			return v;
		}
	}
}
