using System;
using System.IO;
using System.Linq;
using Android.StandIn;
using Xunit;
using PointF = Android.Graphics.PointF;

namespace Evtelio.Tests
{
	/// <summary>
	/// The pattern viewer, driven from the launcher's host: the pattern is opened
	/// with the app, then the chart, tool bar and widget are tapped and dragged as a user would.
	/// mini.xsd (3x2): row 0 black, black, red; row 1 red, half-top black, empty; a red backstitch
	/// across cell (0, 0). mini7.pat (3x2): full stitches but in cell (1, 1), a red French knot in
	/// the middle of cell (0, 0) and a black backstitch across it.
	/// </summary>
	public class ViewerTests : TestApp
	{
		const string Cell = "\uE639", Node = "\uE63F", Line = "\uE63A", Fill = "\uE63B";
		const string Crop = "\uE643", Diagonal = "\uE644", Eyedropper = "\uE63D", Background = "\uE63E";
		const float Black = 0f, Red = 199043.06f;

		AndroidHost host;
		CSView view;

		/// <summary>Opens the file with the app (zoom: a cell size in px remembered from before) and waits for the chart.</summary>
		void Open(string file, float zoom = 0)
		{
			string path = Copy(file);
			if (zoom > 0)
				new CSPreferences(file).SetFloat("recentZoom", zoom);
			host = Launch(path);
			Assert.True(host.Until(() => Drawn(host.Activity.FindViewById<CSView>(Resource.Id.StitchView))), "The chart was not drawn");
			view = host.Find<CSView>("StitchView");
			// A first tap on the bottom ruler: the touch brings the chart within its limits
			// (centred in the area beside the rulers), where it then stays.
			host.Tap(640, 790);
		}

		static bool Drawn(CSView v)
		{
			return v != null && v.Renderer.StitchSymbolVertices.Length > 0 && v.Renderer.BackstitchVertices.Length > 0
				&& (v.Pattern.nodes.Count == 0 || v.Renderer.NodeShapeVertices.Length > 0);
		}

		/// <summary>The screen point at (col, row) in cells of the pattern.</summary>
		PointF At(float col, float row)
		{
			Android.Graphics.Rect b = host.Bounds(view);
			return host.Run(() => new PointF(b.Left + view.RenderAreaOffset + view.Offset.X + col * view.Factor, b.Top + view.Offset.Y + row * view.Factor));
		}

		void TapAt(float col, float row)
		{
			PointF p = At(col, row);
			host.Tap(p.X, p.Y);
		}

		void TapText(string text)
		{
			PointF p = host.FindText(text);
			Assert.True(p != null, "Nothing on the screen shows " + string.Concat(text.Select(c => c > '~' ? "\\u" + ((int)c).ToString("X4") : c.ToString())));
			host.Tap(p.X, p.Y);
		}

		/// <summary>Long-presses a tool bar group and picks one of its variants from the strip.</summary>
		void Variant(string group, string variant)
		{
			PointF p = host.FindText(group);
			host.LongPress(p.X, p.Y);
			TapText(variant);
		}

		/// <summary>Waits until the fill's loading overlay over the chart is gone, as a user would.</summary>
		void WaitForLoading()
		{
			Assert.True(host.Until(() =>
			{
				var frame = (Android.Views.ViewGroup)view.Parent;
				return !Enumerable.Range(0, frame.ChildCount).Any(i => frame.GetChildAt(i) is CSLoadingView);
			}), "The loading overlay stayed");
		}

		string StatsFile(string name)
		{
			return Path.Combine(DataDirectory, "files", name + ".stats");
		}

		/// <summary>Waits until the .stats file's done mask of the cell (column-major offset) has that value.</summary>
		void AssertStoredMask(string name, int offset, byte mask)
		{
			Assert.True(host.Until(() =>
			{
				try { byte[] b = File.ReadAllBytes(StatsFile(name)); return b.Length > 22 + offset && b[22 + offset] == mask; }
				catch (IOException) { return false; }
			}), "The .stats file does not hold mask " + mask + " for cell " + offset);
		}

