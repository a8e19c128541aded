/*
 * Hosts an OpenGL ES 2 surface that shows a stitch pattern and turns touches into panning, pinch
 * zoom and per-tool editing. The ToolMode setter swaps the widget's extra panel and enters or
 * leaves the crop and diagonal editors. OnTouch handles pinch zoom itself and passes single-finger
 * input to a GestureDetector, whose OnDown, OnScroll, OnSingleTapUp and OnLongPress callbacks act
 * according to ToolMode. Screen points become pattern cells through Factor, Offset and the
 * renderer's AreaOffset, and cells index the column-major Pattern.Offsets or the Pattern.Sectors
 * buckets. Edits go through Pattern.Stats, CommitCrop or CommitDiagonal, followed by a forced
 * redraw or a vertex update.
 */
using System;
using System.Drawing;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Content;
using Android.Opengl;
using Javax.Microedition.Khronos.Egl;
using Android.Runtime;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Android.Preferences;
using PointF = System.Drawing.PointF;

namespace Evtelio
{
	/// <summary>
	/// The view is its own touch listener and gesture listener, and Initialize registers both, so
	/// OnTouch sees every event first and decides which ones reach the GestureDetector callbacks.
	/// </summary>
	public class CSView: GLSurfaceView, View.IOnTouchListener, GestureDetector.IOnGestureListener
	{
		/// <summary>
		/// Created in Initialize and reloaded from preferences whenever Pattern is assigned; its
		/// Show flags decide which stitch and node kinds the hatching and fill tools act on.
		/// </summary>
		public CSOptions Options;
		/// <summary>
		/// Size of one pattern cell in pixels. Pinch zoom keeps it between 5 dp and a fifth of the
		/// view's width or height, and it is saved as recentZoom.
		/// </summary>
		public float Factor;
		/// <summary>
		/// Pixel position of the pattern's top-left corner; horizontal hit tests also add the
		/// renderer's AreaOffset to X. PointF is a struct, so X and Y are changed in place on this
		/// field.
		/// </summary>
		public PointF Offset;

		/// <summary>
		/// Show only displays the crop, Edit means its handles are live but idle, and the Move
		/// states mark which corner is being dragged.
		/// </summary>
		public enum CropStates						{ Show, Edit, MoveFirst, MoveSecond }
		public CropStates CropState 				= CropStates.Show;
		/// <summary>
		/// Screen-space rectangle used while a crop corner is dragged; it is turned back into cell
		/// bounds only in CropMovementCommit.
		/// </summary>
		public RectangleF	CropRect;

		/// <summary>
		/// Same scheme as CropStates: MoveFirst drags the Col1 boundary and MoveSecond drags the
		/// Col2 boundary.
		/// </summary>
		public enum DiagonalStates					{ Show, Edit, MoveFirst, MoveSecond }
		public DiagonalStates	DiagonalState		= DiagonalStates.Show;
		/// <summary>
		/// Touch point where a diagonal drag began; DiagonalMovementMove measures the drag from
		/// here.
		/// </summary>
		public PointF DiagonalOrigin;
		/// <summary>
		/// Whole-cell shift of the dragged diagonal boundary. It stays separate from
		/// Pattern.Diagonal until DiagonalMovementCommit adds it and resets it to 0.
		/// </summary>
		public int DiagonalDelta;

		/// <summary>
		/// Screen density in dpi divided by the 160 dpi baseline. At 480 dpi it is 3, which gives
		/// RulerWidth 120 and Padding 30 pixels.
		/// </summary>
		public float DPIFactor;
		private const Int32 RulerWidthDP			= 40;
		public Int32 RulerWidth;
		private const Int32 PaddingDP				= 10;
		/// <summary>
		/// Minimum gap in pixels that CheckOffsetLimits keeps between the pattern and the edge of
		/// the render area when the pattern is larger than the area.
		/// </summary>
		public Int32 Padding;

		private CSPattern pattern;
		/// <summary>
		/// Assigning a pattern reloads Options and resets the tool to View, which rebuilds the view
		/// panel against the new pattern; the field is set first so that code sees it.
		/// SurfaceCreated reads Pattern.Preferences, so a pattern has to be assigned before the
		/// surface is created.
		/// </summary>
		public CSPattern Pattern
		{
			get	{ return pattern; }
			set
			{
				pattern = value;
				Options.LoadFromPreferences();
				ToolMode = ToolModes.View;
			}
		}
		
		public CSWidget Widget;

		/// <summary>
		/// Stored default hatching behaviour. In taps, 0 flips each item's own state, 1 marks items
		/// hatched and any other value clears them. The toggle in the hatching panel writes it
		/// through this property.
		/// </summary>
		public int HatchingAction 
		{ 
			get { return MainActivity.Defaults.GetInt("hatchingAction", 0); }
			set { MainActivity.Defaults.SetInt("hatchingAction", value); }
		}

		public enum ToolModes						{ View, HatchCell, HatchNode, HatchLine, Fill, Crop, Diagonal, Eyedropper }
		private ToolModes toolMode		   			= ToolModes.View;
		/// <summary>
		/// Setting the mode runs checks against the previous mode in a fixed order: the old panel
		/// is cleared, crop or diagonal editing is entered or left, and a panel for the new mode is
		/// inflated. Most steps run only on an actual change, but the eyedropper and view panels
		/// are rebuilt on every assignment.
		/// </summary>
		public ToolModes ToolMode
		{
			get	{ return toolMode; }
			set
			{
				ToolModes old = toolMode;
				toolMode = value;
				
				// Clear the old tool's panel before any branch below installs a new one.
				if (Widget != null && ToolMode != old)
					Widget.Extras = null;

				// Crop and diagonal limits are kept one at a time. Entering crop while a diagonal
				// exists first asks the user, and confirming removes and commits the diagonal
				// before the crop is created.
				if (ToolMode == ToolModes.Crop && ToolMode != old)
				{
					if (Pattern.Diagonal != null)
					{
						Dialog cropMessageDialog = new Dialog(Context);
						cropMessageDialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
						cropMessageDialog.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
						cropMessageDialog.SetContentView(Resource.Layout.error);
						cropMessageDialog.Show();
						cropMessageDialog.FindViewById<CSTextView>(Resource.Id.errorTitle).Text = Resources.GetString(Resource.String.cropWarningTitle);
						cropMessageDialog.FindViewById<CSButton>(Resource.Id.errorConfirm).Click += (a, b) => 
						{
							Pattern.Diagonal = null;
							Pattern.CommitDiagonal();
							CropModeEnter();
							cropMessageDialog.Dismiss();
						};
						cropMessageDialog.FindViewById<CSButton>(Resource.Id.errorCancel).Click += (a, b) => 
						{
							// Cancelling puts the toolbar back on its first item and sets the
							// parking item to 1, the same state SurfaceCreated selects when a
							// diagonal is present.
							ToolBar.SelectedIndex = 0;
							ToolBar.Items.FindItemByTag("parking").SelectedIndex = 1;
							cropMessageDialog.Dismiss();
						};
					}
					else
						CropModeEnter();
				}

				// Switching from crop to any other tool returns the crop editor to Show; the crop
				// itself stays on the pattern.
				if (CropState != CropStates.Show && ToolMode != ToolModes.Crop)
					CropModeLeave();

				// Mirror of the crop branch: a diagonal can only be started after an existing crop
				// has been removed and committed.
				if (ToolMode == ToolModes.Diagonal && ToolMode != old)
				{
					if (Pattern.Crop != null)
					{
						Dialog cropMessageDialog = new Dialog(Context);
						cropMessageDialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
						cropMessageDialog.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
						cropMessageDialog.SetContentView(Resource.Layout.error);
						cropMessageDialog.Show();
						cropMessageDialog.FindViewById<CSTextView>(Resource.Id.errorTitle).Text = Resources.GetString(Resource.String.diagonalWarningTitle);
						cropMessageDialog.FindViewById<CSButton>(Resource.Id.errorConfirm).Click += (a, b) => 
						{
							Pattern.Crop = null;
							Pattern.CommitCrop();
							DiagonalModeEnter();
							cropMessageDialog.Dismiss();
						};
						cropMessageDialog.FindViewById<CSButton>(Resource.Id.errorCancel).Click += (a, b) => 
						{
							// The cancel path here sets the parking item to 0, where the crop
							// branch sets it to 1.
							ToolBar.SelectedIndex = 0;
							ToolBar.Items.FindItemByTag("parking").SelectedIndex = 0;
							cropMessageDialog.Dismiss();
						};
					}
					else
						DiagonalModeEnter();
				}
				
				// Switching away from the diagonal tool returns its editor to Show and keeps the
				// diagonal on the pattern.
				if (DiagonalState != DiagonalStates.Show && ToolMode != ToolModes.Diagonal)
					DiagonalModeLeave();
				
				// The eyedropper panel is kept in a field because EyedropperUpdate refills it on
				// every touch and does nothing while the field is null.
				if (ToolMode == ToolModes.Eyedropper)
					if (Widget != null)
					{
						eyedropperView = (ViewGroup)(Context as Activity).LayoutInflater.Inflate(Resource.Layout.legend_eyedropper, Widget, false);
						Widget.Extras = eyedropperView;
					}

				// The contiguous switch starts from the pattern's own setting and falls back to
				// the app-wide default. Each change is written to both, so new patterns inherit
				// the last choice.
				if (ToolMode == ToolModes.Fill && ToolMode != old)
					if (Widget != null)
					{
						ViewGroup hv = (ViewGroup)(Context as Activity).LayoutInflater.Inflate(Resource.Layout.widget_fill, Widget, false);
				
						CSSwitch contigousSwitch = hv.FindViewById<CSSwitch>(Resource.Id.fillContigousSwitch);
						contigousSwitch.Status = Pattern.Preferences.GetBoolean("fillContigous", MainActivity.Defaults.GetBoolean("fillContigous", true));
						contigousSwitch.Change += (object sender, EventArgs e) => 
						{
							Pattern.Preferences.SetBoolean("fillContigous", ((CSSwitch)sender).Status);
							MainActivity.Defaults.SetBoolean("fillContigous", ((CSSwitch)sender).Status);
						};

						Widget.Extras = hv;
					}

				// Panel shared by the three hatch tools. The glyph items carry tags 1, 0 and 2,
				// and a selection stores its tag straight into HatchingAction.
				if (ToolMode == ToolModes.HatchCell || ToolMode == ToolModes.HatchNode || ToolMode == ToolModes.HatchLine)
					if (ToolMode != old)
						if (Widget != null)
						{
							ViewGroup hv = (ViewGroup)(Context as Activity).LayoutInflater.Inflate(Resource.Layout.widget_hatching, Widget, false);
				
							CSGlyphToggle hToggle = hv.FindViewById<CSGlyphToggle>(Resource.Id.hatchingToggle);
							hToggle.Items.Add(new CSBarItem("\uE640", "", CSBarItem.ItemAlignment.Left, 1));
							hToggle.Items.Add(new CSBarItem("\uE641", "", CSBarItem.ItemAlignment.Left, 0));
							hToggle.Items.Add(new CSBarItem("\uE642", "", CSBarItem.ItemAlignment.Left, 2));
							hToggle.SelectedItem = hToggle.Items.FindItemByTag(HatchingAction);
							hToggle.ItemSelect += delegate(CSGlyphToggle sender, CSBarItem barItem) 
							{ 
								HatchingAction = (int)barItem.Tag;
							};

							Widget.Extras = hv;
						}
					
				// In the View panel, the clear-highlight button is enabled only when some colour
				// is highlighted. Pressing it clears every highlight, commits the change, rebuilds
				// all vertex buffers and disables the button again.
				if (ToolMode == ToolModes.View)
					if (Widget != null)
					{
						widgetViewView = (ViewGroup)(Context as Activity).LayoutInflater.Inflate(Resource.Layout.widget_view, Widget, false);

						// The button is enabled only when a pattern exists and reports a
						// highlight.
						if (Pattern != null && Pattern.Colors.HasHightlighted)
							widgetViewView.FindViewById<CSGlyphButton>(Resource.Id.clearHighlightButton).Disabled = false;

						widgetViewView.FindViewById<CSGlyphButton>(Resource.Id.clearHighlightButton).Click += delegate(CSGlyphButton button) 
						{
							if (Pattern != null)
							{
								foreach (CSColor color in Pattern.Colors)
									color.Highlighted = false;
								
								Pattern.CommitColorHighlights();
								Renderer.UpdateVertices(CSRenderer.FactoryTarget.All);
							}

							widgetViewView.FindViewById<CSGlyphButton>(Resource.Id.clearHighlightButton).Disabled = true;
						};

						Widget.Extras = widgetViewView;
					}
			}
		}

