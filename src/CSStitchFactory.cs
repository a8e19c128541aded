using System;
using System.Collections.Generic;
using System.Drawing;

namespace Evtelio
{
	/// <summary>
	/// Rebuilds the cell stitch vertex buffers for the cells in view and hands them to the
	/// renderer under StitchSem. Positions are in cells; the shaders apply offset and factor.
	/// </summary>
	public class CSStitchFactory : CSFactory
	{
		public CSStitchFactory(CSRenderer renderer) : base(renderer) { }

		public override void Render()
		{
			SizeF screen = Renderer.Screen;
			PointF offset = Renderer.Offset;
			float factor = Renderer.Factor;
			CSPattern pattern = Renderer.Pattern;

			// The same window as the node factory: two screens wide and tall, starting half a
			// screen before -offset, clamped to the pattern (end exclusive).
			int colStart = (int)Math.Floor((-offset.X - screen.Width * 0.5) / factor);
			int rowStart = (int)Math.Floor((-offset.Y - screen.Height * 0.5) / factor);
			int colEnd = colStart + (int)Math.Ceiling(screen.Width * 2 / factor);
			int rowEnd = rowStart + (int)Math.Ceiling(screen.Height * 2 / factor);

			if (colStart < 0) colStart = 0;
			if (rowStart < 0) rowStart = 0;
			if (colEnd > pattern.Width) colEnd = pattern.Width;
			if (rowEnd > pattern.Height) rowEnd = pattern.Height;

			bool showHatching = Renderer.Options.ShowHatching && Renderer.StitchDisplay != CSOptions.StitchDisplayMode.Stitches;

			List<float> solidVertices = new List<float>();
			List<float> shapeVertices = new List<float>();
			List<float> symbolVertices = new List<float>();
			List<float> threadVertices = new List<float>();

			// Corner order of the two triangles: top left, bottom left, bottom right, top left,
			// bottom right, top right (vertex indices of CSFactoryUtil).
			int[] corners = { 0, 1, 2, 0, 2, 3 };
			float[] xs = new float[4];
			float[] ys = new float[4];

			for (int col = colStart; col < colEnd; col++)
			{
				for (int row = rowStart; row < rowEnd; row++)
				{
					int cell = col * pattern.Height + row;
					if (cell >= pattern.Offsets.Length) continue;

					foreach (CSStitch stitch in pattern.Offsets[cell])
					{
						stitch.Renderer = this.Renderer;

						CSPattern.ItemType itemType = stitch.ItemType;

						// Full, half and three-quarter stitches cover the cell; quarter and petit
						// stitches the half-size square in their corner.
						float x1 = col;
						float y1 = row;
						float size = 1f;
						if (itemType == CSPattern.ItemType.Quarter || itemType == CSPattern.ItemType.Petit)
						{
							size = 0.5f;
							if (stitch.Subdiv == 1 || stitch.Subdiv == 2) x1 += 0.5f;
							if (stitch.Subdiv == 2 || stitch.Subdiv == 3) y1 += 0.5f;
						}
						float x2 = x1 + size;
						float y2 = y1 + size;

						xs[0] = x1; ys[0] = y1;
						xs[1] = x1; ys[1] = y2;
						xs[2] = x2; ys[2] = y2;
						xs[3] = x2; ys[3] = y1;

						// Type code 0 to 14 plus 0.1 for an enabled colour or 0.02 for a disabled
						// one, as for nodes (15, 16).
						float stitchState = CSFactoryUtil.GetStitchTypeFloat(stitch.Type) + (stitch.Color.Enabled ? 0.1f : 0.02f);
						float colorNum = stitch.Color.RGB.R * 1000 + stitch.Color.RGB.G + stitch.Color.RGB.B * 0.001f;

						// Thread (never hatched)
						threadVertices.AddRange(CSFactoryUtil.PackThreadStitchData(stitch.Type, x1, y1, x2, y2, stitchState, colorNum));

						// Adding 100 marks the fill and the symbol as done.
						if (showHatching && pattern.Stats.TestCellHatch(stitch))
							stitchState += 100f;

						// Full and petit stitches go to the solid program (showFull, showPetits),
						// the others to the shape program (showHalf, showQuarter,
						// showThreeQuarter).
						bool solid = itemType == CSPattern.ItemType.Full || itemType == CSPattern.ItemType.Petit;
						List<float> fill = solid ? solidVertices : shapeVertices;
						foreach (int v in corners)
						{
							fill.Add(xs[v]);
							fill.Add(ys[v]);
							fill.Add(stitchState);
							fill.Add(solid ? CSFactoryUtil.PackSolidTextureUV(v) : CSFactoryUtil.PackShapeTextureUV(stitch.Type, v));
							fill.Add(colorNum);
						}
						// Start of the quad: 6 vertices of 5 floats each is 30.
						stitch.RendererOffset[0] = fill.Count - 30;

						// Atlas (Symbol): the colour's cell, column-major as in CSNodeFactory.
						float uvXi = stitch.Color.Index / Renderer.SymbolTextureSlices;
						float uvYi = stitch.Color.Index % Renderer.SymbolTextureSlices;
						float uvSize = 1f / Renderer.SymbolTextureSlices;
						float uvU = uvXi / Renderer.SymbolTextureSlices;
						float uvV = uvYi / Renderer.SymbolTextureSlices;
						float uvS = uvU + uvSize;
						float uvT = uvV + uvSize;
						symbolVertices.AddRange(new[] {
							x1, y1,   stitchState, uvU, uvV, colorNum,
							x1, y2,   stitchState, uvU, uvT, colorNum,
							x2, y2,   stitchState, uvS, uvT, colorNum,
							x1, y1,   stitchState, uvU, uvV, colorNum,
							x2, y2,   stitchState, uvS, uvT, colorNum,
							x2, y1,   stitchState, uvS, uvV, colorNum
						});
						// 6 vertices of 6 floats each is 36.
						stitch.RendererOffset[1] = symbolVertices.Count - 36;
					}
				}
			}

			// All fields are replaced while holding StitchSem. The empty catch lets Release
			// always run.
			Renderer.StitchSem.Acquire();
			try
			{
				Renderer.StitchSolidVertices = solidVertices.ToArray();
				Renderer.StitchShapeVertices = shapeVertices.ToArray();
				Renderer.StitchSymbolVertices = symbolVertices.ToArray();
				Renderer.StitchThreadVertices = threadVertices.ToArray();
				Renderer.StitchHatchingDisplay = (Renderer.Options.ShowHatching && Renderer.StitchDisplay == CSOptions.StitchDisplayMode.Symbols) ? Renderer.Options.HatchingDisplay : CSOptions.HatchingDisplayMode.Hatching;
			}
			catch (Exception)
			{

			}
			Renderer.StitchSem.Release();
		}
	}
}
