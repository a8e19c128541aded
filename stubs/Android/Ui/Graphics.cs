// Part of the Android stand-in (stubs/Android): android.graphics (Color, geometry, Paint, recording Canvas, Bitmap, shaders, typefaces).
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content.Res;

namespace Android.Graphics
{
	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }
	public enum Format { Rgba8888 = 1 }

	public struct Color
	{
		int argb;

		public Color(int argb)
		{
			this.argb = argb;
		}

		public Color(int r, int g, int b) : this(r, g, b, 255)
		{
		}

		public Color(int r, int g, int b, int a)
		{
			argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255);
		}

		public byte A { get { return (byte)(argb >> 24); } set { argb = (argb & 0x00FFFFFF) | value << 24; } }
		public byte R { get { return (byte)(argb >> 16); } set { argb = (int)(argb & 0xFF00FFFF) | value << 16; } }
		public byte G { get { return (byte)(argb >> 8); } set { argb = (int)(argb & 0xFFFF00FF) | value << 8; } }
		public byte B { get { return (byte)argb; } set { argb = (int)(argb & 0xFFFFFF00) | value; } }

		public static Color Black { get { return new Color(unchecked((int)0xFF000000)); } }
		public static Color DarkGray { get { return new Color(unchecked((int)0xFFA9A9A9)); } }
		public static Color Gray { get { return new Color(unchecked((int)0xFF808080)); } }
		public static Color LightGray { get { return new Color(unchecked((int)0xFFD3D3D3)); } }
		public static Color White { get { return new Color(-1); } }
		public static Color Red { get { return new Color(unchecked((int)0xFFFF0000)); } }
		public static Color Transparent { get { return new Color(0x00FFFFFF); } }

		public int ToArgb() { return argb; }
		public static implicit operator int(Color c) { return c.argb; }
		public static bool operator ==(Color a, Color b) { return a.argb == b.argb; }
		public static bool operator !=(Color a, Color b) { return a.argb != b.argb; }
		public override bool Equals(object obj) { return obj is Color && ((Color)obj).argb == argb; }
		public override int GetHashCode() { return argb; }
		public override string ToString() { return string.Format("Color [A={0}, R={1}, G={2}, B={3}]", A, R, G, B); }

		public static Color Argb(int alpha, int red, int green, int blue) { return new Color(red, green, blue, alpha); }
		public static Color Rgb(int red, int green, int blue) { return new Color(red, green, blue); }
		public static int GetAlphaComponent(int color) { return (color >> 24) & 255; }
		public static int GetRedComponent(int color) { return (color >> 16) & 255; }
		public static int GetGreenComponent(int color) { return (color >> 8) & 255; }
		public static int GetBlueComponent(int color) { return color & 255; }

		static readonly Dictionary<string, uint> names = new Dictionary<string, uint>
		{
			{ "black", 0xFF000000 }, { "darkgray", 0xFF444444 }, { "gray", 0xFF888888 }, { "lightgray", 0xFFCCCCCC },
			{ "white", 0xFFFFFFFF }, { "red", 0xFFFF0000 }, { "green", 0xFF00FF00 }, { "blue", 0xFF0000FF },
			{ "yellow", 0xFFFFFF00 }, { "cyan", 0xFF00FFFF }, { "magenta", 0xFFFF00FF }, { "aqua", 0xFF00FFFF },
			{ "fuchsia", 0xFFFF00FF }, { "darkgrey", 0xFF444444 }, { "grey", 0xFF888888 }, { "lightgrey", 0xFFCCCCCC },
			{ "lime", 0xFF00FF00 }, { "maroon", 0xFF800000 }, { "navy", 0xFF000080 }, { "olive", 0xFF808000 },
			{ "purple", 0xFF800080 }, { "silver", 0xFFC0C0C0 }, { "teal", 0xFF008080 },
		};

		/// <summary>"#RRGGBB", "#AARRGGBB" or one of Android's colour names.</summary>
		public static Color ParseColor(string colorString)
		{
			// Unlike Android, the string is trimmed first and null counts as empty, so null ends
			// in the same "Unknown color" error instead of a null-pointer error.
			string s = colorString == null ? "" : colorString.Trim();
			uint value;
			if (s.StartsWith("#") && (s.Length == 7 || s.Length == 9)
				&& uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out value))
				return new Color((int)(s.Length == 7 ? value | 0xFF000000 : value));
			if (names.TryGetValue(s.ToLowerInvariant(), out value)) return new Color((int)value);
			throw new ArgumentException("Unknown color");
		}

		public static void ColorToHSV(Color color, float[] hsv)
		{
			RGBToHSV(color.R, color.G, color.B, hsv);
		}

		public static void RGBToHSV(int red, int green, int blue, float[] hsv)
		{
			int max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue));
			float delta = max - min, h = 0;
			if (delta > 0)
			{
				if (red == max) h = (green - blue) / delta;
				else if (green == max) h = 2 + (blue - red) / delta;
				else h = 4 + (red - green) / delta;
				h *= 60;
				if (h < 0) h += 360;
			}
			hsv[0] = h;
			hsv[1] = max == 0 ? 0 : delta / max;
			hsv[2] = max / 255f;
		}

		public static Color HSVToColor(float[] hsv)
		{
			return HSVToColor(255, hsv);
		}

		public static Color HSVToColor(int alpha, float[] hsv)
		{
			float s = Math.Max(0, Math.Min(1, hsv[1])), v = Math.Max(0, Math.Min(1, hsv[2]));
			int v8 = (int)Math.Round(v * 255);
			if (s <= 0) return Argb(alpha, v8, v8, v8);
			float hx = hsv[0] < 0 || hsv[0] >= 360 ? 0 : hsv[0] / 60;
			int w = (int)Math.Floor(hx);
			float f = hx - w;
			int p = (int)Math.Round((1 - s) * v * 255);
			int q = (int)Math.Round((1 - s * f) * v * 255);
			int t = (int)Math.Round((1 - s * (1 - f)) * v * 255);
			switch (w)
			{
				case 0: return Argb(alpha, v8, t, p);
				case 1: return Argb(alpha, q, v8, p);
				case 2: return Argb(alpha, p, v8, t);
				case 3: return Argb(alpha, p, q, v8);
				case 4: return Argb(alpha, t, p, v8);
				default: return Argb(alpha, v8, p, q);
			}
		}
	}

	public class Point : Java.Lang.Object
	{
		public int X;
		public int Y;

		public Point()
		{
		}

		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}
	}

	public class PointF : Java.Lang.Object
	{
		public float X;
		public float Y;

		public PointF()
		{
		}

		public PointF(float x, float y)
		{
			X = x;
			Y = y;
		}
	}

	public sealed class Rect : Java.Lang.Object
	{
		public int Left, Top, Right, Bottom;

		public Rect()
		{
		}

		public Rect(int left, int top, int right, int bottom)
		{
			Set(left, top, right, bottom);
		}

		public int Width() { return Right - Left; }
		public int Height() { return Bottom - Top; }

		public void Set(int left, int top, int right, int bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public override string ToString() { return "Rect(" + Left + ", " + Top + " - " + Right + ", " + Bottom + ")"; }
	}

	public class RectF : Java.Lang.Object
	{
		public float Left, Top, Right, Bottom;

		public RectF()
		{
		}

		public RectF(float left, float top, float right, float bottom)
		{
			Set(left, top, right, bottom);
		}

		public float Width() { return Right - Left; }
		public float Height() { return Bottom - Top; }

		public void Set(float left, float top, float right, float bottom)
		{
			Left = left;
			Top = top;
			Right = right;
			Bottom = bottom;
		}

		public override string ToString() { return "RectF(" + Left + ", " + Top + ", " + Right + ", " + Bottom + ")"; }
	}

	public class Matrix : Java.Lang.Object
	{
		/// <summary>Row-major 3x3 values, as Android's getValues gives them.</summary>
		internal readonly float[] Values = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

		public Matrix()
		{
		}

		public Matrix(Matrix src)
		{
			if (src != null) Array.Copy(src.Values, Values, 9);
		}

		public virtual void Reset()
		{
			Array.Copy(new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 }, Values, 9);
		}

		public virtual void SetScale(float sx, float sy)
		{
			Reset();
			Values[0] = sx;
			Values[4] = sy;
		}

		public void GetValues(float[] values)
		{
			Array.Copy(Values, values, 9);
		}

		internal void Map(ref float x, ref float y)
		{
			float[] m = Values;
			float nx = m[0] * x + m[1] * y + m[2], ny = m[3] * x + m[4] * y + m[5], w = m[6] * x + m[7] * y + m[8];
			x = w == 0 ? nx : nx / w;
			y = w == 0 ? ny : ny / w;
		}
	}

	public class Path : Java.Lang.Object
	{
		internal const int Move = 0, Line = 1, Quad = 2, CloseOp = 3;
		/// <summary>Each entry: the operation code, then its x,y pairs.</summary>
		internal readonly List<float[]> Ops = new List<float[]>();

		public Path()
		{
		}

		public Path(Path src)
		{
			if (src != null) foreach (float[] op in src.Ops) Ops.Add((float[])op.Clone());
		}

		public virtual void MoveTo(float x, float y) { Ops.Add(new float[] { Move, x, y }); }
		public virtual void LineTo(float x, float y) { Ops.Add(new float[] { Line, x, y }); }
		public virtual void QuadTo(float x1, float y1, float x2, float y2) { Ops.Add(new float[] { Quad, x1, y1, x2, y2 }); }
		public virtual void Close() { Ops.Add(new float[] { CloseOp }); }
		public virtual void Reset() { Ops.Clear(); }

		public virtual void Offset(float dx, float dy)
		{
			foreach (float[] op in Ops)
				for (int i = 1; i < op.Length; i += 2)
				{
					op[i] += dx;
					op[i + 1] += dy;
				}
		}

		public virtual void Transform(Matrix matrix)
		{
			foreach (float[] op in Ops)
				for (int i = 1; i < op.Length; i += 2) matrix.Map(ref op[i], ref op[i + 1]);
		}

		public void ComputeBounds(RectF bounds, bool exact)
		{
			bool any = false;
			foreach (float[] op in Ops)
				for (int i = 1; i < op.Length; i += 2)
				{
					if (!any) bounds.Set(op[i], op[i + 1], op[i], op[i + 1]);
					any = true;
					bounds.Left = Math.Min(bounds.Left, op[i]);
					bounds.Top = Math.Min(bounds.Top, op[i + 1]);
					bounds.Right = Math.Max(bounds.Right, op[i]);
					bounds.Bottom = Math.Max(bounds.Bottom, op[i + 1]);
				}
			if (!any) bounds.Set(0, 0, 0, 0);
		}
	}

	public class Shader : Java.Lang.Object
	{
		public sealed class TileMode : Java.Lang.Object
		{
			readonly string name;
			TileMode(string name) { this.name = name; }
			public static TileMode Clamp { get; } = new TileMode("CLAMP");
			public static TileMode Repeat { get; } = new TileMode("REPEAT");
			public static TileMode Mirror { get; } = new TileMode("MIRROR");
			public override string ToString() { return name; }
		}

		internal Matrix LocalMatrix;

		public void SetLocalMatrix(Matrix localM)
		{
			LocalMatrix = localM == null ? null : new Matrix(localM);
		}
	}

	public class BitmapShader : Shader
	{
		internal readonly Bitmap Bitmap;
		internal readonly TileMode TileX, TileY;

		public BitmapShader(Bitmap bitmap, Shader.TileMode tileX, Shader.TileMode tileY)
		{
			Bitmap = bitmap;
			TileX = tileX;
			TileY = tileY;
		}
	}

	public class Typeface : Java.Lang.Object
	{
		/// <summary>The asset the face was made from (null for the default face).</summary>
		internal readonly string AssetPath;

		Typeface(string assetPath)
		{
			AssetPath = assetPath;
		}

		public static Typeface Default { get; } = new Typeface(null);

		/// <summary>The asset must exist (AssetManager.Open throws otherwise).</summary>
		public static Typeface CreateFromAsset(AssetManager mgr, string path)
		{
			// The font is never parsed: the face only remembers its path, and MeasureText and
			// GetTextBounds do not use it.
			using (Stream stream = mgr.Open(path)) { }
			return new Typeface(path);
		}
	}

	public class Paint : Java.Lang.Object
	{
		public sealed class Style : Java.Lang.Object
		{
			readonly string name;
			Style(string name) { this.name = name; }
			public static Style Fill { get; } = new Style("FILL");
			public static Style Stroke { get; } = new Style("STROKE");
			public static Style FillAndStroke { get; } = new Style("FILL_AND_STROKE");
			public override string ToString() { return name; }
		}

		internal Style PaintStyle = Style.Fill;
		internal Typeface Face;
		internal Shader PaintShader;

		public Paint()
		{
		}

		public Color Color { get; set; } = Color.Black;
		public bool AntiAlias { get; set; }
		public bool Dither { get; set; }
		public bool FilterBitmap { get; set; }
		public float StrokeWidth { get; set; }
		public float TextSize { get; set; } = 12f;

		public int Alpha
		{
			get { return Color.A; }
			set
			{
				Color c = Color;
				c.A = (byte)value;
				Color = c;
			}
		}

		public void SetARGB(int a, int r, int g, int b) { Color = Color.Argb(a, r, g, b); }
		public void SetStyle(Style style) { PaintStyle = style; }

		public Shader SetShader(Shader shader)
		{
			PaintShader = shader;
			return shader;
		}

		public Typeface SetTypeface(Typeface typeface)
		{
			Face = typeface;
			return typeface;
		}

		/// <summary>A plausible advance: each character's share of the text size by its rough shape.</summary>
		public float MeasureText(string text)
		{
			// Android throws IllegalArgumentException for null text; this stub returns 0.
			return text == null ? 0 : Measure(text, 0, text.Length);
		}

		/// <summary>
		/// Ignores the typeface: widths come from fixed shares of TextSize, so "Ab" at size 12
		/// gives (0.62 + 0.52) × 12 = 13.68, where Android measures the real glyphs.
		/// </summary>
		float Measure(string text, int start, int end)
		{
			float em = 0;
			for (int i = start; i < end; i++)
			{
				char c = text[i];
				if (" il.,:;'|!Ij".IndexOf(c) >= 0) em += 0.28f;
				else if ("mwMW".IndexOf(c) >= 0) em += 0.85f;
				else if (char.IsUpper(c) || char.IsDigit(c)) em += 0.62f;
				else if (c < 128) em += 0.52f;
				else em += 0.9f;
			}
			return em * TextSize;
		}

		/// <summary>Bounds relative to the baseline at x = 0: cap height above, descenders below.</summary>
		public void GetTextBounds(string text, int start, int end, Rect bounds)
		{
			// Null text, or end before start, yields an empty rect here, where Android throws. Top
			// and bottom are fixed fractions of TextSize: size 20 gives top -15 and, with a
			// descender, bottom 5. Left is always 0.
			if (text == null || end <= start)
			{
				bounds.Set(0, 0, 0, 0);
				return;
			}
			bool descends = text.Substring(start, end - start).IndexOfAny("gjpqy,;()".ToCharArray()) >= 0;
			bounds.Set(0, -(int)Math.Ceiling(TextSize * 0.72f), Math.Max(1, (int)Math.Ceiling(Measure(text, start, end))),
				descends ? (int)Math.Ceiling(TextSize * 0.21f) : 0);
		}
	}

	public class Canvas : Java.Lang.Object
	{
		/// <summary>One recorded draw call, in the canvas's coordinates (translations applied).</summary>
		public sealed class DrawCall
		{
			public string Op;
			public float Left, Top, Right, Bottom;
			/// <summary>ARGB colour of the paint (or of the colour drawn).</summary>
			public int Color;
			public string Text;

			public override string ToString()
			{
				return Op + " (" + Left + ", " + Top + ", " + Right + ", " + Bottom + ") #" + Color.ToString("X8") + (Text != null ? " \"" + Text + "\"" : "");
			}
		}

		/// <summary>Every draw call made on this canvas, in order.</summary>
		public readonly List<DrawCall> Calls = new List<DrawCall>();
		readonly Stack<float[]> saved = new Stack<float[]>();
		readonly int width, height;
		float dx, dy;

		public Canvas()
		{
		}

		/// <summary>
		/// Only the size is taken: draw calls are recorded in Calls and never change the bitmap's
		/// pixels, unlike Android, which draws into it.
		/// </summary>
		public Canvas(Bitmap bitmap)
		{
			width = bitmap.Width;
			height = bitmap.Height;
		}

		/// <summary>The canvas the host gives a view's OnDraw: the view's size.</summary>
		internal Canvas(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public int Width { get { return width; } }
		public int Height { get { return height; } }

		void Record(string op, float left, float top, float right, float bottom, int color, string text = null)
		{
			Calls.Add(new DrawCall { Op = op, Left = left + dx, Top = top + dy, Right = right + dx, Bottom = bottom + dy, Color = color, Text = text });
		}

		/// <summary>
		/// A null paint is recorded as colour 0; Android's rectangle, circle, line, path and text
		/// calls throw on a null paint.
		/// </summary>
		static int ColorOf(Paint paint) { return paint != null ? paint.Color.ToArgb() : 0; }

		/// <summary>
		/// Only the oval is recorded; the angles and useCenter are dropped, as are the radii in
		/// DrawRoundRect and the source rect in DrawBitmap.
		/// </summary>
		public virtual void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint)
		{
			Record("DrawArc", oval.Left, oval.Top, oval.Right, oval.Bottom, ColorOf(paint));
		}

		public virtual void DrawARGB(int a, int r, int g, int b)
		{
			Record("DrawARGB", 0, 0, Width, Height, Color.Argb(a, r, g, b));
		}

		public virtual void DrawColor(Color color)
		{
			Record("DrawColor", 0, 0, Width, Height, color.ToArgb());
		}

		public virtual void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
		{
			Record("DrawBitmap", dst.Left, dst.Top, dst.Right, dst.Bottom, ColorOf(paint));
		}

		public virtual void DrawBitmap(Bitmap bitmap, Rect src, RectF dst, Paint paint)
		{
			Record("DrawBitmap", dst.Left, dst.Top, dst.Right, dst.Bottom, ColorOf(paint));
		}

		public virtual void DrawCircle(float cx, float cy, float radius, Paint paint)
		{
			Record("DrawCircle", cx - radius, cy - radius, cx + radius, cy + radius, ColorOf(paint));
		}

		public virtual void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
		{
			Record("DrawLine", startX, startY, stopX, stopY, ColorOf(paint));
		}

		public virtual void DrawPath(Path path, Paint paint)
		{
			var b = new RectF();
			path.ComputeBounds(b, true);
			Record("DrawPath", b.Left, b.Top, b.Right, b.Bottom, ColorOf(paint));
		}

		public virtual void DrawRect(float left, float top, float right, float bottom, Paint paint)
		{
			Record("DrawRect", left, top, right, bottom, ColorOf(paint));
		}

		public virtual void DrawRect(Rect r, Paint paint)
		{
			Record("DrawRect", r.Left, r.Top, r.Right, r.Bottom, ColorOf(paint));
		}

		public virtual void DrawRect(RectF rect, Paint paint)
		{
			Record("DrawRect", rect.Left, rect.Top, rect.Right, rect.Bottom, ColorOf(paint));
		}

		public virtual void DrawRoundRect(RectF rect, float rx, float ry, Paint paint)
		{
			Record("DrawRoundRect", rect.Left, rect.Top, rect.Right, rect.Bottom, ColorOf(paint));
		}

		/// <summary>Recorded with the text's box: from the cap height above the baseline y down to it.</summary>
		public virtual void DrawText(string text, float x, float y, Paint paint)
		{
			float size = paint != null ? paint.TextSize : 0;
			Record("DrawText", x, y - size * 0.72f, x + (paint != null ? paint.MeasureText(text) : 0), y, ColorOf(paint), text);
		}

		public virtual int Save()
		{
			saved.Push(new[] { dx, dy });
			return saved.Count;
		}

		public virtual void Restore()
		{
			if (saved.Count == 0) throw new InvalidOperationException("Underflow in restore - more restores than saves");
			float[] t = saved.Pop();
			dx = t[0];
			dy = t[1];
		}

		/// <summary>
		/// Translation is the only transform this canvas keeps. Save and Restore store just this
		/// offset, and Record adds it to every coordinate: Translate(10, 5) then DrawRect(0, 0, 4,
		/// 4) records (10, 5, 14, 9).
		/// </summary>
		public virtual void Translate(float dx, float dy)
		{
			this.dx += dx;
			this.dy += dy;
		}
	}

	public sealed class Bitmap : Java.Lang.Object
	{
		public sealed class Config : Java.Lang.Object
		{
			readonly string name;
			Config(string name) { this.name = name; }
			public static Config Alpha8 { get; } = new Config("ALPHA_8");
			public static Config Rgb565 { get; } = new Config("RGB_565");
			public static Config Argb4444 { get; } = new Config("ARGB_4444");
			public static Config Argb8888 { get; } = new Config("ARGB_8888");
			public override string ToString() { return name; }
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			readonly string name;
			CompressFormat(string name) { this.name = name; }
			public static CompressFormat Jpeg { get; } = new CompressFormat("JPEG");
			public static CompressFormat Png { get; } = new CompressFormat("PNG");
			public static CompressFormat Webp { get; } = new CompressFormat("WEBP");
			public override string ToString() { return name; }
		}

		/// <summary>ARGB pixels, row by row.</summary>
		internal readonly int[] Pixels;
		readonly Config config;

		/// <summary>
		/// Every config stores full 32-bit ARGB ints, so Rgb565 keeps alpha and Alpha8 keeps
		/// colour, which Android's formats would lose.
		/// </summary>
		internal Bitmap(int width, int height, Config config)
		{
			Width = Math.Max(0, width);
			Height = Math.Max(0, height);
			this.config = config;
			Pixels = new int[Width * Height];
		}

		public int Width { get; }
		public int Height { get; }
		public bool IsRecycled { get; private set; }

		public Config GetConfig() { return config; }
		/// <summary>
		/// Only sets the flag, so the pixels stay readable, whereas Android throws when GetPixel or
		/// SetPixel is called on a recycled bitmap.
		/// </summary>
		public void Recycle() { IsRecycled = true; }
		public int GetPixel(int x, int y) { return Pixels[y * Width + x]; }
		public void SetPixel(int x, int y, Color color) { Pixels[y * Width + x] = color.ToArgb(); }

		/// <summary>
		/// A zero or negative size gives an empty bitmap here; Android throws
		/// IllegalArgumentException for a width or height that is not positive.
		/// </summary>
		public static Bitmap CreateBitmap(int width, int height, Config config)
		{
			return new Bitmap(width, height, config);
		}

		/// <summary>Writes the pixels as a PNG (whatever the format asked for).</summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			// The quality argument is ignored, and a recycled bitmap still compresses, where
			// Android throws.
			if (Width == 0 || Height == 0) return false;
			BigGustave.PngBuilder png = BigGustave.PngBuilder.Create(Width, Height, true);
			for (int y = 0; y < Height; y++)
				for (int x = 0; x < Width; x++)
				{
					int c = Pixels[y * Width + x];
					png.SetPixel(new BigGustave.Pixel((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >> 24), false), x, y);
				}
			png.Save(stream);
			return true;
		}
	}

	public class BitmapFactory : Java.Lang.Object
	{
		public static Bitmap DecodeFile(string pathName)
		{
			if (pathName == null || !File.Exists(pathName)) return null;
			using (Stream stream = File.OpenRead(pathName)) return DecodeStream(stream);
		}

		/// <summary>Reads a PNG with its pixels; null for anything that is no readable PNG (as Android).</summary>
		public static Bitmap DecodeStream(Stream stream)
		{
			// JPEG, WebP, GIF or BMP data give null here, though Android decodes them.
			if (stream == null) return null;
			BigGustave.Png png;
			try
			{
				var bytes = new MemoryStream();
				stream.CopyTo(bytes);
				png = BigGustave.Png.Open(bytes.ToArray(), (BigGustave.IChunkVisitor)null);
			}
			catch (Exception)
			{
				return null;
			}
			Bitmap bitmap = Bitmap.CreateBitmap(png.Width, png.Height, Bitmap.Config.Argb8888);
			for (int y = 0; y < png.Height; y++)
				for (int x = 0; x < png.Width; x++)
				{
					BigGustave.Pixel p = png.GetPixel(x, y);
					bitmap.Pixels[y * png.Width + x] = p.A << 24 | p.R << 16 | p.G << 8 | p.B;
				}
			return bitmap;
		}
	}
}

namespace Android.Graphics.Drawables
{
	public abstract class Drawable : Java.Lang.Object
	{
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable()
		{
		}

		public ColorDrawable(Color color)
		{
			Color = color;
		}

		public Color Color { get; set; }
	}

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable()
		{
		}
	}
}

namespace Android.Graphics.Drawables.Shapes
{
	/// <summary>Placeholder: the app imports this namespace without using it.</summary>
	public abstract class Shape : Java.Lang.Object
	{
	}
}