		/// <summary>
		/// Looked up from the hosting activity on each access; it is null when the context is not
		/// an activity.
		/// </summary>
		private CSToolBar ToolBar { get { return (Context as Activity) != null ? (Context as Activity).FindViewById<CSToolBar>(Resource.Id.ToolBar) : null; } }

		/// <summary>
		/// Render area size and left offset come from the renderer, truncated to whole pixels.
		/// </summary>
		public Int32 RenderAreaWidth										{ get { return (Int32)Renderer.AreaWidth; } }
		public Int32 RenderAreaHeight 										{ get { return (Int32)Renderer.AreaHeight; } }
		public Int32 RenderAreaOffset										{ get { return(Int32)Renderer.AreaOffset; } }

		private CSRenderer renderer;
		public CSRenderer Renderer											{ get { return renderer; } }

		public CSView(Context context): base(context)						{ Initialize(); }
		public CSView(Context context, IAttributeSet attrs): base(context, attrs)		{ Initialize(); }

		/// <summary>
		/// Sets up input handling, density-based sizes and the GL pipeline. GLSurfaceView requires
		/// the EGL config chooser to be set before SetRenderer, so the vendor checks run first.
		/// </summary>
		private void Initialize()
		{
			SetOnTouchListener(this);
			gestures 													= new GestureDetector(this);
			Options														= new CSOptions(this);

			DisplayMetrics displayMetrics 								= Resources.DisplayMetrics;
			DPIFactor 													= (Int32)displayMetrics.DensityDpi / 160f;
			RulerWidth 													= (int)Math.Round(RulerWidthDP * DPIFactor);
			Padding 													= (int)Math.Round(PaddingDP * DPIFactor);
				
			// Requests an OpenGL ES 2.0 context, which matches the renderable type ConfigChooser
			// asks for.
			SetEGLContextClientVersion(2);
			
			// The custom multisampling chooser is used unless the GL vendor string or the CPU
			// model contains "tegra" in any letter case. The vendor query is wrapped so that a
			// failure just leaves vendor null and the CPU check still runs.
			bool nativeConfigChooser 									= true;
			string vendor 												= null;
			try 
			{
				vendor = GLES20.GlGetString(GLES20.GlVendor);
			}
			catch { }
			if (vendor != null)
				nativeConfigChooser 									= !(new Regex("tegra", RegexOptions.IgnoreCase).Match(vendor)).Success;

			// An empty model string skips this check, and a vendor match that was already found is
			// not overridden.
			string cpumodel 											= ZTSystemInfo.GetCPUModel();
			if (cpumodel != "" && nativeConfigChooser)
				nativeConfigChooser 									= !(new Regex("tegra", RegexOptions.IgnoreCase).Match(cpumodel)).Success;

			if (nativeConfigChooser)
				SetEGLConfigChooser											(new ConfigChooser());

			renderer													= new CSRenderer(this);
			SetRenderer 												(renderer);

			// Continuous mode has the renderer draw every frame instead of waiting for render
			// requests.
			RenderMode 													= Rendermode.Continuously;
		}

		/// <summary>
		/// Restores the pattern's last zoom and pan. With no saved values, the zoom is 11 dp per
		/// cell and the pattern is centred. On a 1080 by 1920 view at DPIFactor 3 with a 100 by 200
		/// cell pattern, Factor is 33, X is 540 − 1650 = −1110 and Y is 960 − 3300 = −2340;
		/// CheckOffsetLimits later clamps both.
		/// </summary>
		public override void SurfaceCreated(ISurfaceHolder holder)
		{
			base.SurfaceCreated(holder);
			
			Factor 														= Pattern.Preferences.GetFloat("recentZoom", 11f * DPIFactor);
			float x														= Width / 2f - pattern.Width * Factor / 2;
			float y														= Height / 2f - pattern.Height * Factor / 2;
			
			Offset.X 													= Pattern.Preferences.GetFloat("recentPanX", x);
			Offset.Y 													= Pattern.Preferences.GetFloat("recentPanY", y);
				
			// A restored diagonal sets the parking toolbar item to 1 so the toolbar matches the
			// limit in force.
			if (Pattern.Diagonal != null)
				ToolBar.Items.FindItemByTag("parking").SelectedIndex	= 1;
		}
		
		public override void SurfaceChanged(ISurfaceHolder holder, [GeneratedEnum] Format format, int w, int h)
		{
			base.SurfaceChanged(holder, format, w, h);
		}
		
		/// <summary>
		/// Base disposal runs first, and the renderer is disposed after it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			Renderer.Dispose();
		}
		
		/* TOUCHES */
		
		public bool OnTouch(View v, MotionEvent e)
		{
			// Finger down switches the renderer to performance mode and tries to grab a crop or
			// diagonal handle. It also copies the preset HatchingAction, so a drag either follows
			// that preset or, when it is 0, takes its direction from the first item it touches.
			if (e.Action == MotionEventActions.Down)
			{
				Renderer.PerformanceMode(true);

				if (ToolMode == ToolModes.Crop)
					CropMovementStart(new PointF(e.GetX(0), e.GetY(0)));
					
				if (ToolMode == ToolModes.Diagonal)
					DiagonalMovementStart(new PointF(e.GetX(0), e.GetY(0)));

				if (ToolMode == ToolModes.HatchCell || ToolMode == ToolModes.HatchLine || ToolMode == ToolModes.HatchNode)
					panHatchingAction										= HatchingAction;
			}

			// Two-finger moves are handled here rather than by the GestureDetector. Any pending
			// unlock timer is cancelled, single-finger gestures are locked out, and a pending long
			// press is cancelled.
			if (e.Action == MotionEventActions.Move && e.PointerCount == 2)
			{
				if (pinchLockTimer != null)
				{
					pinchLockTimer.Stop();
					pinchLockTimer.Dispose();
					pinchLockTimer = null;
				}
				
				pinchLock = true;
				cancelLongPress = true;
				
				float x0 = e.GetX(0);
				float y0 = e.GetY(1);
				float x1 = e.GetX(1);
				float y1 = e.GetY(0);

				// Midpoint between the two fingers; the pattern point under it stays fixed on
				// screen while zooming.
				PointF pinchCenter = new PointF((x0 + x1) / 2f, (y0 + y1) / 2f);
				
				float pinchNowOffset = (float)Math.Sqrt(Math.Pow(x1 - x0, 2) + Math.Pow(y1 - y0, 2));
				
				// A pinchOffset of 0 marks the first two-finger sample, which only records the
				// finger distance. Later samples scale Factor by the ratio of the new distance to
				// the previous one.
				if (pinchOffset == 0)
					pinchOffset = pinchNowOffset;
				else
				{
					float pinchValue = pinchNowOffset / pinchOffset;
					float newFactor = Factor * pinchValue;

					// Clamp the new scale to at most a fifth of the view's width and of its
					// height, and to at least 5 dp per cell. On a 1080 by 1920 view at DPIFactor 3
					// that range is 15 to 216 pixels per cell.
					if (newFactor > Width * 0.2)
						newFactor = (float)Width * 0.2f;

					if (newFactor > Height * 0.2)
						newFactor = (float)Height * 0.2f;

					if (newFactor / DPIFactor < 5f)
						newFactor = 5f * DPIFactor;
				
					// Keep the point under the pinch centre fixed by reapplying its fraction
					// across the old pattern size to the new size. With Offset.X 0, a centre at
					// 300 and a 100-cell pattern going from Factor 20 to 30, the fraction is 0.15,
					// so Offset.X becomes −450 + 300 = −150.
					float oldWidth = Factor * Pattern.Width;
					float oldHeight = Factor * Pattern.Height;
				
					float oldSx = (pinchCenter.X - Offset.X) / oldWidth;
					float oldSy = (pinchCenter.Y - Offset.Y) / oldHeight;
					
					float newWidth = newFactor * Pattern.Width;
					float newHeight = newFactor * Pattern.Height;
					
					Offset.X = -oldSx * newWidth + pinchCenter.X;
					Offset.Y = -oldSy * newHeight + pinchCenter.Y;

					Factor = newFactor;
					pinchOffset = pinchNowOffset;
				}
			}

			// Only unlocked single-finger events reach the GestureDetector. Its result, whether a
			// gesture callback consumed the event, decides below whether zoom state is saved when
			// the finger lifts.
			bool altered = (e.PointerCount == 1 && !pinchLock) ? gestures.OnTouchEvent(e) : false;
			
			// Runs on every event, so any pan or zoom made above or inside the gesture callbacks
			// is clamped before the next frame.
			CheckOffsetLimits();
	
			// When the finger lifts, performance mode ends, any handle drag is finished, the pan
			// is saved, and hatching stats are committed only if a drag actually chose a
			// direction.
			if (e.Action == MotionEventActions.Up)
			{
				Renderer.PerformanceMode(false);

				if (ToolMode == ToolModes.Crop && CropState != CropStates.Edit)
					CropMovementCommit();
					
				if (ToolMode == ToolModes.Diagonal && DiagonalState != DiagonalStates.Edit)
					DiagonalMovementCommit();
					
				Pattern.Preferences.SetFloat("recentPanX", Offset.X);
				Pattern.Preferences.SetFloat("recentPanY", Offset.Y);

				if (ToolMode == ToolModes.HatchCell || ToolMode == ToolModes.HatchLine || ToolMode == ToolModes.HatchNode)
					if (panHatchingAction > 0)
						Pattern.Stats.Commit();

				// Reset the per-stroke state so the next drag starts with no previous cell and an
				// undecided direction.
				prevStrokeIndex												= -1;
				prevStrokeSubdiv											= -1;
				panHatchingAction											= 0;

				// When no gesture consumed the up event, the lock from a pinch is held for another
				// 200 ms, so a new touch in that window still bypasses the GestureDetector. The
				// timer releases the lock on its own thread. Zoom is saved and the pinch base
				// distance is cleared.
				if (!altered)
				{
					if (pinchLock)
					{
						pinchLockTimer 										= new System.Timers.Timer(200);
										
						pinchLockTimer.Elapsed += (a, b) => 
						{
							pinchLockTimer.Stop();
							pinchLockTimer.Dispose();
							pinchLockTimer = null;
							pinchLock = false;
						};
						pinchLockTimer.Start();
					}

					Pattern.Preferences.SetFloat("recentZoom", Factor);
					pinchOffset = 0;
				}
				
				// Request a redraw with the final state of the gesture.
				Renderer.Force();
			}

			return true;
		}