		static string Today
		{
			get { return DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day; }
		}

		[Fact]
		public void ChartVerticesHoldStitchesBackstitchesAndKnots()
		{
			Open("mini7.pat");
			host.Run(() =>
			{
				CSRenderer r = view.Renderer;
				Assert.Equal(CSOptions.StitchDisplayMode.Symbols, r.StitchDisplay);
				// Five full stitches: a solid quad (6 vertices of 5 floats) each, in cell units,
				// with the type code 0 + 0.1 and the packed colour.
				Assert.Equal(5 * 30, r.StitchSolidVertices.Length);
				Assert.Empty(r.StitchShapeVertices);
				var cells = Enumerable.Range(0, 5).Select(i => (r.StitchSolidVertices[i * 30], r.StitchSolidVertices[i * 30 + 1])).ToList();
				Assert.Equal(new[] { (0f, 0f), (0f, 1f), (1f, 0f), (2f, 0f), (2f, 1f) }, cells.OrderBy(c => c).ToArray());
				Assert.All(Enumerable.Range(0, 30), i => Assert.Equal(0.1f, r.StitchSolidVertices[i * 5 + 2], 3));
				Assert.Contains(r.StitchSolidVertices.Where((f, i) => i % 5 == 4), c => c == Red);
				Assert.Equal(5 * 36, r.StitchSymbolVertices.Length);
				Assert.Equal(5 * 24, r.StitchThreadVertices.Length);
				// The black backstitch (0,0)-(2,2) in half cells: one quad of 3 floats a vertex
				// along the diagonal of cell (0, 0).
				Assert.Equal(18, r.BackstitchVertices.Length);
				Assert.All(Enumerable.Range(0, 6), i => Assert.Equal(Black, r.BackstitchVertices[i * 3 + 2]));
				Assert.InRange(r.BackstitchVertices.Where((f, i) => i % 3 == 0).Max(), 0.9f, 1.2f);
				// The red knot at the middle of cell (0, 0): backing and inset shape quads, a symbol
				// and a thread quad, type code 15.
				Assert.Equal(60, r.NodeShapeVertices.Length);
				Assert.Equal(36, r.NodeSymbolVertices.Length);
				Assert.Equal(24, r.NodeThreadVertices.Length);
				Assert.Equal(15.1f, r.NodeShapeVertices[2], 3);
				Assert.Equal(Red, r.NodeShapeVertices[4]);
				Assert.Equal(0.1f, r.NodeShapeVertices[0], 3);
			});

			// Stitches mode from the Options popover: the renderer then draws the thread quads.
			TapText("Options");
			TapText("Stitches");
			host.Run(() => Assert.Equal(CSOptions.StitchDisplayMode.Stitches, view.Renderer.StitchDisplay));
			Assert.Equal(2, new CSPreferences("mini7.pat").GetInt("stitchDisplay", 0));
		}

		[Fact]
		public void ChartIsDrawnOnAfterANewGLContext()
		{
			Open("mini.xsd", 600);
			// After a lost GL context, GLSurfaceView calls OnSurfaceCreated again on its GL thread.
			host.Run(() => view.QueueEvent(() => view.Renderer.OnSurfaceCreated(null, null)));
			float[] built = host.Run(() => view.Renderer.StitchSolidVertices);
			host.Drag(1000, 600, 600, 500);
			Assert.True(host.Until(() => view.Renderer.StitchSolidVertices != built), "The chart was not drawn again");
		}

