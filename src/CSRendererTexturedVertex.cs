using System.Drawing;

namespace Evtelio
{
	/// <summary>
	/// Vertices for the generic textured program: 4 floats per vertex (x, y, u, v).
	/// </summary>
	public static class CSRendererTexturedVertex
	{
		/// <summary>
		/// Two triangles for a rectangle in screen pixels (origin top left), returned in clip
		/// space. uvs holds one texture coordinate per corner in the order top left, bottom left,
		/// bottom right, top right.
		/// </summary>
		public static float[] VerticesForRect(RectangleF rect, SizeF screen, PointF[] uvs)
		{
			float x1 = rect.Left / screen.Width * 2f - 1f;
			float y1 = 1f - rect.Top / screen.Height * 2f;
			float x2 = rect.Right / screen.Width * 2f - 1f;
			float y2 = 1f - rect.Bottom / screen.Height * 2f;

			return new float[] {
				x1, y1, uvs[0].X, uvs[0].Y,
				x1, y2, uvs[1].X, uvs[1].Y,
				x2, y2, uvs[2].X, uvs[2].Y,
				x1, y1, uvs[0].X, uvs[0].Y,
				x2, y2, uvs[2].X, uvs[2].Y,
				x2, y1, uvs[3].X, uvs[3].Y
			};
		}

		/// <summary>
		/// The texture rectangle's top left goes to the rectangle's top left.
		/// </summary>
		public static float[] VerticesForRect(RectangleF rect, SizeF screen, RectangleF uvRect)
		{
			return VerticesForRect(rect, screen, new PointF[] {
				new PointF(uvRect.Left, uvRect.Top),
				new PointF(uvRect.Left, uvRect.Bottom),
				new PointF(uvRect.Right, uvRect.Bottom),
				new PointF(uvRect.Right, uvRect.Top)
			});
		}
	}
}
