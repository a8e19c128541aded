using System;
using System.IO;
using System.Linq;
using PointF = Android.Graphics.PointF;
using Rect = Android.Graphics.Rect;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using Xunit;

namespace Evtelio.Tests
{
	/// <summary>
	/// The viewer's Legend, Options and Project popovers (jobs J30-J39), driven through the host as
	/// a user would: open a pattern, tap the menu bar, tap rows, switches and sliders.
	/// </summary>
	public class PopoverTests : TestApp
	{
		AndroidHost host;
		CSView view;

		CSPattern Pattern
		{
			get { return view.Pattern; }
		}

		/// <summary>Launches the app on a test pattern (patched first if asked) and waits for the viewer.</summary>
		void Open(string name, Action<byte[]> patch = null)
		{
			string path = Copy(name);
			if (patch != null)
			{
				byte[] data = File.ReadAllBytes(path);
				patch(data);
				File.WriteAllBytes(path, data);
			}
			host = Launch(path);
			WaitViewer();
		}

		/// <summary>Launches the app again in the same data folder: it reopens the recent pattern.</summary>
		void Reopen()
		{
			host = Launch();
			WaitViewer();
		}

		void WaitViewer()
		{
			Assert.True(host.Until(() => (view = host.Activity.FindViewById<CSView>(Resource.Id.StitchView)) != null
				&& view.Pattern != null && view.Factor > 0 && view.GetX() == 0));
			// The first touch re-centres a small pattern on the area beside the rulers
			// (CheckOffsetLimits); done here so that cell positions hold from the first tap.
			host.Run(() => view.CheckOffsetLimits());
		}

		/// <summary>Taps the centre of a text (or glyph) that a view drew, the top window first.</summary>
		void Tap(string text)
		{
			PointF p = host.FindText(text);
			Assert.True(p != null, "\"" + text + "\" is not drawn");
			host.Tap(p.X, p.Y);
		}

		/// <summary>Taps the centre of a cell of the chart.</summary>
		void TapCell(int col, int row)
		{
			Rect b = host.Bounds(view);
			PointF p = host.Run(() => new PointF(b.Left + view.Offset.X + view.RenderAreaOffset + (col + .5f) * view.Factor,
				b.Top + view.Offset.Y + (row + .5f) * view.Factor));
			host.Tap(p.X, p.Y);
		}

		/// <summary>The shown rows of a list (header views included), found by id name.</summary>
		View[] Rows(string listId)
		{
			return host.Run(() =>
			{
				var list = (ViewGroup)host.Find(listId);
				return Enumerable.Range(0, list.ChildCount).Select(i => list.GetChildAt(i)).ToArray();
			});
		}

		string[] Texts(View[] rows, int labelId)
		{
			return host.Run(() => rows.Select(r => r.FindViewById<TextView>(labelId)).Where(t => t != null).Select(t => t.Text).ToArray());
		}

		/// <summary>Taps a view found in a row.</summary>
		void TapIn(View row, int id)
		{
			host.Tap(host.Run(() => row.FindViewById(id)));
		}

		/// <summary>
		/// The .stats file's counts: marked cells, done knots, lines with done ranges, timers and
		/// days (the §3.1 layout); null while it is missing or half written.
		/// </summary>
		int[] StatsFile()
		{
			try
			{
				byte[] d = File.ReadAllBytes(Path.Combine(DataDirectory, "files", Pattern.FileName + ".stats"));
				int cellCount = (int)BitConverter.ToUInt32(d, 6), o = 22;
				int cells = d.Skip(o).Take(cellCount).Count(b => b != 0);
				o += cellCount;
				int nodes = (int)BitConverter.ToUInt32(d, o);
				o += 4 + 4 * nodes;
				int lines = (int)BitConverter.ToUInt32(d, o);
				o += 4;
				for (int i = 0; i < lines; i++)
					o += 12 + 8 * (int)BitConverter.ToUInt32(d, o + 8);
				int timers = (int)BitConverter.ToUInt32(d, o);
				o += 4 + 45 * timers;
				int days = (int)BitConverter.ToUInt32(d, o);
				if (o + 4 + 36 * days != d.Length)
					return null;
				return new[] { cells, nodes, lines, timers, days };
			}
			catch (Exception e) when (e is IOException || e is ArgumentException)
			{
				return null;
			}
		}