		[Fact]
		public void PanIsRememberedPerPattern()
		{
			Open("mini.xsd", 600);
			PointF start = host.Run(() => new PointF(view.Offset.X, view.Offset.Y));
			float[] built = host.Run(() => view.Renderer.StitchSolidVertices);
			host.Drag(1000, 600, 600, 500);
			// 400 px left reaches the limit: the chart's right edge 10 dp inside the area.
			PointF pan = host.Run(() => new PointF(-(1800 - view.RenderAreaWidth + view.Padding), start.Y - 100));
			host.Run(() =>
			{
				Assert.Equal(600f, view.Factor);
				Assert.Equal(pan.X, view.Offset.X, 0);
				Assert.Equal(pan.Y, view.Offset.Y, 0);
			});
			var prefs = new CSPreferences("mini.xsd");
			Assert.Equal(pan.X, prefs.GetFloat("recentPanX", 0), 0);
			Assert.Equal(pan.Y, prefs.GetFloat("recentPanY", 0), 0);
			Assert.Equal(600f, prefs.GetFloat("recentZoom", 0));
			// The renderer keeps drawing: a pan of over a quarter screen rebuilds the vertices.
			Assert.True(host.Until(() => view.Renderer.StitchSolidVertices != built), "The chart was not drawn again");

			// Reopened (the app reopens the last pattern): the same zoom and pan.
			host = Launch();
			Assert.True(host.Until(() => Drawn(host.Activity.FindViewById<CSView>(Resource.Id.StitchView))));
			view = host.Find<CSView>("StitchView");
			host.Run(() =>
			{
				Assert.Equal(600f, view.Factor);
				Assert.Equal(pan.X, view.Offset.X, 0);
				Assert.Equal(pan.Y, view.Offset.Y, 0);
			});
		}

		[Fact]
		public void NavigatorJumpsMovesAndMinimises()
		{
			Open("mini.xsd", 600);
			CSWidget widget = host.Find<CSWidget>("widget");
			Android.Graphics.Rect b = host.Bounds(widget);

			// A touch on the preview's right bottom part shows that part of the chart.
			Android.Graphics.RectF preview = host.Run(() => new Android.Graphics.RectF(widget.PreviewFrame.Left, widget.PreviewFrame.Top, widget.PreviewFrame.Right, widget.PreviewFrame.Bottom));
			host.Tap(b.Left + preview.Left + (preview.Right - preview.Left) * 0.9f, b.Top + preview.Top + (preview.Bottom - preview.Top) * 0.9f);
			host.Run(() =>
			{
				// The offset limits: the chart's right and bottom edges 10 px inside the area.
				Assert.Equal(-(1800 - view.RenderAreaWidth + view.Padding), view.Offset.X, 0);
				Assert.Equal(-(1200 - view.RenderAreaHeight + view.Padding), view.Offset.Y, 0);
			});

			// The move glyph drags the widget; its place is remembered app-wide.
			float x = MainActivity.Defaults.GetFloat("widgetOriginX", 0), y = MainActivity.Defaults.GetFloat("widgetOriginY", 0);
			host.Drag(b.Left + x + 30, b.Top + y + 40, b.Left + x + 130, b.Top + y + 90);
			Assert.Equal(x + 100, MainActivity.Defaults.GetFloat("widgetOriginX", 0), 0);
			Assert.Equal(y + 50, MainActivity.Defaults.GetFloat("widgetOriginY", 0), 0);

			// The minimise control at the header's right end.
			host.Tap(b.Left + x + 100 + widget.WidgetWidth - 24 - 20, b.Top + y + 50 + 40);
			Assert.True(MainActivity.Defaults.GetBoolean("widgetMinimized", false));
			host.Run(() => Assert.True(widget.Minimized));
		}

		[Fact]
		public void PreviewDragEndingOutsideTheWidgetLetsTheChartIdle()
		{
			Open("mini.xsd", 600);
			CSWidget widget = host.Find<CSWidget>("widget");
			Android.Graphics.Rect b = host.Bounds(widget);
			// The debug frame-rate readout (MainView.DisplayFrameRate) shows how often the chart is drawn.
			var fps = host.Run(() => view.Renderer.FrameRateView = new Android.Widget.TextView(view.Context));
			PointF p = host.Run(() => new PointF((widget.PreviewFrame.Left + widget.PreviewFrame.Right) / 2, (widget.PreviewFrame.Top + widget.PreviewFrame.Bottom) / 2));
			host.Drag(b.Left + p.X, b.Top + p.Y, 1200, 700);
			// Once the finger is up, an unchanged chart is drawn about once a second.
			Assert.True(host.Until(() => int.TryParse(fps.Text, out int rate) && rate <= 2), "The chart kept redrawing at " + fps.Text + " fps");
		}

