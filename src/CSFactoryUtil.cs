/*
 * Static helpers that pack stitch and node geometry into vertex floats. Thread quads carry their
 * atlas coordinates in the fraction of each position (x × 10 + u × 0.1). Shape UVs are packed
 * together with a per-corner code into one float, and stitch types map to float codes.
 */
using System.Drawing;

namespace Evtelio
{
	public class CSFactoryUtil
	{
		/// <summary>
		/// Emits two triangles covering the rectangle, four floats per vertex, from atlas cells
		/// 0.25 wide. French knots use cell (0.5, 0) and other nodes use (0.75, 0).
		/// </summary>
		public static float[] PackThreadNodeData(CSNode.NodeType type, float x1, float y1, float x2, float y2, float meta, float color)
		{
			float uvu, uvv;

			if (type == CSNode.NodeType.FrenchKnot) { uvu = 0.5f; uvv = 0f; }
			else { uvu = 0.75f; uvv = 0f; }

			float uvs, uvt;
			uvs = uvu + 0.25f;
			uvt = uvv + 0.25f;

			// Scaling by 10 and adding uv × 0.1 stores the atlas coordinate in the low digits,
			// e.g. x1 = 1.2 with u = 0.5 gives 12.05.
			x1 = x1 * 10 + uvu * 0.1f;
			y1 = y1 * 10 + uvv * 0.1f;
			x2 = x2 * 10 + uvs * 0.1f;
			y2 = y2 * 10 + uvt * 0.1f;
			
			return new float[] {
				x1, y1, meta, color, 
				x1, y2, meta, color, 
				x2, y2, meta, color, 
				x1, y1, meta, color, 
				x2, y2, meta, color, 
				x2, y1, meta, color, 
			};
		}

		/// <summary>
		/// Uses the same packing as PackThreadNodeData, with one cell per stitch type. Paired
		/// quarters share a cell, all petits use (0.25, 0), and any unlisted type falls back to (0,
		/// 0).
		/// </summary>
		public static float[] PackThreadStitchData(CSStitch.StitchType type, float x1, float y1, float x2, float y2, float meta, float color)
		{
			float uvu, uvv;

			if (type == CSStitch.StitchType.HalfTop) { uvu = 0f; uvv = 0.25f; }
			else if (type == CSStitch.StitchType.HalfBottom) { uvu = 0.25f; uvv = 0.25f; }
			else if (type == CSStitch.StitchType.QuarterTL || type == CSStitch.StitchType.QuarterBR) { uvu = 0.75f; uvv = 0.25f; }
			else if (type == CSStitch.StitchType.QuarterTR || type == CSStitch.StitchType.QuarterBL) { uvu = 0.5f; uvv = 0.25f; }
			else if (type == CSStitch.StitchType.ThreeQuarterTL) { uvu = 0f; uvv = 0.5f; }
			else if (type == CSStitch.StitchType.ThreeQuarterTR) { uvu = 0.25f; uvv = 0.5f; }
			else if (type == CSStitch.StitchType.ThreeQuarterBR) { uvu = 0.5f; uvv = 0.5f; }
			else if (type == CSStitch.StitchType.ThreeQuarterBL) { uvu = 0.75f; uvv = 0.5f; }
			else if (type == CSStitch.StitchType.PetitTL || type == CSStitch.StitchType.PetitTR || type == CSStitch.StitchType.PetitBR || type == CSStitch.StitchType.PetitBL) { uvu = 0.25f; uvv = 0f; }
			else { uvu = 0f; uvv = 0f; }

			float uvs, uvt;
			uvs = uvu + 0.25f;
			uvt = uvv + 0.25f;

			x1 = x1 * 10 + uvu * 0.1f;
			y1 = y1 * 10 + uvv * 0.1f;
			x2 = x2 * 10 + uvs * 0.1f;
			y2 = y2 * 10 + uvt * 0.1f;

			return new float[] {
				x1, y1, meta, color, 
				x1, y2, meta, color, 
				x2, y2, meta, color, 
				x1, y1, meta, color, 
				x2, y2, meta, color, 
				x2, y1, meta, color, 
			};
		}

		/// <summary>
		/// Stitch types get codes 1 to 14 and any other type gives 0; CSNodeFactory uses 15 and 16
		/// for nodes.
		/// </summary>
		public static float GetStitchTypeFloat(CSStitch.StitchType type)
		{
			switch (type)
			{
				case CSStitch.StitchType.HalfTop: return 1f;
				case CSStitch.StitchType.HalfBottom: return 2f;
				case CSStitch.StitchType.QuarterTL: return 3f;
				case CSStitch.StitchType.QuarterTR: return 4f;
				case CSStitch.StitchType.QuarterBR: return 5f;
				case CSStitch.StitchType.QuarterBL: return 6f;
				case CSStitch.StitchType.ThreeQuarterTL: return 7f;
				case CSStitch.StitchType.ThreeQuarterTR: return 8f;
				case CSStitch.StitchType.ThreeQuarterBR: return 9f;
				case CSStitch.StitchType.ThreeQuarterBL: return 10f;
				case CSStitch.StitchType.PetitTL: return 11f;
				case CSStitch.StitchType.PetitTR: return 12f;
				case CSStitch.StitchType.PetitBR: return 13f;
				case CSStitch.StitchType.PetitBL: return 14f;
				default: return 0f;
			}
		}

