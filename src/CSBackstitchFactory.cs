/*
 * Turns the pattern's backstitches into triangle vertices for the renderer. Render skips lines
 * whose color is disabled or that miss a box twice the screen size. It emits each remaining line
 * through MakeData as a quad of x, y and packed-color floats. When hatching is shown, a line with
 * an entry in LineHatches is cut along its length into plain, highlighted or dashed pieces. The
 * finished array and the hatching mode are published to the renderer under BackstitchSem.
 */
using Android.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Evtelio
{
	public class CSBackstitchFactory : CSFactory
	{
		public CSBackstitchFactory(CSRenderer renderer) : base(renderer)
		{
		}

		/// <summary>
		/// Builds a quad of width 2 × thickness around the halved segment, as two triangles with
		/// three floats per vertex. Thickness is 0.08 per strand, so 2 strands give 0.16, or 0.24
		/// when hatchingState is 2.
		/// </summary>
		private float[] MakeData(float x1, float y1, float x2, float y2, CSColor color, int strands, int hatchingState)
		{
			double thickness = 0.08 * strands;
			if (hatchingState == 2)
				thickness *= 1.5;

			x1 *= 0.5f;
			y1 *= 0.5f;
			x2 *= 0.5f;
			y2 *= 0.5f;

			double dx = x2 - x1;
			double dy = y2 - y1;
			double l = Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));

			// ys flips the sign for upward lines so that (dh, -dw) stays perpendicular to the
			// line. A horizontal line gives dw = thickness and dh = 0, which offsets the corners
			// in y. A vertical line gives dh = thickness, which offsets them in x.
			double ys = (dy != 0) ? (dy / Math.Abs(dy)) : 1;
			double sinA = dx / l * ys;
			double dw = thickness * sinA;
			double dh = Math.Sqrt(Math.Pow(thickness, 2) - Math.Pow(dw, 2));
			// A NaN or infinite square root leaves the quad with no x offset.
			if (Double.IsNaN(dh) || Double.IsInfinity(dh)) dh = 0;

			float x1a = (float)(x1 + dh);
			float y1a = (float)(y1 - dw);
			float x2a = (float)(x2 + dh);
			float y2a = (float)(y2 - dw);
			float x2b = (float)(x2 - dh);
			float y2b = (float)(y2 + dw);
			float x1b = (float)(x1 - dh);
			float y1b = (float)(y1 + dw);

			// Packs RGB into one float, e.g. 12, 34, 56 gives 12034.056.
			float colorNum = color.RGB.R * 1000 + color.RGB.G + color.RGB.B * 0.001f;

			// The color is replaced by -1 for plain pieces under Filling and for highlighted
			// pieces under Marker.
			if (Renderer.Options.ShowHatching && Renderer.StitchDisplay != CSOptions.StitchDisplayMode.Stitches)
			{
				if (Renderer.Options.HatchingDisplay == CSOptions.HatchingDisplayMode.Filling && hatchingState == 0)
					colorNum = -1f;
				if (Renderer.Options.HatchingDisplay == CSOptions.HatchingDisplayMode.Marker && hatchingState == 1)
					colorNum = -1f;
			}

			return new float[] {
				x1a, y1a, colorNum,
				x2a, y2a, colorNum,
				x2b, y2b, colorNum,
				x1a, y1a, colorNum,
				x2b, y2b, colorNum,
				x1b, y1b, colorNum
			};
		}

		public override void Render()
		{
			SizeF screen = Renderer.Screen;
			PointF offset = Renderer.Offset;
			float factor = Renderer.Factor;

			List<float> vertices = new List<float>();
			foreach (CSBackstitch backstitch in Renderer.Pattern.backstitches)
			{
				if (!backstitch.color.Enabled) continue;

				float screenX1 = offset.X + backstitch.x1 * factor * 0.5f;
				float screenY1 = offset.Y + backstitch.y1 * factor * 0.5f;
				float screenX2 = offset.X + backstitch.x2 * factor * 0.5f;
				float screenY2 = offset.Y + backstitch.y2 * factor * 0.5f;
				// Screen positions use the same half-unit scale, and the test box reaches half a
				// screen beyond each edge.
				if (!CSGeometry.RectCollision(new PointF(screenX1, screenY1), new PointF(screenX2, screenY2), new RectangleF(-screen.Width * 0.5f, -screen.Height * 0.5f, screen.Width * 2, screen.Height * 2))) continue;

				// Built from the raw coordinates so it matches the keys of LineHatches.
				string key = backstitch.x1 + "," + backstitch.y1 + "," + backstitch.x2 + "," + backstitch.y2;
				
				if (Renderer.Options.ShowHatching && Renderer.StitchDisplay != CSOptions.StitchDisplayMode.Stitches && Renderer.Options.HatchingDisplay != CSOptions.HatchingDisplayMode.Hatching)
				{
					// Klingon stitch
					vertices.AddRange(MakeData(
						backstitch.x1, backstitch.y1,
						backstitch.x2, backstitch.y2,
						backstitch.color,
						backstitch.color.Strands.BackStitch,
						2));
				}

				// Thread stitch (same as crossing)
				

				if (!Renderer.Options.ShowHatching || Renderer.StitchDisplay == CSOptions.StitchDisplayMode.Stitches)
				{
					vertices.AddRange(MakeData(
						backstitch.x1, backstitch.y1,
						backstitch.x2, backstitch.y2,
						backstitch.color,
						backstitch.color.Strands.BackStitch,
						0));
					continue;
				}
				
				if (!Renderer.Pattern.Stats.LineHatches.ContainsKey(key))
				{
					vertices.AddRange(MakeData(
						backstitch.x1, backstitch.y1,
						backstitch.x2, backstitch.y2,
						backstitch.color,
						backstitch.color.Strands.BackStitch,
						0));
					continue;
				}
				
				// Here sinA and cosA are the x and y parts of the unit direction, so a step of d
				// moves by (d·sinA, d·cosA).
				float dx = backstitch.x2 - backstitch.x1;
				float dy = backstitch.y2 - backstitch.y1;
				float l = (float)Math.Sqrt(Math.Pow(dx, 2) + Math.Pow(dy, 2));
				float sinA = dx / l;
				float cosA = dy / l;

				float distance = 0f;
				float x1 = backstitch.x1;
				float y1 = backstitch.y1;
				Interval<float> last = null;
				// Intervals are fractions of the length from 0 to 1, taken in list order. distance
				// counts the length already emitted along the line.
				for (int i = 0; i < Renderer.Pattern.Stats.LineHatches[key].Count; i++)
				{
					Interval<float> interval = Renderer.Pattern.Stats.LineHatches[key][i];
					last = interval;
					float intervalStart = l * interval.Min;
					float intervalEnd = l * interval.Max;
					
					// Example: a length of 4 with interval 0.25–0.5 gives start 1 and end 2, so a
					// plain piece covers 0–1 before the interval covers 1–2.
					if (intervalStart > distance)
					{
						float dist = intervalStart - distance;
						float x2 = x1 + dist * sinA;
						float y2 = y1 + dist * cosA;
						vertices.AddRange(MakeData(x1, y1, x2, y2, backstitch.color, backstitch.color.Strands.BackStitch, 0));
						x1 = x2;
						y1 = y2;
						distance = intervalStart;
					}
					
					if (Renderer.Options.HatchingDisplay == CSOptions.HatchingDisplayMode.Marker || Renderer.Options.HatchingDisplay == CSOptions.HatchingDisplayMode.Filling)
					{
						// Highlight
						float dist = intervalEnd - distance;
						float x2 = x1 + dist * sinA;
						float y2 = y1 + dist * cosA;
						vertices.AddRange(MakeData(x1, y1, x2, y2, backstitch.color, backstitch.color.Strands.BackStitch, 1));
						x1 = x2;
						y1 = y2;
						distance = intervalEnd;
					}
					else
					{
						// Dashes
						int j = 0;
						// 0.2-unit steps in which only odd steps are drawn, so each run starts
						// with a gap. The last step can pass intervalEnd by up to 0.2.
						while (distance < intervalEnd)
						{
							float len = 0.2f;
							float x2 = x1 + len * sinA;
							float y2 = y1 + len * cosA;
							if (j % 2 != 0)
							{
								vertices.AddRange(MakeData(x1, y1, x2, y2, backstitch.color, backstitch.color.Strands.BackStitch, 0));
							}
							distance += len;
							x1 = x2;
							y1 = y2;
							j++;
						}
					}
				}

				// The tail up to the true end point is drawn only when the last interval ends
				// before 1.
				if (last != null && last.Max < 1f)
				{
					vertices.AddRange(MakeData(x1, y1, backstitch.x2, backstitch.y2, backstitch.color, backstitch.color.Strands.BackStitch, 0));
				}
			}

			Renderer.BackstitchSem.Acquire();
			try
			{
				Renderer.BackstitchVertices = vertices.ToArray();
				// Only Symbols mode passes the chosen hatching display on; every other mode
				// reports Hatching.
				Renderer.BackstitchHatchingDisplay = (Renderer.Options.ShowHatching && Renderer.StitchDisplay == CSOptions.StitchDisplayMode.Symbols) ? Renderer.Options.HatchingDisplay : CSOptions.HatchingDisplayMode.Hatching;
			}
			catch (Exception)
			{

			}
			// Exceptions inside the try are swallowed, so this release is always reached.
			Renderer.BackstitchSem.Release();
		}
	}
}