		[Fact]
		public void ToolBarMovesDocksResizesAndPicksVariants()
		{
			Open("mini.xsd");
			PointF move = host.FindText("\uE633");
			host.Drag(move.X, move.Y, move.X - 500, move.Y + 40);
			float x = MainActivity.Defaults.GetFloat("toolbarOriginX", 0), y = MainActivity.Defaults.GetFloat("toolbarOriginY", 0);
			Assert.Equal(move.X - 500, host.FindText("\uE633").X, 0);
			Assert.True(x < 800 && y > 0);

			PointF resize = host.FindText("\uE636") ?? host.FindText("\uE637");
			float width = MainActivity.Defaults.GetFloat("toolbarWidth", 0);
			host.Drag(resize.X, resize.Y, resize.X, resize.Y - 80);
			Assert.True(MainActivity.Defaults.GetFloat("toolbarWidth", 0) < width);

			TapText("\uE634");
			Assert.True(MainActivity.Defaults.GetBoolean("toolbarDocked", false));

			Variant(Cell, Fill);
			host.Run(() => Assert.Equal(CSView.ToolModes.Fill, view.ToolMode));
			Variant(Fill, Line);
			host.Run(() => Assert.Equal(CSView.ToolModes.HatchLine, view.ToolMode));
		}

		[Fact]
		public void VariantPickedRightBeforeADragOfTheBarStillApplies()
		{
			Open("mini.xsd");
			PointF cell = host.FindText(Cell);
			host.LongPress(cell.X, cell.Y);
			PointF fill = host.FindText(Fill), move = host.FindText("\uE633");
			// The drag starts while the strip is still closing.
			host.Run(() =>
			{
				host.Tap(fill.X, fill.Y);
				host.Drag(move.X, move.Y, move.X, move.Y + 40);
			});
			host.Run(() => Assert.Equal(CSView.ToolModes.Fill, view.ToolMode));
		}

		[Fact]
		public void TouchSlidOffTheBarLeavesNoLongPressForLaterTaps()
		{
			Open("mini.xsd");
			PointF cell = host.FindText(Cell), crop = host.FindText(Crop), pan = host.FindText("\uE638");
			// Pressed on the hatch group and slid off the bar, then the parking group tapped,
			// all within the long press time.
			host.Run(() =>
			{
				host.Drag(cell.X, cell.Y, 640, cell.Y);
				host.Tap(crop.X, crop.Y);
			});
			host.Run(() => Assert.Equal(CSView.ToolModes.Crop, view.ToolMode));
			// A slow tap on the pan tool still picks it.
			host.LongPress(pan.X, pan.Y);
			host.Run(() => Assert.Equal(CSView.ToolModes.View, view.ToolMode));
		}

