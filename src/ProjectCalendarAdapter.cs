/*
 * Feeds a list of daily progress rows, one per calendar date in the pattern's stats, with the last
 * stored date shown first. The constructor merges the stitch item types used by any color into one
 * flag set. Every row gets one tile per present type, laid out two per line. Row views are built
 * once and reused, and GetView only rewrites the date header and each tile's total and percent.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Views.InputMethods;
using Android.Media;

namespace Evtelio
{
	public class ProjectCalendarAdapter : BaseAdapter<object>
	{
		public readonly CSPattern Pattern;
		public readonly Context Context;

		/// <summary>
		/// Union of the item types found on any color; only these types get tiles.
		/// </summary>
		private CSPattern.ItemType hasItems;
		/// <summary>
		/// Only the keys are used here, to enumerate candidate types when building tiles; the
		/// strings are not displayed by this adapter.
		/// </summary>
		private Dictionary<CSPattern.ItemType, string> itemTypes = new Dictionary<CSPattern.ItemType, string> ();

		public ProjectCalendarAdapter (Context context, CSPattern pattern)
		{
			Pattern = pattern;
			Context = context;

			// Example: one color with Full and Half and another with Bead gives hasItems = Full |
			// Half | Bead.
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
				return Pattern.Stats.CalendarDates.Count;
			}
		}

		public override View GetView (int position, View convertView, ViewGroup parent)
		{
			View v = convertView;

			// Build
			if (v == null) {
				// The tile set depends only on hasItems, which is fixed at construction. A
				// recycled view therefore already has the right tiles and only needs new values.
				v = BuildCounterView (parent);
			}

			// Reverses the order: with 5 entries, position 0 reads index 4 and position 4 reads
			// index 0, so the last stored date is the top row.
			int adj = Pattern.Stats.Calendar.Count - position - 1;
			string calDate = Pattern.Stats.CalendarDates [adj];
			CSPatternStats.StatsCounter counter = Pattern.Stats.Calendar [calDate];

			DateTime d;
			try {
				// An unparsable date string falls back to today so the row still renders.
				d = DateTime.Parse (calDate);
			} catch {
				d = DateTime.Today;
			}

			// Change Header
			v.FindViewById<CSTextView> (Resource.Id.counterDateLabel).Text = d.ToString ("m");
			v.FindViewById<CSTextView> (Resource.Id.counterDayLabel).Text = d.ToString ("dddd");

			// Details
			LinearLayout data = v.FindViewById<LinearLayout> (Resource.Id.counterList);
			// Walks the two-level layout made in BuildCounterView: horizontal rows, each holding
			// up to two tiles.
			for (int j = 0; j < data.ChildCount; j++) {
				for (int k = 0; k < ((ViewGroup)data.GetChildAt (j)).ChildCount; k++) {
					View tile = ((ViewGroup)data.GetChildAt (j)).GetChildAt (k);

					// The tag holds the item type's integer value, set in BuildCounterView, and
					// serves as the index into both totals arrays.
					int row = (int)((Java.Lang.Number)tile.Tag);
					// Example: a pattern total of 200 and a day total of 50 give 50 / 200 * 100 =
					// 25. Without a positive pattern total the result is 100. Negatives are raised
					// to 0, and values above 100 are kept.
					int percentComplete = Pattern.Totals [row] > 0 ? (int)Math.Round ((double)counter.Totals [row] / Pattern.Totals [row] * 100.0) : 100;
					percentComplete = (percentComplete < 0 ? 0 : percentComplete);
					// "N0" formats a whole number with group separators: 1234.6 at 25% shows as
					// "1,235 (25%)" in an English culture.
					tile.FindViewById<CSTextView> (Resource.Id.counterItemValue).Text = ((int)Math.Round(counter.Totals [row])).ToString("N0") + " ("
						+ percentComplete.ToString () + "%)";
				}
			}

			return v;
		}

		private View BuildCounterView (ViewGroup parent)
		{
			// attachToRoot is false, so the list adds the row itself while the parent still
			// supplies layout parameters.
			View v = ((Activity)Context).LayoutInflater.Inflate (Resource.Layout.projectCalendarData, parent, false);

			// Build Lists

			int j = 0;
			LinearLayout layoutData = v.FindViewById<LinearLayout> (Resource.Id.counterList);
			// Drops any children the layout file placed in the list, so only generated tiles
			// remain.
			layoutData.RemoveAllViews ();

			LinearLayout subLayout = null;
			// j counts tiles placed, and a new row starts at every even count. Types Full, Half
			// and Bead give rows [Full, Half] and [Bead].
			foreach (CSPattern.ItemType t in itemTypes.Keys) {
				if ((hasItems & t) == t) {

					// Create new layout every other item
					if ((j % 2) == 0) {
						subLayout = new LinearLayout (Context);
						subLayout.Orientation = Orientation.Horizontal;
						layoutData.AddView (subLayout);

						// AddView has already given the row default layout parameters from its
						// parent, which is why they are read after AddView.
						ViewGroup.LayoutParams lp = subLayout.LayoutParameters;
						lp.Width = ViewGroup.LayoutParams.MatchParent;
						lp.Height = ViewGroup.LayoutParams.WrapContent;

						subLayout.LayoutParameters = lp;
					}

					// Inflate item and add it
					View item = ((Activity)Context).LayoutInflater.Inflate (Resource.Layout.projectProgressDataItem, subLayout, false);
					// GetView reads this tag back as the totals index. The glyph below is chosen
					// by type, and Full or any unlisted type takes the final branch.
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
	}
}
