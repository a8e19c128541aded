using System.IO;
using System.Linq;
using Android.Content;
using Evtelio;
using LicenseVerificationLibrary;
using LicenseVerificationLibrary.Obfuscator;
using Xunit;
using ItemType = Evtelio.CSPattern.ItemType;

namespace Evtelio.Tests
{
	/// <summary>The pattern core: reading files, marking progress, per-pattern state.</summary>
	public class PatternCoreTests : TestApp
	{
		/// <summary>
		/// Copies the test file into the data folder, optionally under another name, then reads it;
		/// the extension of that name decides whether a pattern comes back.
		/// </summary>
		CSPattern Read(string name, string asName = null)
		{
			return new CSFormatReader(Copy(name, asName)).pattern;
		}

		[Fact]
		public void XsdReadsCellsPartStitchAndBackstitch()
		{
			CSPattern p = Read("mini.xsd");
			Assert.Equal(3, p.Width);
			Assert.Equal(2, p.Height);
			Assert.Equal(new[] { "310", "321" }, p.Colors.Select(c => c.ColorCode));
			Assert.Equal("Test XSD", p.info.title);
			// Totals is indexed by the ItemType value cast to int.
			Assert.Equal(4, p.Totals[(int)ItemType.Full]);
			Assert.Equal(1, p.Totals[(int)ItemType.Half]);
			Assert.Single(p.backstitches);
			Assert.Empty(p.nodes);
			// Row-major file cells: row 0 = black, black, red; row 1 = red, part stitch, empty.
			Assert.Equal(p.Colors[1], p.Offsets[2 * p.Height + 0].Single().Color);
			Assert.Equal(p.Colors[1], p.Offsets[0 * p.Height + 1].Single().Color);
			Assert.Empty(p.Offsets[2 * p.Height + 1]);
			// Every colour gets a non-empty symbol.
			Assert.All(p.Colors, c => Assert.NotEqual("", c.Symbol));
		}

		[Fact]
		public void ScrambledXsdReadsLikePlain()
		{
			// Compares offset, type and colour index of every stitch, in order.
			CSPattern plain = Read("mini.xsd"), scrambled = Read("mini_obf.xsd");
			Assert.Equal(plain.stitches.Select(s => (s.Offset, s.Type, s.Color.Index)),
				scrambled.stitches.Select(s => (s.Offset, s.Type, s.Color.Index)));
		}

		[Fact]
		public void XsdCutOffAfterAnEmptyStitchChunkStillLoads()
		{
			// mini.xsd up to its 4 seed words (its last 56 bytes are stitch chunk, records and
			// joints), then an empty chunk and the end of the file.
			byte[] full = File.ReadAllBytes(TestData("mini.xsd"));
			string path = Path.Combine(DataDirectory, "cut.xsd");
			// Drops the last 56 bytes and appends four zero bytes. The read runs on a task with a
			// 10000 ms wait, so a reader that loops fails the test instead of hanging it.
			File.WriteAllBytes(path, full.Take(full.Length - 56).Concat(new byte[4]).ToArray());
			var load = System.Threading.Tasks.Task.Run(() => new CSFormatReader(path).pattern);
			Assert.True(load.Wait(10000), "The reader does not return");
			// The cut file still gives a pattern, only with no stitches.
			Assert.Empty(load.Result.stitches);
		}

		[Theory]
		[InlineData("mini7.pat")]
		[InlineData("mini8.pat")]
		public void PatReadsCellsKnotsAndBackstitch(string name)
		{
			CSPattern p = Read(name);
			Assert.Equal(3, p.Width);
			Assert.Equal(2, p.Height);
			Assert.Equal(2, p.Colors.Count);
			Assert.Single(p.backstitches);
			// Column-major runs: c0 = black, red; c1 = black, empty; c2 = red, black.
			Assert.Empty(p.Offsets[1 * p.Height + 1]);
			Assert.Equal(p.Colors[1], p.Offsets[0 * p.Height + 1].Single().Color);
			Assert.Equal(p.Colors[0], p.Offsets[2 * p.Height + 1].Single().Color);
			// Only mini7.pat carries a knot.
			Assert.Equal(name == "mini7.pat" ? 1 : 0, p.nodes.Count);
		}

		[Fact]
		public void NoPatternFromUnknownExtensionOrWrongMagic()
		{
			// The same bytes under an unknown extension give null, as do 900 zero bytes named .pat
			// and a .pat file named .xsd.
			Assert.Null(Read("mini.xsd", "mini.bin"));
			File.WriteAllBytes(Path.Combine(DataDirectory, "bad.pat"), new byte[900]);
			Assert.Null(new CSFormatReader(Path.Combine(DataDirectory, "bad.pat")).pattern);
			Assert.Null(Read("mini7.pat", "mixed.xsd"));
		}