		[Fact]
		public void CellToolMarksTogglesAndClears()
		{
			Open("mini.xsd");
			TapText(Cell);
			host.Run(() => Assert.Equal(CSView.ToolModes.HatchCell, view.ToolMode));

			// Toggle (the default action): a tap marks cell (0, 0), which also shows in the built
			// vertices (+100 on its quad's meta value).
			TapAt(0.5f, 0.5f);
			AssertStoredMask("mini.xsd", 0, 1);
			host.Run(() =>
			{
				CSPatternStats stats = view.Pattern.Stats;
				Assert.Equal(new uint[] { 0 }, stats.CellHatches.Keys.ToArray());
				Assert.Equal(1f, stats.DefaultCounter.Totals[(int)CSPattern.ItemType.Full]);
				Assert.Equal(1f, stats.Calendar[Today].Totals[(int)CSPattern.ItemType.Full]);
				float[] solid = view.Renderer.StitchSolidVertices;
				Assert.Contains(Enumerable.Range(0, solid.Length / 30), q => solid[q * 30] == 0 && solid[q * 30 + 1] == 0 && solid[q * 30 + 2] > 100);
			});
			TapAt(0.5f, 0.5f);
			AssertStoredMask("mini.xsd", 0, 0);

			// A drag along row 0 from beside the pattern: the first stitch decides (mark) for the
			// whole stroke.
			PointF a = At(-0.5f, 0.5f), b = At(2.5f, 0.5f);
			host.Drag(a.X, a.Y, b.X, b.Y);
			AssertStoredMask("mini.xsd", 4, 1);
			host.Run(() => Assert.Equal(new uint[] { 0, 2, 4 }, view.Pattern.Stats.CellHatches.Keys.OrderBy(k => k).ToArray()));

			// Clear, picked in the widget: a tap clears, a second tap does not mark again.
			TapText("\uE642");
			Assert.Equal(2, MainActivity.Defaults.GetInt("hatchingAction", 0));
			TapAt(2.5f, 0.5f);
			TapAt(2.5f, 0.5f);
			AssertStoredMask("mini.xsd", 4, 0);
			host.Run(() => Assert.Equal(2f, view.Pattern.Stats.DefaultCounter.Totals[(int)CSPattern.ItemType.Full]));
		}

		[Fact]
		public void NodeToolMarksTheKnotUnderTheFingerOnly()
		{
			Open("mini7.pat");
			Variant(Cell, Node);
			host.Run(() => Assert.Equal(CSView.ToolModes.HatchNode, view.ToolMode));

			// Three quarters of a cell below the knot is outside its box (half a cell).
			TapAt(0.5f, 1.25f);
			host.Run(() => Assert.Empty(view.Pattern.Stats.NodeHatches));

			TapAt(0.5f, 0.5f);
			host.Run(() =>
			{
				Assert.Equal(new[] { "1,1" }, view.Pattern.Stats.NodeHatches.Keys.ToArray());
				Assert.Equal(1f, view.Pattern.Stats.DefaultCounter.Totals[(int)CSPattern.ItemType.FrenchKnot]);
				Assert.True(view.Renderer.NodeShapeVertices[30 + 2] > 100);
			});
			// The knot block after the 22-byte header and the 6 cell masks: count 1, x 1, y 1.
			Assert.True(host.Until(() =>
			{
				try { byte[] s = File.ReadAllBytes(StatsFile("mini7.pat")); return s.Length > 36 && BitConverter.ToUInt32(s, 28) == 1 && BitConverter.ToUInt16(s, 32) == 1 && BitConverter.ToUInt16(s, 34) == 1; }
				catch (IOException) { return false; }
			}));
		}

		[Fact]
		public void LineToolMarksPartOfABackstitch()
		{
			Open("mini.xsd");
			Variant(Cell, Line);
			host.Run(() => Assert.Equal(CSView.ToolModes.HatchLine, view.ToolMode));
			TapAt(0.5f, 0.5f);
			host.Run(() =>
			{
				CSPatternStats stats = view.Pattern.Stats;
				var range = Assert.Single(stats.LineHatches["0,0,2,2"]);
				// Half a cell either side of the middle of a line one diagonal (1.41 cells) long.
				Assert.Equal(0.5f - 0.5f / 1.4142f, range.Min, 2);
				Assert.Equal(0.5f + 0.5f / 1.4142f, range.Max, 2);
				CSBackstitch line = view.Pattern.backstitches[0];
				Assert.Equal(range.Max - range.Min, stats.GetLineTotal(line), 3);
				Assert.Equal((range.Max - range.Min) * line.CellCount, stats.DefaultCounter.Totals[(int)CSPattern.ItemType.BackStitch], 3);
			});
			// Rebuilt: the done part of the line is drawn dashed, so the line has more pieces.
			Assert.True(host.Until(() => view.Renderer.BackstitchVertices.Length > 18));
			Assert.True(host.Until(() => File.Exists(StatsFile("mini.xsd")) && new FileInfo(StatsFile("mini.xsd")).Length > 50));
		}