		void AssertStatsFile(params int[] expected)
		{
			Assert.True(host.Until(() => expected.SequenceEqual(StatsFile() ?? new int[0])),
				"stats file " + string.Join(",", StatsFile() ?? new int[0]) + ", expected " + string.Join(",", expected));
		}

		readonly Xunit.Abstractions.ITestOutputHelper output;
		public PopoverTests(Xunit.Abstractions.ITestOutputHelper output) { this.output = output; }

		[Fact]
		public void J30_LegendListsTheColoursOfEachStitchKind()
		{
			// mini7.pat with its French knot turned into a bead: 310 has full stitches and the
			// backstitch, 321 full stitches and the bead.
			Open("mini7.pat", d => d[d.Length - 19] = 5);
			Tap("Legend");
			View[] rows = Rows("legendList");
			Assert.Equal(new[] { "310", "321" }, Texts(rows, Resource.Id.labelCode));
			Assert.Equal(new[] { "DMC", "DMC" }, Texts(rows, Resource.Id.labelVendor));
			Assert.Equal(new[] { "Black", "Red" }, Texts(rows, Resource.Id.labelName));
			host.Run(() =>
			{
				for (int i = 0; i < 2; i++)
				{
					Assert.Same(Pattern.Colors[i], rows[i].FindViewById<LegendColorSample>(Resource.Id.viewColor).Color);
					var strands = rows[i].FindViewById<LegendColorStrands>(Resource.Id.viewStrands);
					Assert.Same(Pattern.Colors[i].Strands, strands.Strands);
					Assert.Equal(Pattern.Colors[i].HasItems, strands.Types);
				}
			});
			Assert.NotNull(host.FindText(Pattern.Colors[1].Symbol));

			Tap("Backstitch");
			Assert.Equal(new[] { "310" }, Texts(Rows("legendList"), Resource.Id.labelCode));
			Tap("Beads");
			Assert.Equal(new[] { "321" }, Texts(Rows("legendList"), Resource.Id.labelCode));
			Tap("Stitches");
			Assert.Equal(2, Rows("legendList").Length);
		}

		int[] Highlights()
		{
			return host.Run(() => Pattern.Colors.Where(c => c.Highlighted).Select(c => c.Index).ToArray());
		}

		void AssertHighlighted(params int[] indexes)
		{
			Assert.Equal(indexes, Highlights());
			host.Run(() =>
			{
				Assert.Equal(indexes, Pattern.Preferences.GetListOfInt("highlightedColors"));
				Assert.All(Pattern.Colors, c => Assert.Equal(indexes.Length == 0 || indexes.Contains(c.Index), c.Enabled));
			});
		}

		[Fact]
		public void J31_HighlightColoursAndClearThem()
		{
			Open("mini.xsd");
			// Legend row: black highlighted, red dimmed, and red cells can't be marked.
			Tap("Legend");
			TapIn(Rows("legendList")[0], Resource.Id.buttonHighlight);
			AssertHighlighted(0);
			Assert.False(host.Find<CSGlyphButton>("clearHighlightButton").Disabled);
			host.Back();
			Tap("\uE639");
			TapCell(2, 0);
			TapCell(0, 0);
			Assert.Equal(new uint[] { 0 }, host.Run(() => Pattern.Stats.CellHatches.Keys.ToArray()));

			// The legend's clear glyph.
			Tap("Legend");
			Tap("\uE628");
			AssertHighlighted();
			host.Back();

			// An eyedropper row.
			Tap("\uE63D");
			TapCell(2, 0);
			output.WriteLine(host.Dump());
			host.Tap(host.Find("eyedropperHighlighted"));
			AssertHighlighted(1);

			// The widget's button (view mode).
			Tap("\uE638");
			host.Tap("clearHighlightButton");
			AssertHighlighted();

			// Kept with the pattern.
			Tap("Legend");
			TapIn(Rows("legendList")[1], Resource.Id.buttonHighlight);
			Reopen();
			AssertHighlighted(1);
		}
	}
}