		[Fact]
		public void MarksAreSavedAndReadBack()
		{
			// Marks one cell, the knot and the first half of the backstitch, then commits.
			CSPattern p = Read("mini7.pat");
			CSStitch cell = p.Offsets[0].Single();
			p.Stats.ToggleCellHatch(cell, true);
			p.Stats.ToggleNodeHatch(p.nodes[0], true);
			p.Stats.ToggleLineHatch(p.backstitches[0], new Interval<float>(0, 0.5f), true);
			p.Stats.Commit();
			string stats = Path.Combine(DataDirectory, "files", "mini7.pat.stats");
			// Commit can return before the file exists, so the test polls up to 50 times at 100
			// ms, then waits 200 ms more for the write to end.
			for (int i = 0; i < 50 && !File.Exists(stats); i++)
				System.Threading.Thread.Sleep(100);
			System.Threading.Thread.Sleep(200);

			// A fresh read loads the marks: the marked cell is set, the next one is not, half the
			// line is done and the full-stitch total is 1.
			CSPattern again = Read("mini7.pat");
			Assert.True(again.Stats.TestCellHatch(again.Offsets[0].Single()));
			Assert.False(again.Stats.TestCellHatch(again.Offsets[1].Single()));
			Assert.True(again.Stats.TestNodeHatch(again.nodes[0]));
			Assert.Equal(0.5f, again.Stats.GetLineTotal(again.backstitches[0]), 3);
			Assert.Equal(1, again.Stats.DefaultCounter.Totals[(int)ItemType.Full]);
		}

		[Fact]
		public void UnmarkingFromALinesStartCutsItsDoneRange()
		{
			CSPattern p = Read("mini.xsd");
			CSBackstitch line = p.backstitches[0];
			p.Stats.ToggleLineHatch(line, new Interval<float>(0, 0.5f), true);
			// Clamped to start at 0, as a tap near the line's start is.
			p.Stats.ToggleLineHatch(line, new Interval<float>(-0.2f, 0.25f), false);
			Assert.Equal(0.25f, p.Stats.GetLineTotal(line), 3);
		}

		[Fact]
		public void CommittedStateIsRestoredByInit()
		{
			CSPattern p = Read("mini.xsd");
			// Crop and highlights each need their Commit call; a new read restores both, plus the
			// custom canvas colour.
			p.Crop = new CSPattern.CropBounds { Col1 = 1, Row1 = 0, Col2 = 3, Row2 = 2 };
			p.CommitCrop();
			p.Colors[1].Highlighted = true;
			p.CommitColorHighlights();
			p.SetCustomCanvasColor(Android.Graphics.Color.Argb(255, 0, 0, 255), 0);

			CSPattern again = Read("mini.xsd");
			Assert.Equal((1, 0, 3, 2), (again.Crop.Col1, again.Crop.Row1, again.Crop.Col2, again.Crop.Row2));
			Assert.True(again.Colors[1].Highlighted);
			// Highlighting one colour leaves the other colours disabled.
			Assert.False(again.Colors[0].Enabled);
			Assert.True(again.canvas.UseCustomRGB);

			// A null Crop, once committed, is read back as null; the diagonal keeps its negative
			// Col1, and the canvas is back to no custom colour.
			again.Crop = null;
			again.CommitCrop();
			again.Diagonal = new CSPattern.DiagonalBounds { Col1 = -1, Col2 = 2, Direction = 1 };
			again.CommitDiagonal();
			again.ResetCanvasColor();
			CSPattern third = Read("mini.xsd");
			Assert.Null(third.Crop);
			Assert.Equal((-1, 2, 1), (third.Diagonal.Col1, third.Diagonal.Col2, third.Diagonal.Direction));
			Assert.False(third.canvas.UseCustomRGB);
		}

		class ReversingObfuscator : IObfuscator
		{
			/// <summary>
			/// Turns 42 with key count into count:24, the key, a colon and the reversed value.
			/// </summary>
			public string Obfuscate(string original, string key)
			{
				return key + ":" + new string(original.Reverse().ToArray());
			}

			public string Unobfuscate(string obfuscated, string key)
			{
				// A value without the key prefix throws ValidationException, which the last test
				// triggers by tampering.
				if (!obfuscated.StartsWith(key + ":"))
					throw new ValidationException();
				return new string(obfuscated.Substring(key.Length + 1).Reverse().ToArray());
			}
		}

		[Fact]
		public void PreferenceObfuscatorKeepsPutsUntilCommit()
		{
			ISharedPreferences sp = MainActivity.CurrentInstance.GetSharedPreferences("lvl", FileCreationMode.Private);
			var prefs = new PreferenceObfuscator(sp, new ReversingObfuscator());
			// A put is not visible before Commit, so GetValue still returns the default 7.
			prefs.PutValue("count", 42);
			Assert.Equal(7, prefs.GetValue("count", 7));
			prefs.Commit();
			Assert.Equal("count:24", sp.GetString("count", null));
			Assert.Equal(42, prefs.GetValue<int>("count"));
			sp.Edit().PutString("count", "tampered").Commit();
			Assert.Equal(7, prefs.GetValue("count", 7));
		}
	}
}