		[Fact]
		public void FillMarksContiguousOrAllCellsOfAColour()
		{
			Open("mini.xsd");
			Variant(Cell, Fill);
			// Contiguous (the default): red (2, 0) touches no other red cell.
			TapAt(2.5f, 0.5f);
			WaitForLoading();
			AssertStoredMask("mini.xsd", 4, 1);
			host.Run(() => Assert.Equal(new uint[] { 4 }, view.Pattern.Stats.CellHatches.Keys.ToArray()));

			// Not contiguous: every red cell; the switch is remembered.
			host.Tap(host.Find("fillContigousSwitch"));
			Assert.False(new CSPreferences("mini.xsd").GetBoolean("fillContigous", true));
			Assert.False(MainActivity.Defaults.GetBoolean("fillContigous", true));
			TapAt(0.5f, 1.5f);
			WaitForLoading();
			AssertStoredMask("mini.xsd", 1, 1);
			host.Run(() => Assert.Equal(new uint[] { 1, 4 }, view.Pattern.Stats.CellHatches.Keys.OrderBy(k => k).ToArray()));

			// Black, contiguous again: (0, 0), (1, 0) and the half stitch in (1, 1).
			host.Tap(host.Find("fillContigousSwitch"));
			TapAt(0.5f, 0.5f);
			WaitForLoading();
			AssertStoredMask("mini.xsd", 3, 1);
			host.Run(() => Assert.Equal(new uint[] { 0, 1, 2, 3, 4 }, view.Pattern.Stats.CellHatches.Keys.OrderBy(k => k).ToArray()));
		}

		[Fact]
		public void LoadingOverlayHiddenDuringItsFadeInOrShownAgainBeforeItsFadeOut()
		{
			Open("mini.xsd");
			var frame = host.Run(() => (Android.Widget.FrameLayout)view.Parent);
			// Hidden at once while it fades in.
			host.Run(() => { CSLoadingView.Show(frame); CSLoadingView.Hide(false); });
			// Shown again before an earlier Hide fades it out: it stays.
			host.Run(() => { CSLoadingView.Show(frame); CSLoadingView.Hide(); CSLoadingView.Show(frame); });
			host.Wait(600);
			Assert.True(host.Run(() => Enumerable.Range(0, frame.ChildCount).Any(i => frame.GetChildAt(i) is CSLoadingView && frame.GetChildAt(i).Alpha == 1)));
			host.Run(() => CSLoadingView.Hide(false));
		}