		/// <summary>
		/// Finger distance at the previous two-finger sample; 0 means no pinch is in progress.
		/// </summary>
		private float pinchOffset;
		/// <summary>
		/// Set during a pinch and until 200 ms after it ends. While it is set, single-finger events
		/// bypass the GestureDetector.
		/// </summary>
		private bool pinchLock;
		private System.Timers.Timer pinchLockTimer;
		
		/// <summary>
		/// Direction of the current hatching drag: 0 undecided, 1 hatch, 2 unhatch. It is copied
		/// from HatchingAction on finger down and reset to 0 on finger up.
		/// </summary>
		private int panHatchingAction;
		private GestureDetector gestures;

		/// <summary>
		/// Each new touch re-arms long press, which a later pinch cancels. In eyedropper mode the
		/// panel shows the items under the finger right away.
		/// </summary>
		public bool OnDown(MotionEvent e)
		{
			cancelLongPress = false;
			
			if (ToolMode == ToolModes.Eyedropper)
				EyedropperUpdate(e.GetX(), e.GetY());

			return true;
		}
		
		public bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)					{ return false; }
		
		/// <summary>
		/// Set by a pinch and cleared in OnDown, so a long press cannot fire once two fingers were
		/// used.
		/// </summary>
		private bool cancelLongPress;
		/// <summary>
		/// Opens a legend popover for everything under the finger. It runs only in View mode, only
		/// when cells are at least 15 pixels, and only if no pinch happened since the touch began.
		/// It gathers stitches in the touched cell, backstitches within half a cell and nodes
		/// within a cell-sized box, removes duplicates, and anchors the popover on the last hit.
		/// </summary>
		public void OnLongPress(MotionEvent e)
		{
			if (Factor < 15f)
				return;
				
			if (cancelLongPress)
				return;
				
			if (ToolMode != ToolModes.View)
				return;
				
			float x 													= e.GetX();
			float y 													= e.GetY();

			float cellSize 												= Factor;
			
			Rect popoverFrame 											= null;
			
			// The adapter shows codes in the pattern's preferred legend vendor. Its buttons
			// forward blend requests and keep the View panel's clear-highlight button in step with
			// the highlights.
			LegendAdapter adapter 										= new LegendAdapter(MainActivity.CurrentInstance, Pattern);
			adapter.ConversionVendorCode 								= Pattern.Preferences.GetString("legendVendor", "");
			adapter.ContentsButtonClick 								+= delegate(CSColor color) 
			{ 
				if (LegendBlendRequest != null) 
					LegendBlendRequest(color); 
			};
			adapter.HighlightClick 										+= delegate (CSGlyphButton sender) 
			{ 
				if (ToolMode == ToolModes.View && Widget != null)
				{
					CSGlyphButton clearButton							= Widget.FindViewById<CSGlyphButton>(Resource.Id.clearHighlightButton);
				
					if (clearButton != null)
						clearButton.Disabled							= !Pattern.Colors.HasHightlighted;
				}
			};

			// To get the cell, subtract the pattern origin and the render area offset, then floor
			// by the cell size. Points left of or above the pattern give negative indices.
			int xCell 													= (int)Math.Floor((x - Offset.X - RenderAreaOffset) / cellSize);
			int yCell 													= (int)Math.Floor((y - Offset.Y) / cellSize);

			// Sectors are stored column by column. Each sector column holds ceil((Height + 1) /
			// SectorSize) sectors, and the index is the sector column times that count plus the
			// sector row.
			int sectorLineCount 										= (int)Math.Ceiling((double)(Pattern.Height + 1) / CSPattern.SectorSize);
			
			int xSector 												= (int)Math.Floor((double)xCell / CSPattern.SectorSize);
			int ySector 												= (int)Math.Floor((double)yCell / CSPattern.SectorSize);
			int sector 													= xSector * sectorLineCount + ySector;

			// Screen position of the touched cell's top-left corner, used for the popover frame
			// when a stitch is found.
			float xPos 													= Offset.X + xCell * cellSize + RenderAreaOffset;
			float yPos 													= Offset.Y + yCell * cellSize;

			// Cells are stored column-major, so with a 50-row pattern, column 3 row 7 is offset
			// 157. Offsets outside the array are ignored.
			int patternOffset 											= xCell * Pattern.Height + yCell;
			if (patternOffset >= 0 && patternOffset < Pattern.Offsets.Length)
				if (Pattern.Offsets[patternOffset].Count > 0)
				{
					popoverFrame 										= new Rect((int)xPos, (int)yPos, (int)xPos + (int)cellSize, (int)yPos + (int)cellSize);
					
					foreach (CSStitch stitch in Pattern.Offsets[patternOffset])
					{
						// A stitch whose colour and stitch kind are already listed is skipped, so
						// each distinct item shows once.
						bool exists 									= false;
						foreach (object item in adapter.CustomItems)
							if (item is CSStitch)
							{
								CSStitch istitch						= (CSStitch)item;
								if (stitch.Color.Equals(istitch.Color))
									if (stitch.ItemType.Equals(istitch.ItemType))
									{
										exists 							= true;
										break;
									}
							}

						if (!exists)
							adapter.CustomItems.Add(stitch);
					}
				}

			// Backstitches and nodes are looked up in the touched sector rather than the cell,
			// because they lie on cell edges and corners.
			if (sector >= 0 && sector < Pattern.Sectors.Length)
				foreach (object item in Pattern.Sectors[sector])
				{
					if (item is CSBackstitch)
					{
						CSBackstitch backstitch 						= (CSBackstitch)item;
						// Backstitch ends are stored in half-cell units, so each coordinate is
						// multiplied by half the cell size before the origin is added.
						float x1 										= RenderAreaOffset + Offset.X + backstitch.x1 * cellSize * 0.5f;
						float y1 										= Offset.Y + backstitch.y1 * cellSize * 0.5f;
						float x2 										= RenderAreaOffset + Offset.X + backstitch.x2 * cellSize * 0.5f;
						float y2 										= Offset.Y + backstitch.y2 * cellSize * 0.5f;

						PointF a 										= new PointF(x1, y1);
						PointF b 										= new PointF(x2, y2);
						
						// A non-negative result means the touch lies within half a cell of the
						// segment.
						if (CSGeometry.PointVicinity(new PointF(x, y), a, b, cellSize * 0.5f) >= 0)
						{
							bool exists 								= false;
							// The frame becomes a cell-sized square around the touch, replacing
							// any frame set by an earlier hit.
							popoverFrame 								= new Rect((int)(x - cellSize * 0.5f), (int)(y - cellSize * 0.5f), (int)(x + cellSize * 0.5f), (int)(y + cellSize * 0.5f));
							foreach (object citem in adapter.CustomItems)
								if (citem is CSBackstitch)
								{
									CSBackstitch ibackstitch 			= (CSBackstitch)item;
									CSBackstitch cbackstitch 			= (CSBackstitch)citem;
									
									if (ibackstitch.color.Equals(cbackstitch.color))
									{
										exists							= true;
										break;
									}
								}

							if (!exists)
								adapter.CustomItems.Add(backstitch);
						}
					}

					if (item is CSNode)
					{
						CSNode node 									= (CSNode)item;
						// Node positions are also in half-cell units, and a hit is any touch
						// inside a one-cell square centred on the node.
						float nxPos 									= Offset.X + node.X * cellSize / 2 + RenderAreaOffset;
						float nyPos 									= Offset.Y + node.Y * cellSize / 2;
						
						if (x > nxPos - cellSize * 0.5 && x < nxPos + cellSize * 0.5 &&
							y > nyPos - cellSize * 0.5 && y < nyPos + cellSize * 0.5)
						{
							bool exists 								= false;
							popoverFrame 								= new Rect((int)(nxPos - cellSize * 0.5f), (int)(nyPos - cellSize * 0.5f), (int)(nxPos + cellSize * 0.5f), (int)(nyPos + cellSize * 0.5f));
							foreach (object citem in adapter.CustomItems)
								if (citem is CSNode)
								{
									CSNode inode 						= (CSNode)item;
									CSNode cnode 						= (CSNode)citem;
									if (inode.Color.Equals(cnode.Color))
										if (inode.Type.Equals(cnode.Type))
										{
											exists						= true;
											break;
										}
								}

							if (!exists)
								adapter.CustomItems.Add(node);
						}
					}
				}

			// The popover is shown only when something was hit. The list height is measured from
			// its items before the popover is laid out.
			if (popoverFrame != null)
			{
				LinearLayout listPopover 								= (LinearLayout)MainActivity.CurrentInstance.LayoutInflater.Inflate(Resource.Layout.legend_popover, null);
				LegendPopoverListView listView 							= listPopover.FindViewById<LegendPopoverListView>(Resource.Id.legendListView);
				
				adapter.Mode 											= LegendAdapter.LegendMode.Popover;
				listView.Adapter 										= adapter;
				listView.SetHeightMeasuredFromItems();
			
				// Only the most recent popover is referenced; a new long press replaces the
				// reference.
				activePopover =  new CSPopoverView(listPopover, null, this);
				activePopover.Show(popoverFrame, CSPopoverView.Location.Auto);
			}
		}
		
		/// <summary>
		/// Called for each single-finger drag step. e2 is the current point, and the distances are
		/// the change since the previous call. The hatch tools apply panHatchingAction to
		/// everything the finger passes over.
		/// </summary>
		public bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
		{
			if (ToolMode == ToolModes.Crop && CropState != CropStates.Edit)
				CropMovementMove(new PointF(e2.GetX(), e2.GetY()));
				
			if (ToolMode == ToolModes.Diagonal && DiagonalState != DiagonalStates.Edit)
				DiagonalMovementMove(new PointF(e2.GetX(), e2.GetY()));				
				
			if (ToolMode == ToolModes.View)
			{
				// Panning drops any pinch baseline. GestureDetector reports the distances as
				// previous minus current position, so subtracting them moves the pattern with the
				// finger.
				pinchOffset												= 0;
				Offset.X 												-= distanceX;
				Offset.Y 												-= distanceY;
			}
			
			if (ToolMode == ToolModes.Eyedropper)
				EyedropperUpdate(e2.GetX(), e2.GetY());

			// Backstitches come from the sector under the finger, and each enabled line within
			// half a cell of it gets a one-cell stretch hatched or cleared.
			if (ToolMode == ToolModes.HatchLine && Options.ShowBackstitch)
			{
				// A sector outside the crop or diagonal yields −1, which this range check rejects.
				int offset 												= GetSectorOffset(new PointF(e2.GetX(), e2.GetY()));
				if (offset < 0 || offset >= Pattern.Sectors.Length)
					return true;

				bool renderUpdate 										= false;
				foreach (object item in Pattern.Sectors[offset])
					if (item is CSBackstitch)
					{
						CSBackstitch backstitch 						= (CSBackstitch)item;

						if (backstitch.color.Enabled == true)
						{
							float x1 									= Renderer.AreaOffset + Offset.X + backstitch.x1 * Factor * 0.5f;
							float y1 									= Offset.Y + backstitch.y1 * Factor * 0.5f;
							float x2 									= Renderer.AreaOffset + Offset.X + backstitch.x2 * Factor * 0.5f;
							float y2 									= Offset.Y + backstitch.y2 * Factor * 0.5f;

							PointF a 									= new PointF(x1, y1);
							PointF b 									= new PointF(x2, y2);
						
							float point 								= CSGeometry.PointVicinity(new PointF(e2.GetX(), e2.GetY()), a, b, Factor * 0.5f);
							float length 								= (float)Math.Sqrt(Math.Pow(y2 - y1, 2) + Math.Pow(x2 - x1, 2));
							
							if (point >= 0)
							{
								// The first line touched decides the stroke: if that point is
								// already hatched the stroke clears, otherwise it hatches, and
								// later lines follow that choice.
								if (panHatchingAction == 0)
									if (Pattern.Stats.TestLineHatch(backstitch, point))
										panHatchingAction				= 2;
									else
										panHatchingAction				= 1;

								// The changed span is one cell long, expressed as a fraction of
								// the segment's on-screen length. For a 200-pixel line at Factor
								// 20, the span is the point plus or minus 0.05.
								Interval<float> change 					= new Interval<float>(point - Factor / length * 0.5f, point + Factor / length * 0.5f);
								Pattern.Stats.ToggleLineHatch			(backstitch, change, panHatchingAction != 2);
								renderUpdate							= true;
							}
						}
					}

				// Only the backstitch vertex buffers are rebuilt here; the stats commit waits
				// until the finger lifts.
				if (renderUpdate)
					Renderer.UpdateVertices(CSRenderer.FactoryTarget.Backstitch);
			}

			// Nodes are filtered by enabled colour and by the bead and French knot display
			// options, then hit-tested against a one-cell box around their half-cell position.
			if (ToolMode == ToolModes.HatchNode)
			{
				int offset 												= GetSectorOffset(new PointF(e2.GetX(), e2.GetY()));
				if (offset < 0 || offset >= Pattern.Sectors.Length)
					return true;
				
				foreach (object item in Pattern.Sectors[offset])
					if (item is CSNode)
					{
						CSNode node 									= (CSNode)item;

						if (node.Color.Enabled == true)
							if (node.Type != CSNode.NodeType.Bead || Options.ShowBeads)
								if (node.Type != CSNode.NodeType.FrenchKnot || Options.ShowFrenchKnots)
								{
									// Screen centre of the node, from half-cell coordinates.
									float x 							= Offset.X + node.X * Factor / 2 + RenderAreaOffset;
									float y 							= Offset.Y + node.Y * Factor / 2;
									
									if (e2.GetX() > x - Factor * 0.5 && e2.GetX() < x + Factor * 0.5 && 
										e2.GetY () > y - Factor * 0.5 && e2.GetY () < y + Factor * 0.5)
									{
										// The first node hit fixes the stroke direction: 2 clears
										// when that node is already hatched, otherwise 1 hatches.
										if (panHatchingAction == 0)
											panHatchingAction				= Pattern.Stats.TestNodeHatch(node) ? 2 : 1;

										if (panHatchingAction == 2)
											Pattern.Stats.ToggleNodeHatch(node, false);
										else
											Pattern.Stats.ToggleNodeHatch(node, true);
									}
								}
					}
			}

			// Cell hatching by drag: the finger's cell, and its quadrant when cells are large
			// enough, selects which stitches are set.
			if (ToolMode == ToolModes.HatchCell)
			{
				float xCoord											= e2.GetX() - Offset.X - Renderer.AreaOffset;
				float yCoord											= e2.GetY() - Offset.Y;
				
				int col 												= (int)Math.Floor(xCoord / Factor);
				int row 												= (int)Math.Floor(yCoord / Factor);
				
				if (!CellInsideCrop(col, row))
					return true;
				
				int patternOffset										= col * Pattern.Height + row;
				if (patternOffset < 0 || patternOffset >= Pattern.Offsets.Length)
					return true;
				
				// Quadrants are used only when a cell is at least 0.17 inch wide. At 320 dpi, a
				// 60-pixel cell gives 0.1875 and picks a quadrant, while a 50-pixel cell gives
				// 0.156 and treats the whole cell as one target.
				float widthDpiRatio 									= Factor / (Int32)Resources.DisplayMetrics.DensityDpi;
				int touchSubdiv 										= -1;
				
				if (widthDpiRatio >= 0.17f)
				{
					float xCoordRemainder 								= xCoord - col * Factor;
					float yCoordRemainder 								= yCoord - row * Factor;
					
					// Quadrants are numbered clockwise from the top left: 0 top-left, 1 top-right,
					// 2 bottom-right, 3 bottom-left.
					if (xCoordRemainder / Factor < 0.5f)
						touchSubdiv 									= yCoordRemainder / Factor < 0.5f ? 0 : 3;
					else
						touchSubdiv 									= yCoordRemainder / Factor < 0.5f ? 1 : 2;
				}
					
				// Move events in the same cell are skipped when no quadrant was resolved or the
				// quadrant equals prevStrokeSubdiv, so the same stitches are not set again on
				// every small move.
				if (patternOffset == prevStrokeIndex)
				{
					if (touchSubdiv == -1)
						return true;

					if (touchSubdiv == prevStrokeSubdiv)
						return true;
				}
				
				// Stitches are filtered by enabled colour and display options. Full and half
				// stitches cover the whole cell, while quarter, three-quarter and petit stitches
				// match only their own quadrant unless no quadrant was resolved.
				foreach (CSStitch stitch in Pattern.Offsets[patternOffset])
					if (stitch.Color.Enabled == true)
						if (stitch.ItemType != CSPattern.ItemType.Full || Options.ShowFull)
							if (stitch.ItemType != CSPattern.ItemType.Half || Options.ShowHalf)
								if (stitch.ItemType != CSPattern.ItemType.Quarter || Options.ShowQuarter)
									if (stitch.ItemType != CSPattern.ItemType.ThreeQuarter || Options.ShowThreeQuarter)
										if (stitch.ItemType != CSPattern.ItemType.Petit || Options.ShowPetits)
											if (stitch.ItemType == CSPattern.ItemType.Full || stitch.ItemType == CSPattern.ItemType.Half || touchSubdiv == -1 || touchSubdiv == stitch.Subdiv)
											{
												if (panHatchingAction == 0)
													panHatchingAction 									= Pattern.Stats.TestCellHatch(stitch) ? 2 : 1;
														
												Pattern.Stats.ToggleCellHatch(stitch, panHatchingAction == 1);
											}

				// Remembered so later move events in this cell can be skipped.
				prevStrokeIndex 										= patternOffset;
			}
			
			return true;
		}
		
		public void OnShowPress(MotionEvent e)							{ }
		
		/// <summary>
		/// Handles taps for the fill and hatch tools. Unlike dragging, HatchingAction 0 flips each
		/// item by its own state rather than following the first item, and stats are committed
		/// right away.
		/// </summary>
		public bool OnSingleTapUp(MotionEvent e)
		{
			if (ToolMode == ToolModes.Fill)
			{
				// Contiguous defaults to true and is read from the fill panel's switch when that
				// panel is installed.
				bool contigous 											= true;
				if (Widget.Extras != null)
					contigous 											= Widget.Extras.FindViewById<CSSwitch>(Resource.Id.fillContigousSwitch).Status;
				
				float widthFactor 										= Factor;
				float xCoord											= e.GetX() - Offset.X - RenderAreaOffset;
				float yCoord											= e.GetY() - Offset.Y;
				
				int col 												= (int)Math.Floor(xCoord / widthFactor);
				int row 												= (int)Math.Floor(yCoord / widthFactor);
				
				if (!CellInsideCrop(col, row))
					return true;
				
				int patternOffset										= col * Pattern.Height + row;
				if (patternOffset < 0 || patternOffset >= Pattern.Offsets.Length)
					return true;

				float widthDpiRatio 									= Factor / (Int32)Resources.DisplayMetrics.DensityDpi;
				int touchSubdiv 										= -1;
				if (widthDpiRatio >= 0.17f)
				{
					float xCoordRemainder 								= xCoord - col * Factor;
					float yCoordRemainder 								= yCoord - row * Factor;
					
					if (xCoordRemainder / Factor < 0.5f)
						touchSubdiv 									= yCoordRemainder / Factor < 0.5f ? 0 : 3;
					else
						touchSubdiv 									= yCoordRemainder / Factor < 0.5f ? 1 : 2;
				}
							
				// Stays 0 until the first qualifying stitch in the tapped cell sets it to 2 if
				// hatched, else 1. Every gathered stitch then gets that same state.
				int hatchingAction 										= 0;
				if (Pattern.Offsets.Length != 0)
				{
					// Stitch collection runs on a background task behind a loading overlay. The
					// overlay is hidden and a redraw forced back on the UI thread.
					MainActivity activity								= (MainActivity)Context;
					CSLoadingView.Show									((FrameLayout)Parent, Resource.String.loadingColoringCells);
					
					Task.Factory.StartNew(() => 
					{
						// HATCH STITCH
								
						List<CSStitch> current 							= new List<CSStitch>();
						Dictionary<int, bool> offsets 					= new Dictionary<int, bool>();
						
						// When any colour is highlighted, only highlighted colours qualify. The
						// same display filters and quadrant rule as hatching then select the seed
						// stitches.
						foreach (CSStitch stitch in Pattern.Offsets[patternOffset])
							if (!Pattern.Colors.HasHightlighted || stitch.Color.Highlighted)
								if (stitch.ItemType != CSPattern.ItemType.Full || Options.ShowFull)
									if (stitch.ItemType != CSPattern.ItemType.Half || Options.ShowHalf)
										if (stitch.ItemType != CSPattern.ItemType.Quarter || Options.ShowQuarter)
											if (stitch.ItemType != CSPattern.ItemType.ThreeQuarter || Options.ShowThreeQuarter)
												if (stitch.ItemType != CSPattern.ItemType.Petit || Options.ShowPetits)
													if (stitch.ItemType == CSPattern.ItemType.Full || stitch.ItemType == CSPattern.ItemType.Half || touchSubdiv == -1 || touchSubdiv == stitch.Subdiv)
													{
				
														// CONTIGOUS
														if (contigous)
															ContiguousStitches(stitch.Color, col, row, current, offsets);
														else
														{
															// Non-contiguous fill takes every stitch of the same
															// colour in the pattern, limited to the crop or
															// diagonal.
															foreach (CSStitch cstitch in Pattern.stitches)
																if (stitch.Color == cstitch.Color)
																{
																	// A stitch offset splits back into column and row by
																	// the pattern height: offset 157 with 50 rows is
																	// column 3, row 7.
																	int stitchCol 	= (int)Math.Floor((float)cstitch.Offset / Pattern.Height);
																	int stitchRow 	= (int)cstitch.Offset % Pattern.Height;

																	if (CellInsideCrop(stitchCol, stitchRow))
																		current.Add(cstitch);
																}
														}
														
														if (hatchingAction == 0)
															hatchingAction = Pattern.Stats.TestCellHatch(stitch) ? 2 : 1;
													}

						// Nothing is toggled or committed when no stitches were gathered.
						if (current.Count > 0)
						{
							int progressCounter = 0;
							foreach (CSStitch stitch in current)
							{
								Pattern.Stats.ToggleCellHatch(stitch, hatchingAction == 1);
								progressCounter ++;
							}
												
							Pattern.Stats.Commit();
						}

						// KILL LOADING
								
						activity.RunOnUiThread (() =>
						{
							CSLoadingView.Hide(true);
							Renderer.Force();
						});
					});
				}
			}
			
			// Node tap: the same filtering and one-cell hit box as the node drag, but each hit
			// node is decided on its own.
			if (ToolMode == ToolModes.HatchNode)
			{
				int offset 												= GetSectorOffset(new PointF(e.GetX(), e.GetY()));
				if (offset < 0 || offset >= Pattern.Sectors.Length)
					return true;

				bool renderUpdate 										= false;
				foreach (object item in Pattern.Sectors[offset])
					if (item is CSNode)
					{
						CSNode node 									= (CSNode)item;
					
						if (node.Color.Enabled == true)
							if (node.Type != CSNode.NodeType.Bead || Options.ShowBeads)
								if (node.Type != CSNode.NodeType.FrenchKnot || Options.ShowFrenchKnots)
								{
									float x 							= Offset.X + node.X * Factor / 2 + RenderAreaOffset;
									float y 							= Offset.Y + node.Y * Factor / 2;
									
									if (e.GetX() > x - Factor * 0.5 && e.GetX() < x + Factor * 0.5 && 
										e.GetY () > y - Factor * 0.5 && e.GetY () < y + Factor * 0.5)
									{
										// HatchingAction 0 flips this node's own state; 1 hatches
										// it and any other value clears it.
										bool setHatched 				= false;
										
										if (HatchingAction == 0)
											setHatched					= !Pattern.Stats.TestNodeHatch(node);
										else
											setHatched					= HatchingAction == 1;
											
										Pattern.Stats.ToggleNodeHatch(node, setHatched);
										renderUpdate 					= true;
									}
								}
					}

				// Stats are committed only when at least one node changed.
				if (renderUpdate == true)
					Pattern.Stats.Commit();
				
				return true;
			}
			
			// Cell tap: the same cell, quadrant and filter rules as the cell drag, with each
			// matching stitch decided on its own.
			if (ToolMode == ToolModes.HatchCell)
			{
				float xCoord											= e.GetX() - Offset.X - Renderer.AreaOffset;
				float yCoord											= e.GetY() - Offset.Y;
				
				int col 												= (int)Math.Floor(xCoord / Factor);
				int row 												= (int)Math.Floor(yCoord / Factor);
				
				if (!CellInsideCrop(col, row))
					return true;
				
				int patternOffset										= col * Pattern.Height + row;
				if (patternOffset < 0 || patternOffset >= Pattern.Offsets.Length)
					return true;

				float widthDpiRatio 									= Factor / (Int32)Resources.DisplayMetrics.DensityDpi;
				int touchSubdiv 										= -1;

				if (widthDpiRatio >= 0.17f)
				{
					float xCoordRemainder 								= xCoord - col * Factor;
					float yCoordRemainder 								= yCoord - row * Factor;
					
					if (xCoordRemainder / Factor < 0.5f)
						touchSubdiv 									= yCoordRemainder / Factor < 0.5f ? 0 : 3;
					else
						touchSubdiv 									= yCoordRemainder / Factor < 0.5f ? 1 : 2;
				}
					
				bool renderUpdate 										= false;
				foreach (CSStitch stitch in Pattern.Offsets[patternOffset])
					if (stitch.Color.Enabled == true)
						if (stitch.ItemType != CSPattern.ItemType.Full || Options.ShowFull)
							if (stitch.ItemType != CSPattern.ItemType.Half || Options.ShowHalf)
								if (stitch.ItemType != CSPattern.ItemType.Quarter || Options.ShowQuarter)
									if (stitch.ItemType != CSPattern.ItemType.ThreeQuarter || Options.ShowThreeQuarter)
										if (stitch.ItemType != CSPattern.ItemType.Petit || Options.ShowPetits)
											if (stitch.ItemType == CSPattern.ItemType.Full || stitch.ItemType == CSPattern.ItemType.Half || touchSubdiv == -1 || touchSubdiv == stitch.Subdiv)
											{
												bool setHatched 										= false;
												if (HatchingAction == 0)
													setHatched 											= !Pattern.Stats.TestCellHatch(stitch);
												else
													setHatched 											= HatchingAction == 1;
													
												Pattern.Stats.ToggleCellHatch(stitch, setHatched);
												renderUpdate											= true;
											}

				if (renderUpdate == true)
					Pattern.Stats.Commit();
				
				return true;
			}

			// Line tap: the hit tolerance is a full cell here, wider than the half cell used while
			// dragging.
			if (ToolMode == ToolModes.HatchLine && Options.ShowBackstitch)
			{
				int offset 												= GetSectorOffset(new PointF(e.GetX(), e.GetY()));
				if (offset < 0 || offset >= Pattern.Sectors.Length)
					return true;

				bool renderUpdate 										= false;
				foreach (object item in Pattern.Sectors[offset])
					if (item is CSBackstitch)
					{
						CSBackstitch backstitch 						= (CSBackstitch)item;

						if (backstitch.color.Enabled == true)
						{
							float x1 									= Renderer.AreaOffset + Offset.X + backstitch.x1 * Factor * 0.5f;
							float y1 									= Offset.Y + backstitch.y1 * Factor * 0.5f;
							float x2 									= Renderer.AreaOffset + Offset.X + backstitch.x2 * Factor * 0.5f;
							float y2 									= Offset.Y + backstitch.y2 * Factor * 0.5f;

							PointF a 									= new PointF(x1, y1);
							PointF b 									= new PointF(x2, y2);
						
							// A non-negative result is a position on the segment, and the hatched
							// span is built around it the same way as during a drag.
							float point 								= CSGeometry.PointVicinity(new PointF(e.GetX(), e.GetY()), a, b, Factor);
							float length 								= (float)Math.Sqrt(Math.Pow(y2 - y1, 2) + Math.Pow(x2 - x1, 2));
							
							if (point >= 0)
							{
								Interval<float> change 					= new Interval<float>(point - Factor / length * 0.5f, point + Factor / length * 0.5f);
								
								bool shouldHatch 						= false;
								if (HatchingAction == 0)
									shouldHatch 						= !Pattern.Stats.TestLineHatch(backstitch, point);
								else
									shouldHatch 						= HatchingAction == 1;
										
								Pattern.Stats.ToggleLineHatch			(backstitch, change, shouldHatch);
								renderUpdate							= true;

							}
						}
					}

				if (renderUpdate)
				{
					Pattern.Stats.Commit();
					Renderer.UpdateVertices(CSRenderer.FactoryTarget.Backstitch);
				}
				
				return true;
			}
			
			// False reports the tap as not consumed for the other modes.
			return false;
		}
		
		/// <summary>
		/// A crop is checked first, as a half-open rectangle of cells. A diagonal band's bounds
		/// shift one column per row: direction 1 moves them right as the row grows, direction 0
		/// left. With Col1 10, Col2 30 and row 5, direction 0 accepts columns 5 to 24 and direction
		/// 1 accepts columns 15 to 34. With neither limit set, every cell passes, so callers still
		/// range-check their offsets.
		/// </summary>
		private bool CellInsideCrop(int col, int row)
		{
			if (Pattern.Crop != null)
				return col >= Pattern.Crop.Col1 && col < Pattern.Crop.Col2 && row >= Pattern.Crop.Row1 && row < Pattern.Crop.Row2;
			if (Pattern.Diagonal != null)
			{
				int offsetLeft = Pattern.Diagonal.Direction == 1 ? Pattern.Diagonal.Col1 + row : Pattern.Diagonal.Col1 - row;
				int offsetRight = Pattern.Diagonal.Direction == 1 ? Pattern.Diagonal.Col2 + row : Pattern.Diagonal.Col2 - row;
				return col >= offsetLeft && col < offsetRight;
			}
				
			return true;
		}
		
		/// <summary>
		/// Maps a screen point to an index into Pattern.Sectors with the same column-major sector
		/// layout as the long press. Points outside the crop or diagonal return −1 unless
		/// ignoreCrop is set, and callers still check the result against Sectors.Length.
		/// </summary>
		private int GetSectorOffset(PointF point, bool ignoreCrop = false)
		{
			float x 													= point.X - Offset.X - Renderer.AreaOffset;
			float y 													= point.Y - Offset.Y;
			
			int col 													= (int)Math.Floor(x / Factor);
			int row 													= (int)Math.Floor(y / Factor);
				
			if (!CellInsideCrop(col, row) && !ignoreCrop)
				return -1;
				
			int x1 														= (int)Math.Floor(col / CSPattern.SectorSize);
			int y1 														= (int)Math.Floor(row / CSPattern.SectorSize);
			int sectorLineCount 										= (int)Math.Ceiling((Pattern.Height + 1) / CSPattern.SectorSize);
			int offset 													= x1 * sectorLineCount + y1;

			return offset;
		}

		/// <summary>
		/// Clamps the pan separately on each axis. If the pattern plus padding on both sides is
		/// larger than the render area, the offset may range from area − pattern − padding up to
		/// padding; otherwise the pattern is centred. With an 800-pixel area, a 2000-pixel pattern
		/// and 30 padding, Y is kept between −1230 and 30.
		/// </summary>
		public void CheckOffsetLimits()
		{
			float pWidth												= Pattern.Width * Factor;
			float pHeight												= Pattern.Height * Factor;
			
			if (pHeight + Padding * 2 > RenderAreaHeight)
			{
				if (Offset.Y < -(pHeight - RenderAreaHeight + Padding))
					Offset.Y 											= -(pHeight - RenderAreaHeight + Padding);

				if (Offset.Y > Padding)
					Offset.Y 											= Padding;
			}
			else
				Offset.Y 												= (float)RenderAreaHeight / 2 - pHeight / 2;

			if (pWidth + Padding * 2 > RenderAreaWidth)
			{
				if (Offset.X < -(pWidth - RenderAreaWidth + Padding))
					Offset.X											= -(pWidth - RenderAreaWidth + Padding);
						
				if (Offset.X > Padding)
				{
					Offset.X 											= Padding;
					return;
				}
			}
			else
				Offset.X 												= (float)RenderAreaWidth / 2 - pWidth / 2;
		}

		/// <summary>
		/// When no crop exists, creates one covering the middle 80% of the render area, clamps it
		/// to the pattern and commits it, then sets the editor to Edit. With area width 1000,
		/// Offset.X 100 and Factor 20, Col1 is round((100 − 100) / 20) = 0 and Col2 is round((900 −
		/// 100) / 20) = 40.
		/// </summary>
		private void CropModeEnter()
		{
			if (Pattern.Crop == null)
			{
				float wf 												= Factor;
			
				CSPattern.CropBounds crop								= new CSPattern.CropBounds();
			
				PointF loc 												= new PointF(RenderAreaWidth * 0.1f, RenderAreaHeight * 0.1f);
				PointF pos 												= new PointF(loc.X - Offset.X, loc.Y - Offset.Y);
			
				crop.Col1 												= (int)Math.Round(pos.X / wf);
				crop.Row1												= (int)Math.Round(pos.Y / wf);
			
				PointF loc2 											= new PointF(RenderAreaWidth * 0.9f, RenderAreaHeight * 0.9f);
				PointF pos2 											= new PointF(loc2.X - Offset.X, loc2.Y - Offset.Y);
			
				crop.Col2 												= (int)Math.Round(pos2.X / wf);
				crop.Row2 												= (int)Math.Round(pos2.Y / wf);
			
				Pattern.Crop											= crop;

				CropCheckLimits();
				Pattern.CommitCrop();
			}

			CropState													= CSView.CropStates.Edit;
			
			Renderer.Force();
		}

		/// <summary>
		/// Only the editor state changes; the crop stays on the pattern.
		/// </summary>
		private void CropModeLeave()
		{
			CropState													= CSView.CropStates.Show;
			
			Renderer.Force();
		}

		/// <summary>
		/// Starts a corner drag when the touch is within 20 dp of the crop's on-screen top-left or
		/// bottom-right corner, which is 60 pixels at 480 dpi. When both corners match on a small
		/// crop, the bottom-right check wins because it runs second. A touch elsewhere leaves the
		/// state unchanged.
		/// </summary>
		private void CropMovementStart(PointF touch)
		{
			DisplayMetrics displayMetrics								= Resources.DisplayMetrics;
			float cradd 												= 20 * (Int32)displayMetrics.DensityDpi / 160f;

			float x 													= Renderer.AreaOffset + Offset.X + Pattern.Crop.Col1 * Factor;
			float y 													= Offset.Y + Pattern.Crop.Row1 * Factor;
			float width 												= Pattern.Crop.Width * Factor;
			float height 												= Pattern.Crop.Height * Factor;

			RectangleF rect												= new RectangleF(x, y, width, height);

			if (touch.X > rect.Left - cradd && touch.X < rect.Left + cradd && touch.Y > rect.Top - cradd && touch.Y < rect.Top + cradd)
			{
				CropRect												= rect;
				CropState 												= CSView.CropStates.MoveFirst;
			}

			if (touch.X > rect.Right - cradd && touch.X < rect.Right + cradd && touch.Y > rect.Bottom - cradd && touch.Y < rect.Bottom + cradd)
			{
				CropRect												= rect;
				CropState 												= CSView.CropStates.MoveSecond;
			}
		}

		/// <summary>
		/// Moves the grabbed corner while the other stays fixed. The top-left corner cannot pass
		/// the bottom-right one, and width and height are kept at zero or more.
		/// </summary>
		private void CropMovementMove(PointF touch)
		{
			if (CropState == CSView.CropStates.MoveFirst)
			{
				float nx 												= touch.X;
				float ny 												= touch.Y;
				
				if (nx > CropRect.Right)
					nx 													= CropRect.Right;

				if (ny > CropRect.Bottom)
					ny 													= CropRect.Bottom;

				CropRect 												=  new RectangleF(nx, ny, CropRect.Right - nx, CropRect.Bottom - ny);
			}

			if (CropState == CSView.CropStates.MoveSecond)
			{
				CropRect.Width 											= touch.X - CropRect.Left;
				CropRect.Height 										= touch.Y - CropRect.Top;
				
				if (CropRect.Width < 0)
					CropRect.Width 										= 0;

				if (CropRect.Height < 0)
					CropRect.Height 									= 0;
			}
		}

		/// <summary>
		/// Converts the dragged screen corner back to the nearest cell boundary and clamps it to
		/// the pattern. If the crop is empty, it is deleted and the toolbar switches to its pan
		/// item; otherwise editing returns to Edit. The result is committed in both cases.
		/// </summary>
		private void CropMovementCommit()
		{
			float wf 													= Factor;

			if (CropState == CSView.CropStates.MoveFirst)
			{
				float x 												= CropRect.Left - Offset.X - RenderAreaOffset;
				float y 												= CropRect.Top - Offset.Y;
				
				Pattern.Crop.Col1 										= (int)Math.Round(x / wf);
				Pattern.Crop.Row1 										= (int)Math.Round(y / wf);
			}

			if (CropState == CSView.CropStates.MoveSecond)
			{
				float x 												= CropRect.Right - Offset.X - RenderAreaOffset;
				float y 												= CropRect.Bottom - Offset.Y;
				
				Pattern.Crop.Col2 										= (int)Math.Round(x / wf);
				Pattern.Crop.Row2 										= (int)Math.Round(y / wf);
			}

			// CHECK

			CropCheckLimits();

			// A crop with no columns or no rows is discarded rather than kept.
			if (Pattern.Crop.Col1 >= Pattern.Crop.Col2 || Pattern.Crop.Row1 >= Pattern.Crop.Row2)
			{
				Pattern.Crop											= null;
				ToolBar.SelectedIndex 									= ToolBar.Items.IndexOf(ToolBar.Items.FindItemByTag("pan"));
			}
			else
				CropState	 											= CSView.CropStates.Edit;
				
			Pattern.CommitCrop();
			Renderer.Force();
		}

		/// <summary>
		/// Keeps each bound inside 0..Width or 0..Height; it does not put Col1 before Col2 or Row1
		/// before Row2.
		/// </summary>
		private void CropCheckLimits()
		{
			if (Pattern.Crop.Col1 < 0)
				Pattern.Crop.Col1 										= 0;

			if (Pattern.Crop.Row1 < 0)
				Pattern.Crop.Row1 										= 0;

			if (Pattern.Crop.Col2 > Pattern.Width)
				Pattern.Crop.Col2 										= Pattern.Width;

			if (Pattern.Crop.Row2 > Pattern.Height)
				Pattern.Crop.Row2 										= Pattern.Height;
		}
		
		/// <summary>
		/// When no diagonal exists, places one through the cell at the screen centre using the
		/// saved direction. The band reaches PaddingDP (10) columns either side of that line's
		/// top-row column, which is the centre column minus the centre row for direction 1 and plus
		/// it for direction 0. A centre at column 40, row 25 in direction 0 gives Col1 55 and Col2
		/// 75.
		/// </summary>
		private void DiagonalModeEnter()
		{
			if (Pattern.Diagonal == null)
			{
				CSPattern.DiagonalBounds diagonal 						= new CSPattern.DiagonalBounds();
			
				// Cell coordinates of the screen's top-left corner, which may be fractional or
				// negative.
				float leftColumn 										= -(Renderer.AreaOffset + Offset.X) / Factor;
				float topRow 											= -Offset.Y / Factor;
				int lineColumn 											= (int)(leftColumn + Renderer.Screen.Width / Factor * 0.5f);
				int lineRow 											= (int)(topRow + Renderer.Screen.Height / Factor * 0.5f);
				
				diagonal.Direction 										= pattern.Preferences.GetInt("diagonalDirection", 0);
				
				if (diagonal.Direction == 1)
				{
					diagonal.Col1 										= lineColumn - lineRow - PaddingDP;
					diagonal.Col2 										= lineColumn - lineRow + PaddingDP;
				}
				else
				{
					diagonal.Col1 										= lineColumn + lineRow - PaddingDP;
					diagonal.Col2 										= lineColumn + lineRow + PaddingDP;
				}
				
				pattern.Diagonal 										= diagonal;
			}
			
			// The direction toggle items carry tags 0 and 1, which are the Direction values
			// themselves.
			ViewGroup hv 												= (ViewGroup)(Context as Activity).LayoutInflater.Inflate(Resource.Layout.widget_diagonal, Widget, false);
			
			CSGlyphToggle dToggle										= hv.FindViewById<CSGlyphToggle>(Resource.Id.diagonalToggle);
			dToggle.Items.Add(new CSBarItem("\uE646", "", CSBarItem.ItemAlignment.Left, 0));
			dToggle.Items.Add(new CSBarItem("\uE645", "", CSBarItem.ItemAlignment.Left, 1));
			dToggle.SelectedItem 										= dToggle.Items.FindItemByTag(pattern.Diagonal.Direction);
			dToggle.ItemSelect 											+= delegate(CSGlyphToggle sender, CSBarItem barItem) 
			{ 
				// Changing direction shifts both bounds by the pattern height: down for direction
				// 1 and up for direction 0. On a 40-row pattern, Col1 12 becomes −28. The change
				// is committed and drawn immediately.
				if (Pattern.Diagonal.Direction != (int)barItem.Tag)
				{
					Pattern.Diagonal.Direction 	= (int)barItem.Tag;

					if (Pattern.Diagonal.Direction == 1)
					{
						Pattern.Diagonal.Col1 						-= Pattern.Height;
						Pattern.Diagonal.Col2 						-= Pattern.Height;
					}
					else
					{
						Pattern.Diagonal.Col1 						+= Pattern.Height;
						Pattern.Diagonal.Col2 						+= Pattern.Height;
					}
					
					Pattern.CommitDiagonal();
					Renderer.Force();
				}
			};
			
			// The panel is installed here rather than in the ToolMode setter, so it also appears
			// when this runs from the crop-warning confirmation.
			Widget.Extras												= hv;
			
			DiagonalState												= DiagonalStates.Edit;
			
			Pattern.CommitDiagonal();
			Renderer.Force();
		}
		
		private void DiagonalModeLeave()
		{
			DiagonalState												= DiagonalStates.Show;
			
			Renderer.Force();
		}

		/// <summary>
		/// Chooses which boundary a touch grabs. The four corner checks cover a boundary that sits
		/// at or beyond the limit DiagonalMovementMove allows, where a touch within 50 pixels of
		/// that pattern corner grabs it. Otherwise each boundary is treated as a screen segment and
		/// grabbed when the touch is within 50 pixels of it; if both qualify, Col2 wins.
		/// </summary>
		private void DiagonalMovementStart(PointF touch)
		{
			float x 											= touch.X - Offset.X - Renderer.AreaOffset;
			float y 											= touch.Y - Offset.Y;
			
			if (Pattern.Diagonal.Col1 <= 0 && Pattern.Diagonal.Direction == 0 && x < 50 && y < 50)						// TOP LEFT
			{
				DiagonalOrigin									= touch;
				DiagonalDelta  									= 0;
				DiagonalState									= DiagonalStates.MoveFirst;
				return;
			}

			if (Pattern.Diagonal.Col1 <= -Pattern.Height + 1 && Pattern.Diagonal.Direction == 1 && x < 50 && y > Pattern.Height * Factor - 50)					// BOT LEFT
			{
				DiagonalOrigin									= touch;
				DiagonalDelta  									= 0;
				DiagonalState									= DiagonalStates.MoveFirst;
				return;
			}
			
			if (Pattern.Diagonal.Col2 >= Pattern.Width + Pattern.Height - 1 && Pattern.Diagonal.Direction == 0 && x > Pattern.Width * Factor - 50 && y > Pattern.Height * Factor - 50)	// BOT RIGHT
			{
				DiagonalOrigin									= touch;
				DiagonalDelta  									= 0;
				DiagonalState									= DiagonalStates.MoveSecond;
				return;
			}
			
			if (Pattern.Diagonal.Col2 >= Pattern.Width && Pattern.Diagonal.Direction == 1 && x > Pattern.Width * Factor - 50 && y < 50)						// TOP RIGHT
			{
				DiagonalOrigin									= touch;
				DiagonalDelta  									= 0;
				DiagonalState									= DiagonalStates.MoveSecond;
				return;
			}

			PointF p1, p2, p3, p4;
			// Direction 1 boundaries run from (Col, top) down and to the right to the right edge,
			// and direction 0 boundaries run down and to the left to the left edge. This matches
			// the per-row shift in CellInsideCrop.
			if (Pattern.Diagonal.Direction == 1)
			{
				p1												= new PointF(Renderer.AreaOffset + Offset.X + Pattern.Diagonal.Col1 * Factor, Offset.Y);
				p2												= new PointF(Renderer.AreaOffset + Offset.X + Pattern.Width * Factor, Offset.Y + (Pattern.Width - Pattern.Diagonal.Col1) * Factor);

				p3												= new PointF(Renderer.AreaOffset + Offset.X + Pattern.Diagonal.Col2 * Factor, Offset.Y);
				p4												= new PointF(Renderer.AreaOffset + Offset.X + Pattern.Width * Factor, Offset.Y + (Pattern.Width - Pattern.Diagonal.Col2) * Factor);
			}
			else // 0
			{
				p1												= new PointF(Renderer.AreaOffset + Offset.X + Pattern.Diagonal.Col1 * Factor, Offset.Y);
				p2												= new PointF(Renderer.AreaOffset + Offset.X, Offset.Y + Pattern.Diagonal.Col1 * Factor);

				p3												= new PointF(Renderer.AreaOffset + Offset.X + Pattern.Diagonal.Col2 * Factor, Offset.Y);
				p4												= new PointF(Renderer.AreaOffset + Offset.X, Offset.Y + Pattern.Diagonal.Col2 * Factor);
			}

			if (CSGeometry.PointVicinity(touch, p1, p2, 50) > 0)
			{
				DiagonalOrigin									= touch;
				DiagonalDelta  									= 0;
				DiagonalState 									= DiagonalStates.MoveFirst;
			}
			
			if (CSGeometry.PointVicinity(touch, p3, p4, 50) > 0)
			{
				DiagonalOrigin									= touch;
				DiagonalDelta  									= 0;
				DiagonalState 									= DiagonalStates.MoveSecond;
			}
		}

		/// <summary>
		/// Projects the drag across the boundary: delta = round((dx + dy) / Factor), with dy
		/// negated for direction 1. At Factor 20, a drag 30 right and 26 down gives 2.8, so 3
		/// cells. The delta is then clamped so Col1 stays at least 0 (−Height + 1 for direction 1)
		/// and Col2 at most Width + Height − 1 (Width for direction 1).
		/// </summary>
		private void DiagonalMovementMove(PointF touch)
		{
			float x 											= touch.X - DiagonalOrigin.X;
			float y 											= touch.Y - DiagonalOrigin.Y;
			
			if (Pattern.Diagonal.Direction == 1)
				y 												*= -1;
				
			DiagonalDelta 										= (int)Math.Round((x + y) / Factor);
				
			if (DiagonalState == DiagonalStates.MoveFirst)
			{
				if (Pattern.Diagonal.Direction == 0 && Pattern.Diagonal.Col1 + DiagonalDelta < 0)
					DiagonalDelta									= -Pattern.Diagonal.Col1;

				if (Pattern.Diagonal.Direction == 1 && Pattern.Diagonal.Col1 + DiagonalDelta < -Pattern.Height + 1)
					DiagonalDelta									= -Pattern.Height + 1 - Pattern.Diagonal.Col1;
			}
			
			if (DiagonalState == DiagonalStates.MoveSecond)
			{
				if (Pattern.Diagonal.Direction == 0 && Pattern.Diagonal.Col2 + DiagonalDelta > Pattern.Width + Pattern.Height - 1)
					DiagonalDelta									= Pattern.Width + Pattern.Height - Pattern.Diagonal.Col2 - 1;

				if (Pattern.Diagonal.Direction == 1 && Pattern.Diagonal.Col2 + DiagonalDelta > Pattern.Width)
					DiagonalDelta									= Pattern.Width - Pattern.Diagonal.Col2;
			}
		}

		/// <summary>
		/// Adds the pending delta to the dragged bound. If the band became empty, the diagonal is
		/// removed and the toolbar reset; otherwise editing returns to Edit. The delta is cleared
		/// and the result committed in both cases.
		/// </summary>
		private void DiagonalMovementCommit()
		{
			if (DiagonalState == DiagonalStates.MoveFirst)
				Pattern.Diagonal.Col1 								+= DiagonalDelta;
				
			if (DiagonalState == DiagonalStates.MoveSecond)
				Pattern.Diagonal.Col2 								+= DiagonalDelta;
				
			// A band with no columns between its bounds is dropped rather than kept.
			if (Pattern.Diagonal.Col1 >= Pattern.Diagonal.Col2)
			{
				DiagonalState										= CSView.DiagonalStates.Show;
				ToolBar.SelectedIndex 								= 0;
				Pattern.Diagonal									= null;
			}
			else
				DiagonalState 										= CSView.DiagonalStates.Edit;

			DiagonalDelta 											= 0;
				
			Pattern.CommitDiagonal();
			Renderer.Force();
		}
		
		/// <summary>
		/// Rebuilds the eyedropper panel for the point under the finger, gathering distinct items
		/// the same way as the long-press popover. Rows are reused: missing rows are inflated and
		/// wired once, extra rows are removed from the end, and every row is then refilled from its
		/// item.
		/// </summary>
		private void EyedropperUpdate(float x, float y)
		{
			if (eyedropperView == null)
				return;
				
			float cellWidth 											= Factor;
			float cellHeight 											= Factor;
			string vendorSlot											= Pattern.Preferences.GetString("legendVendor", "");

			float brX 													= x - Offset.X - RenderAreaOffset;
			float brY 													= y - Offset.Y;

			int xCell 													= (int)Math.Floor(brX / cellWidth);
			int yCell 													= (int)Math.Floor(brY / cellHeight);

			int sectorLineCount 										= (int)Math.Ceiling((double)(Pattern.Height + 1) / CSPattern.SectorSize);
			int xSector 												= (int)Math.Floor((double)xCell / CSPattern.SectorSize);
			int ySector 												= (int)Math.Floor((double)yCell / CSPattern.SectorSize);
			int sector 													= xSector * sectorLineCount + ySector;

			int patternOffset 											= xCell * Pattern.Height + yCell;

			// Mixed list of stitches, backstitches and nodes in hit order; this order sets the row
			// order.
			List<object> items 											= new List<object>();
			
			if (patternOffset >= 0 && patternOffset < Pattern.Offsets.Length)
				foreach (CSStitch stitch in Pattern.Offsets[patternOffset])
				{
					bool exists 										= false;
					foreach (object item in items)
						if (stitch != null && item is CSStitch)
							if (((CSStitch)item).Color.Equals(stitch.Color))
								if (((CSStitch)item).ItemType.Equals(stitch.ItemType))
								{
									exists 								= true;
									break;
								}

					if (!exists)
						items.Add(stitch);
				}

			if (sector >= 0 && sector < Pattern.Sectors.Length)
				foreach (object item in Pattern.Sectors[sector])
				{
					if (item is CSBackstitch)
					{
						CSBackstitch backstitch 						= (CSBackstitch)item;
						float x1 										= RenderAreaOffset + Offset.X + backstitch.x1 * cellWidth * 0.5f;
						float y1 										= Offset.Y + backstitch.y1 * cellHeight * 0.5f;
						float x2 										= RenderAreaOffset + Offset.X + backstitch.x2 * cellWidth * 0.5f;
						float y2 										= Offset.Y + backstitch.y2 * cellHeight * 0.5f;

						PointF a 										= new PointF(x1, y1);
						PointF b 										= new PointF(x2, y2);
						
						if (CSGeometry.PointVicinity(new PointF(x, y), a, b, cellWidth * 0.5f) >= 0)
						{
							bool exists 								= false;
							foreach (object eitem in items)
								if (eitem is CSBackstitch)
									if (((CSBackstitch)eitem).color.Equals(backstitch.color))
									{
										exists 							= true;
										break;
									}

							if (!exists)
								items.Add(backstitch);
						}
					}
					
					if (item is CSNode)
					{
						CSNode node 									= (CSNode)item;
						float nodeX 									= Offset.X + node.X * cellWidth / 2 + RenderAreaOffset;
						float nodeY 									= Offset.Y + node.Y * cellWidth / 2;

						if (x > nodeX - cellWidth * 0.5 && x < nodeX + cellWidth * 0.5 &&
							y > nodeY - cellWidth * 0.5 && y < nodeY + cellWidth * 0.5)
						{
							bool exists 								= false;
							foreach (object eitem in items)
								if (eitem is CSNode)
									if (((CSNode)eitem).Color.Equals(node.Color))
										if (((CSNode)eitem).Type.Equals(node.Type))
										{
											exists 						= true;
											break;
										}

							if (!exists)
								items.Add(node);
						}
					}
				}

			// Only the rows beyond the current child count are inflated, so existing rows keep
			// their handlers.
			if (items.Count > eyedropperView.ChildCount)
			{
				for (int i = eyedropperView.ChildCount; i < items.Count; i ++)
				{
					View v 												= (Context as Activity).LayoutInflater.Inflate(Resource.Layout.legend_eyedropper_item, eyedropperView, false);
					eyedropperView.AddView(v);

					// The handlers read the colour from the button's Tag, which is reassigned on
					// every update, so a reused row acts on its current colour.
					v.FindViewById<CSGlyphButton>(Resource.Id.eyedropperHighlighted).Change +=
						delegate(CSGlyphButton button) 
						{ 
							if (button.Tag is CSColor) 
							{
								((CSColor)button.Tag).Highlighted 		= button.Checked;
								Pattern.CommitColorHighlights();
								Renderer.UpdateVertices(CSRenderer.FactoryTarget.All);
							}
						};

					v.FindViewById<CSGlyphButton>(Resource.Id.eyedropperBlends).Click +=
						delegate(CSGlyphButton button) 
						{ 
							if (button.Tag is CSColor) 
							{
								CSColor color						= (CSColor)button.Tag;
							
								// The blend request is raised only for colours that have blends
								// and only when something is listening.
								if (color.Blends.Count > 0 && LegendBlendRequest != null)
									LegendBlendRequest(color);
							}
						};
				
				}
			}

			if (items.Count < eyedropperView.ChildCount)
			{
				// Rows are removed from the end so the indices of the remaining rows stay valid.
				for (int i = eyedropperView.ChildCount - 1; i >= items.Count; i --)
				{
					View v 												= eyedropperView.GetChildAt(i);
					eyedropperView.RemoveView(v);
					v.Dispose();
				}
			}

			for (int item = 0; item < items.Count; item ++)
			{
				View v													= eyedropperView.GetChildAt(item);
				CSColor color 											= null;
				// The type stays None only if an item is none of the three known kinds.
				CSPattern.ItemType type 								= CSPattern.ItemType.None;

				if (items[item] is CSBackstitch)
				{
					color												= ((CSBackstitch)items[item]).color;
					type 												= CSPattern.ItemType.BackStitch;
				}

				if (items[item] is CSNode)
				{
					CSNode node 										= (CSNode)items[item];
					color 												= node.Color;

					if (node.Type == CSNode.NodeType.FrenchKnot)
						type 											= CSPattern.ItemType.FrenchKnot;

					if (node.Type == CSNode.NodeType.Bead)
						type 											= CSPattern.ItemType.Bead;
				}

				if (items[item] is CSStitch)
				{
					CSStitch stitch 									= (CSStitch)items[item];
					color 												= stitch.Color;

					v.FindViewById<LegendColorStrands>(Resource.Id.eyedropperStrands).Mode 		= LegendAdapter.LegendMode.Stitches;
					
					// Stitch types are grouped into legend item types, and any type not listed
					// counts as full.
					switch (stitch.Type)
					{
						case CSStitch.StitchType.HalfTop:
						case CSStitch.StitchType.HalfBottom:
							type 										= CSPattern.ItemType.Half;
							break;
							
						case CSStitch.StitchType.QuarterTL:
						case CSStitch.StitchType.QuarterTR:
						case CSStitch.StitchType.QuarterBR:
						case CSStitch.StitchType.QuarterBL:
							type 										= CSPattern.ItemType.Quarter;
							break;
							
						case CSStitch.StitchType.PetitTL:
						case CSStitch.StitchType.PetitTR:
						case CSStitch.StitchType.PetitBR:
						case CSStitch.StitchType.PetitBL:
							type 										= CSPattern.ItemType.Petit;
							break;
							
						case CSStitch.StitchType.ThreeQuarterTL:
						case CSStitch.StitchType.ThreeQuarterTR:
						case CSStitch.StitchType.ThreeQuarterBR:
						case CSStitch.StitchType.ThreeQuarterBL:
							type 										= CSPattern.ItemType.ThreeQuarter;
							break;

						default:
							type 										= CSPattern.ItemType.Full;
							break;
					}
				}

				v.FindViewById<LegendColorStrands>(Resource.Id.eyedropperStrands).Types 		= type;

				if (color != null)
				{
					v.FindViewById<LegendColorSample>(Resource.Id.eyedropperColor).Color 			= color;
					v.FindViewById<LegendColorSample>(Resource.Id.eyedropperColor).Mode 			= (type == CSPattern.ItemType.BackStitch) ? LegendAdapter.LegendMode.Backstitch : LegendAdapter.LegendMode.Stitches;
					v.FindViewById<LegendColorStrands>(Resource.Id.eyedropperStrands).Strands 		= color.Strands;
					v.FindViewById<LegendColorStrands>(Resource.Id.eyedropperStrands).Mode 			= (type == CSPattern.ItemType.BackStitch) ? LegendAdapter.LegendMode.Backstitch : LegendAdapter.LegendMode.Stitches;
					v.FindViewById<CSGlyphButton>(Resource.Id.eyedropperHighlighted).Tag 			= color;
					v.FindViewById<CSGlyphButton>(Resource.Id.eyedropperHighlighted).Checked 		= color.Highlighted;
					v.FindViewById<CSGlyphButton>(Resource.Id.eyedropperBlends).Tag 				= color;
					v.FindViewById<CSGlyphButton>(Resource.Id.eyedropperBlends).Visibility 			= color.Blends.Count > 0 ? ViewStates.Visible : ViewStates.Invisible;

					// With a legend vendor chosen, the code is converted to that vendor; when
					// conversion yields null, the colour's own vendor and code are shown.
					string vendor = color.VendorTitle;
					string code = color.ColorCode;
					
					if (vendorSlot != "")
					{
						string newCode = CSColorConverter.Convert(code, color.VendorCode, vendorSlot);
						if (newCode != null)
						{
							code = newCode;
							vendor = CSVendor.Vendors[vendorSlot].Title;
						}
					}
					
					v.FindViewById<CSTextView>(Resource.Id.eyedropperText).Text 					= vendor;
					v.FindViewById<CSTextView>(Resource.Id.eyedropperCode).Text 					= code;
				}
			}
		}

		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			base.OnLayout(changed, left, top, right, bottom);
		}

		/// <summary>
		/// Returns {found, visited} for one cell. Found means the cell holds a stitch of exactly
		/// this colour object; visited means the cell was already in offsets. An unvisited cell is
		/// marked, and its matching stitches are added to current. Cells outside the crop or the
		/// offset range return both false, which ends a scan.
		/// </summary>
		private bool[] ContiguousTest(CSColor color, int col, int row, List<CSStitch> current, Dictionary<int, bool> offsets)
		{
			if (!CellInsideCrop(col, row))
				return new bool[2];

			int patternOffset 											= col * Pattern.Height + row;
			if (patternOffset < 0 || patternOffset >= Pattern.Offsets.Length)
				return new bool[2];

			bool found 													= false;
			bool visited 												= offsets.ContainsKey(patternOffset);
			if (!visited)
				offsets.Add(patternOffset, true);

			foreach (CSStitch stitch in Pattern.Offsets[patternOffset])
				if ((object)stitch.Color == (object)color)
				{
					if (!visited)
						current.Add(stitch);

					found 												= true;
				}

			return new bool[] { found, visited };
		}

		/// <summary>
		/// Iterative flood fill from the source cell over cells holding the colour, alternating
		/// horizontal and vertical scans. Each newly found cell pushes a resume point and starts a
		/// perpendicular scan through itself. A scan runs forward until no match, then backward
		/// from its origin, then pops back to its parent. Visited matching cells are stepped over
		/// without branching, so each cell's stitches are added once.
		/// </summary>
		private void ContiguousStitches(CSColor color, int sourceCol, int sourceRow, List<CSStitch> current, Dictionary<int, bool> offsets)
		{
			int col 													= sourceCol;
			int row 													= sourceRow;
			bool vertical 												= false;
			List<int[]> stack 											= new List<int[]>();
			int step 													= 1;
			int cursor 													= col;

			while (true)
			{
				bool[] test 											= vertical ? ContiguousTest(color, col, cursor, current, offsets) : ContiguousTest(color, cursor, row, current, offsets);

				if (test[0])
				{
					if (!test[1])
					{
						// The saved entry holds the current scan's origin, the next cursor and the
						// step, so the parent scan resumes one cell past this branch.
						stack.Add(new int[] { col, row, cursor + step, step });

						if (vertical)
						{
							row 										= cursor;
							cursor 										= col;
						}
						else
						{
							col 										= cursor;
							cursor 										= row;
						}

						step 											= 1;
						vertical 										= !vertical;
					}
					else
						cursor 											+= step;
				}
				else if (step > 0)
				{
					step 												= -1;
					// The backward half starts one cell before the scan's origin.
					cursor 												= (vertical ? row : col) - 1;
				}
				else
				{
					if (stack.Count <= 0)
						break;

					int[] last 											= stack[stack.Count - 1];
					col 												= last[0];
					row 												= last[1];
					cursor 												= last[2];
					step 												= last[3];
					// Popping returns to the parent scan, which ran along the other axis.
					vertical 											= !vertical;
					stack.RemoveAt(stack.Count - 1);
				}
			}
		}

		/// <summary>
		/// Requests one EGL config with the ES 2 renderable type, 8-bit RGB, 16-bit depth and
		/// 4-sample multisampling, and returns null when EGL reports no match.
		/// </summary>
		public class ConfigChooser: Java.Lang.Object, GLSurfaceView.IEGLConfigChooser
		{
			public EGLConfig ChooseConfig(IEGL10 egl, EGLDisplay display)
			{
				int[] attributes 										= new int[]	{ 
																				EGL10.EglLevel, 0, 				// Default frame buffer level
																				EGL10.EglRenderableType, 4, 	// EGL_OPENGL_ES2_BIT
																				EGL10.EglColorBufferType, EGL10.EglRgbBuffer,	// RGB color buffer
																				EGL10.EglRedSize, 8, 			// Color buffer R size
																				EGL10.EglGreenSize, 8, 			// Color buffer G size
																				EGL10.EglBlueSize, 8, 			// Color buffer B size
																				EGL10.EglDepthSize, 16,			// 16-bit depth buffer

																				EGL10.EglSampleBuffers, 1,		// 1 multisample buffer 
																				EGL10.EglSamples, 4,			// A minimum of 4 samples
																				EGL10.EglNone };

				EGLConfig[] configs 									= new EGLConfig[1];
				int[] config_size 										= new int[1];
				// Only the first match is requested; config_size receives how many configs were
				// found.
				egl.EglChooseConfig(display, attributes, configs, 1, config_size);
				
				return config_size[0] == 0 ? null : configs[0];
			}
		}

		public delegate void LegendBlendRequestDelegate(CSColor color);
		/// <summary>
		/// Raised with the chosen colour from the long-press popover's contents button and from the
		/// eyedropper's blends button.
		/// </summary>
		public event LegendBlendRequestDelegate LegendBlendRequest;
		
		private ViewGroup eyedropperView;
		private ViewGroup hatchingView;
		private ViewGroup widgetViewView;
		/// <summary>
		/// The popover most recently opened by a long press.
		/// </summary>
		private CSPopoverView activePopover;
		
		/// <summary>
		/// −1 means no previous cell or quadrant in the current stroke; OnTouch resets both when
		/// the finger lifts.
		/// </summary>
		private int prevStrokeSubdiv = -1;
		private int prevStrokeIndex = -1;
	}
}
