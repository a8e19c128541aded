using System;
using System.Collections.Generic;
using System.IO;

using Android.Content;
using Android.Graphics;

namespace Evtelio
{
	/// <summary>
	/// One loaded pattern. The format adapters fill the fields, then Init builds the lookup tables
	/// (Offsets, Sectors, Totals), assigns missing symbols, restores the per-pattern state from
	/// Preferences and loads the progress (Stats).
	/// </summary>
	public class CSPattern
	{
		/// <summary>
		/// Sector edge in cells. Floating, so that CSView's divisions by it are not integer ones.
		/// </summary>
		public const float SectorSize = 10f;

		private const int SmallPreviewSize = 256;
		private const int PreviewSize = 1024;

		/// <summary>
		/// Flags; (int)ItemType is the key of Totals and of the stats counters' totals.
		/// </summary>
		[Flags]
		public enum ItemType
		{
			None = 0,
			Null = 0,
			Full = 1,
			Half = 2,
			Quarter = 4,
			ThreeQuarter = 8,
			Petit = 16,
			FrenchKnot = 32,
			BackStitch = 64,
			Bead = 128
		}

		/// <summary>
		/// Strand count per stitch kind; 0 = not given. Public int fields: the PCStitch adapter
		/// reads them by reflection (GetField).
		/// </summary>
		public class FlossStrands
		{
			public int Full;
			public int Half;
			public int Quarter;
			public int ThreeQuarter;
			public int Petit;
			public int BackStitch;
			public int FrenchKnot;
		}

		/// <summary>
		/// Half-open cell rectangle: Col1 &lt;= col &lt; Col2, Row1 &lt;= row &lt; Row2.
		/// </summary>
		public class CropBounds
		{
			public int Col1;
			public int Row1;
			public int Col2;
			public int Row2;

			public int Width { get { return Col2 - Col1; } }
			public int Height { get { return Row2 - Row1; } }
		}

		/// <summary>
		/// Diagonal band: row r holds the columns Col1 ± r to Col2 ± r (+ for Direction 1).
		/// </summary>
		public class DiagonalBounds
		{
			public int Col1;
			public int Col2;
			public int Direction;
		}

		public class CanvasInfo
		{
			public CSRGB DefaultRGB;
			public CSRGB CustomRGB { get; internal set; }
			public bool UseCustomRGB { get; internal set; }
			public string Title = "";
		}

		public class PatternInfo
		{
			public string title = "";
			public string author = "";
			public string company = "";
			public string copyright = "";
		}

		public class ColorCollection : List<CSColor>
		{
			public bool HasHightlighted
			{
				get { return Exists(c => c.Highlighted); }
			}
		}

		public readonly string FilePath;
		public readonly string FileName;
		public readonly string InternalFilePrefix;

		public ushort Width;
		public ushort Height;
		public ushort ThreadCountX;
		public ushort ThreadCountY;

		public readonly ColorCollection Colors = new ColorCollection();
		public List<CSStitch> stitches = new List<CSStitch>();
		public List<CSNode> nodes = new List<CSNode>();
		public List<CSBackstitch> backstitches = new List<CSBackstitch>();
		public readonly Dictionary<ushort, bool> UsedColorSymbols = new Dictionary<ushort, bool>();
		public readonly FlossStrands strands = new FlossStrands();
		public readonly CanvasInfo canvas = new CanvasInfo();
		public readonly PatternInfo info = new PatternInfo();

		/// <summary>
		/// Stitches per cell, column-major: index = col * Height + row. Built by Init.
		/// </summary>
		public List<CSStitch>[] Offsets { get; private set; }
		/// <summary>
		/// Nodes and backstitches per block of SectorSize cells, column-major. Built by Init.
		/// </summary>
		public List<object>[] Sectors { get; private set; }
		public CSPatternStats Stats { get; private set; }
		/// <summary>
		/// Pattern total per (int)ItemType: stitch and node counts, backstitch length in cells.
		/// </summary>
		public readonly Dictionary<int, float> Totals = new Dictionary<int, float>();

		public Bitmap PreviewBitmap;
		public CropBounds Crop;
		public DiagonalBounds Diagonal;

		private CSPreferences preferences;
		/// <summary>
		/// Per-pattern preferences "&lt;FileName&gt;.prefs", the name CSReport reads them under.
		/// </summary>
		public CSPreferences Preferences
		{
			get
			{
				if (preferences == null)
					preferences = new CSPreferences(FileName);
				return preferences;
			}
		}

		/// <summary>
		/// Fabric count chosen by the user for the size calculation; the file's count until set.
		/// </summary>
		public ushort CurrentThreadCountX
		{
			get { return (ushort)Preferences.GetInt("threadCountX", ThreadCountX); }
			set { Preferences.SetInt("threadCountX", value); }
		}

