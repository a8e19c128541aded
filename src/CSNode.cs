using System;

namespace Evtelio
{
	/// <summary>
	/// A French knot or a bead, centred on (X, Y) in half-cell units.
	/// </summary>
	public class CSNode
	{
		public enum NodeType
		{
			FrenchKnot,
			Bead
		}

		public ushort X;
		public ushort Y;
		public NodeType Type;
		public CSColor Color;

		public CSPattern.ItemType ItemType
		{
			get { return Type == NodeType.Bead ? CSPattern.ItemType.Bead : CSPattern.ItemType.FrenchKnot; }
		}

		/// <summary>
		/// Set by CSNodeFactory: the renderer, and the float index of this node's inset quad in
		/// NodeShapeVertices [0] and of its quad in NodeSymbolVertices [1].
		/// </summary>
		public CSRenderer Renderer;
		public readonly int[] RendererOffset = { -1, -1 };

		/// <summary>
		/// Marks the already built quads as done or not (+100 on the meta value, as
		/// CSNodeFactory does), so the change shows without a rebuild.
		/// </summary>
		public void RendererPushHatchState(bool hatched)
		{
			CSRenderer renderer = Renderer;
			if (renderer == null || Color == null)
				return;

			float meta = (Type == NodeType.FrenchKnot ? 15 : 16) + (Color.Enabled ? 0.1f : 0.02f);
			if (hatched && renderer.Options.ShowHatching && renderer.StitchDisplay != CSOptions.StitchDisplayMode.Stitches)
				meta += 100f;
			float colorNum = Color.RGB.R * 1000 + Color.RGB.G + Color.RGB.B * 0.001f;
			float left = X / 2f - 0.5f;
			float top = Y / 2f - 0.5f;

			renderer.NodeSem.Acquire();
			try
			{
				PatchQuadMeta(renderer.NodeShapeVertices, RendererOffset[0], 5, left, top, meta, colorNum);
				PatchQuadMeta(renderer.NodeSymbolVertices, RendererOffset[1], 6, left, top, meta, colorNum);
			}
			finally
			{
				renderer.NodeSem.Release();
			}
			renderer.Force();
		}

		/// <summary>
		/// Sets the meta value (float 2) of the 6 vertices of the quad at offset, but only when
		/// that quad still belongs to the item: its first vertex lies in the one-cell square at
		/// (left, top) and its type and colour match. The factories replace the arrays on every
		/// run, so an old offset may point at another item or past the end.
		/// </summary>
		internal static bool PatchQuadMeta(float[] vertices, int offset, int stride, float left, float top, float meta, float color)
		{
			if (offset < 0 || offset + stride * 6 > vertices.Length)
				return false;

			float x = vertices[offset];
			float y = vertices[offset + 1];
			if (x < left - 0.01f || x > left + 1.01f || y < top - 0.01f || y > top + 1.01f)
				return false;
			if (Math.Abs(vertices[offset + 2] % 100f - meta % 100f) > 0.001f || Math.Abs(vertices[offset + stride - 1] - color) > 0.05f)
				return false;

			for (int i = 0; i < 6; i++)
				vertices[offset + i * stride + 2] = meta;
			return true;
		}
	}
}
