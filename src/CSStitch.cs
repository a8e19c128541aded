namespace Evtelio
{
	/// <summary>
	/// One stitch in a cell. Offset is the cell index col * Height + row.
	/// </summary>
	public class CSStitch
	{
		public enum StitchType
		{
			Full,
			HalfTop,
			HalfBottom,
			QuarterTL,
			QuarterTR,
			QuarterBR,
			QuarterBL,
			ThreeQuarterTL,
			ThreeQuarterTR,
			ThreeQuarterBR,
			ThreeQuarterBL,
			PetitTL,
			PetitTR,
			PetitBR,
			PetitBL
		}

		public CSColor Color;
		public uint Offset;
		public StitchType Type;

		public CSPattern.ItemType ItemType
		{
			get
			{
				switch (Type)
				{
					case StitchType.HalfTop:
					case StitchType.HalfBottom:
						return CSPattern.ItemType.Half;
					case StitchType.QuarterTL:
					case StitchType.QuarterTR:
					case StitchType.QuarterBR:
					case StitchType.QuarterBL:
						return CSPattern.ItemType.Quarter;
					case StitchType.ThreeQuarterTL:
					case StitchType.ThreeQuarterTR:
					case StitchType.ThreeQuarterBR:
					case StitchType.ThreeQuarterBL:
						return CSPattern.ItemType.ThreeQuarter;
					case StitchType.PetitTL:
					case StitchType.PetitTR:
					case StitchType.PetitBR:
					case StitchType.PetitBL:
						return CSPattern.ItemType.Petit;
					default:
						return CSPattern.ItemType.Full;
				}
			}
		}

		/// <summary>
		/// Bit of the cell's done mask: 0 for the default position (Full, top half, top-left
		/// parts), 1 top-right (and bottom half), 2 bottom-right, 3 bottom-left; the same mapping
		/// as CSPatternStats.SubdivForStitchType.
		/// </summary>
		public int Subdiv
		{
			get
			{
				switch (Type)
				{
					case StitchType.HalfBottom:
					case StitchType.ThreeQuarterTR:
					case StitchType.QuarterTR:
					case StitchType.PetitTR:
						return 1;
					case StitchType.ThreeQuarterBR:
					case StitchType.QuarterBR:
					case StitchType.PetitBR:
						return 2;
					case StitchType.ThreeQuarterBL:
					case StitchType.QuarterBL:
					case StitchType.PetitBL:
						return 3;
					default:
						return 0;
				}
			}
		}

		/// <summary>
		/// Set by CSStitchFactory: the renderer, and the float index of this stitch's quad in
		/// StitchSolidVertices (Full, Petit) or StitchShapeVertices (the others) [0] and in
		/// StitchSymbolVertices [1].
		/// </summary>
		public CSRenderer Renderer;
		public readonly int[] RendererOffset = { -1, -1, -1 };

		/// <summary>
		/// Marks the already built quads as done or not (+100 on the meta value). When they
		/// cannot be found, the stitch vertices are rebuilt instead.
		/// </summary>
		public void RendererPushHatchState(bool hatched)
		{
			CSRenderer renderer = Renderer;
			if (renderer == null || Color == null)
				return;

			float meta = CSFactoryUtil.GetStitchTypeFloat(Type) + (Color.Enabled ? 0.1f : 0.02f);
			if (hatched && renderer.Options.ShowHatching && renderer.StitchDisplay != CSOptions.StitchDisplayMode.Stitches)
				meta += 100f;
			float colorNum = Color.RGB.R * 1000 + Color.RGB.G + Color.RGB.B * 0.001f;
			int height = renderer.Pattern.Height;
			float col = height > 0 ? Offset / height : 0;
			float row = height > 0 ? Offset % height : 0;
			bool solid = ItemType == CSPattern.ItemType.Full || ItemType == CSPattern.ItemType.Petit;

			bool patched;
			renderer.StitchSem.Acquire();
			try
			{
				patched = CSNode.PatchQuadMeta(solid ? renderer.StitchSolidVertices : renderer.StitchShapeVertices, RendererOffset[0], 5, col, row, meta, colorNum);
				patched &= CSNode.PatchQuadMeta(renderer.StitchSymbolVertices, RendererOffset[1], 6, col, row, meta, colorNum);
			}
			finally
			{
				renderer.StitchSem.Release();
			}

			if (!patched)
				renderer.UpdateVertices(CSRenderer.FactoryTarget.Stitches);
			renderer.Force();
		}
	}
}
