using Evtelio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Evtelio
{
    /// <summary>
    /// Each instance parses exactly one file, in its constructor; callers read the result through
    /// the pattern property.
    /// </summary>
    public class CSXSDFormatAdapter
    {
        /// <summary>
        /// Stays null when the file cannot be opened or its first two bytes do not match the
        /// expected marker, so callers must check pattern for null.
        /// </summary>
        private CSPattern _pattern;
        /// <summary>
        /// Vendor table keyed by the numeric id from the XML asset; color and blend records refer
        /// to vendors by a single byte, so only ids 0 to 255 can ever be matched.
        /// </summary>
        private Dictionary<int, CSXSDVendor> vendors;
        /// <summary>
        /// Either field stays null if the vendor's XML element has no matching child element.
        /// </summary>
        private struct CSXSDVendor
        {
            public string Code;
            public string Title;
        }
        /// <summary>
        /// Null when parsing stopped at the open or marker check; otherwise holds whatever was
        /// read, including partial data if the file ends early.
        /// </summary>
        public CSPattern pattern
        {
            get
            {
                return this._pattern;
            }
        }
        /// <summary>
        /// Rotates left within 32 bits. A count of 0 (or 32, 64 and so on) still returns Val,
        /// because C# masks a uint shift count to its low five bits, so Val &gt;&gt; 32 acts as Val
        /// &gt;&gt; 0 and the OR gives Val back.
        /// </summary>
        private uint ROL4(uint Val, uint Iterations)
        {
            uint shift = Iterations % 32u;
            return (Val << (int)shift) | (Val >> (int)(32u - shift));
        }
        /// <summary>
        /// Derives the starting key and a 16-entry rotation table from the four seed words;
        /// LoadStitches then drives both through its decoding loop. RandVal1Ptr is only read here,
        /// and the other two arguments are overwritten.
        /// </summary>
        private void ObfuscateRandomizer(ref uint[] RandVal1Ptr, ref uint RandVal2Ptr, ref uint[] Array)
        {
            uint index = 0u;
            // Packs one byte from each seed into the key, high to low: the low byte of seed 0 (its
            // upper bits fall off in the unchecked shift), byte 1 of seed 1, byte 2 of seed 2 and
            // the low byte of seed 3, with byte indexes in the order BitConverter returns them.
            RandVal2Ptr = ((RandVal1Ptr[3] & 255u) | ((BitConverter.GetBytes(RandVal1Ptr[2])[2] | ((RandVal1Ptr[0] << 8 | BitConverter.GetBytes(RandVal1Ptr[1])[1]) << 8)) << 8));
            // Flattens the four seeds into 16 bytes so they can be reread as words below; on a
            // single machine this round trip gives each seed back unchanged.
            byte[] bytes = new byte[16];
            for (int i = 0; i < 4; i++)
            {
                byte[] wordBytes = BitConverter.GetBytes(RandVal1Ptr[i]);
                for (int j = 0; j < 4; j++)
                {
                    bytes[i * 4 + j] = wordBytes[j];
                }
            }
            do
            {
                // Entry i is (seed[i/4] >> (i%4)) & 31, a rotation of 0 to 31. With seed 0 = 100,
                // entries 0 to 3 are 4, 18, 25 and 12.
                Array[(int)index] = (BitConverter.ToUInt32(bytes, (int)(4 * (index / 4u))) >> (int)(index % 4u) & 31u);
                index += 1u;
            }
            while (index < 16u);
        }
        /// <summary>
        /// Fills vendors from the bundled xml/PTMVendors.xml asset. Each child of the document's
        /// last top-level node becomes one entry: its id attribute is the key, and its code and
        /// title children give the text. A duplicate id makes Dictionary.Add throw, and an empty
        /// asset leaves the table empty.
        /// </summary>
        private void PreloadVendorList()
        {
            this.vendors = new Dictionary<int, CSXSDVendor>();
            string text = "";
            using (StreamReader streamReader = new StreamReader(MainActivity.CurrentInstance.Assets.Open("xml/PTMVendors.xml")))
            {
                text = streamReader.ReadToEnd();
            }
            // With an empty asset every vendor lookup misses, so all colors fall back to
            // ZZZ/Unknown.
            if (text != "")
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(text);
                foreach (XmlNode xmlNode in xmlDocument.LastChild.ChildNodes)
                {
                    XmlElement xmlElement = (XmlElement)xmlNode;
                    // Convert.ToInt32 throws if the attribute is missing or not numeric, so every
                    // vendor element needs a numeric id.
                    int key = Convert.ToInt32(xmlNode.Attributes["id"].Value);
                    CSXSDVendor vendor = default(CSXSDVendor);
                    foreach (XmlNode childNode in xmlElement.ChildNodes)
                    {
                        if (childNode.Name == "code")
                        {
                            vendor.Code = childNode.InnerText;
                        }
                        if (childNode.Name == "title")
                        {
                            vendor.Title = childNode.InnerText;
                        }
                    }
                    this.vendors.Add(key, vendor);
                }
            }
        }
        /// <summary>
        /// Fixed-width fields are padded with NULs. The regex removes the first NUL and everything
        /// after it, so "310\0junk" becomes "310". Because '.' does not match a newline, any text
        /// after a newline that follows the NUL stays. Bytes are decoded with the platform's
        /// default encoding.
        /// </summary>
        private string ReadStringTrim(byte[] data, int offset, int length)
        {
            string text = Encoding.Default.GetString(data, offset, length);
            return new Regex("\\0.*").Replace(text, "");
        }
        /// <summary>
        /// Parses the whole file in order. headerOnly stops after the palette, text fields and
        /// strand defaults, before any cell or joint data is read. Every failure before CSPattern
        /// is created returns quietly with pattern left null.
        /// </summary>
        public CSXSDFormatAdapter(string filePath, bool headerOnly = false)
        {
            // Loaded before parsing because each color record is resolved against this table as it
            // is read.
            this.PreloadVendorList();
            byte[] array = new byte[1024];
            FileStream fileStream;
            try
            {
                fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            } catch
            {
                // Any open failure (missing file, no access, bad path) is swallowed here, leaving
                // pattern null.
                return;
            }
            fileStream.Read(array, 0, 2);
            // Two-byte format marker. Anything else closes the file and leaves pattern null. The
            // same value marks the optional layers read near the end.
            if (BitConverter.ToUInt16(array, 0) != 1296)
            {
                fileStream.Close();
                return;
            }
            this._pattern = new CSPattern(filePath);
            // Header block at a fixed offset: width and height in cells, the count of 10-byte
            // property records for LoadStitches, the joint count for the final LoadJoints call,
            // and two thread counts.
            fileStream.Seek(741L, SeekOrigin.Begin);
            fileStream.Read(array, 0, 14);
            this._pattern.Width = BitConverter.ToUInt16(array, 0);
            this._pattern.Height = BitConverter.ToUInt16(array, 2);
            // Passed to LoadStitches, which reads this many 10-byte property records after the
            // cell data.
            uint propCount = BitConverter.ToUInt32(array, 4);
            // Kept until the very end, where it sizes the main LoadJoints call after all optional
            // layers have been skipped.
            ushort jointCount = BitConverter.ToUInt16(array, 8);
            this._pattern.ThreadCountX = BitConverter.ToUInt16(array, 10);
            this._pattern.ThreadCountY = BitConverter.ToUInt16(array, 12);
            fileStream.Seek(761L, SeekOrigin.Begin);
            fileStream.Read(array, 0, 1);
            // The palette size is a single byte, so a file holds at most 255 colors. The loops
            // below size their tables as a multiple of this count.
            int colorCount = array[0];
            int recordLength = 123;
            // Color records follow as fixed 123-byte blocks, one per color, read straight through
            // without further seeking.
            fileStream.Seek(763L, SeekOrigin.Begin);
            for (int i = 0; i < colorCount; i++)
            {
                fileStream.Read(array, 0, recordLength);
                CSColor color = new CSColor(i);
                // Byte 2 holds the vendor id. Ids missing from the XML table fall back to code ZZZ
                // and title Unknown, here and for each blend.
                int key = array[2];
                if (this.vendors.ContainsKey(key))
                {
                    color.VendorCode = this.vendors[key].Code;
                    color.VendorTitle = this.vendors[key].Title;
                }
                else
                {
                    color.VendorCode = "ZZZ";
                    color.VendorTitle = "Unknown";
                }
                // Record layout: color code in bytes 3 to 13, name in 14 to 54, RGB in 55 to 57,
                // and the blend count as a ushort at 59.
                color.ColorCode = this.ReadStringTrim(array, 3, 11);
                color.ColorTitle = this.ReadStringTrim(array, 14, 41);
                color.RGB = new CSRGB(array[55], array[56], array[57]);
                int blendCount = BitConverter.ToUInt16(array, 59);
                int offset = 61;
                // Four 12-byte blend slots (one vendor byte plus an 11-byte code) always sit at
                // bytes 61 to 108. The offset moves past every slot, even unused ones, so the
                // strand bytes below always start at byte 109.
                for (int j = 0; j < 4; j++)
                {
                    key = array[offset];
                    offset++;
                    string colorCode = this.ReadStringTrim(array, offset, 11);
                    offset += 11;
                    // Only the first blendCount slots become blends; later slots are read but
                    // ignored.
                    if (j < blendCount)
                    {
                        string vendorTitle;
                        string vendorCode;
                        if (this.vendors.ContainsKey(key))
                        {
                            vendorCode = this.vendors[key].Code;
                            vendorTitle = this.vendors[key].Title;
                        }
                        else
                        {
                            vendorCode = "ZZZ";
                            vendorTitle = "Unknown";
                        }
                        CSColor.BlendColor blend = new CSColor.BlendColor
                        {
                            VendorCode = vendorCode,
                            VendorTitle = vendorTitle,
                            ColorCode = colorCode
                        };
                        color.Blends.Add(blend);
                    }
                }
                // One strand byte per blend, starting at byte 109. Each byte sets all seven stitch
                // kinds of that blend to the same count.
                for (int k = 0; k < blendCount; k++)
                {
                    color.Blends[k].Strands.Full = array[offset];
                    color.Blends[k].Strands.Half = array[offset];
                    color.Blends[k].Strands.Quarter = array[offset];
                    color.Blends[k].Strands.ThreeQuarter = array[offset];
                    color.Blends[k].Strands.Petit = array[offset];
                    color.Blends[k].Strands.FrenchKnot = array[offset];
                    color.Blends[k].Strands.BackStitch = array[offset];
                    offset++;
                }
                this._pattern.Colors.Add(color);
            }
            // Skips two bytes per color, then colorCount × 9 length-prefixed blocks. Each block is
            // read into a scratch buffer only to move the stream forward; its contents are never
            // used.
            fileStream.Seek(colorCount * 2, SeekOrigin.Current);
            for (int l = 0; l < colorCount * 9; l++)
            {
                fileStream.Read(array, 0, 2);
                int blobLength = BitConverter.ToUInt16(array, 0);
                if (blobLength > 0)
                {
                    byte[] data = new byte[blobLength];
                    fileStream.Read(data, 0, blobLength);
                }
            }
            // Eight ushort strand counts per color, in color order. Kinds 0 to 5 map to full,
            // half, quarter, backstitch, French knot and petit; kinds 6 and 7 are read and
            // dropped. For example, m = 13 gives color 1, kind 5, which sets Petit.
            for (int m = 0; m < colorCount * 8; m++)
            {
                int colorIndex = m / 8;
                int strandKind = m % 8;
                fileStream.Read(array, 0, 2);
                int strandCount = BitConverter.ToUInt16(array, 0);
                switch (strandKind)
                {
                    case 0:
                        this._pattern.Colors[colorIndex].Strands.Full = strandCount;
                        break;
                    case 1:
                        this._pattern.Colors[colorIndex].Strands.Half = strandCount;
                        break;
                    case 2:
                        this._pattern.Colors[colorIndex].Strands.Quarter = strandCount;
                        break;
                    case 3:
                        this._pattern.Colors[colorIndex].Strands.BackStitch = strandCount;
                        break;
                    case 4:
                        this._pattern.Colors[colorIndex].Strands.FrenchKnot = strandCount;
                        break;
                    case 5:
                        this._pattern.Colors[colorIndex].Strands.Petit = strandCount;
                        break;
                }
            }
            // Seven fixed-size blocks totalling 15360 bytes are skipped.
            fileStream.Seek(2400L, SeekOrigin.Current);
            fileStream.Seek(2400L, SeekOrigin.Current);
            fileStream.Seek(960L, SeekOrigin.Current);
            fileStream.Seek(2400L, SeekOrigin.Current);
            fileStream.Seek(2400L, SeekOrigin.Current);
            fileStream.Seek(2400L, SeekOrigin.Current);
            fileStream.Seek(2400L, SeekOrigin.Current);
            ushort[] symbolCodes = new ushort[colorCount];
            string[] fontNames = new string[colorCount];
            // The font table always has 240 entries of 53 bytes, whatever the palette size. Only
            // the first colorCount entries are kept, with the font name in their first 33 bytes.
            // Symbols start at 0, meaning none.
            for (int n = 0; n < 240; n++)
            {
                fileStream.Read(array, 0, 53);
                if (n < colorCount)
                {
                    fontNames[n] = this.ReadStringTrim(array, 0, 33);
                    symbolCodes[n] = 0;
                }
            }
            // Six candidate symbol codes per color. A candidate counts only if its high byte is
            // not 255 and it is non-negative as an Int16. Candidate 0 is taken as is, even when it
            // is 0, and later candidates replace it only while the code is still 0. So candidates
            // 0, 0xFFFF, 65 give 65.
            for (int i = 0; i < colorCount * 6; i++)
            {
                fileStream.Read(array, 0, 2);
                int colorIndex = i / 6;
                int candidate = i % 6;
                if (candidate == 0 && array[1] != 255 && BitConverter.ToInt16(array, 0) >= 0)
                {
                    symbolCodes[colorIndex] = BitConverter.ToUInt16(array, 0);
                }
                if (candidate > 0 && symbolCodes[colorIndex] == 0 && array[1] != 255 && BitConverter.ToInt16(array, 0) >= 0)
                {
                    symbolCodes[colorIndex] = BitConverter.ToUInt16(array, 0);
                }
            }
            // The 53-byte record after the table holds the default font name, used when a color's
            // own font has no mapping.
            fileStream.Read(array, 0, 53);
            string defaultFontName = this.ReadStringTrim(array, 0, 33);
            // Ten fixed blocks totalling 424 bytes are skipped to reach the canvas color.
            fileStream.Seek(33L, SeekOrigin.Current);
            fileStream.Seek(2L, SeekOrigin.Current);
            fileStream.Seek(4L, SeekOrigin.Current);
            fileStream.Seek(28L, SeekOrigin.Current);
            fileStream.Seek(120L, SeekOrigin.Current);
            fileStream.Seek(120L, SeekOrigin.Current);
            fileStream.Seek(12L, SeekOrigin.Current);
            fileStream.Seek(2L, SeekOrigin.Current);
            fileStream.Seek(2L, SeekOrigin.Current);
            fileStream.Seek(101L, SeekOrigin.Current);
            fileStream.Read(array, 0, 3);
            this.pattern.canvas.DefaultRGB = new CSRGB(array[0], array[1], array[2]);
            fileStream.Seek(65L, SeekOrigin.Current);
            fileStream.Read(array, 0, 41);
            this.pattern.info.title = this.ReadStringTrim(array, 0, 41);
            fileStream.Read(array, 0, 41);
            this.pattern.info.author = this.ReadStringTrim(array, 0, 41);
            fileStream.Read(array, 0, 41);
            this.pattern.info.company = this.ReadStringTrim(array, 0, 41);
            fileStream.Read(array, 0, 201);
            this.pattern.info.copyright = this.ReadStringTrim(array, 0, 201);
            // Skips 2055 bytes, then reads the canvas title from a 31-byte field.
            fileStream.Seek(2049L, SeekOrigin.Current);
            fileStream.Seek(6L, SeekOrigin.Current);
            fileStream.Read(array, 0, 31);
            this.pattern.canvas.Title = this.ReadStringTrim(array, 0, 31);
            fileStream.Seek(216L, SeekOrigin.Current);
            // Pattern-wide default strand counts for five stitch kinds, as ushorts at bytes 0 to
            // 8. French knot and three-quarter have no value here and are set to 2.
            fileStream.Read(array, 0, 14);
            this._pattern.strands.Full = BitConverter.ToUInt16(array, 0);
            this._pattern.strands.Half = BitConverter.ToUInt16(array, 2);
            this._pattern.strands.Quarter = BitConverter.ToUInt16(array, 4);
            this._pattern.strands.BackStitch = BitConverter.ToUInt16(array, 6);
            this._pattern.strands.Petit = BitConverter.ToUInt16(array, 8);
            this._pattern.strands.FrenchKnot = 2;
            this._pattern.strands.ThreeQuarter = 2;
            // Second pass over the palette, run after the default font and pattern strands are
            // known. It resolves each symbol and fills in missing strand counts.
            for (int i = 0; i < this.pattern.Colors.Count; i++)
            {
                CSColor color = this.pattern.Colors[i];
                if (symbolCodes[i] > 0)
                {
                    // '@' is stripped before the lookup in CSFormatReader.FontRelations. If that
                    // font has no mapping, the default font is tried. If neither maps the code,
                    // the color gets no symbol.
                    string fontName = fontNames[i].Replace("@", "");
                    if (!CSFormatReader.FontRelations.ContainsKey(fontName))
                    {
                        fontName = defaultFontName.Replace("@", "");
                    }
                    if (CSFormatReader.FontRelations.ContainsKey(fontName) && CSFormatReader.FontRelations[fontName].ContainsKey(symbolCodes[i]))
                    {
                        ushort symbolCode = CSFormatReader.FontRelations[fontName][symbolCodes[i]];
                        // The mapped code becomes a one-character string, and UsedColorSymbols
                        // records each distinct code once.
                        this.pattern.Colors[i].Symbol = new String(Convert.ToChar(symbolCode), 1);
                        if (!this.pattern.UsedColorSymbols.ContainsKey(symbolCode))
                        {
                            this.pattern.UsedColorSymbols.Add(symbolCode, true);
                        }
                    }
                }
                // A zero per-color count means unset and takes the pattern default. The per-color
                // table above never fills ThreeQuarter, so it gets the pattern default of 2 unless
                // it already held a non-zero value.
                if (color.Strands.BackStitch == 0)
                {
                    color.Strands.BackStitch = this._pattern.strands.BackStitch;
                }
                if (color.Strands.FrenchKnot == 0)
                {
                    color.Strands.FrenchKnot = this._pattern.strands.FrenchKnot;
                }
                if (color.Strands.Full == 0)
                {
                    color.Strands.Full = this._pattern.strands.Full;
                }
                if (color.Strands.Half == 0)
                {
                    color.Strands.Half = this._pattern.strands.Half;
                }
                if (color.Strands.Petit == 0)
                {
                    color.Strands.Petit = this._pattern.strands.Petit;
                }
                if (color.Strands.Quarter == 0)
                {
                    color.Strands.Quarter = this._pattern.strands.Quarter;
                }
                if (color.Strands.ThreeQuarter == 0)
                {
                    color.Strands.ThreeQuarter = this._pattern.strands.ThreeQuarter;
                }
            }
            // Header-only callers stop here with the palette and text complete but no stitches,
            // nodes or backstitches.
            if (headerOnly)
            {
                fileStream.Close();
                return;
            }
            // Skips 16994 bytes to reach the cell data. LoadStitches must run here because the
            // records below start right after the property records it reads.
            fileStream.Seek(16994L, SeekOrigin.Current);
            this.LoadStitches(fileStream, propCount);
            fileStream.Seek(2L, SeekOrigin.Current);
            fileStream.Read(array, 0, 2);
            // A count of trailing records, each starting with a 2-byte tag. Only tag 4 followed by
            // the ASCII tag "sps1" is examined further; for any other tag, only its 2 bytes are
            // consumed.
            ushort recordCount = BitConverter.ToUInt16(array, 0);
            for (int i = 0; i < recordCount; i++)
            {
                fileStream.Read(array, 0, 2);
                if (BitConverter.ToUInt16(array, 0) == 4)
                {
                    fileStream.Seek(2L, SeekOrigin.Current);
                    fileStream.Read(array, 0, 4);
                    if (Encoding.ASCII.GetString(array, 0, 4) == "sps1")
                    {
                        // Skips 514 bytes, then reads up to three layers. Each layer is a 10-byte
                        // block followed by the same 2-byte marker as the file header. A
                        // mismatched marker ends the layer loop, with those 12 bytes already
                        // consumed.
                        fileStream.Seek(256L, SeekOrigin.Current);
                        fileStream.Seek(256L, SeekOrigin.Current);
                        fileStream.Seek(2L, SeekOrigin.Current);
                        int layer = 0;
                        while (layer < 3)
                        {
                            fileStream.Read(array, 0, 10);
                            fileStream.Read(array, 0, 2);
                            if (BitConverter.ToUInt16(array, 0) == 1296)
                            {
                                fileStream.Read(array, 0, 2);
                                ushort layerJointCount = BitConverter.ToUInt16(array, 0);
                                if (layerJointCount > 0)
                                {
                                    List<CSNode> layerNodes = new List<CSNode>();
                                    List<CSBackstitch> layerBackstitches = new List<CSBackstitch>();
                                    // Layer joints are parsed into throwaway lists only to move
                                    // the stream past them, so the main joint block that follows
                                    // is read from the right position.
                                    this.LoadJoints(fileStream, layerJointCount, ref layerNodes, ref layerBackstitches);
                                }
                                layer++;
                                continue;
                            }
                            break;
                        }
                    }
                }
            }
            // The main joint list goes straight into the pattern's nodes and backstitches, using
            // the header's joint count.
            this.LoadJoints(fileStream, jointCount, ref this._pattern.nodes, ref this._pattern.backstitches);
            fileStream.Close();
        }
        /// <summary>
        /// Reads count joint records, each a 2-byte type followed by a type-specific body.
        /// Backstitches, beads and French knots go into the given lists; other types are skipped by
        /// length. A color byte at or beyond Colors.Count leaves that item's color unset rather
        /// than failing.
        /// </summary>
        private void LoadJoints(FileStream fs, ushort count, ref List<CSNode> nodes, ref List<CSBackstitch> backstitches)
        {
            byte[] array = new byte[512];
            for (int i = 0; i < count; i++)
            {
                fs.Read(array, 0, 2);
                ushort type = BitConverter.ToUInt16(array, 0);
                switch (type)
                {
                    // Types 2 and 5 are backstitches with a 12-byte body: end points as ushorts at
                    // bytes 2 to 8 and the color index at byte 10.
                    case 2:
                    case 5:
                    {
                        fs.Read(array, 0, 12);
                        CSBackstitch backstitch = new CSBackstitch();
                        backstitch.x1 = BitConverter.ToUInt16(array, 2);
                        backstitch.y1 = BitConverter.ToUInt16(array, 4);
                        backstitch.x2 = BitConverter.ToUInt16(array, 6);
                        backstitch.y2 = BitConverter.ToUInt16(array, 8);
                        if (array[10] < this._pattern.Colors.Count)
                        {
                            backstitch.color = this._pattern.Colors[array[10]];
                        }
                        backstitches.Add(backstitch);
                        break;
                    }
                    // Type 4 has a fixed 23-byte body that is skipped.
                    case 4:
                        fs.Seek(23L, SeekOrigin.Current);
                        break;
                    // Type 6 is a bead with a 10-byte body: position at bytes 2 and 4, color index
                    // at byte 6.
                    case 6:
                    {
                        CSNode bead = new CSNode();
                        bead.Type = CSNode.NodeType.Bead;
                        fs.Read(array, 0, 10);
                        bead.X = BitConverter.ToUInt16(array, 2);
                        bead.Y = BitConverter.ToUInt16(array, 4);
                        if (array[6] < this._pattern.Colors.Count)
                        {
                            bead.Color = this._pattern.Colors[array[6]];
                        }
                        nodes.Add(bead);
                        break;
                    }
                    default:
                    {
                        // Type 1 is a French knot laid out like a backstitch, with a 12-byte body,
                        // position at bytes 2 and 4, and color at byte 10.
                        if (type == 1)
                        {
                            CSNode knot = new CSNode();
                            knot.Type = CSNode.NodeType.FrenchKnot;
                            fs.Read(array, 0, 12);
                            knot.X = BitConverter.ToUInt16(array, 2);
                            knot.Y = BitConverter.ToUInt16(array, 4);
                            if (array[10] < this._pattern.Colors.Count)
                            {
                                knot.Color = this._pattern.Colors[array[10]];
                            }
                            nodes.Add(knot);
                        }
                        else
                        {
                            // Any other type has a variable body: 3 bytes, a ushort entry count,
                            // then 4 bytes per entry. An entry count of 5 consumes 3 + 2 + 20 = 25
                            // bytes after the type.
                            fs.Seek(3L, SeekOrigin.Current);
                            fs.Read(array, 0, 2);
                            ushort entryCount = BitConverter.ToUInt16(array, 0);
                            fs.Seek(entryCount * 4, SeekOrigin.Current);
                        }
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Decodes the cell grid. It reads four seeds, then chunks of words, each XORed with a
        /// running keystream and run-length expanded into one word per cell, row by row. It then
        /// reads propCount 10-byte property records and turns each cell into stitches. The
        /// keystream state carries across chunks, so the chunks must be decoded in file order.
        /// </summary>
        private void LoadStitches(FileStream fs, uint propCount)
        {
            // 32768 bytes limit a chunk to 8192 words; a larger count ends decoding.
            byte[] array = new byte[32768];
            // Bit 30 set with bit 31 clear marks a run header. Bit 31 is also what marks a
            // partial-stitch cell further down.
            uint runBit = 1073741824u;
            uint partBit = 2147483648u;
            int cellCount = this._pattern.Width * this._pattern.Height;
            List<uint> cellWords = new List<uint>();
            uint key = 0u;
            uint[] rotations = new uint[16];
            uint[] seeds = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                fs.Read(array, 0, 4);
                seeds[i] = BitConverter.ToUInt32(array, 0);
            }
            this.ObfuscateRandomizer(ref seeds, ref key, ref rotations);
            int rotationIndex = 0;
            // Stops once enough words cover every cell, at the end of the stream, or on an
            // oversized chunk. A zero-length chunk is accepted and reading moves on to the next
            // chunk.
            while (cellWords.Count < cellCount)
            {
                if (fs.Read(array, 0, 4) < 4)
                {
                    break;
                }
                uint wordCount = BitConverter.ToUInt32(array, 0);
                if (wordCount > (uint)(array.Length / 4))
                {
                    break;
                }
                if (wordCount != 0u)
                {
                    fs.Read(array, 0, (int)(wordCount * 4u));
                    uint[] words = new uint[(int)wordCount];
                    for (int j = 0; j < (int)wordCount; j++)
                    {
                        words[j] = BitConverter.ToUInt32(array, j * 4);
                        // Each word is XORed with the current key and seeds[0]. Then the key
                        // rotates by the next table entry (cycling through all 16) and seeds[0]
                        // grows by seeds[1], wrapping in uint arithmetic.
                        words[j] = (words[j] ^ key ^ seeds[0]);
                        key = this.ROL4(key, rotations[rotationIndex]);
                        seeds[0] += seeds[1];
                        rotationIndex = (rotationIndex + 1) % 16;
                    }
                    for (int k = 0; k < (int)wordCount; k++)
                    {
                        int repeat = 1;
                        // The run length sits in bits 16 to 29 of the header, and the following
                        // word is repeated that many times. Header 0x40050000 repeats the next
                        // word 5 times, while a length of 0 drops the next word entirely.
                        if ((words[k] & runBit) != 0u && (words[k] & partBit) == 0u)
                        {
                            repeat = ((int)words[k] & 1073741823) >> 16;
                            k++;
                        }
                        while (repeat > 0)
                        {
                            cellWords.Add(words[k]);
                            repeat--;
                        }
                    }
                }
            }
            // Property records follow the last chunk directly. Partial cells refer to them by
            // index.
            List<byte[]> records = new List<byte[]>();
            for (int l = 0; l < propCount; l++)
            {
                byte[] record = new byte[10];
                fs.Read(record, 0, 10);
                records.Add(record);
            }
            // Only the first cellCount words are used. Any surplus from a run that overshoots the
            // grid is ignored, and a short list leaves the remaining cells empty.
            for (int m = 0; m < cellCount; m++)
            {
                if (m >= cellWords.Count)
                {
                    break;
                }
                byte[] bytes = BitConverter.GetBytes(cellWords[m]);
                // A top byte of 15 (in BitConverter byte order) marks an empty cell with no
                // stitches.
                if (bytes[3] != 15)
                {
                    int row = (int)Math.Floor((float)m / this._pattern.Width);
                    // Cells arrive row by row, but offsets are stored column-major as column ×
                    // Height + row. With Width 10 and Height 8, m = 23 is row 2, column 3, giving
                    // offset 26.
                    int offset = m % this._pattern.Width * this._pattern.Height + row;
                    if ((bytes[3] & 128) != 0)
                    {
                        // The 15-bit index in bits 16 to 30 is extended by bits 11 to 15 of the
                        // low half, shifted to bit 15. A low half of 0x0800 with bits 16 to 30
                        // equal to 3 gives record 32771. Indexes past the records read are
                        // skipped.
                        uint indexHigh = (cellWords[m] & 65535u) >> 11 << 15;
                        uint recordIndex = (cellWords[m] >> 16 & 32767u) + indexHigh;
                        if (recordIndex < (uint)records.Count)
                        {
                            byte[] record = records[(int)recordIndex];
                            // Flag byte 0 selects half and quarter stitches, with colors in bytes
                            // 2 to 7. Flag byte 1 selects petit stitches, which reuse the quarter
                            // color byte of the same corner. These color bytes must be valid
                            // indexes into Colors, because the indexer is not guarded here.
                            if ((record[0] & 1) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[2]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.HalfTop;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[0] & 2) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[3]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.HalfBottom;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[0] & 4) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[4]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.QuarterTL;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[0] & 16) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[6]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.QuarterTR;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[0] & 32) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[7]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.QuarterBR;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[0] & 8) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[5]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.QuarterBL;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[1] & 1) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[4]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.PetitTL;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[1] & 4) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[6]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.PetitTR;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[1] & 8) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[7]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.PetitBR;
                                this._pattern.stitches.Add(stitch);
                            }
                            if ((record[1] & 2) != 0)
                            {
                                CSStitch stitch = new CSStitch();
                                stitch.Color = this._pattern.Colors[record[5]];
                                stitch.Offset = (uint)offset;
                                stitch.Type = CSStitch.StitchType.PetitBL;
                                this._pattern.stitches.Add(stitch);
                            }
                        }
                    }
                    else
                    {
                        // Any other non-empty cell is a single full stitch whose color index is
                        // byte 2 of the word.
                        CSStitch stitch = new CSStitch();
                        stitch.Color = this._pattern.Colors[bytes[2]];
                        stitch.Offset = (uint)offset;
                        stitch.Type = CSStitch.StitchType.Full;
                        this._pattern.stitches.Add(stitch);
                    }
                }
            }
        }
    }
}
