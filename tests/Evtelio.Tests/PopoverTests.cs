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
	/// The viewer's Legend, Options and Project popovers, driven through the host as
	/// a user would: open a pattern, tap the menu bar, tap rows, switches and sliders.
	/// </summary>
	public class PopoverTests : TestApp
	{
		// Glyphs drawn by the tool bar, the legend's option bar and the timers bar.
		const string PanTool = "\uE638", HatchTool = "\uE639", EyedropperTool = "\uE63D", ClearHighlights = "\uE628", AddTimer = "\uE621";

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

		/// <summary>The view in the open popover whose Tag is that value.</summary>
		View Tagged(string tag)
		{
			return host.Run(() => CSPopoverView.ActivePopover.FindViewWithTag(tag));
		}

		/// <summary>
		/// Scrolls a list or scroll view (a drag up along its left edge) until the view is inside
		/// it; by default the open popover's scroll view.
		/// </summary>
		void Reveal(View v, View scroller = null)
		{
			scroller = scroller ?? host.Run(() => CSPopoverView.ActivePopover.GetChildAt(0));
			Rect s = host.Bounds(scroller), b = host.Bounds(v);
			if (b.Bottom > s.Bottom - 20)
				host.Drag(s.Left + 8, s.Bottom - 20, s.Left + 8, s.Bottom - 20 - (b.Bottom - s.Bottom) - 100);
		}

		/// <summary>Taps an options switch, found by its tag (the CSOptions property it sets).</summary>
		void TapSwitch(string name)
		{
			View sw = Tagged(name);
			Reveal(sw);
			host.Tap(sw);
		}

		/// <summary>Taps a view at a point given as fractions of its width and height.</summary>
		void TapAt(View v, float fx, float fy)
		{
			Rect b = host.Bounds(v);
			host.Tap(b.Left + fx * b.Width(), b.Top + fy * b.Height());
		}

		/// <summary>Opens the Project popover on a page (Progress, Counters or Project info).</summary>
		void Project(string page)
		{
			Tap("Project");
			Tap(page);
		}

		/// <summary>The figures of a block of tiles (counterDefaultList, counterList): stitch kind and value text.</summary>
		string[] Tiles(View block)
		{
			return host.Run(() =>
			{
				var rows = (ViewGroup)block;
				return Enumerable.Range(0, rows.ChildCount).Select(i => (ViewGroup)rows.GetChildAt(i))
					.SelectMany(row => Enumerable.Range(0, row.ChildCount).Select(k => row.GetChildAt(k)))
					.Select(t => (CSPattern.ItemType)(int)(Java.Lang.Number)t.Tag + " " + t.FindViewById<TextView>(Resource.Id.counterItemValue).Text)
					.ToArray();
			});
		}

		/// <summary>The rows of the timers list, newest first (the list's header left out), scrolled into view.</summary>
		View[] Timers()
		{
			Rect s = host.Bounds(host.Find("projectProgress"));
			host.Drag(s.Left + 8, s.Bottom - 20, s.Left + 8, s.Top + 20);
			return Rows("projectProgress").Where(r => host.Run(() => r.FindViewById(Resource.Id.counterControl) != null)).ToArray();
		}

		/// <summary>
		/// The .stats file's counts: marked cells, done knots, lines with done ranges, timers and
		/// days; null while it is missing or half written.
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

		[Fact]
		public void LegendListsTheColoursOfEachStitchKind()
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
		public void HighlightColoursAndClearThem()
		{
			Open("mini.xsd");
			// Legend row: black highlighted, red dimmed, and red cells can't be marked.
			Tap("Legend");
			TapIn(Rows("legendList")[0], Resource.Id.buttonHighlight);
			AssertHighlighted(0);
			Assert.Equal(new[] { 237, 219 }, host.Run(() => Rows("legendList")
				.Select(r => (int)((Android.Graphics.Drawables.ColorDrawable)r.Background).Color.R).ToArray()));
			Assert.False(host.Find<CSGlyphButton>("clearHighlightButton").Disabled);
			host.Back();
			Tap(HatchTool);
			TapCell(2, 0);
			TapCell(0, 0);
			Assert.Equal(new uint[] { 0 }, host.Run(() => Pattern.Stats.CellHatches.Keys.ToArray()));

			// The legend's clear glyph.
			Tap("Legend");
			Tap(ClearHighlights);
			AssertHighlighted();
			host.Back();

			// An eyedropper row.
			Tap(EyedropperTool);
			TapCell(2, 0);
			host.Tap(host.Find("eyedropperHighlighted"));
			AssertHighlighted(1);

			// The widget's button (view mode).
			Tap(PanTool);
			host.Tap("clearHighlightButton");
			AssertHighlighted();

			// Kept with the pattern.
			Tap("Legend");
			TapIn(Rows("legendList")[1], Resource.Id.buttonHighlight);
			Reopen();
			AssertHighlighted(1);
		}

		[Fact]
		public void LegendConvertsCodesToAnotherVendorPerPattern()
		{
			Open("mini.xsd");
			Tap("Legend");
			Tap("DMC");
			Tap("Anchor");
			Assert.Equal("ANC", host.Run(() => Pattern.Preferences.GetString("legendVendor", "")));
			View[] rows = Rows("legendList");
			Assert.Equal(new[] { "403", "9046" }, Texts(rows, Resource.Id.labelCode));
			Assert.Equal(new[] { "Anchor", "Anchor" }, Texts(rows, Resource.Id.labelVendor));

			// Another pattern keeps its own codes; this one shows Anchor again when reopened.
			Open("mini7.pat");
			Tap("Legend");
			Assert.Equal(new[] { "310", "321" }, Texts(Rows("legendList"), Resource.Id.labelCode));
			Open("mini.xsd");
			Tap("Legend");
			Assert.Equal(new[] { "403", "9046" }, Texts(Rows("legendList"), Resource.Id.labelCode));
			Assert.NotNull(host.FindText("Anchor"));
		}

		[Fact]
		public void VendorTappedTwiceWhileItsListClosesIsKept()
		{
			Open("mini.xsd");
			Tap("Legend");
			Tap("DMC");
			PointF anchor = host.FindText("Anchor");
			host.Run(() => { host.Tap(anchor.X, anchor.Y); host.Tap(anchor.X, anchor.Y); });
			Assert.Equal("ANC", host.Run(() => Pattern.Preferences.GetString("legendVendor", "")));
			Assert.Equal(new[] { "403", "9046" }, Texts(Rows("legendList"), Resource.Id.labelCode));
		}

		/// <summary>mini.xsd with its black made a blend of DMC 310 (2 strands) and DMC 666 (1 strand).</summary>
		static void MakeBlend(byte[] d)
		{
			const int record = 763;
			d[record + 59] = 2;
			d[record + 61] = 1;
			System.Text.Encoding.ASCII.GetBytes("310").CopyTo(d, record + 62);
			d[record + 73] = 1;
			System.Text.Encoding.ASCII.GetBytes("666").CopyTo(d, record + 74);
			d[record + 109] = 2;
			d[record + 110] = 1;
		}

		void AssertBlendSheet()
		{
			View sheet = Tagged("BlendSlider");
			Assert.NotNull(sheet);
			View[] parts = host.Run(() =>
			{
				var blends = sheet.FindViewById<LinearLayout>(Resource.Id.blends);
				return Enumerable.Range(0, blends.ChildCount).Select(i => blends.GetChildAt(i)).ToArray();
			});
			Assert.Equal(new[] { "DMC", "DMC" }, Texts(parts, Resource.Id.blendView));
			Assert.Equal(new[] { "310", "666" }, Texts(parts, Resource.Id.blendCode));
			Assert.Equal(new[] { 2, 1 }, host.Run(() => parts.Select(r => r.FindViewById<LegendColorStrands>(Resource.Id.strandsLeft).Strands.Full).ToArray()));
		}

		[Fact]
		public void BlendContentsFromLegendAndEyedropper()
		{
			Open("mini.xsd", MakeBlend);
			Tap("Legend");
			View blend = Rows("legendList")[0];
			Assert.Equal(new[] { "Blend" }, Texts(new[] { blend }, Resource.Id.labelCode));
			Assert.Equal(new[] { "Blend of: 2" }, Texts(new[] { blend }, Resource.Id.labelName));
			TapIn(blend, Resource.Id.buttonContents);
			AssertBlendSheet();
			// A swipe to the right takes the sheet away.
			Rect sheet = host.Bounds(Tagged("BlendSlider"));
			host.Drag(sheet.Left + 40, sheet.Bottom - 40, sheet.Right - 20, sheet.Bottom - 40);
			Assert.Null(Tagged("BlendSlider"));

			host.Back();
			Tap(EyedropperTool);
			TapCell(0, 0);
			host.Tap("eyedropperBlends");
			AssertBlendSheet();
		}

		[Fact]
		public void DisplayOptionsAreStoredPerPatternAndAsDefaults()
		{
			Open("mini.xsd");
			Tap(HatchTool);
			Tap("Options");
			Tap("Stitches");
			TapSwitch("ShowBackstitch");
			TapSwitch("ShowQuarter");
			Reveal(Tagged("ColorFill"));
			Tap("Marker");
			TapSwitch("ShowHatching");
			TapSwitch("ShowGrid");

			CSOptions o = view.Options;
			Assert.Equal(CSOptions.StitchDisplayMode.Stitches, o.StitchDisplay);
			Assert.Equal(CSOptions.HatchingDisplayMode.Marker, o.HatchingDisplay);
			Assert.False(o.ShowBackstitch);
			Assert.True(o.ShowQuarter);   // no quarter stitches: its switch is disabled
			Assert.False(o.ShowHatching);
			Assert.False(o.ShowGrid);
			Assert.True(o.ShowRulers);
			// Hatching off left the hatch tool.
			Assert.Equal(0, host.Find<CSToolBar>("ToolBar").SelectedIndex);
			Assert.Equal(CSView.ToolModes.View, view.ToolMode);
			foreach (CSPreferences prefs in new[] { Pattern.Preferences, MainActivity.Defaults })
				host.Run(() =>
				{
					Assert.Equal(2, prefs.GetInt("stitchDisplay", 0));
					Assert.Equal(3, prefs.GetInt("hatchingDisplay", 0));
					Assert.False(prefs.GetBoolean("showBackstitch", true));
					Assert.False(prefs.GetBoolean("showHatching", true));
					Assert.False(prefs.GetBoolean("showGrid", true));
				});

			// Reopened, the pattern keeps them; a pattern opened for the first time starts from them.
			Reopen();
			Assert.False(view.Options.ShowGrid);
			Open("mini7.pat");
			Assert.False(view.Options.ShowGrid);
			Assert.Equal(CSOptions.HatchingDisplayMode.Marker, view.Options.HatchingDisplay);
		}

		[Fact]
		public void OverallProgressMatchesTheMarks()
		{
			Open("mini.xsd");
			Tap(HatchTool);
			TapCell(0, 0);
			TapCell(1, 1);
			Project("Progress");
			Assert.Equal(new[] { "Full 1 (4)", "Half 1 (1)", "BackStitch 0 (1)" }, Tiles(host.Find("counterDefaultList")));
			// 2 of 4 + 1 + 1.41 (the backstitch runs diagonally across one cell).
			Assert.Equal(31, host.Find<CSProgress>("counterProgress").Progress);
			DateTime start = Pattern.Stats.DefaultCounter.StartTime;
			View[] info = { host.Find("counterDefaultStarted"), host.Find("counterDefaultLast") };
			Assert.Equal(new[] { "Started", "Elapsed" }, Texts(info, Resource.Id.counterInfoItemTitle));
			Assert.Equal(new[] { start.ToShortDateString() + " " + start.ToShortTimeString(), "0d 00h 00m" }, Texts(info, Resource.Id.counterInfoItemValue));
		}

		[Fact]
		public void ResetClearsMarksTimersAndDaysOnlyWhenConfirmed()
		{
			Open("mini.xsd");
			Tap(HatchTool);
			TapCell(0, 0);
			Project("Progress");
			Tap(AddTimer);
			AssertStatsFile(1, 0, 0, 1, 1);
			host.Tap("globalReset");
			Assert.Null(CSPopoverView.ActivePopover);
			host.Tap("dialogActionNo");
			Assert.Null(host.Find("dialogActionNo"));
			Assert.Single(Pattern.Stats.CellHatches);
			Assert.Single(Pattern.Stats.Counters);

			Project("Progress");
			host.Tap("globalReset");
			host.Tap("dialogActionYes");
			Assert.Empty(Pattern.Stats.CellHatches);
			Assert.Empty(Pattern.Stats.Counters);
			Assert.Empty(Pattern.Stats.CalendarDates);
			Assert.Equal(0, Pattern.Stats.DefaultCounter.Totals[1]);
			AssertStatsFile(0, 0, 0, 0, 0);
		}

		[Fact]
		public void TimersCountTheMarksMadeWhileRunning()
		{
			Open("mini.xsd");
			Project("Progress");
			Tap(AddTimer);
			CSPatternStats.StatsCounter timer = Pattern.Stats.Counters.Single();
			Assert.True(timer.Status);
			AssertStatsFile(0, 0, 0, 1, 0);
			host.Back();
			Tap(HatchTool);
			TapCell(0, 0);

			// Stop it: the next mark counts for the pattern only.
			Project("Progress");
			View row = Timers().Single();
			TapAt(host.Run(() => row.FindViewById(Resource.Id.counterControl)), .8f, .5f);
			Assert.False(timer.Status);
			Assert.True(host.Until(() => new CSPatternStats(Pattern).Counters.Count(c => !c.Status) == 1));
			Assert.Equal(new[] { "Full 1 (25%)", "Half 0 (0%)", "BackStitch 0 (0%)" },
				Tiles(host.Run(() => Timers().Single().FindViewById(Resource.Id.counterList))));
			host.Back();
			TapCell(1, 0);
			Assert.Equal(1, timer.Totals[1]);
			Assert.Equal(2, Pattern.Stats.DefaultCounter.Totals[1]);

			// Start it again, then delete it.
			Project("Progress");
			row = Timers().Single();
			TapAt(host.Run(() => row.FindViewById(Resource.Id.counterControl)), .8f, .5f);
			Assert.True(timer.Status);
			row = Timers().Single();
			host.Tap(host.Run(() => row.FindViewById(Resource.Id.counterDelete)));
			Assert.Empty(Pattern.Stats.Counters);
			Assert.Empty(Timers());
			AssertStatsFile(2, 0, 0, 0, 1);
		}

		[Fact]
		public void DailyHistoryHasOneRowPerDay()
		{
			Open("mini.xsd");
			Tap(HatchTool);
			TapCell(0, 0);
			AssertStatsFile(1, 0, 0, 0, 1);
			// That day becomes yesterday.
			host.Quit();
			DateTime today = DateTime.Today, yesterday = today.AddDays(-1);
			string stats = System.IO.Path.Combine(DataDirectory, "files", "mini.xsd.stats");
			byte[] d = File.ReadAllBytes(stats);
			BitConverter.GetBytes((ushort)yesterday.Year).CopyTo(d, d.Length - 36);
			d[d.Length - 34] = (byte)yesterday.Month;
			d[d.Length - 33] = (byte)yesterday.Day;
			File.WriteAllBytes(stats, d);

			Reopen();
			Tap(HatchTool);
			TapCell(1, 0);
			AssertStatsFile(2, 0, 0, 0, 2);
			Project("Counters");
			View[] days = Rows("projectCalendar");
			Assert.Equal(new[] { today.ToString("m"), yesterday.ToString("m") }, Texts(days, Resource.Id.counterDateLabel));
			Assert.Equal(new[] { today.ToString("dddd"), yesterday.ToString("dddd") }, Texts(days, Resource.Id.counterDayLabel));
			foreach (View day in days)
				Assert.Equal(new[] { "Full 1 (25%)", "Half 0 (0%)", "BackStitch 0 (0%)" },
					Tiles(host.Run(() => day.FindViewById(Resource.Id.counterList))));
		}

		[Fact]
		public void ProjectInfoAndFinishedSize()
		{
			Open("mini.xsd");
			Project("Project info");
			Assert.Equal("Test XSD", host.Find<TextView>("projectTitle").Text);
			Assert.Same(Pattern, host.Find<ProjectPatternPreview>("projectPreview").Pattern);
			string[] Field(string id) => Texts(new[] { host.Find(id) }, Resource.Id.title).Concat(Texts(new[] { host.Find(id) }, Resource.Id.value)).ToArray();
			Assert.Equal(new[] { "Author", "Analyst" }, Field("projectAuthor"));
			Assert.Equal(new[] { "Size in stitches", "3x2" }, Field("projectDimension"));
			Assert.Equal(new[] { "Fabric", "Aida 14" }, Field("projectAida"));
			// 3x2 stitches on 14 count: 0.54 x 0.36 cm.
			Assert.Equal("1x0", host.Find<TextView>("projectSize").Text);

			// 6 count, the slider's first stop: 1.27 x 0.85 cm.
			CSOptionSlider slider = host.Find<CSOptionSlider>("projectXwise");
			View page = host.Run(() => (View)slider.Parent.Parent);
			Reveal(slider, page);
			Rect b = host.Bounds(slider);
			host.Tap(b.Left + b.Height() * .25f, b.Top + b.Height() * .75f);
			Assert.Equal(6, Pattern.CurrentThreadCountX);
			Assert.Equal(6, Pattern.CurrentThreadCountY);
			Assert.Equal("1x1", host.Find<TextView>("projectSize").Text);
			Reopen();
			Project("Project info");
			Assert.Equal("1x1", host.Find<TextView>("projectSize").Text);

			// Without a title, the file name stands for it.
			Open("min7.pat");
			Project("Project info");
			Assert.Equal("min7", host.Find<TextView>("projectTitle").Text);
		}
	}
}
