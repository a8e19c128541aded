/*
 * Builds vertex arrays for French knots and other nodes in the visible part of the pattern. Render
 * finds the sectors under a window twice the screen size. For each node it emits a thread quad, a
 * backing shape quad, an inset hatch shape quad and an inset symbol quad. It records where the
 * last two start in the node's RendererOffset. The three arrays and the hatching mode are
 * published to the renderer under NodeSem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Evtelio
{
	public class CSNodeFactory : CSFactory
	{
		public CSNodeFactory(CSRenderer renderer) : base(renderer) { }

		public override void Render()
		{
			SizeF screen = Renderer.Screen;
			PointF offset = Renderer.Offset;
			float factor = Renderer.Factor;

			int rawSectorsWide = (int)Math.Ceiling((Renderer.Pattern.Width + 1) / CSPattern.SectorSize);
			int rawSectorsTall = (int)Math.Ceiling((Renderer.Pattern.Height + 1) / CSPattern.SectorSize);

			// Determine visible nodes
			int nodesWide = (int)Math.Ceiling(screen.Width * 2 / factor);
			int nodesTall = (int)Math.Ceiling(screen.Height * 2 / factor);
			// The window starts half a screen before the visible edge, and dividing by factor
			// turns screen distance into node steps.
			int nodeStartX = (int)Math.Floor((-offset.X - screen.Width * 0.5) / factor);
			int nodeStartY = (int)Math.Floor((-offset.Y - screen.Height * 0.5) / factor);
			int nodeEndX = nodeStartX + nodesWide;
			int nodeEndY = nodeStartY + nodesTall;

			int sectorStartX = (int)Math.Floor(nodeStartX / CSPattern.SectorSize);
			int sectorStartY = (int)Math.Floor(nodeStartY / CSPattern.SectorSize);
			int sectorEndX = (int)Math.Ceiling(nodeEndX / CSPattern.SectorSize);
			int sectorEndY = (int)Math.Ceiling(nodeEndY / CSPattern.SectorSize);

			// Both ends are clamped: a negative row would map into the previous column's sectors.
			if (sectorStartX < 0) sectorStartX = 0;
			if (sectorStartY < 0) sectorStartY = 0;
			if (sectorEndX >= rawSectorsWide) sectorEndX = rawSectorsWide - 1;
			if (sectorEndY >= rawSectorsTall) sectorEndY = rawSectorsTall - 1;

			List<float> shapeVertices = new List<float>();
			List<float> symbolVertices = new List<float>();
			List<float> threadVertices = new List<float>();
			for (int ix = sectorStartX; ix <= sectorEndX; ix++)
			{
				for (int iy = sectorStartY; iy <= sectorEndY; iy++)
				{
					// Sectors are stored column by column: with 5 sectors per column, ix 2 and iy
					// 3 give index 13.
					int index = ix * rawSectorsTall + iy;

					if (index >= 0 && index < Renderer.Pattern.Sectors.Length)
					{
						foreach (object item in Renderer.Pattern.Sectors[index])
						{
							if (!(item is CSNode)) continue;

							CSNode node = (CSNode)item;
							node.Renderer = this.Renderer;

							// Index divided by the slice count, and Index modulo the slice count,
							// pick the symbol's cell in the atlas grid; each cell is 1 / slices
							// wide.
							float uvXi = node.Color.Index / Renderer.SymbolTextureSlices;
							float uvYi = node.Color.Index % Renderer.SymbolTextureSlices;
							float uvSize = 1f / Renderer.SymbolTextureSlices;
							float uvU = uvXi / Renderer.SymbolTextureSlices;
							float uvV = uvYi / Renderer.SymbolTextureSlices;
							float uvS = uvU + uvSize;
							float uvT = uvV + uvSize;
							bool hatched = Renderer.Pattern.Stats.TestNodeHatch(node);

							// Node quads are 0.8 wide and centred on the half-scaled position,
							// e.g. X = 3 gives x1 = 1.1 and x2 = 1.9.
							float stitchSize = 1f * 80f / 100f;
							float x1 = node.X / 2f - stitchSize * 0.5f;
							float y1 = node.Y / 2f - stitchSize * 0.5f;
							float x2 = x1 + stitchSize;
							float y2 = y1 + stitchSize;

							// The whole part is 15 for French knots and 16 otherwise, plus 0.1 if
							// the color is enabled or 0.02 if not, e.g. 15.1.
							float stitchState = (node.Type == CSNode.NodeType.FrenchKnot ? 15 : 16) + (node.Color.Enabled ? 0.1f : 0.02f);
							float colorNum = node.Color.RGB.R * 1000 + node.Color.RGB.G + node.Color.RGB.B * 0.001f;
							threadVertices.AddRange(CSFactoryUtil.PackThreadNodeData(node.Type, x1, y1, x2, y2, stitchState, colorNum));

							// Backing (Shape)
							shapeVertices.AddRange(new[] {
								x1, y1,   stitchState, CSFactoryUtil.PackNodeTextureUV(0), colorNum,
								x1, y2,   stitchState, CSFactoryUtil.PackNodeTextureUV(1), colorNum,
								x2, y2,   stitchState, CSFactoryUtil.PackNodeTextureUV(2), colorNum,
								x1, y1,   stitchState, CSFactoryUtil.PackNodeTextureUV(0), colorNum, 
								x2, y2,   stitchState, CSFactoryUtil.PackNodeTextureUV(2), colorNum, 
								x2, y1,   stitchState, CSFactoryUtil.PackNodeTextureUV(3), colorNum 
							});
							// Insetting by 0.05 on each side makes the hatch and symbol quads 0.7
							// wide, inside the backing.
							x1 += 0.05f;
							y1 += 0.05f;
							x2 -= 0.05f;
							y2 -= 0.05f;

							// Hatch (Shape)
							if (Renderer.Options.ShowHatching && Renderer.StitchDisplay != CSOptions.StitchDisplayMode.Stitches && hatched)
							{
								// Adding 100 flags hatching for the hatch and symbol quads only;
								// the thread and backing quads keep the plain state.
								stitchState += 100f;
							}
							shapeVertices.AddRange(new[] {
								x1, y1,   stitchState, CSFactoryUtil.PackNodeTextureUV(0), colorNum,
								x1, y2,   stitchState, CSFactoryUtil.PackNodeTextureUV(1), colorNum,
								x2, y2,   stitchState, CSFactoryUtil.PackNodeTextureUV(2), colorNum,
								x1, y1,   stitchState, CSFactoryUtil.PackNodeTextureUV(0), colorNum, 
								x2, y2,   stitchState, CSFactoryUtil.PackNodeTextureUV(2), colorNum, 
								x2, y1,   stitchState, CSFactoryUtil.PackNodeTextureUV(3), colorNum 
							});
							// Five floats per vertex times six vertices is 30, so the hatch quad
							// starts 30 floats back.
							node.RendererOffset[0] = shapeVertices.Count - 30;

							// Atlas (Symbol)
							symbolVertices.AddRange(new[] {
								x1, y1,   stitchState, uvU, uvV, colorNum,
								x1, y2,   stitchState, uvU, uvT, colorNum,
								x2, y2,   stitchState, uvS, uvT, colorNum,
								x1, y1,   stitchState, uvU, uvV, colorNum, 
								x2, y2,   stitchState, uvS, uvT, colorNum, 
								x2, y1,   stitchState, uvS, uvV, colorNum 
							});
							// Six floats per vertex, so the symbol quad starts 36 floats back.
							node.RendererOffset[1] = symbolVertices.Count - 36;
						}
					}
				}
			}

			Renderer.NodeSem.Acquire();
			try
			{
				Renderer.NodeShapeVertices = shapeVertices.ToArray();
				Renderer.NodeSymbolVertices = symbolVertices.ToArray();
				Renderer.NodeThreadVertices = threadVertices.ToArray();
				// As with backstitches, only Symbols mode passes the chosen hatching display on.
				Renderer.NodeHatchingDisplay = (Renderer.Options.ShowHatching && Renderer.StitchDisplay == CSOptions.StitchDisplayMode.Symbols) ? Renderer.Options.HatchingDisplay : CSOptions.HatchingDisplayMode.Hatching;
			}
			catch (Exception)
			{

			}
			// Reached even if an assignment throws, since the catch swallows it.
			Renderer.NodeSem.Release();
		}
	}
}