		public ushort CurrentThreadCountY
		{
			get { return (ushort)Preferences.GetInt("threadCountY", ThreadCountY); }
			set { Preferences.SetInt("threadCountY", value); }
		}

		public CSPattern(string filePath)
		{
			FilePath = filePath;
			FileName = System.IO.Path.GetFileName(filePath);
			InternalFilePrefix = GetInternalFilePrefix(filePath);
			Offsets = new List<CSStitch>[0];
			Sectors = new List<object>[0];
		}

		/// <summary>
		/// Cache key and file-name prefix of a pattern path: the hex SHA-1 of the full path.
		/// </summary>
		public static string GetInternalFilePrefix(string filePath)
		{
			return ZTHashes.SHA1GetHashString(filePath);
		}

		/// <summary>
		/// Writes the list thumbnail "&lt;CacheDir&gt;/&lt;InternalFilePrefix&gt;.small.png".
		/// </summary>
		public static void GenerateCachedPreviews(CSPattern pattern, Context context)
		{
			CSPreview preview = new CSPreview(pattern, context);
			preview.Generate(SmallPreviewSize, SmallPreviewSize);

			string path = context.CacheDir.Path + "/" + pattern.InternalFilePrefix + ".small.png";
			using (FileStream stream = new FileStream(path, FileMode.Create))
			{
				preview.BMP.Compress(Bitmap.CompressFormat.Png, 100, stream);
			}
			preview.BMP.Dispose();
		}

		/// <summary>
		/// Renders PreviewBitmap. Runs on a worker thread.
		/// </summary>
		public void LoadPreviewBitmap(Context context)
		{
			CSPreview preview = new CSPreview(this, context);
			preview.Generate(PreviewSize, PreviewSize);
			PreviewBitmap = preview.BMP;
		}

		public void Init()
		{
			// Nodes and lines whose colour index was out of range are dropped, as the PCStitch
			// adapter already does while reading.
			nodes.RemoveAll(n => n.Color == null);
			backstitches.RemoveAll(b => b.color == null);

			Offsets = new List<CSStitch>[Width * Height];
			for (int i = 0; i < Offsets.Length; i++)
				Offsets[i] = new List<CSStitch>();
			foreach (CSStitch stitch in stitches)
				if (stitch.Offset < Offsets.Length)
					Offsets[stitch.Offset].Add(stitch);

			// One more cell than the pattern per axis, so a point on the right or bottom edge
			// still has a sector.
			int sectorsWide = (int)Math.Ceiling((Width + 1) / SectorSize);
			int sectorsTall = (int)Math.Ceiling((Height + 1) / SectorSize);
			Sectors = new List<object>[sectorsWide * sectorsTall];
			for (int i = 0; i < Sectors.Length; i++)
				Sectors[i] = new List<object>();

			// A node goes into exactly one sector: the node factory draws every node of every
			// sector it visits.
			foreach (CSNode node in nodes)
			{
				int sx = Math.Min((int)(node.X / 2 / SectorSize), sectorsWide - 1);
				int sy = Math.Min((int)(node.Y / 2 / SectorSize), sectorsTall - 1);
				Sectors[sx * sectorsTall + sy].Add(node);
			}

			// A line goes into every sector of its bounding box, so a hit test finds it from any
			// cell it crosses.
			foreach (CSBackstitch line in backstitches)
			{
				int sx1 = Math.Min((int)(Math.Min(line.x1, line.x2) / 2 / SectorSize), sectorsWide - 1);
				int sx2 = Math.Min((int)(Math.Max(line.x1, line.x2) / 2 / SectorSize), sectorsWide - 1);
				int sy1 = Math.Min((int)(Math.Min(line.y1, line.y2) / 2 / SectorSize), sectorsTall - 1);
				int sy2 = Math.Min((int)(Math.Max(line.y1, line.y2) / 2 / SectorSize), sectorsTall - 1);
				for (int sx = sx1; sx <= sx2; sx++)
					for (int sy = sy1; sy <= sy2; sy++)
						Sectors[sx * sectorsTall + sy].Add(line);
			}

			Totals.Clear();
			foreach (ItemType type in new ItemType[] { ItemType.Full, ItemType.Half, ItemType.Quarter, ItemType.ThreeQuarter,
				ItemType.Petit, ItemType.FrenchKnot, ItemType.BackStitch, ItemType.Bead })
				Totals[(int)type] = 0;

			foreach (CSStitch stitch in stitches)
			{
				stitch.Color.HasItems |= stitch.ItemType;
				Totals[(int)stitch.ItemType] += 1;
			}
			foreach (CSNode node in nodes)
			{
				node.Color.HasItems |= node.ItemType;
				Totals[(int)node.ItemType] += 1;
			}
			foreach (CSBackstitch line in backstitches)
			{
				line.color.HasItems |= ItemType.BackStitch;
				Totals[(int)ItemType.BackStitch] += line.CellCount;
			}

			AssignSymbols();

			foreach (int index in Preferences.GetListOfInt("highlightedColors"))
				if (index >= 0 && index < Colors.Count)
					Colors[index].Highlighted = true;
			UpdateEnabledColors();

			List<int> crop = Preferences.GetListOfInt("crop");
			if (crop.Count == 4)
				Crop = new CropBounds { Col1 = crop[0], Row1 = crop[1], Col2 = crop[2], Row2 = crop[3] };

			List<int> diagonal = Preferences.GetListOfInt("diagonal");
			if (diagonal.Count == 3)
				Diagonal = new DiagonalBounds { Col1 = diagonal[0], Col2 = diagonal[1], Direction = diagonal[2] };

			List<int> rgb = Preferences.GetListOfInt("canvasCustomRGB");
			if (rgb.Count == 3)
			{
				canvas.CustomRGB = new CSRGB(rgb[0], rgb[1], rgb[2]);
				canvas.UseCustomRGB = true;
			}

			// Last: the stats read the file named after FileName and recount from Offsets, nodes
			// and backstitches.
			Stats = new CSPatternStats(this);
		}

