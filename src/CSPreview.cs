/*
 * Renders a scaled bitmap preview of a stitch pattern into BMP. Generate first builds a texture
 * atlas with one row per pattern colour and twelve columns of stitch and node icons, drawn from
 * unit-square paths filled with floss textures and tinted with the colour. It then fills the board
 * with the canvas colour and copies atlas cells onto it for each stitch. Backstitches are drawn
 * next as lines, and node cells are copied last, so later layers sit on top.
 */
using System;
using Android.Graphics;
using Android.Content;
using System.IO;
using PointF = System.Drawing.PointF;
using Path = Android.Graphics.Path;

namespace Evtelio
{

	public class CSPreview
	{
		public readonly CSPattern Pattern;
		public readonly Context Context;
		
		public Bitmap BMP;

		public CSPreview(CSPattern pattern, Context context)
		{
			Pattern = pattern;
			Context = context;
		}

		public void Generate(int maxWidth, int maxHeight, bool finished=false) {
			float s1 = (float)maxWidth / Pattern.Width;
			float s2 = (float)maxHeight / Pattern.Height;
			// size is the pixel edge of one pattern cell, the smaller fit ratio so the whole
			// pattern fits: a 100×50 pattern in 400×400 gives s1 4, s2 8, size 4, a 400×200
			// bitmap, and atlas cells b of 5, since b is never below 5 px.
			float size = (s1 < s2) ? s1 : s2;
			int w = (int)Math.Ceiling((double)Pattern.Width * size);
			int h = (int)Math.Ceiling((double)Pattern.Height * size);
			int b = (size < 5) ? 5 : (int)Math.Ceiling(size);
				
			// Pre-generate paths
			PointF cp;
			// Paths are built in a unit square and scaled per icon. pathFullLeft is a band from
			// top-left to bottom-right and pathFullRight from bottom-left to top-right, with sides
			// at 0.3 from the diagonal. The QT paths follow the same diagonals with sides at 0.6,
			// a wider band drawn at half scale. Each curved corner takes a control point from
			// CSGeometry with a bend of +0.1 or -0.1.
			Path pathFullLeft = new Path();
			pathFullLeft.MoveTo(0, 0);
			pathFullLeft.LineTo(0.3f, 0);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.3f, 0), new PointF(1, 0.7f), 0.1f);
			pathFullLeft.QuadTo(cp.X, cp.Y, 1, 0.7f);
			pathFullLeft.LineTo(1, 1);
			pathFullLeft.LineTo(0.7f, 1);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.7f, 1), new PointF(0, 0.3f), -0.1f);
			pathFullLeft.QuadTo(cp.X, cp.Y, 0, 0.3f);
			pathFullLeft.LineTo(0, 0);
			pathFullLeft.Close();
			Path pathFullRight = new Path();
			pathFullRight.MoveTo(0, 1);
			pathFullRight.LineTo(0.3f, 1);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.3f, 1), new PointF(1, 0.3f), 0.1f);
			pathFullRight.QuadTo(cp.X, cp.Y, 1, 0.3f);
			pathFullRight.LineTo(1, 0);
			pathFullRight.LineTo(0.7f, 0);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.7f, 0), new PointF(0, 0.7f), -0.1f);
			pathFullRight.QuadTo(cp.X, cp.Y, 0, 0.7f);
			pathFullRight.LineTo(0, 1);
			pathFullRight.Close();

			Path pathQTLeft = new Path();
			pathQTLeft.MoveTo(0, 0);
			pathQTLeft.LineTo(0.6f, 0);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.6f, 0), new PointF(1, 0.4f), 0.1f);
			pathQTLeft.QuadTo(cp.X, cp.Y, 1, 0.4f);
			pathQTLeft.LineTo(1, 1);
			pathQTLeft.LineTo(0.4f, 1);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.4f, 1), new PointF(0, 0.6f), -0.1f);
			pathQTLeft.QuadTo(cp.X, cp.Y, 0, 0.6f);
			pathQTLeft.LineTo(0, 0);
			pathQTLeft.Close();
			Path pathQTRight = new Path();
			pathQTRight.MoveTo(0, 1);
			pathQTRight.LineTo(0.6f, 1);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.6f, 1), new PointF(1, 0.6f), 0.1f);
			pathQTRight.QuadTo(cp.X, cp.Y, 1, 0.6f);
			pathQTRight.LineTo(1, 0);
			pathQTRight.LineTo(0.4f, 0);
			cp = CSGeometry.GetQuadControlPoint(new PointF(0.4f, 0), new PointF(0, 0.4f), -0.1f);
			pathQTRight.QuadTo(cp.X, cp.Y, 0, 0.4f);
			pathQTRight.LineTo(0, 1);
			pathQTRight.Close();

			// Load floss textures
			Stream stream = Context.Assets.Open("textures/FlossLeft.png");
			Bitmap texFloss1 = BitmapFactory.DecodeStream(stream);
			// Both floss textures use Clamp tiling and later get a local matrix per icon that
			// stretches them to the icon's size.
			Shader shaderFloss1 = new BitmapShader(texFloss1, Shader.TileMode.Clamp, Shader.TileMode.Clamp);
			stream.Close();
			stream = Context.Assets.Open("textures/FlossRight.png");
			Bitmap texFloss2 = BitmapFactory.DecodeStream(stream);
			Shader shaderFloss2 = new BitmapShader(texFloss2, Shader.TileMode.Clamp, Shader.TileMode.Clamp);
			stream.Close();
			
			// Set up paints
			Paint paintStroke = new Paint();
			paintStroke.AntiAlias = true;
			paintStroke.SetStyle(Paint.Style.Fill);
			Paint paintFill = new Paint();
			paintFill.AntiAlias = true;
			Paint paintGlyphs = new Paint();
			paintGlyphs.AntiAlias = true;
			paintGlyphs.TextSize = size * 0.95f;
			paintGlyphs.SetTypeface(CSFont.fonts["glyphs"].typeface);
			Rect glyphBounds = new Rect();
			Paint paintMain = new Paint();
			paintMain.AntiAlias = paintMain.FilterBitmap = true;
			Rect textureClip = new Rect();
			RectF drawRect = new RectF();
			
			// Set up stitch textures
			Bitmap texture = Bitmap.CreateBitmap(b * 12, b * Pattern.Colors.Count, Bitmap.Config.Argb8888);
			Canvas textureCanvas = new Canvas(texture);
			
			for(int c = 0; c < Pattern.Colors.Count; c++) {
				CSColor color = Pattern.Colors[c];
				paintStroke.SetARGB(190, color.RGB.R, color.RGB.G, color.RGB.B);
				
				for(int i = 0; i < 12; i++) {
					// Columns 3–5 are rendered at half size and land in the top-left quarter of
					// their cell, the rest of which stays transparent. A quarter or petit stitch
					// later stretches the whole cell over a full-size rect starting at its
					// quadrant, so only that quadrant shows.
					float iSize = (i >= 3 && i <= 5) ? b*0.5f : b;
					Bitmap icon = Bitmap.CreateBitmap((int)iSize, (int)iSize, Bitmap.Config.Argb8888);
					Canvas canvas = new Canvas(icon);
					
					Matrix mx = new Matrix();
					mx.SetScale(iSize, iSize);
					Matrix mx1 = new Matrix();
					mx1.SetScale(iSize / texFloss1.Width, iSize / texFloss1.Height);
					Matrix mx2 = new Matrix();
					mx2.SetScale(iSize / texFloss2.Width, iSize / texFloss2.Height);
					shaderFloss1.SetLocalMatrix(mx1);
					shaderFloss2.SetLocalMatrix(mx2);
					
					// Columns: 0 both full diagonals, 1 left diagonal, 2 right diagonal, 3 wide
					// left band, 4 wide right band, 5 both wide bands, and 6–9 one full diagonal
					// plus a half-scale wide band in one quadrant (6 top-left, 7 top-right, 8
					// bottom-right, 9 bottom-left).
					if(i == 3 || i == 5 || i == 6 || i == 8) {
						Path path = new Path(pathQTLeft);
						if(i == 6 || i == 8) {
							Matrix mx3 = new Matrix();
							mx3.SetScale(iSize * 0.5f, iSize * 0.5f);
							path.Transform(mx3);
							if(i == 8)
								path.Offset(iSize*0.5f, iSize*0.5f);
						} else
							path.Transform(mx);
						paintFill.SetStyle(Paint.Style.Fill);
						paintFill.SetShader(shaderFloss1);
						canvas.DrawPath(path, paintFill);
						// Each shape is filled with the texture first and then washed with the
						// colour, so the texture shows through the tint.
						canvas.DrawPath(path, paintStroke);
					}
	
					if(i == 4 || i == 5 || i == 7 || i == 9) {
						Path path = new Path(pathQTRight);
						if(i == 7 || i == 9) {
							Matrix mx3 = new Matrix();
							mx3.SetScale(iSize * 0.5f, iSize * 0.5f);
							path.Transform(mx3);
							if(i == 7)
								path.Offset(iSize*0.5f, 0);
							if(i == 9)
								path.Offset(0, iSize*0.5f);
						} else
							path.Transform(mx);
						paintFill.SetStyle(Paint.Style.Fill);
						paintFill.SetShader(shaderFloss2);
						canvas.DrawPath(path, paintFill);
						canvas.DrawPath(path, paintStroke);
					}
					
					if(i == 0 || i == 1 || i == 7 || i == 9) {
						Path path = new Path(pathFullLeft);
						path.Transform(mx);
						paintFill.SetStyle(Paint.Style.Fill);
						paintFill.SetShader(shaderFloss1);
						canvas.DrawPath(path, paintFill);
						canvas.DrawPath(path, paintStroke);
					}
					
					if(i == 0 || i == 2 || i == 6 || i == 8) {
						Path path = new Path(pathFullRight);
						path.Transform(mx);
						paintFill.SetStyle(Paint.Style.Fill);
						paintFill.SetShader(shaderFloss2);
						canvas.DrawPath(path, paintFill);
						canvas.DrawPath(path, paintStroke);
					}
					
					// Column 10 draws its glyph twice, textured and then tinted, centred in the
					// cell.
					if(i == 10) {
						CSFont glyphsFont = CSFont.fonts["glyphs"];
						string glyph = "\uE60F";
						paintGlyphs.TextSize = b*0.9f;
						paintGlyphs.SetTypeface(glyphsFont.typeface);
						paintGlyphs.GetTextBounds(glyph, 0, 1, glyphBounds);
						float x = iSize/2 - glyphBounds.Width() / 2;
						float y = iSize/2 - glyphBounds.Height() / 2;
						paintGlyphs.SetShader(shaderFloss1);
						canvas.DrawText(glyph, x - glyphBounds.Left, y - glyphBounds.Top, paintGlyphs);
						paintGlyphs.SetShader(null);
						paintGlyphs.SetARGB(190, color.RGB.R, color.RGB.G, color.RGB.B);
						canvas.DrawText(glyph, x - glyphBounds.Left, y - glyphBounds.Top, paintGlyphs);
					}
					
					// Column 11 draws a disc with the HSV value raised by 10%, and the glyph on
					// top with the value lowered by 10%.
					if(i == 11) {
						Paint circlePaint = new Paint();
						float[] hsv = new float[3];
						Color.ColorToHSV(Color.Argb(255, color.RGB.R, color.RGB.G, color.RGB.B), hsv);
						hsv[2] *= 1.1f;
						circlePaint.Color = Color.HSVToColor(255, hsv);
						circlePaint.SetStyle(Paint.Style.Fill);
						canvas.DrawCircle(iSize*0.5f, iSize*0.5f, iSize*0.4f, circlePaint);
						
						CSFont glyphsFont = CSFont.fonts["glyphs"];
						string glyph = "\uE610";
						paintGlyphs.TextSize = b*0.95f;
						paintGlyphs.SetTypeface(glyphsFont.typeface);
						paintGlyphs.GetTextBounds(glyph, 0, 1, glyphBounds);
						float x = iSize/2 - glyphBounds.Width() / 2;
						float y = iSize/2 - glyphBounds.Height() / 2;
						Color.ColorToHSV(Color.Argb(255, color.RGB.R, color.RGB.G, color.RGB.B), hsv);
						hsv[2] *= 0.9f;
						paintGlyphs.Color = Color.HSVToColor(255, hsv);
						canvas.DrawText(glyph, x - glyphBounds.Left, y - glyphBounds.Top, paintGlyphs);
					}
					
					int cellLeft = b * i;
					int cellTop = b * c;
					
					textureClip.Left = cellLeft;
					textureClip.Top  = cellTop;
					textureClip.Right = cellLeft + (int)iSize;
					textureClip.Bottom = cellTop + (int)iSize;
					
					textureCanvas.DrawBitmap(icon, null, textureClip, null);
					icon.Dispose();
				}
			}
			
			// Draw preview image
			BMP = Bitmap.CreateBitmap(w, h, Bitmap.Config.Argb8888);
			Canvas canvasBoard = new Canvas(BMP);
			canvasBoard.DrawColor(Color.Argb(255, Pattern.canvas.DefaultRGB.R, Pattern.canvas.DefaultRGB.G, Pattern.canvas.DefaultRGB.B));
			
			foreach(CSStitch stitch in Pattern.stitches) {
				// Offsets run column by column: with Height 50, offset 123 gives column 2, row 23.
				int cx = (int)(stitch.Offset / Pattern.Height);
				int cy = (int)stitch.Offset % Pattern.Height;
				float rx = cx * size;
				float ry = cy * size;
				
				int iType = 0;
				if(stitch.Type == CSStitch.StitchType.Full) {
					drawRect.Left = rx;
					drawRect.Top = ry;
				} else if(stitch.Type == CSStitch.StitchType.HalfTop) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 1;
				} else if(stitch.Type == CSStitch.StitchType.HalfBottom) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 2;
				} else if(stitch.Type == CSStitch.StitchType.QuarterTL) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 3;
				} else if(stitch.Type == CSStitch.StitchType.QuarterTR) {
					drawRect.Left = rx + size*0.5f;
					drawRect.Top = ry;
					iType = 4;
				} else if(stitch.Type == CSStitch.StitchType.QuarterBR) {
					drawRect.Left = rx + size*0.5f;
					drawRect.Top = ry + size*0.5f;
					iType = 3;
				} else if(stitch.Type == CSStitch.StitchType.QuarterBL) {
					drawRect.Left = rx;
					drawRect.Top = ry + size*0.5f;
					iType = 4;
				} else if(stitch.Type == CSStitch.StitchType.PetitTL) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 5;
				} else if(stitch.Type == CSStitch.StitchType.PetitTR) {
					drawRect.Left = rx + size*0.5f;
					drawRect.Top = ry;
					iType = 5;
				} else if(stitch.Type == CSStitch.StitchType.PetitBR) {
					drawRect.Left = rx + size*0.5f;
					drawRect.Top = ry + size*0.5f;
					iType = 5;
				} else if(stitch.Type == CSStitch.StitchType.PetitBL) {
					drawRect.Left = rx;
					drawRect.Top = ry + size*0.5f;
					iType = 5;
				} else if(stitch.Type == CSStitch.StitchType.ThreeQuarterTL) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 6;
				} else if(stitch.Type == CSStitch.StitchType.ThreeQuarterTR) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 7;
				} else if(stitch.Type == CSStitch.StitchType.ThreeQuarterBR) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 8;
				} else if(stitch.Type == CSStitch.StitchType.ThreeQuarterBL) {
					drawRect.Left = rx;
					drawRect.Top = ry;
					iType = 9;
				}
				// Every destination is size×size, even for quarter and petit stitches; the
				// transparent part of the half-size cell limits what shows.
				drawRect.Right = drawRect.Left + size;
				drawRect.Bottom = drawRect.Top + size;
				
				// The atlas row comes from stitch.Color.Index, so that index has to equal the
				// colour's position in Pattern.Colors.
				textureClip.Top = b * stitch.Color.Index;
				textureClip.Left = b * iType;
				textureClip.Bottom = textureClip.Top + b;
				textureClip.Right = textureClip.Left + b;
				
				canvasBoard.DrawBitmap(texture, textureClip, drawRect, paintMain);
			}
				
			// Draw backstitches
			Paint paintBackstitch = new Paint();
			paintBackstitch.SetStyle(Paint.Style.Stroke);
			paintBackstitch.AntiAlias = true;
			foreach(CSBackstitch backstitch in Pattern.backstitches) {
				// Backstitch endpoints are in half-cell units: an x1 of 3 at size 4 is 6 px. The
				// stroke width is a tenth of a cell per strand.
				float x1 = backstitch.x1 * size * 0.5f;
				float y1 = backstitch.y1 * size * 0.5f;
				float x2 = backstitch.x2 * size * 0.5f;
				float y2 = backstitch.y2 * size * 0.5f;
				float sw = size * 0.1f * backstitch.color.Strands.BackStitch;

				paintBackstitch.StrokeWidth = sw;
				paintBackstitch.SetARGB(255, backstitch.color.RGB.R, backstitch.color.RGB.G, backstitch.color.RGB.B);
				
				canvasBoard.DrawLine(x1, y1, x2, y2, paintBackstitch);
			}
			paintBackstitch.Dispose();
			
			// Draw nodes
			foreach(CSNode node in Pattern.nodes) {
				// Node coordinates are also in half-cell units, and the size×size rect is centred
				// on that point.
				float x = node.X * size * 0.5f - size*0.5f;
				float y = node.Y * size * 0.5f - size*0.5f;
				drawRect.Left = x;
				drawRect.Top = y;
				drawRect.Right = drawRect.Left + size;
				drawRect.Bottom = drawRect.Top + size;
				// French knots use column 10, and every other node type uses column 11.
				int iType = (node.Type == CSNode.NodeType.FrenchKnot) ? 10 : 11;
				textureClip.Top = b * node.Color.Index;
				textureClip.Left = b * iType;
				textureClip.Bottom = textureClip.Top + b;
				textureClip.Right = textureClip.Left + b;
				canvasBoard.DrawBitmap(texture, textureClip, drawRect, paintMain);
			}
			
			// Clean up
			shaderFloss1.Dispose();
			shaderFloss2.Dispose();
			texFloss1.Dispose();
			texFloss2.Dispose();
			texture.Dispose();
			paintMain.Dispose();
			drawRect.Dispose();
			textureClip.Dispose();
		}
	}

}
