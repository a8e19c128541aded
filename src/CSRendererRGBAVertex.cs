using System.Drawing;

namespace Evtelio
{
	/// <summary>
	/// Vertices for the generic RGBA program: 6 floats per vertex (x, y, r, g, b, a).
	/// </summary>
	public static class CSRendererRGBAVertex
	{
		/// <summary>
		/// Two triangles (top left, bottom left, bottom right, top left, bottom right, top right)
		/// for a rectangle in screen pixels with the origin top left. The program has no
		/// uniforms, so positions are returned in clip space.
		/// </summary>
		public static float[] VerticesForRect(RectangleF rect, SizeF screen, float r, float g, float b, float a)
		{
			float x1 = rect.Left / screen.Width * 2f - 1f;
			float y1 = 1f - rect.Top / screen.Height * 2f;
			float x2 = rect.Right / screen.Width * 2f - 1f;
			float y2 = 1f - rect.Bottom / screen.Height * 2f;

			return new float[] {
				x1, y1, r, g, b, a,
				x1, y2, r, g, b, a,
				x2, y2, r, g, b, a,
				x1, y1, r, g, b, a,
				x2, y2, r, g, b, a,
				x2, y1, r, g, b, a
			};
		}
	}
}