		[Fact]
		public void CropLimitsMarkingAndATapOutsideChangesNothing()
		{
			Open("mini.xsd");
			TapText(Crop);
			// A new crop covers what is seen (here the whole pattern); its bottom right handle is
			// dragged one cell up and left.
			host.Run(() => Assert.Equal(new[] { 0, 0, 3, 2 }, new[] { view.Pattern.Crop.Col1, view.Pattern.Crop.Row1, view.Pattern.Crop.Col2, view.Pattern.Crop.Row2 }));
			PointF a = At(3, 2), b = At(2, 1);
			host.Drag(a.X, a.Y, b.X, b.Y);
			host.Run(() => Assert.Equal(new[] { 0, 0, 2, 1 }, new[] { view.Pattern.Crop.Col1, view.Pattern.Crop.Row1, view.Pattern.Crop.Col2, view.Pattern.Crop.Row2 }));
			Assert.Equal("0,0,2,1", string.Join(",", new CSPreferences("mini.xsd").GetListOfInt("crop")));

			TapText(Cell);
			TapAt(2.5f, 0.5f);
			TapAt(0.5f, 1.5f);
			host.Run(() => Assert.Empty(view.Pattern.Stats.CellHatches));
			Assert.False(File.Exists(StatsFile("mini.xsd")));
			TapAt(1.5f, 0.5f);
			AssertStoredMask("mini.xsd", 2, 1);

			// A diagonal band replaces the crop after the confirm dialog; the crop tool then asks
			// again before it takes the band away.
			Variant(Crop, Diagonal);
			host.Tap("errorConfirm");
			host.Run(() => { Assert.Null(view.Pattern.Crop); Assert.NotNull(view.Pattern.Diagonal); });
			Variant(Diagonal, Crop);
			Assert.Equal(host.Run(() => view.Resources.GetString(Resource.String.cropWarningTitle)), host.Find<CSTextView>("errorTitle").Text);
			host.Tap("errorConfirm");
			host.Run(() => { Assert.Null(view.Pattern.Diagonal); Assert.NotNull(view.Pattern.Crop); });
			Assert.Empty(new CSPreferences("mini.xsd").GetListOfInt("diagonal"));
		}

		[Fact]
		public void DiagonalBandAndItsDirection()
		{
			Open("mini.xsd");
			Variant(Crop, Diagonal);
			int[] band = host.Run(() => new[] { view.Pattern.Diagonal.Col1, view.Pattern.Diagonal.Col2, view.Pattern.Diagonal.Direction });
			Assert.Equal(0, band[2]);
			Assert.Equal(20, band[1] - band[0]);

			// The direction toggle in the widget moves both edges by the pattern height.
			TapText("\uE645");
			host.Run(() => Assert.Equal(new[] { band[0] - 2, band[1] - 2, 1 }, new[] { view.Pattern.Diagonal.Col1, view.Pattern.Diagonal.Col2, view.Pattern.Diagonal.Direction }));
			Assert.Equal(1, new CSPreferences("mini.xsd").GetInt("diagonalDirection", 0));
			TapText("\uE646");

			// The bottom right corner takes the second edge: dragged in, it stops at the last
			// column (Width + Height - 1), where the corner still takes it.
			PointF a = At(2.9f, 1.9f), b = At(1.9f, 0.9f);
			host.Drag(a.X, a.Y, b.X, b.Y);
			host.Run(() => Assert.Equal(4, view.Pattern.Diagonal.Col2));
			host.Drag(a.X, a.Y, b.X, b.Y);
			host.Run(() => Assert.Equal(2, view.Pattern.Diagonal.Col2));

			// The top left corner takes the first edge: dragged right it stops at column 0, then
			// moves on.
			PointF c = At(0.1f, 0.1f), d = At(1.1f, 0.1f);
			host.Drag(c.X, c.Y, d.X, d.Y);
			host.Run(() => Assert.Equal(0, view.Pattern.Diagonal.Col1));
			host.Drag(c.X, c.Y, d.X, d.Y);
			host.Run(() => Assert.Equal(1, view.Pattern.Diagonal.Col1));
			Assert.Equal("1,2,0", string.Join(",", new CSPreferences("mini.xsd").GetListOfInt("diagonal")));

			// Row 0 of the band [1, 2) holds column 1 only.
			TapText(Cell);
			TapAt(2.5f, 0.5f);
			TapAt(1.5f, 0.5f);
			AssertStoredMask("mini.xsd", 2, 1);
			host.Run(() => Assert.Equal(new uint[] { 2 }, view.Pattern.Stats.CellHatches.Keys.ToArray()));
		}