		/// <summary>
		/// Gives every colour without a symbol one: first the code points of the "symbols" font
		/// (the values of FontRelations) that no colour uses yet, then, when those run out, the
		/// same set again. Without any such code point the symbol is a blank.
		/// </summary>
		private void AssignSymbols()
		{
			SortedSet<ushort> all = new SortedSet<ushort>();
			if (CSFormatReader.FontRelations != null)
				foreach (Dictionary<ushort, ushort> relation in CSFormatReader.FontRelations.Values)
					all.UnionWith(relation.Values);

			List<ushort> free = new List<ushort>();
			foreach (ushort code in all)
				if (!UsedColorSymbols.ContainsKey(code))
					free.Add(code);

			List<ushort> codes = new List<ushort>(all);
			int next = 0;
			foreach (CSColor color in Colors)
			{
				if (!string.IsNullOrEmpty(color.Symbol))
					continue;

				if (codes.Count == 0)
				{
					color.Symbol = " ";
					continue;
				}

				ushort code = next < free.Count ? free[next] : codes[(next - free.Count) % codes.Count];
				next++;
				color.Symbol = new String(Convert.ToChar(code), 1);
				UsedColorSymbols[code] = true;
			}
		}

		private void UpdateEnabledColors()
		{
			bool highlighted = Colors.HasHightlighted;
			foreach (CSColor color in Colors)
				color.Enabled = !highlighted || color.Highlighted;
		}

		/// <summary>
		/// Applies the colours' Highlighted flags (only highlighted colours stay enabled, or all
		/// when none is) and stores them. Callers rebuild the vertices afterwards.
		/// </summary>
		public void CommitColorHighlights()
		{
			UpdateEnabledColors();

			List<int> highlighted = new List<int>();
			foreach (CSColor color in Colors)
				if (color.Highlighted)
					highlighted.Add(color.Index);
			Preferences.SetListOfInt("highlightedColors", highlighted);
		}

		public void CommitCrop()
		{
			List<int> crop = new List<int>();
			if (Crop != null)
				crop.AddRange(new int[] { Crop.Col1, Crop.Row1, Crop.Col2, Crop.Row2 });
			Preferences.SetListOfInt("crop", crop);
		}

		/// <summary>
		/// Stores the band; its direction also becomes the default for the next new band.
		/// </summary>
		public void CommitDiagonal()
		{
			List<int> diagonal = new List<int>();
			if (Diagonal != null)
			{
				diagonal.AddRange(new int[] { Diagonal.Col1, Diagonal.Col2, Diagonal.Direction });
				Preferences.SetInt("diagonalDirection", Diagonal.Direction);
			}
			Preferences.SetListOfInt("diagonal", diagonal);
		}

		/// <summary>
		/// Uses color, lightened (percent &gt; 0) or darkened (percent &lt; 0), as the canvas.
		/// </summary>
		public void SetCustomCanvasColor(Color color, int percent)
		{
			Color c = CSGeometry.ColorWidthBrightness(color, percent / 100f);
			canvas.CustomRGB = new CSRGB(c.R, c.G, c.B);
			canvas.UseCustomRGB = true;

			Preferences.SetInt("canvasFactor", percent);
			Preferences.SetListOfInt("canvasCustomRGB", new List<int> { c.R, c.G, c.B });
		}

		public void ResetCanvasColor()
		{
			canvas.UseCustomRGB = false;

			Preferences.SetInt("canvasFactor", 0);
			Preferences.SetListOfInt("canvasCustomRGB", new List<int>());
		}
	}
}
