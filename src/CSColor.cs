using System.Collections.Generic;

namespace Evtelio
{
	/// <summary>
	/// One palette entry (a thread or a blend of threads). Index is its position in
	/// CSPattern.Colors. A Java object because views carry it as their Tag.
	/// </summary>
	public class CSColor : Java.Lang.Object
	{
		/// <summary>
		/// One thread of a blended colour.
		/// </summary>
		public class BlendColor
		{
			public string VendorCode = "";
			public string VendorTitle = "";
			public string ColorCode = "";
			public string ColorTitle = "";
			public CSRGB RGB;
			public readonly CSPattern.FlossStrands Strands = new CSPattern.FlossStrands();
		}

		public readonly int Index;

		public string VendorCode = "";
		public string VendorTitle = "";
		public string ColorCode = "";
		public string ColorTitle = "";
		public string Description = "";
		/// <summary>
		/// One character of the "symbols" font; CSPattern.Init gives one to every colour.
		/// </summary>
		public string Symbol = "";
		public CSRGB RGB;
		public readonly CSPattern.FlossStrands Strands = new CSPattern.FlossStrands();
		public readonly List<BlendColor> Blends = new List<BlendColor>();

		public bool Highlighted;
		/// <summary>
		/// False while other colours are highlighted and this one is not
		/// (CSPattern.CommitColorHighlights).
		/// </summary>
		public bool Enabled { get; internal set; } = true;

		/// <summary>
		/// Every item type this colour is used for; set by CSPattern.Init.
		/// </summary>
		public CSPattern.ItemType HasItems { get; internal set; }

		/// <summary>
		/// Cell stitches or French knots: the legend's stitches tab.
		/// </summary>
		public bool HasStitches
		{
			get
			{
				return (HasItems & (CSPattern.ItemType.Full | CSPattern.ItemType.Half | CSPattern.ItemType.Quarter |
					CSPattern.ItemType.ThreeQuarter | CSPattern.ItemType.Petit | CSPattern.ItemType.FrenchKnot)) != 0;
			}
		}

		public bool HasBackstitch
		{
			get { return (HasItems & CSPattern.ItemType.BackStitch) != 0; }
		}

		public bool HasBeads
		{
			get { return (HasItems & CSPattern.ItemType.Bead) != 0; }
		}

		public CSColor(int index)
		{
			Index = index;
		}
	}
}