		[Fact]
		public void EyedropperListsTheThreadsUnderTheFinger()
		{
			Open("mini.xsd");
			TapText(Eyedropper);
			host.Run(() => Assert.Equal(CSView.ToolModes.Eyedropper, view.ToolMode));

			// Cell (0, 0): the black full stitch and the red backstitch across it.
			TapAt(0.5f, 0.5f);
			host.Run(() =>
			{
				var rows = (Android.Views.ViewGroup)view.Widget.Extras;
				Assert.Equal(2, rows.ChildCount);
				Assert.Equal(new[] { "310", "321" }, Enumerable.Range(0, 2).Select(i => rows.GetChildAt(i).FindViewById<CSTextView>(Resource.Id.eyedropperCode).Text).ToArray());
				Assert.Equal("DMC", rows.GetChildAt(0).FindViewById<CSTextView>(Resource.Id.eyedropperText).Text);
				// Brand and code are laid out at their text width.
				for (int i = 0; i < 2; i++)
					foreach (int id in new[] { Resource.Id.eyedropperText, Resource.Id.eyedropperCode })
					{
						var text = rows.GetChildAt(i).FindViewById<CSTextView>(id);
						Assert.Equal((int)Math.Ceiling(new Android.Graphics.Paint { TextSize = text.TextSize }.MeasureText(text.Text)), text.Width);
					}
			});

			// Dragged to cell (2, 0): one row, red.
			PointF a = At(0.5f, 0.5f), b = At(2.5f, 0.5f);
			host.Drag(a.X, a.Y, b.X, b.Y);
			host.Run(() =>
			{
				var rows = (Android.Views.ViewGroup)view.Widget.Extras;
				Assert.Equal(1, rows.ChildCount);
				Assert.Equal("321", rows.GetChildAt(0).FindViewById<CSTextView>(Resource.Id.eyedropperCode).Text);
			});
		}

		[Fact]
		public void LongPressShowsTheThreadsOfACell()
		{
			Open("mini.xsd");
			PointF p = At(0.5f, 0.5f);
			host.LongPress(p.X, p.Y);
			host.Run(() =>
			{
				Assert.NotNull(CSPopoverView.ActivePopover);
				var list = CSPopoverView.ActivePopover.FindViewById<LegendPopoverListView>(Resource.Id.legendListView);
				var items = ((LegendAdapter)list.Adapter).CustomItems;
				Assert.Equal(2, items.Count);
				Assert.IsType<CSStitch>(items[0]);
				Assert.IsType<CSBackstitch>(items[1]);
			});
		}

		[Fact]
		public void FabricColourStrengthAndPatternDefault()
		{
			Open("mini.xsd");
			TapText(Background);
			var list = host.Find<Android.Widget.ListView>("backgroundsListView");
			// The third fabric of Fabrics.xml: Aida Ecru #EFE3C8.
			host.Tap(host.Run(() => list.GetChildAt(2)));
			var prefs = new CSPreferences("mini.xsd");
			Assert.Equal(2, prefs.GetInt("canvasIndex", -1));
			host.Run(() =>
			{
				Assert.True(view.Pattern.canvas.UseCustomRGB);
				Assert.Equal((239, 227, 200), (view.Pattern.canvas.CustomRGB.R, view.Pattern.canvas.CustomRGB.G, view.Pattern.canvas.CustomRGB.B));
				Assert.Equal(239, view.Renderer.CanvasRGB.R);
			});

			// The strength slider: dragged up, the fabric gets lighter.
			var slider = host.Find("backgroundsOpacitySlider");
			Android.Graphics.Rect s = host.Bounds(slider);
			Assert.True(s.Left >= host.Bounds(host.Find("backgroundsLeftPanel")).Right, "The slider lies over the fabric list");
			int sx = (s.Left + s.Right) / 2;
			host.Drag(sx, (s.Top + s.Bottom) / 2, sx, s.Top + s.Height() / 4);
			Assert.True(prefs.GetInt("canvasFactor", 0) > 0);
			host.Run(() => Assert.True(view.Pattern.canvas.CustomRGB.B > 200));

			host.Tap("backgroundsDefault");
			Assert.Equal(-1, prefs.GetInt("canvasIndex", 0));
			host.Run(() => Assert.False(view.Pattern.canvas.UseCustomRGB));
		}
	}
}
