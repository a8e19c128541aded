/*
 * Loads a PCStitch pattern file into a CSPattern. The constructor checks the eight-character
 * signature and a version byte, then picks one of two reader pairs: Load7Head and Load7Data for
 * versions 5 to 7, or LoadAHead and LoadAData for versions 8 to 10. All readers share one
 * FileStream and read from its current position, so each data reader must run right after its
 * header reader and continues where that reader stopped. Header readers fill the size, the text
 * info, the default strand counts and the color list. Data readers expand run-length cell records
 * into stitches, then add fractional stitches, backstitches, knots and beads, looking colors up
 * through ColorAt.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evtelio
{
	/// <summary>
	/// After construction, pattern is null if the file cannot be opened, the signature does not
	/// match, or the version byte is not a known one, so callers must check it before use.
	/// </summary>
	public class CSPCSFormatAdapter
	{
		/// <summary>
		/// One 4-byte record of the version 5–7 cell stream. count is the number of cells in a run
		/// of one color and type code. offset is the number of empty cells that directly follow the
		/// run. A record with count 0 holds only a gap. color is 1-based.
		/// </summary>
		public class PCS7Stitch
		{
			public ushort count;
			public byte color;
			public byte type;
			public ushort offset;
		}

		/// <summary>
		/// One version 8–10 run. Each of its count cells gets one stitch per entry in subStitches,
		/// and offset empty cells follow the run.
		/// </summary>
		public class PCSAStitch
		{
			public uint count;
			public List<PCSASubStitch> subStitches = new List<PCSASubStitch> ();
			public uint offset;
		}

		/// <summary>
		/// color is a 0-based index into pattern.Colors; type is the file's stitch code, which
		/// LoadAData maps to a StitchType.
		/// </summary>
		public class PCSASubStitch
		{
			public ushort color;
			public ushort type;
		}

		private CSPattern _pattern;

		public CSPattern pattern { get { return this._pattern; } }

		/// <summary>
		/// Stays 0 when the version byte is not recognised, which makes the constructor reject the
		/// file.
		/// </summary>
		private int version = 0;

		/// <summary>
		/// These names are looked up by reflection as fields of a color's Strands object. Each must
		/// match a field name exactly, and that field must hold an int for the unboxing cast in the
		/// blend split to succeed.
		/// </summary>
		private string[] strandProps = new string[] {
			"Full",
			"Half",
			"Quarter",
			"ThreeQuarter",
			"Petit",
			"BackStitch",
			"FrenchKnot"
		};

		public CSPCSFormatAdapter (string filePath, bool headerOnly = false)
		{
			FileStream fs;

			// If the file cannot be opened, the constructor returns quietly and pattern stays
			// null.
			try {
				fs = new FileStream (
					filePath,
					FileMode.Open,
					FileAccess.Read
				);
			} catch {
				return;
			}
				
			if (CSFormatCommon.ReadString (fs, 8, false) != "PCStitch") {
				fs.Close ();
				return;
			}

			byte[] bytes = new byte[4];

			// The version is one character at byte 9. ASCII '5' to '9' (53–57) give versions 5–9
			// and 'A' (65) gives 10; byte 8 is not read.
			fs.Seek (9, SeekOrigin.Begin);
			fs.Read (bytes, 0, 1); 
			switch (bytes [0]) {
			case 53: version = 5;
				break;
			case 54: version = 6;
				break;
			case 55: version = 7;
				break;
			case 56: version = 8;
				break;
			case 57: version = 9;
				break;
			case 65: version = 10;
				break;
			}

			// Any other byte leaves version at 0 and ends here.
			if (version < 5) {
				fs.Close ();
				return;
			}

			// The pattern is created only after both checks pass, so a null pattern always means a
			// rejected file.
			this._pattern = new CSPattern (filePath);

			// The finally closes the stream on every way out of this block, including the
			// headerOnly returns and any exception from a reader; the exception itself still
			// reaches the caller.
			try {
				if (version >= 5 && version <= 7) {
					this.Load7Head (fs);
					if (headerOnly) {
						return;
					}
					this.Load7Data (fs);
				}

				if (version >= 8) {
					this.LoadAHead (fs);
					if (headerOnly) {
						return;
					}
					this.LoadAData (fs);
				}
			} finally {
				fs.Close ();
			}
		}

		/// <summary>
		/// Fills buffer[0..count) by repeated reads, because FileStream.Read may return fewer bytes
		/// than asked. Returns false once the stream reports end of data, leaving the buffer partly
		/// filled; callers treat that as the end of the section and stop their loops. count must
		/// not exceed the buffer length.
		/// </summary>
		private static bool ReadFull (FileStream fs, byte[] buffer, int count)
		{
			int read = 0;
			while (read < count) {
				int n = fs.Read (buffer, read, count - read);
				if (n <= 0) {
					return false;
				}
				read += n;
			}
			return true;
		}

		/// <summary>
		/// Returns null for a negative or too-large index, and every stitch, knot and backstitch
		/// reader skips the item on null. Versions 5–7 store 1-based indexes, so their callers
		/// subtract 1 and a stored 0 gives -1 and no color.
		/// </summary>
		private CSColor ColorAt (int index)
		{
			if (index < 0 || index >= pattern.Colors.Count) {
				return null;
			}
			return pattern.Colors [index];
		}

		/// <summary>
		/// Converts a cell and a position code into coordinates on a grid of doubled resolution,
		/// where each cell spans three points per axis. Codes 2 to 9 add (1,0), (2,0), (0,1),
		/// (1,1), (2,1), (0,2), (1,2) and (2,2) to (2x, 2y); any other code, 1 included, adds
		/// nothing. Example: x=3, y=4, f=5 gives (7, 9), the middle point of that cell.
		/// </summary>
		private void BackStitchGetPos (ushort x, ushort y, ushort f, ref ushort ox, ref ushort oy)
		{
			switch (f) {
			case 2:
				ox = (ushort)(x * 2 + 1);
				oy = (ushort)(y * 2);
				break;
			case 3:
				ox = (ushort)(x * 2 + 2);
				oy = (ushort)(y * 2);
				break;
			case 4:
				ox = (ushort)(x * 2);
				oy = (ushort)(y * 2 + 1);
				break;
			case 5:
				ox = (ushort)(x * 2 + 1);
				oy = (ushort)(y * 2 + 1);
				break;
			case 6:
				ox = (ushort)(x * 2 + 2);
				oy = (ushort)(y * 2 + 1);
				break;
			case 7:
				ox = (ushort)(x * 2);
				oy = (ushort)(y * 2 + 2);
				break;
			case 8:
				ox = (ushort)(x * 2 + 1);
				oy = (ushort)(y * 2 + 2);
				break;
			case 9:
				ox = (ushort)(x * 2 + 2);
				oy = (ushort)(y * 2 + 2);
				break;
			default:
				ox = (ushort)(x * 2);
				oy = (ushort)(y * 2);
				break;
			}
		}

		/// <summary>
		/// Reads the header from offset 264, then the color table, then assigns symbols. Each field
		/// is found by reading everything before it or by seeking past fixed-size gaps, so changing
		/// one read length moves every field after it.
		/// </summary>
		private void Load7Head (FileStream fs)
		{


			byte[] bytes = new Byte[256];
			char[] trimChars = { ' ' };

			int readCount;

			// Four 2-byte values: the width and height in cells, then the two thread counts.
			fs.Seek (264, SeekOrigin.Begin);
			fs.Read (bytes, 0, 8);

			pattern.Width = BitConverter.ToUInt16 (bytes, 0);
			pattern.Height = BitConverter.ToUInt16 (bytes, 2);
			pattern.ThreadCountX = BitConverter.ToUInt16 (bytes, 4);
			pattern.ThreadCountY = BitConverter.ToUInt16 (bytes, 6);

			// Only version 7 stores a canvas color here: three RGB bytes plus one byte that is not
			// used. Older versions default to white.
			if (this.version == 7) {
				fs.Read (bytes, 0, 4);
				this.pattern.canvas.DefaultRGB = new CSRGB (bytes [0], bytes [1], bytes [2]);
			} else {
				this.pattern.canvas.DefaultRGB = new CSRGB (255, 255, 255);
			}

			uint stringTotalCount = this.version == 7 ? 7u : 5u;

			for (uint i = 0; i < stringTotalCount; i++) {
				fs.Read (bytes, 0, 2);
				readCount = BitConverter.ToUInt16 (bytes, 0);
				String s = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

				switch (i) {
				case 0:
					pattern.info.author = s;
					break;
				case 1:
					pattern.info.copyright = s;
					break;
				case 2:
					pattern.info.title = s;
					break;
				case 3:
					pattern.canvas.Title = s;
					break;
				}
			}

			// Version 7 stores the full-stitch and backstitch defaults. Older versions use 2 for
			// both.
			if (this.version == 7) {
				fs.Read (bytes, 0, 4);
				this.pattern.strands.Full = BitConverter.ToUInt16 (bytes, 0);
				this.pattern.strands.BackStitch = BitConverter.ToUInt16 (bytes, 2);
			} else {
				this.pattern.strands.Full = 2;
				this.pattern.strands.BackStitch = 2;
			}

			// The header has no separate values for the other stitch kinds, so they copy the
			// full-stitch default.
			this.pattern.strands.Half = this.pattern.strands.Full;
			this.pattern.strands.Quarter = this.pattern.strands.Full;
			this.pattern.strands.ThreeQuarter = this.pattern.strands.Full;

			this.pattern.strands.Petit = this.pattern.strands.Full;
			this.pattern.strands.FrenchKnot = this.pattern.strands.Full;

			List<String[]> vendors = new List<String[]> ();
			String symbolFontName = "";
			ushort colorCount = 0;

			// Version 7 skips 29 bytes to the color count. It has no vendor table and no shared
			// font name because each of its color records carries its own.
			if (this.version == 7) {
				fs.Seek (29, SeekOrigin.Current);

				fs.Read (bytes, 0, 2);
				colorCount = BitConverter.ToUInt16 (bytes, 0);
			} else {
				fs.Seek (25, SeekOrigin.Current);
				// Version 6 stores a vendor table of 40-byte entries: a 30-byte title and a
				// 10-byte code. Each is kept as a {code, title} pair, which color records refer to
				// later by a 1-based index.
				if (this.version == 6) {
					fs.Read (bytes, 0, 2);
					ushort vendorCount = BitConverter.ToUInt16 (bytes, 0);

					for (int i = 0; i < vendorCount; i++) {
						String vendorTitle = CSFormatCommon.ReadString (fs, 30).TrimEnd (trimChars);
						String vendorCode = CSFormatCommon.ReadString (fs, 10, false).TrimEnd (trimChars);

						vendors.Add (new String[]{ vendorCode, vendorTitle });
					}
				}

				fs.Read (bytes, 0, 2);
				colorCount = BitConverter.ToUInt16 (bytes, 0);

				// Version 5 names one vendor with a 10-byte code after the color count and uses it
				// as both code and title. Because vendorIndex stays 0 for version 5 colors, every
				// such color gets this vendor.
				if (this.version == 5) {
					String vendorCode = CSFormatCommon.ReadString (fs, 10, false).TrimEnd (trimChars);
					vendors.Add (new String[]{ vendorCode, vendorCode });

					fs.Seek (20, SeekOrigin.Current);
				}

				// A 2-byte-length symbol font name that is shared by all colors in versions 5 and
				// 6.
				fs.Read (bytes, 0, 2);
				int fontNameLength = BitConverter.ToUInt16 (bytes, 0);
				symbolFontName = CSFormatCommon.ReadString (fs, fontNameLength, false).TrimEnd (trimChars);

				fs.Seek (4, SeekOrigin.Current);
			}

			// Both arrays are indexed like pattern.Colors and sized by the declared count. If the
			// table is cut short, the trailing entries are never reached, because the symbol loop
			// runs only over the colors actually added.
			ushort[] fontRefs = new ushort[colorCount];
			String[] fontNames = new String[colorCount];

			if (this.version < 7) {
				// Version 6 records are 169 bytes and version 5 records 89. Each record is read
				// whole into the buffer and then parsed with the running index loc.
				int sequenceSize = this.version == 6 ? 169 : 89;

				for (uint i = 0; i < colorCount; i++) {
					if (!ReadFull (fs, bytes, sequenceSize)) {
						break;
					}

					CSColor sColor = new CSColor ((int)i);
					pattern.Colors.Add (sColor);

					int vendorIndex = 0;
					int loc = 0;

					// Version 6 layout: a 30-byte title, RGB in 3 bytes plus one spare byte, a
					// 10-byte code, a 2-byte 1-based vendor index (0 becomes -1, meaning none),
					// then 56 skipped bytes. This puts the font reference at byte 102.
					if (this.version == 6) {
						sColor.ColorTitle = CSFormatCommon.ReadString (bytes, loc, 30).TrimEnd (trimChars);
						loc += 30;

						sColor.RGB = new CSRGB (bytes [loc], bytes [loc + 1], bytes [loc + 2]);
						loc += 4;

						sColor.ColorCode = CSFormatCommon.ReadString (bytes, loc, 10).TrimEnd (trimChars);
						loc += 10;

						vendorIndex = BitConverter.ToUInt16 (bytes, loc);
						loc += 2;
						vendorIndex--;

						loc += 2;

						loc += 54;
					} else {
						// Version 5 layout: RGB plus one spare byte, a code read from the first 10
						// bytes of a 30-byte field, then a 50-byte title. This puts the font
						// reference at byte 84, and the two strand counts end the record exactly
						// at byte 89.
						sColor.RGB = new CSRGB (bytes [loc], bytes [loc + 1], bytes [loc + 2]);
						loc += 4;

						sColor.ColorCode = CSFormatCommon.ReadString (bytes, loc, 10).TrimEnd (trimChars);
						loc += 30;

						sColor.ColorTitle = CSFormatCommon.ReadString (bytes, loc, 50).TrimEnd (trimChars);
						loc += 50;
					}

					// One byte of font reference, then the full-stitch count read unsigned and the
					// backstitch count read as a signed 16-bit value.
					fontRefs [i] = bytes [loc];
					loc += 1;

					sColor.Strands.Full = BitConverter.ToUInt16 (bytes, loc);
					loc += 2;

					sColor.Strands.BackStitch = BitConverter.ToInt16 (bytes, loc);
					loc += 2;

					// A stored 0 means the color uses the pattern-wide default from the header.
					if (sColor.Strands.Full == 0) {
						sColor.Strands.Full = this.pattern.strands.Full;
					}

					if (sColor.Strands.BackStitch == 0) {
						sColor.Strands.BackStitch = this.pattern.strands.BackStitch;
					}

					// Color records store only full-stitch and backstitch counts, so every other
					// kind copies Full.
					sColor.Strands.Half = sColor.Strands.Full;
					sColor.Strands.Quarter = sColor.Strands.Full;
					sColor.Strands.ThreeQuarter = sColor.Strands.Full;
					sColor.Strands.Petit = sColor.Strands.Full;
					sColor.Strands.FrenchKnot = sColor.Strands.Full;

					// The bounds check drops both -1 and indexes past the table, so such colors
					// keep no vendor.
					if (vendorIndex >= 0 && vendorIndex < vendors.Count) {
						sColor.VendorCode = vendors [vendorIndex] [0];
						sColor.VendorTitle = vendors [vendorIndex] [1];
					}

					fontNames [i] = symbolFontName;

				}
			} else {
				// Version 7 color records are 250 bytes. Each starts with two thread descriptions
				// (3-byte vendor code, 30-byte vendor title, 10-byte code, 30-byte title, 4
				// skipped bytes, 4-byte RGB), where the second is used only for a blend. Then come
				// a 30-byte font name, the font reference at byte 194, a 30-byte description, the
				// displayed RGB at byte 229, and the strand counts at bytes 243 and 245.
				int recordLen = 250;
				for (uint rNum = 0; rNum < colorCount; rNum++) {
					if (!ReadFull (fs, bytes, recordLen)) {
						break;
					}

					CSColor sColor = new CSColor((int) rNum);
					pattern.Colors.Add (sColor);

					int loc = 0;


					// The first thread description fills the color's own vendor and code fields.
					sColor.VendorCode = CSFormatCommon.ReadString (bytes, loc, 3, false).TrimEnd (trimChars);
					loc += 3;

					sColor.VendorTitle = CSFormatCommon.ReadString (bytes, loc, 30).TrimEnd (trimChars);
					loc += 30;

					sColor.ColorCode = CSFormatCommon.ReadString (bytes, loc, 10).TrimEnd (trimChars);
					loc += 10;

					sColor.ColorTitle = CSFormatCommon.ReadString (bytes, loc, 30).TrimEnd (trimChars);
					loc += 30;

					loc += 4;

					CSRGB rgb = new CSRGB (bytes [loc], bytes [loc + 1], bytes [loc + 2]);
					loc += 4;

					string vendorCodeB = CSFormatCommon.ReadString (bytes, loc, 3, false).TrimEnd (trimChars);
					loc += 3;

					string vendorTitleB = CSFormatCommon.ReadString (bytes, loc, 30).TrimEnd (trimChars);
					loc += 30;

					string colorCodeB = CSFormatCommon.ReadString (bytes, loc, 10).TrimEnd (trimChars);
					loc += 10;

					string colorTitleB = CSFormatCommon.ReadString (bytes, loc, 30).TrimEnd (trimChars);
					loc += 30;

					loc += 4;

					CSRGB rgbB = new CSRGB (bytes [loc], bytes [loc + 1], bytes [loc + 2]);
					loc += 4;

					fontNames [rNum] = CSFormatCommon.ReadString (bytes, loc, 30, false).TrimEnd (trimChars);
					loc += 30;

					loc += 2;

					fontRefs [rNum] = bytes [loc];
					loc += 1;

					loc += 4;

					sColor.Description = CSFormatCommon.ReadString (bytes, loc, 30).TrimEnd (trimChars);
					loc += 30;

					// The displayed color is stored on its own, apart from the two thread RGB
					// values read above.
					sColor.RGB = new CSRGB (bytes [loc], bytes [loc + 1], bytes [loc + 2]);
					loc += 4;

					loc += 10;

					sColor.Strands.Full = BitConverter.ToUInt16 (bytes, loc);
					loc += 2;

					sColor.Strands.BackStitch = BitConverter.ToInt16(bytes, loc);
					loc += 2;

					if (sColor.Strands.Full == 0) {
						sColor.Strands.Full = this.pattern.strands.Full;
					}

					if (sColor.Strands.BackStitch == 0) {
						sColor.Strands.BackStitch = this.pattern.strands.BackStitch;
					}

					sColor.Strands.Half = sColor.Strands.Full;
					sColor.Strands.Quarter = sColor.Strands.Full;
					sColor.Strands.ThreeQuarter = sColor.Strands.Full;
					sColor.Strands.Petit = sColor.Strands.Full;
					sColor.Strands.FrenchKnot = sColor.Strands.Full;

					// A non-empty second vendor code marks a blend. Blends[0] repeats the color's
					// own codes and titles but uses the first thread's RGB, and Blends[1] takes
					// all of the second thread's fields.
					if (vendorCodeB != "") {
						CSColor.BlendColor b = new CSColor.BlendColor ();

						b.ColorCode = sColor.ColorCode;
						b.ColorTitle = sColor.ColorTitle;
						b.VendorCode = sColor.VendorCode;
						b.VendorTitle = sColor.VendorTitle;
						b.RGB = rgb;

						sColor.Blends.Add (b);

						b = new CSColor.BlendColor ();

						b.ColorCode = colorCodeB;
						b.ColorTitle = colorTitleB;
						b.VendorCode = vendorCodeB;
						b.VendorTitle = vendorTitleB;
						b.RGB = rgbB;

						sColor.Blends.Add (b);

						// Each strand count is split between the two threads, with the first
						// thread getting the larger half: 3 gives 2 and 1, 2 gives 1 and 1, and 1
						// gives 1 and 0. The value is read by reflection using a name from
						// strandProps, and the switch writes the two halves back under the same
						// name.
						foreach (var propName in strandProps) {
							int strandOrig = (int) sColor.Strands.GetType ().GetField (propName).GetValue (sColor.Strands);

							int strand1 = (int)Math.Ceiling (strandOrig / (decimal)2);
							int strand2 = (int)Math.Floor (strandOrig / (decimal)2);

							switch (propName) {
							case "Full":
								sColor.Blends [0].Strands.Full = strand1;
								sColor.Blends [1].Strands.Full = strand2;
								break;
							case "Half":
								sColor.Blends [0].Strands.Half = strand1;
								sColor.Blends [1].Strands.Half = strand2;
								break;
							case "Quarter":
								sColor.Blends [0].Strands.Quarter = strand1;
								sColor.Blends [1].Strands.Quarter = strand2;
								break;
							case "ThreeQuarter":
								sColor.Blends [0].Strands.ThreeQuarter = strand1;
								sColor.Blends [1].Strands.ThreeQuarter = strand2;
								break;
							case "Petit":
								sColor.Blends [0].Strands.Petit = strand1;
								sColor.Blends [1].Strands.Petit = strand2;
								break;
							case "BackStitch":
								sColor.Blends [0].Strands.BackStitch = strand1;
								sColor.Blends [1].Strands.BackStitch = strand2;
								break;
							case "FrenchKnot":
								sColor.Blends [0].Strands.FrenchKnot = strand1;
								sColor.Blends [1].Strands.FrenchKnot = strand2;
								break;
							}
						}
					}
				}
			}
				
			// Symbols are resolved after all colors are read. A font reference of 0 or an empty
			// font name means no symbol. Otherwise the font name and reference are looked up in
			// CSFormatReader.FontRelations; a hit sets a one-character symbol and adds the code to
			// UsedColorSymbols if it is not already there.
			for (int i = 0; i < pattern.Colors.Count; i++) {
				CSColor sColor = pattern.Colors [i];

				if (fontRefs [i] > 0 && fontNames [i] != "") {
					string fontName = fontNames [i];
					if (CSFormatReader.FontRelations.ContainsKey (fontName) && CSFormatReader.FontRelations [fontName].ContainsKey (fontRefs [i])) {
						ushort symbolCode = CSFormatReader.FontRelations [fontName] [fontRefs [i]];

						pattern.Colors [i].Symbol = new String (new Char[]{ Convert.ToChar (symbolCode) });
						if (!pattern.UsedColorSymbols.ContainsKey (symbolCode)) {
							pattern.UsedColorSymbols.Add (symbolCode, true);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the run-length cell stream, then three counted sections in a fixed order:
		/// fractional stitches, knots or beads, and backstitches.
		/// </summary>
		private void Load7Data (FileStream fs)
		{
			byte[] bytes = new byte[64];
			List<PCS7Stitch> stitches = new List<PCS7Stitch> ();
			uint readTotal = 0;
			// The number of cells the run-length stream must cover; the loop below stops when its
			// counts reach this value.
			uint totalCount = (uint)pattern.Width * (uint)pattern.Height;
			int previousStitchIndex = -1;

			// Marks a gap record in bytes 2–3: 65535 from version 6 on, 65280 in version 5.
			ushort gapMarker = this.version >= 6 ? (ushort)65535 : (ushort)65280;

			do {
				if (!ReadFull (fs, bytes, 4)) {
					break;
				}

				// A gap record holds the number of empty cells in bytes 0–1. It is attached to the
				// run just before it. If the previous record was also a gap, or there is no
				// earlier record, the gap becomes a record of its own with count 0. Gaps and runs
				// both add to readTotal.
				if (BitConverter.ToUInt16 (bytes, 2) == gapMarker) {
					ushort offset = BitConverter.ToUInt16 (bytes, 0);

					if (previousStitchIndex >= 0) {
						stitches [previousStitchIndex].offset = offset;
						previousStitchIndex = -1;
					} else {
						PCS7Stitch stitch = new PCS7Stitch ();
						stitches.Add (stitch);

						stitch.offset = offset;
					}
					readTotal += offset;
				} else {
					// A run record: bytes 0–1 hold the cell count, byte 2 the 1-based color and
					// byte 3 the stitch type code.
					PCS7Stitch stitch = new PCS7Stitch ();
					previousStitchIndex = stitches.Count;
					stitches.Add (stitch);

					stitch.count = BitConverter.ToUInt16 (bytes, 0);
					stitch.color = bytes [2];
					stitch.type = bytes [3];

					readTotal += stitch.count;
				}
			} while (readTotal < totalCount);

			uint stitchTotal = 0;

			// Runs are placed by walking the list backward and counting cells from the end of the
			// grid. stitchTotal is the number of cells after the current run, so the run covers
			// cells totalCount − stitchTotal − count through totalCount − stitchTotal − 1. Example
			// with 10 cells and records [run 3, gap 2] and [run 5]: the 5-run takes cells 5–9 and
			// stitchTotal becomes 5. The gap then adds 2, and the 3-run takes cells 0–2, which
			// leaves cells 3 and 4 empty.
			for (int i = stitches.Count - 1; i >= 0; i--) {
				stitchTotal += stitches [i].offset;
				ushort count = stitches [i].count;
				// A gap-only record has no cells to place; its offset has already been added.
				if (count == 0) {
					continue;
				}
				CSColor runColor = ColorAt (stitches [i].color - 1);
				// A run whose color is not found adds no stitches, but its cells still count so
				// that earlier runs stay in place.
				if (runColor == null) {
					stitchTotal += count;
					continue;
				}
				for (ushort c = count; c > 0; c--) {
					CSStitch newStitch = new CSStitch ();
					pattern.stitches.Add (newStitch);

					newStitch.Offset = totalCount - stitchTotal - c;
					newStitch.Color = runColor;

					// Codes 2–5 are three-quarter stitches, 6 and 7 are halves and 9–12 are
					// quarters; any other code, 1 and 8 included, becomes a full stitch.
					switch (stitches [i].type) {
					case 2:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterTL;
						break;
					case 3:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterTR;
						break;
					case 4:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterBL;
						break;
					case 5:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterBR;
						break;
					case 6:
						newStitch.Type = CSStitch.StitchType.HalfTop;
						break;
					case 7:
						newStitch.Type = CSStitch.StitchType.HalfBottom;
						break;
					case 9:
						newStitch.Type = CSStitch.StitchType.QuarterTL;
						break;
					case 10:
						newStitch.Type = CSStitch.StitchType.QuarterTR;
						break;
					case 11:
						newStitch.Type = CSStitch.StitchType.QuarterBL;
						break;
					case 12:
						newStitch.Type = CSStitch.StitchType.QuarterBR;
						break;
					default:
						newStitch.Type = CSStitch.StitchType.Full;
						break;
					}
				}
				stitchTotal += stitches [i].count;
			}

			// A 4-byte count followed by 12-byte records. Each record holds a 1-based x and y,
			// then three (color, type) byte pairs at bytes 4–9; bytes 10 and 11 are not read.
			fs.Read (bytes, 0, 4);
			int uStitchCount = (int)BitConverter.ToUInt32 (bytes, 0);
			for (int i = 0; i < uStitchCount; i++) {
				if (!ReadFull (fs, bytes, 12)) {
					break;
				}

				// The coordinates are made 0-based, and the stitch is stored with Offset = x ×
				// Height + y.
				ushort x = (ushort)(BitConverter.ToUInt16 (bytes, 0) - 1);
				ushort y = (ushort)(BitConverter.ToUInt16 (bytes, 2) - 1);

				for (int j = 0; j < 6; j += 2) {

					// A pair of 255, 255 marks an empty slot.
					if (bytes [4 + j] == 255 && bytes [4 + j + 1] == 255) {
						continue;
					}

					CSColor partColor = ColorAt (bytes [4 + j] - 1);
					if (partColor == null) {
						continue;
					}

					CSStitch newStitch = new CSStitch ();
					pattern.stitches.Add (newStitch);

					newStitch.Offset = ((uint)x * (uint)pattern.Height) + y;
					newStitch.Color = partColor;

					switch (bytes [4 + j + 1]) {
					case 2:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterTL;
						break;
					case 3:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterTR;
						break;
					case 4:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterBL;
						break;
					case 5:
						newStitch.Type = CSStitch.StitchType.ThreeQuarterBR;
						break;
					case 6:
						newStitch.Type = CSStitch.StitchType.HalfTop;
						break;
					case 7:
						newStitch.Type = CSStitch.StitchType.HalfBottom;
						break;
					case 9:
						newStitch.Type = CSStitch.StitchType.QuarterTL;
						break;
					case 10:
						newStitch.Type = CSStitch.StitchType.QuarterTR;
						break;
					case 11:
						newStitch.Type = CSStitch.StitchType.QuarterBL;
						break;
					case 12:
						newStitch.Type = CSStitch.StitchType.QuarterBR;
						break;
					default:
						newStitch.Type = CSStitch.StitchType.Full;
						break;
					}
				}
			}

			// Knot records are 6 bytes in version 7 and 5 bytes otherwise: a 1-based x and y and a
			// 1-based color byte. Version 7 adds a type byte, where 5 means a bead and any other
			// value a French knot. Knot coordinates stay as 0-based cells and do not go through
			// BackStitchGetPos.
			fs.Read (bytes, 0, 4);
			int fCount = (int)BitConverter.ToUInt32 (bytes, 0);
			int fRecordLen = this.version == 7 ? 6 : 5;

			for (int i = 0; i < fCount; i++) {
				if (!ReadFull (fs, bytes, fRecordLen)) {
					break;
				}

				ushort x = BitConverter.ToUInt16 (bytes, 0);
				ushort y = BitConverter.ToUInt16 (bytes, 2);

				CSColor knotColor = ColorAt (bytes [4] - 1);
				if (knotColor == null) {
					continue;
				}

				CSNode newKnot = new CSNode ();
				pattern.nodes.Add (newKnot);

				newKnot.X = (ushort)(x - 1);
				newKnot.Y = (ushort)(y - 1);
				if (this.version == 7) {
					if (bytes [5] == 5) {
						newKnot.Type = CSNode.NodeType.Bead;
					} else {
						newKnot.Type = CSNode.NodeType.FrenchKnot;
					}
				} else {
					newKnot.Type = CSNode.NodeType.FrenchKnot;
				}
				newKnot.Color = knotColor;
			}

			// Backstitch records are 14 bytes in versions 6 and 7 and 13 bytes in version 5. Each
			// holds two endpoints, every one a 1-based x, y and a position code, followed by a
			// 1-based color byte at byte 12. The endpoints are made 0-based and then mapped onto
			// the doubled grid.
			fs.Read (bytes, 0, 4);
			int bCount = (int)BitConverter.ToUInt32 (bytes, 0);
			int bRecordLen = this.version >= 6 ? 14 : 13;

			for (int i = 0; i < bCount; i++) {
				if (!ReadFull (fs, bytes, bRecordLen)) {
					break;
				}

				CSColor lineColor = ColorAt (bytes [12] - 1);
				if (lineColor == null) {
					continue;
				}

				CSBackstitch newStitch = new CSBackstitch ();
				pattern.backstitches.Add (newStitch);

				ushort x1 = BitConverter.ToUInt16 (bytes, 0);
				x1--;
				ushort y1 = BitConverter.ToUInt16 (bytes, 2);
				y1--;
				ushort f1 = BitConverter.ToUInt16 (bytes, 4);

				ushort x2 = BitConverter.ToUInt16 (bytes, 6);
				x2--;
				ushort y2 = BitConverter.ToUInt16 (bytes, 8);
				y2--;
				ushort f2 = BitConverter.ToUInt16 (bytes, 10);

				BackStitchGetPos (x1, y1, f1, ref newStitch.x1, ref newStitch.y1);
				BackStitchGetPos (x2, y2, f2, ref newStitch.x2, ref newStitch.y2);

				newStitch.color = lineColor;
			}
		}

		/// <summary>
		/// Reads the version 8–10 header, the color table and the font table. Most blocks have a
		/// 4-byte length prefix or a fixed size and are skipped. The method ends with the stream
		/// where LoadAData starts reading.
		/// </summary>
		private void LoadAHead (FileStream fs)
		{
			byte[] bytes = new Byte[256];
			char[] trimChars = { ' ' };

			int readCount;

			// Version 10 has an extra length-prefixed block plus 8 bytes before the dimensions.
			if (this.version < 10) {
				fs.Seek (53, SeekOrigin.Begin);
			} else {
				fs.Seek (83, SeekOrigin.Begin);
				fs.Read (bytes, 0, 4);
				int meta1Len = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (meta1Len, SeekOrigin.Current);
				fs.Seek (8, SeekOrigin.Current);
			}

			// Four 4-byte values cut down to ushort. Unlike in versions 5–7, the height comes
			// before the width.
			fs.Read (bytes, 0, 16);
			pattern.Height = (ushort)BitConverter.ToUInt32 (bytes, 0);
			pattern.Width = (ushort)BitConverter.ToUInt32 (bytes, 4);
			pattern.ThreadCountX = (ushort)BitConverter.ToUInt32 (bytes, 8);
			pattern.ThreadCountY = (ushort)BitConverter.ToUInt32 (bytes, 12);

			// Each string has a 4-byte length prefix. Only slots 0 and 4–7 are kept; the others
			// are read only to move the stream past them.
			uint stringTotalCount = this.version == 10 ? 10u : 9u;

			for (uint i = 0; i < stringTotalCount; i++) {
				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				String s = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

				switch (i) {
				case 0:
					pattern.canvas.Title = s;
					break;
				case 4:
					pattern.info.copyright = s;
					break;
				case 5:
					pattern.info.author = s;
					break;
				case 6:
					pattern.info.title = s;
					break;
				case 7:
					pattern.info.company = s;
					break;
				}
			}
				
			// Skips 18 bytes, then reads a 4-byte color whose RGB is in bytes 1–3; byte 0 is
			// ignored.
			fs.Seek (18, SeekOrigin.Current);

			fs.Read (bytes, 0, 4);
			pattern.canvas.DefaultRGB = new CSRGB (bytes [1], bytes [2], bytes [3]);

			// Skips 34 fixed bytes and then two length-prefixed blocks.
			fs.Seek (34, SeekOrigin.Current);

			fs.Read (bytes, 0, 4);
			readCount = (int)BitConverter.ToUInt32 (bytes, 0);
			fs.Seek (readCount, SeekOrigin.Current);

			fs.Read (bytes, 0, 4);
			readCount = (int)BitConverter.ToUInt32 (bytes, 0);
			fs.Seek (readCount, SeekOrigin.Current);

			fs.Read (bytes, 0, 2);
			ushort imgCount = BitConverter.ToUInt16 (bytes, 0);

			// An image count of 65535 is followed by another length-prefixed block and 24 fixed
			// bytes; any other value adds nothing.
			if (imgCount == 65535) {
				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);

				fs.Seek (24, SeekOrigin.Current);
			}

			// Versions 9 and 10 have three more length-prefixed blocks, separated by fixed gaps of
			// 28, 2 and 70 bytes.
			if (this.version > 8) {
				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);

				fs.Seek (28, SeekOrigin.Current);

				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);

				fs.Seek (2, SeekOrigin.Current);

				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);

				fs.Seek (70, SeekOrigin.Current);
			}

			// Seven 4-byte pattern defaults in the order Full, ThreeQuarter, Quarter, Petit, Half,
			// FrenchKnot, BackStitch.
			fs.Seek (49, SeekOrigin.Current);
			fs.Read (bytes, 0, 28);
			pattern.strands.Full = (int)BitConverter.ToUInt32 (bytes, 0);
			pattern.strands.ThreeQuarter = (int)BitConverter.ToUInt32 (bytes, 4);
			pattern.strands.Quarter = (int)BitConverter.ToUInt32 (bytes, 8);
			pattern.strands.Petit = (int)BitConverter.ToUInt32 (bytes, 12);
			pattern.strands.Half = (int)BitConverter.ToUInt32 (bytes, 16);
			pattern.strands.FrenchKnot = (int)BitConverter.ToUInt32 (bytes, 20);
			pattern.strands.BackStitch = (int)BitConverter.ToUInt32 (bytes, 24);

			fs.Read (bytes, 0, 4);
			// Color records vary in length and are read field by field from the stream. Only the
			// first length read is checked with ReadFull. If it fails, the loop ends before the
			// color is added, so pattern.Colors stays contiguous from index 0.
			int colorCount = (int)BitConverter.ToUInt32 (bytes, 0);
			for (int i = 0; i < colorCount; i++) {
				CSColor sColor = new CSColor (i);

				fs.Seek (4, SeekOrigin.Current);
				if (!ReadFull (fs, bytes, 4)) {
					break;
				}
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);
				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);

				fs.Seek (4, SeekOrigin.Current);

				// A 2-byte value of 65535 means the record holds a second thread after the first.
				fs.Read (bytes, 0, 2);
				bool hasBlend = BitConverter.ToUInt16 (bytes, 0) == 65535;

				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				sColor.VendorCode = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				sColor.ColorCode = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				sColor.VendorTitle = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

				fs.Seek (4, SeekOrigin.Current);

				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				sColor.ColorTitle = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

				fs.Seek (6, SeekOrigin.Current);

				// The RGB is in bytes 1–3 of this 4-byte field; byte 0 is ignored.
				fs.Read (bytes, 0, 4);
				sColor.RGB = new CSRGB (bytes [1], bytes [2], bytes [3]);

				fs.Seek (2, SeekOrigin.Current);

				fs.Seek (4, SeekOrigin.Current);

				// The second thread has the same field layout as the first, after 4 extra skipped
				// bytes.
				if (hasBlend) {
					fs.Seek (4, SeekOrigin.Current);

					fs.Read (bytes, 0, 4);
					readCount = (int)BitConverter.ToUInt32 (bytes, 0);
					String vendorCode = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

					fs.Read (bytes, 0, 4);
					readCount = (int)BitConverter.ToUInt32 (bytes, 0);
					String colorCode = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

					fs.Read (bytes, 0, 4);
					readCount = (int)BitConverter.ToUInt32 (bytes, 0);
					String vendorTitle = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

					fs.Seek (4, SeekOrigin.Current);

					fs.Read (bytes, 0, 4);
					readCount = (int)BitConverter.ToUInt32 (bytes, 0);
					String colorTitle = CSFormatCommon.ReadString (fs, readCount).TrimEnd (trimChars);

					fs.Seek (6, SeekOrigin.Current);

					fs.Read (bytes, 0, 4);
					CSRGB rgb = new CSRGB (bytes [1], bytes [2], bytes [3]);

					fs.Seek (2, SeekOrigin.Current);

					fs.Seek (4, SeekOrigin.Current);

					// Blends[0] uses the color's own fields, including its displayed RGB, and
					// Blends[1] holds the second thread.
					CSColor.BlendColor b = new CSColor.BlendColor ();

					b.ColorCode = sColor.ColorCode;
					b.ColorTitle = sColor.ColorTitle;
					b.VendorCode = sColor.VendorCode;
					b.VendorTitle = sColor.VendorTitle;
					b.RGB = sColor.RGB;

					sColor.Blends.Add (b);

					b = new CSColor.BlendColor ();

					b.ColorCode = colorCode;
					b.ColorTitle = colorTitle;
					b.VendorCode = vendorCode;
					b.VendorTitle = vendorTitle;
					b.RGB = rgb;

					sColor.Blends.Add (b);
				}

				fs.Seek (4, SeekOrigin.Current);
				fs.Seek (22, SeekOrigin.Current);

				// Nine symbol font slots, each a length-prefixed name, a 4-byte reference whose
				// first 2 bytes are used, and 42 skipped bytes. Only slot 0 sets the symbol,
				// through the same FontRelations lookup as Load7Head.
				for (int j = 0; j < 9; j++) {
					fs.Read (bytes, 0, 4);
					readCount = (int)BitConverter.ToUInt32 (bytes, 0);
					String fontName = CSFormatCommon.ReadString (fs, readCount, false);

					fs.Read (bytes, 0, 4);
					ushort fontRef = BitConverter.ToUInt16 (bytes, 0);

					if (j == 0 && fontRef > 0 && fontName != "") {
						if (CSFormatReader.FontRelations.ContainsKey (fontName) && CSFormatReader.FontRelations [fontName].ContainsKey (fontRef)) {
							ushort symbolCode = CSFormatReader.FontRelations [fontName] [fontRef];

							sColor.Symbol = new String (new Char[]{ Convert.ToChar (symbolCode) });
							if (!pattern.UsedColorSymbols.ContainsKey (symbolCode)) {
								pattern.UsedColorSymbols.Add (symbolCode, true);
							}
						}
					}

					fs.Seek (42, SeekOrigin.Current);
				}

				fs.Seek (8, SeekOrigin.Current);

				// Eight 4-byte strand counts in the order Full, ThreeQuarter, Quarter, Petit,
				// Half, FrenchKnot, an unused slot, BackStitch. uint.MaxValue means the color
				// inherits: BackStitch falls back to the pattern's backstitch default, and every
				// other kind falls back to the pattern's full-stitch default rather than its own.
				for (int j = 0; j < 8; j++) {
					fs.Read (bytes, 0, 4);
					uint strand = BitConverter.ToUInt32 (bytes, 0);

					switch (j) {
					case 0:
						sColor.Strands.Full = (int)(strand == uint.MaxValue ? (uint)pattern.strands.Full : strand);
						break;
					case 1:
						sColor.Strands.ThreeQuarter = (int)(strand == uint.MaxValue ? (uint)pattern.strands.Full : strand);
						break;
					case 2:
						sColor.Strands.Quarter = (int)(strand == uint.MaxValue ? (uint)pattern.strands.Full : strand);
						break;
					case 3:
						sColor.Strands.Petit = (int)(strand == uint.MaxValue ? (uint)pattern.strands.Full : strand);
						break;
					case 4:
						sColor.Strands.Half = (int)(strand == uint.MaxValue ? (uint)pattern.strands.Full : strand);
						break;
					case 5:
						sColor.Strands.FrenchKnot = (int)(strand == uint.MaxValue ? (uint)pattern.strands.Full : strand);
						break;
					case 7:
						sColor.Strands.BackStitch = (int)(strand == uint.MaxValue ? (uint)pattern.strands.BackStitch : strand);
						break;
					}
				}

				if (this.version > 8) {
					fs.Seek (4, SeekOrigin.Current);
				}
					
				// The blend split runs after the per-color strand counts are final, halving each
				// one between the two threads as in Load7Head.
				if (hasBlend) {
					foreach (var propName in strandProps) {
						int strandOrig = (int) sColor.Strands.GetType ().GetField (propName).GetValue (sColor.Strands);

						int strand1 = (int)Math.Ceiling (strandOrig / (decimal)2);
						int strand2 = (int)Math.Floor (strandOrig / (decimal)2);

						switch (propName) {
						case "Full":
							sColor.Blends [0].Strands.Full = strand1;
							sColor.Blends [1].Strands.Full = strand2;
							break;
						case "Half":
							sColor.Blends [0].Strands.Half = strand1;
							sColor.Blends [1].Strands.Half = strand2;
							break;
						case "Quarter":
							sColor.Blends [0].Strands.Quarter = strand1;
							sColor.Blends [1].Strands.Quarter = strand2;
							break;
						case "ThreeQuarter":
							sColor.Blends [0].Strands.ThreeQuarter = strand1;
							sColor.Blends [1].Strands.ThreeQuarter = strand2;
							break;
						case "Petit":
							sColor.Blends [0].Strands.Petit = strand1;
							sColor.Blends [1].Strands.Petit = strand2;
							break;
						case "BackStitch":
							sColor.Blends [0].Strands.BackStitch = strand1;
							sColor.Blends [1].Strands.BackStitch = strand2;
							break;
						case "FrenchKnot":
							sColor.Blends [0].Strands.FrenchKnot = strand1;
							sColor.Blends [1].Strands.FrenchKnot = strand2;
							break;
						}
					}
				}

				// A color is added only after its whole record has been read.
				pattern.Colors.Add (sColor);
			}

			// The trailer after the color table grows with the version: 2 bytes, plus 4 from
			// version 9 on, plus 4 more in version 10.
			fs.Seek (2, SeekOrigin.Current);

			if (this.version > 8) {
				fs.Seek (4, SeekOrigin.Current);
			}

			if (this.version > 9) {
				fs.Seek (4, SeekOrigin.Current);
			}

			// Font table entries are skipped whole: two length-prefixed blocks, 14 fixed bytes,
			// then two more length-prefixed blocks.
			fs.Read (bytes, 0, 4);
			int fontCount = (int)BitConverter.ToUInt32 (bytes, 0);
			for (int i = 0; i < fontCount; i++) {
				if (!ReadFull (fs, bytes, 4)) {
					break;
				}
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);
				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);

				fs.Seek (4, SeekOrigin.Current);
				fs.Seek (2, SeekOrigin.Current);
				fs.Seek (2, SeekOrigin.Current);
				fs.Seek (6, SeekOrigin.Current);

				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);
				fs.Read (bytes, 0, 4);
				readCount = (int)BitConverter.ToUInt32 (bytes, 0);
				fs.Seek (readCount, SeekOrigin.Current);
			}

			// The last 28 bytes, or 32 in version 8, come before the cell stream that LoadAData
			// reads.
			fs.Seek (12, SeekOrigin.Current);
			fs.Seek (16, SeekOrigin.Current);
			if (this.version == 8) {
				fs.Seek (4, SeekOrigin.Current);
			}

		}

		/// <summary>
		/// Reads the run-length cell stream, then three counted sections in order: backstitches,
		/// French knots and beads.
		/// </summary>
		private void LoadAData (FileStream fs)
		{
			byte[] bytes = new byte[64];
			List<PCSAStitch> stitches = new List<PCSAStitch> ();
			uint readTotal = 0;
			uint totalCount = (uint)pattern.Width * (uint)pattern.Height;
			int previousStitchIndex = -1;

			// Each 8-byte record holds a run length and a sub-stitch count. A count of
			// uint.MaxValue makes the record a gap of runLength empty cells.
			do {
				if (!ReadFull (fs, bytes, 8)) {
					break;
				}
				uint runLength = BitConverter.ToUInt32 (bytes, 0);
				uint subStitchCount = BitConverter.ToUInt32 (bytes, 4);

				// Clamping to the cells not yet covered keeps readTotal at or below totalCount, so
				// the positions computed from the end of the grid below never drop below zero.
				// Example: with 100 cells and 95 covered, a stored length of 8 becomes 5.
				if (runLength > totalCount - readTotal) {
					runLength = totalCount - readTotal;
				}

				// A gap is attached to the run just before it, or becomes a gap-only record, in
				// the same way as in Load7Data.
				if (subStitchCount == uint.MaxValue) {
					if (previousStitchIndex >= 0) {
						stitches [previousStitchIndex].offset = runLength;
						previousStitchIndex = -1;
					} else {
						PCSAStitch pcsStitch = new PCSAStitch {
							offset = runLength
						};
						stitches.Add (pcsStitch);
					}
				} else {
					PCSAStitch stitch = new PCSAStitch ();
					stitch.count = runLength;

					// Each sub-stitch record is 14 bytes, with the 0-based color at byte 6 and the
					// type at byte 10. A short read ends the list early, but the run is still
					// kept.
					for (int i = 0; i < (int)subStitchCount; i++) {
						if (!ReadFull (fs, bytes, 14)) {
							break;
						}
						PCSASubStitch subStitch = new PCSASubStitch {
							color = BitConverter.ToUInt16 (bytes, 6),
							type = BitConverter.ToUInt16 (bytes, 10)
						};

						stitch.subStitches.Add (subStitch);
					}

					previousStitchIndex = stitches.Count;
					stitches.Add (stitch);
				}

				readTotal += runLength;
			} while (readTotal < totalCount);

			readTotal = 0;

			// Placement walks the list backward from the end of the grid as in Load7Data, but each
			// sub-stitch adds one stitch per cell, so a cell can get several stitches. Example: a
			// 4-cell run with two sub-stitches adds 8 stitches, two per cell.
			for (int i = stitches.Count - 1; i >= 0; i--) {
				PCSAStitch stitch = stitches [i];
				readTotal += stitch.offset;

				foreach (PCSASubStitch subStitch in stitch.subStitches) {
					// A missing color skips only that sub-stitch; the run's cells are still
					// counted once the loop ends.
					CSColor subColor = ColorAt (subStitch.color);
					if (subColor == null) {
						continue;
					}
					for (uint j = stitch.count; j > 0; j--) {
						CSStitch newStitch = new CSStitch ();
						newStitch.Offset = totalCount - readTotal - j;
						newStitch.Color = subColor;

						// Codes 31–34 are three-quarter, 41–44 quarter and 51–54 petit stitches,
						// with the last digit going 1 TL, 2 TR, 3 BL, 4 BR. 60 and 61 are halves,
						// and any other code becomes a full stitch.
						switch (subStitch.type) {
						case 31:
							newStitch.Type = CSStitch.StitchType.ThreeQuarterTL;
							break;
						case 32:
							newStitch.Type = CSStitch.StitchType.ThreeQuarterTR;
							break;
						case 34:
							newStitch.Type = CSStitch.StitchType.ThreeQuarterBR;
							break;
						case 33:
							newStitch.Type = CSStitch.StitchType.ThreeQuarterBL;
							break;
						case 41:
							newStitch.Type = CSStitch.StitchType.QuarterTL;
							break;
						case 42:
							newStitch.Type = CSStitch.StitchType.QuarterTR;
							break;
						case 44:
							newStitch.Type = CSStitch.StitchType.QuarterBR;
							break;
						case 43:
							newStitch.Type = CSStitch.StitchType.QuarterBL;
							break;
						case 51:
							newStitch.Type = CSStitch.StitchType.PetitTL;
							break;
						case 52:
							newStitch.Type = CSStitch.StitchType.PetitTR;
							break;
						case 54:
							newStitch.Type = CSStitch.StitchType.PetitBR;
							break;
						case 53:
							newStitch.Type = CSStitch.StitchType.PetitBL;
							break;
						case 60:
							newStitch.Type = CSStitch.StitchType.HalfTop;
							break;
						case 61:
							newStitch.Type = CSStitch.StitchType.HalfBottom;
							break;
						default:
							newStitch.Type = CSStitch.StitchType.Full;
							break;
						}

						pattern.stitches.Add (newStitch);
					}
				}
				readTotal += stitch.count;
			}

			// Backstitch records are 24 bytes: two endpoints of x, y and position code at bytes
			// 0–10, and the 0-based color at byte 12. The coordinates are used as stored, without
			// subtracting 1 as versions 5–7 do.
			fs.Read (bytes, 0, 4);
			int bCount = (int)BitConverter.ToUInt32 (bytes, 0);
			for (int i = 0; i < bCount; i++) {
				if (!ReadFull (fs, bytes, 24)) {
					break;
				}

				CSColor lineColor = ColorAt (BitConverter.ToUInt16 (bytes, 12));
				if (lineColor == null) {
					continue;
				}

				CSBackstitch newStitch = new CSBackstitch ();
				pattern.backstitches.Add (newStitch);

				ushort x1 = BitConverter.ToUInt16 (bytes, 0);
				ushort y1 = BitConverter.ToUInt16 (bytes, 2);
				ushort f1 = BitConverter.ToUInt16 (bytes, 4);

				ushort x2 = BitConverter.ToUInt16 (bytes, 6);
				ushort y2 = BitConverter.ToUInt16 (bytes, 8);
				ushort f2 = BitConverter.ToUInt16 (bytes, 10);

				BackStitchGetPos (x1, y1, f1, ref newStitch.x1, ref newStitch.y1);
				BackStitchGetPos (x2, y2, f2, ref newStitch.x2, ref newStitch.y2);

				newStitch.color = lineColor;
			}

			// Knot records are 18 bytes: x, y and a position code at bytes 0–4, and the 0-based
			// color at byte 10. Positions are mapped onto the doubled grid like backstitch
			// endpoints.
			fs.Read (bytes, 0, 4);
			int knotCount = (int)BitConverter.ToUInt32 (bytes, 0);
			for (int i = 0; i < knotCount; i++) {
				if (!ReadFull (fs, bytes, 18)) {
					break;
				}

				CSColor knotColor = ColorAt (BitConverter.ToUInt16 (bytes, 10));
				if (knotColor == null) {
					continue;
				}

				CSNode newKnot = new CSNode ();
				newKnot.Type = CSNode.NodeType.FrenchKnot;
				pattern.nodes.Add (newKnot);

				ushort x = BitConverter.ToUInt16 (bytes, 0);
				ushort y = BitConverter.ToUInt16 (bytes, 2);
				ushort f = BitConverter.ToUInt16 (bytes, 4);

				BackStitchGetPos (x, y, f, ref newKnot.X, ref newKnot.Y);

				newKnot.Color = knotColor;
			}

			// Bead records are 14 bytes, with the same field positions as knots.
			fs.Read (bytes, 0, 4);
			int bdCount = (int)BitConverter.ToUInt32 (bytes, 0);
			for (int i = 0; i < bdCount; i++) {
				if (!ReadFull (fs, bytes, 14)) {
					break;
				}

				CSColor beadColor = ColorAt (BitConverter.ToUInt16 (bytes, 10));
				if (beadColor == null) {
					continue;
				}

				CSNode newKnot = new CSNode ();
				newKnot.Type = CSNode.NodeType.Bead;
				pattern.nodes.Add (newKnot);

				ushort x = BitConverter.ToUInt16 (bytes, 0);
				ushort y = BitConverter.ToUInt16 (bytes, 2);
				ushort f = BitConverter.ToUInt16 (bytes, 4);

				BackStitchGetPos (x, y, f, ref newKnot.X, ref newKnot.Y);

				newKnot.Color = beadColor;
			}
		}
	}
}
