/*
 * A ListView that sets its own height to fit all of its rows. SetHeightMeasuredFromItems builds
 * every row through the adapter, measures each one unconstrained, adds the dividers and writes the
 * total into the layout parameters. It must be called after a LegendAdapter is set and the view
 * has layout parameters.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Evtelio
{
	public class LegendPopoverListView : ListView
	{
		public LegendPopoverListView (Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public void SetHeightMeasuredFromItems ()
		{
			LegendAdapter adapter = (LegendAdapter)Adapter;
			if (adapter != null)
			{
				int numberOfItems = adapter.Count; 
                int totalItemsHeight = 0;
				for (int i = 0; i < numberOfItems; i++)
				{
					View item = adapter.GetView (i, null, this);
					item.Measure (0, 0);
					totalItemsHeight += item.MeasuredHeight;
				}

				// n rows have n minus 1 dividers: three rows of 50 pixels with a divider height of
				// 2 give 154.
				if (numberOfItems > 0)
					totalItemsHeight += DividerHeight * (numberOfItems - 1);

				ViewGroup.LayoutParams parameters = this.LayoutParameters;
				parameters.Height = totalItemsHeight;
				this.LayoutParameters = parameters;
				this.RequestLayout ();
			}
		}
	}
}