		// vertex index:
		// 0: top left
		// 1: bottom left
		// 2: bottom right
		// 3: top right
		public static PointF GetShapeTextureUV(CSStitch.StitchType stitchType, int vertexIndex)
		{
			// Atlas cells are half a unit wide. Halves sit at (0, 0), quarters at (0.5, 0) and
			// three-quarters at (0, 0.5), while petits and other types also fall to (0, 0).
			float u = 0f;
			float v = 0f;

			// Set atlas location based on stitch type.

			switch (stitchType)
			{
				case CSStitch.StitchType.HalfTop:
				case CSStitch.StitchType.HalfBottom:
					u = 0f; v = 0f;
					break;

				case CSStitch.StitchType.QuarterTL:
				case CSStitch.StitchType.QuarterTR:
				case CSStitch.StitchType.QuarterBR:
				case CSStitch.StitchType.QuarterBL:
					u = 0.5f; v = 0f;
					break;

				case CSStitch.StitchType.ThreeQuarterTL:
				case CSStitch.StitchType.ThreeQuarterTR:
				case CSStitch.StitchType.ThreeQuarterBR:
				case CSStitch.StitchType.ThreeQuarterBL:
					u = 0f; v = 0.5f;
					break;
				default:
					break;
			}

			// Set vertex UV offsets to match atlas when stitch length is greater than a quarter.

			if (stitchType == CSStitch.StitchType.HalfBottom || stitchType == CSStitch.StitchType.QuarterTR || stitchType == CSStitch.StitchType.QuarterBL || stitchType == CSStitch.StitchType.ThreeQuarterTR)
			{
				// For this group the corners are mirrored left to right, so the top left takes the
				// right edge, e.g. HalfBottom vertex 0 gives (0.5, 0).
				if (vertexIndex == 0) u += 0.5f;
				if (vertexIndex == 1) { u += 0.5f; v += 0.5f; }
				if (vertexIndex == 2) { v += 0.5f; }
			}
			else if (stitchType == CSStitch.StitchType.ThreeQuarterBR)
			{
				// ThreeQuarterBR turns the cell 180 degrees: the top left maps to (0.5, 0.5) of
				// the cell and the bottom right to (0, 0).
				if (vertexIndex == 0) { u += 0.5f; v += 0.5f; }
				if (vertexIndex == 1) { u += 0.5f; }
				if (vertexIndex == 3) { v += 0.5f; }
			}
			else if (stitchType == CSStitch.StitchType.ThreeQuarterBL)
			{
				// ThreeQuarterBL flips the cell top to bottom, so the top left maps to (0, 0.5).
				if (vertexIndex == 0) { v += 0.5f; }
				if (vertexIndex == 2) { u += 0.5f; }
				if (vertexIndex == 3) { u += 0.5f; v += 0.5f; }
			}
			else
			{
				// Unflipped layout: the bottom left adds v, the bottom right adds both, and the
				// top right adds u.
				if (vertexIndex == 1) { v += 0.5f; }
				if (vertexIndex == 2) { u += 0.5f; v += 0.5f; }
				if (vertexIndex == 3) { u += 0.5f; }
			}

			return new PointF(u, v);
		}

		// vertex index:
		// 0: top left
		// 1: bottom left
		// 2: bottom right
		// 3: top right
		public static PointF GetNodeTextureUV(int vertexIndex)
		{
			// Nodes use the cell at (0.5, 0.5), laid out unflipped.
			float u = 0.5f;
			float v = 0.5f;

			if (vertexIndex == 1) v += 0.5f;
			if (vertexIndex == 2) { u += 0.5f; v += 0.5f; }
			if (vertexIndex == 3) u += 0.5f;

			return new PointF(u, v);
		}

		public static float PackShapeTextureUV(CSStitch.StitchType stitchType, int vertexIndex)
		{
			int cornerCode;
			// Corner codes are 0 → 100, 1 → 200, 2 → 400 and 3 → 300; any other index also gets
			// 100.
			if (vertexIndex == 1) cornerCode = 200;
			else if (vertexIndex == 2) cornerCode = 400;
			else if (vertexIndex == 3) cornerCode = 300;
			else cornerCode = 100;

			return PackShapeTextureUV(GetShapeTextureUV(stitchType, vertexIndex), cornerCode);
		}

		public static float PackNodeTextureUV(int vertexIndex)
		{
			int cornerCode;
			if (vertexIndex == 1) cornerCode = 200;
			else if (vertexIndex == 2) cornerCode = 400;
			else if (vertexIndex == 3) cornerCode = 300;
			else cornerCode = 100;

			// Example: vertex 2 gives UV (1, 1) and code 400, which pack to 410.1.
			return PackShapeTextureUV(GetNodeTextureUV(vertexIndex), cornerCode);
		}

		public static float PackSolidTextureUV(int vertexIndex)
		{
			int cornerCode;
			if (vertexIndex == 1) cornerCode = 200;
			else if (vertexIndex == 2) cornerCode = 400;
			else if (vertexIndex == 3) cornerCode = 300;
			else cornerCode = 100;

			// Carries no texture coordinate, only the corner code.
			return cornerCode;
		}

		public static float PackShapeTextureUV(PointF uvs, int cornerCode = 0)
		{
			// u lands in the ones place and v in the tenths, on top of the hundreds code, e.g.
			// (0.5, 0.5) with 200 gives 205.05.
			return uvs.X * 10 + uvs.Y * 0.1f + cornerCode;
		}
	}
}
