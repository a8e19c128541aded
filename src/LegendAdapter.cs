/*
 * Backs the colour legend list: LegendAdapter fills one row per entry and LegendColorSample draws
 * each row's colour swatch. Setting Mode rebuilds the adapter's items, either from CustomItems for
 * Popover or by filtering Pattern.Colors, then notifies the list. GetView reduces each entry (a
 * stitch, node, backstitch or colour) to its CSColor and fills the row from it, optionally with
 * the code converted to another vendor. Row buttons write a colour's highlight flag back to the
 * pattern and refresh the stitch view, or raise events for the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Evtelio
{
	/// <summary>
	/// Swatch view for one legend row. Each setter invalidates, so the swatch redraws after any of
	/// the three values changes.
	/// </summary>
	public class LegendColorSample: View {
		private CSColor color;
		private int blendIndex = -1;
		private LegendAdapter.LegendMode mode;
		
		public int BlendIndex {
			get {
				return blendIndex;
			} set {
				blendIndex = value;
				Invalidate ();
			}
		}
		public CSColor Color {
			get {
				return color;
			} set {
				color = value;
				Invalidate ();
			}
		}
		public LegendAdapter.LegendMode Mode {
			get {
				return mode;
			} set {
				mode = value;
				Invalidate ();
			}
		}
		public LegendColorSample(Context ctx) : base(ctx) {
			
		}
		public LegendColorSample(Context ctx, IAttributeSet attrs) : base(ctx, attrs) {
			
		}
		protected override void OnDraw (Canvas canvas) {
			base.OnDraw (canvas);
			
			if (Color == null) {
				return;
			}
			
			// The symbol is sized at 70% of the view height: a height of 40 px gives 28 px.
			int symbolSize = (int)(this.Height * 0.7);
			
			// For a plain backstitch colour, it draws a tinted glyph and then the same glyph again
			// as a thin grey outline of half a dp. It does not fill the whole swatch.
			if (Mode == LegendAdapter.LegendMode.Backstitch && BlendIndex < 0) {
				CSFont font = CSFont.fonts ["glyphs"];
				Paint p = new Paint ();
				p.SetTypeface (font.typeface);
				p.TextSize = symbolSize;
				
				p.SetARGB (255, Color.RGB.R, Color.RGB.G, Color.RGB.B);
				p.AntiAlias = true;
				
				String sym = "\uE611";
				
				Rect tbounds = new Rect ();
				p.GetTextBounds (sym, 0, 1, tbounds);
				
				int symx = this.Width / 2 - tbounds.Width () / 2;
				int symy = this.Height / 2 - tbounds.Height () / 2;
				
				canvas.DrawText (sym, symx - tbounds.Left, symy - tbounds.Top, p);
				
				p.SetARGB (255, 127, 127, 127);
				p.SetStyle (Paint.Style.Stroke);
				p.StrokeWidth = 0.5f * ((int)this.Resources.DisplayMetrics.DensityDpi) / 160f;
				
				canvas.DrawText (sym, symx - tbounds.Left, symy - tbounds.Top, p);
				tbounds.Dispose ();
			} else {
				// A blend swatch fills with the chosen blend component's colour. Otherwise the
				// swatch fills with the colour itself. Both then get a grey border one dp wide.
				if (BlendIndex >= 0) {
					canvas.DrawARGB (255, Color.Blends [BlendIndex].RGB.R, Color.Blends [BlendIndex].RGB.G, Color.Blends [BlendIndex].RGB.B);
				} else {
					canvas.DrawARGB (255, Color.RGB.R, Color.RGB.G, Color.RGB.B);
				}
				
				// Weighted brightness from 0 to 1, always taken from the main colour even when a
				// blend is shown. For RGB (200, 50, 50), it is 0.235 + 0.116 + 0.022 = 0.373, so
				// the symbol is drawn white.
				double lum = (Color.RGB.R / 255.0) * 0.3 + (Color.RGB.G / 255.0) * 0.59 + (Color.RGB.B / 255.0) * 0.11;
				
				Paint p = new Paint ();
				p.SetARGB (255, 127, 127, 127);
				p.SetStyle (Paint.Style.Stroke);
				p.StrokeWidth = (int)this.Resources.DisplayMetrics.DensityDpi / 160f;
				
				canvas.DrawRect (0, 0, this.Width, this.Height, p);
				
				if (BlendIndex >= 0) {
					// skip drawing the text for blends
					return;
				}
				
				// The symbol is drawn centred in the symbols font, in white on dark swatches and
				// black on light ones.
				if (Color.Symbol != "") {
					CSFont font = CSFont.fonts ["symbols"];
					
					Paint symbolPaint = new Paint ();
					symbolPaint.SetTypeface (font.typeface);
					symbolPaint.TextSize = symbolSize;
					symbolPaint.AntiAlias = true;
					
					if (lum < 0.5) {
						symbolPaint.SetARGB (255, 255, 255, 255);
					} else {
						symbolPaint.SetARGB (255, 0, 0, 0);
					}
					
					Rect tbounds = new Rect ();
					symbolPaint.GetTextBounds (Color.Symbol, 0, 1, tbounds);
					
					int symx = this.Width / 2 - tbounds.Width () / 2;
					int symy = this.Height / 2 - tbounds.Height () / 2;
					
					canvas.DrawText (Color.Symbol, symx - tbounds.Left, symy - tbounds.Top, symbolPaint);
					tbounds.Dispose ();
				}
			}	
		}
	}
	
	public class LegendAdapter : BaseAdapter<Object> {
		
		public delegate void ButtonClickDelegate (CSColor color);

		/// <summary>
		/// Raised after a highlight toggle has been applied to the pattern, passing the button that
		/// was pressed.
		/// </summary>
		public event CSGlyphButton.ButtonEventDelegate HighlightClick;
		public event ButtonClickDelegate ContentsButtonClick;

		public enum LegendMode{ Stitches, Backstitch, Beads, Popover };
		/// <summary>
		/// Entries shown in Popover mode. They are copied into items only when Mode is assigned, so
		/// later changes need Mode to be set again.
		/// </summary>
		public ArrayList CustomItems = new ArrayList ();

		private Activity context;
		private List<Object> items;
		private LegendMode mode;
		private CSPattern pattern;
		private String conversionVendorCode = null;
		
		/// <summary>
		/// Changing the pattern only notifies the list. The item list is refilled only by the Mode
		/// setter.
		/// </summary>
		public CSPattern Pattern {
			get {
				return pattern;
			} set {
				pattern = value;
				this.NotifyDataSetChanged ();
			}
		}

		/// <summary>
		/// An empty string is stored as null, so GetView only has to test for null to decide
		/// whether to convert codes.
		/// </summary>
		public String ConversionVendorCode {
			get {
				return conversionVendorCode;
			} set {
				if (value != null && value != "") {
					conversionVendorCode = value;
				} else {
					conversionVendorCode = null;
				}
				this.NotifyDataSetChanged ();
			}
		}

		/// <summary>
		/// Clears and refills items on every assignment, even when the value is unchanged. In the
		/// non-Popover modes, a colour is listed only if it has entries of the matching kind.
		/// Exceptions from NotifyDataSetChanged are swallowed here.
		/// </summary>
		public LegendMode Mode {
			get {
				return mode;
			} set {
				mode = value;
				
				items.Clear ();
				
				if (Mode == LegendMode.Popover) {
					foreach (Object o in CustomItems) {
						items.Add (o);
					}
				} else {
					if (this.pattern != null) {
						foreach (CSColor color in Pattern.Colors) {
							if (Mode == LegendMode.Stitches && color.HasStitches) {
								items.Add (color);
							}
							if (Mode == LegendMode.Backstitch && color.HasBackstitch) {
								items.Add (color);
							}
							if (Mode == LegendMode.Beads && color.HasBeads) {
								items.Add (color);
							}
						}
					}
				}
				
				try {
					this.NotifyDataSetChanged ();
				} catch {}
			}

		}

		/// <summary>
		/// Order matters: items must exist before the Mode setter clears it, and Pattern must be
		/// set first so the filter has colours to read.
		/// </summary>
		public LegendAdapter (Activity context, CSPattern pattern) {
			items = new List<Object> ();

			this.context = context;
			
			Pattern = pattern;
			
			Mode = LegendMode.Stitches;
		}

		public override long GetItemId (int position) {
			return position;
		}

		public override Object this [int position] {
			get {
				return items [position];
			}
		}
		
		public override int Count {
			get {
				return items.Count;
			}
		}
		
		/// <summary>
		/// Copies the button's checked state into the tagged colour, then commits highlights on the
		/// pattern. If the stitch view is on screen, it rebuilds that view's vertices for colour
		/// tags and refreshes the list before raising HighlightClick.
		/// </summary>
		private void ListItemHighlightClick (CSGlyphButton sender) {
			if (sender.Tag is CSColor) {
				((CSColor)sender.Tag).Highlighted = sender.Checked;
			}
			
			Pattern.CommitColorHighlights ();
			CSView viewPattern = context.FindViewById<CSView> (Resource.Id.StitchView);
			if (viewPattern != null) {
				if (sender.Tag is CSColor) {
		        	viewPattern.Renderer.UpdateVertices (CSRenderer.FactoryTarget.All);
		        }
		        NotifyDataSetChanged ();
			}
			
			if (HighlightClick != null) {
				HighlightClick (sender);
			}
		}
		
		/// <summary>
		/// Only reachable for blended colours, since GetView shows the contents button only when
		/// Blends is not empty.
		/// </summary>
		private void ListItemDetailsClicked (CSGlyphButton sender) {
			CSColor color = (CSColor)sender.Tag;
			
			if (ContentsButtonClick != null) {
				ContentsButtonClick (color);
			}
		}

		public override View GetView (int position, View convertView, ViewGroup parent) {

			View view = convertView;

			// Popover entries may be stitches, nodes or backstitches. Each is reduced to its
			// colour, and anything else is cast to CSColor.
			Object target = items [position];
			CSColor color;
			if (target is CSStitch) {
				color = ((CSStitch)target).Color;
			} else if (target is CSNode) {
				color = ((CSNode)target).Color;
			} else if (target is CSBackstitch) {
				color = ((CSBackstitch)target).color;
			} else {
				color = (CSColor)target;
			}

			// Click handlers are attached only when a row is inflated, so a recycled row keeps one
			// handler per button. The handlers read the colour from Tag, which is reassigned below
			// on every bind.
			if (view == null) {
				view = context.LayoutInflater.Inflate (Resource.Layout.LegendListItem, parent, false);
				
				view.FindViewById<CSGlyphButton> (Resource.Id.buttonHighlight).Click += ListItemHighlightClick;
				view.FindViewById<CSGlyphButton> (Resource.Id.buttonContents).Click += ListItemDetailsClicked;
			}
			
			if (color.Enabled) {
				view.SetBackgroundColor (Color.Argb (255, 237, 237, 237));
			} else {
				view.SetBackgroundColor (Color.Argb (255, 219, 219, 219));
			}

			view.FindViewById<CSGlyphButton> (Resource.Id.buttonHighlight).Tag = color;
			view.FindViewById<CSGlyphButton> (Resource.Id.buttonContents).Tag = color;

			view.FindViewById<CSGlyphButton> (Resource.Id.buttonHighlight).Checked = color.Highlighted;
			
			String upperCode = "";
			String upperCodeVendor = "";
			String lowerCode = "";
			
			// A single colour shows its code and vendor title, falling back to the colour's own
			// VendorTitle when the vendor is not registered. A blend shows a placeholder vendor, a
			// fixed label and the number of component colours.
			if (color.Blends.Count == 0) {
				upperCode = color.ColorCode;
				upperCodeVendor = CSVendor.Vendors.ContainsKey (color.VendorCode) ? CSVendor.Vendors [color.VendorCode].Title : color.VendorTitle;
				
				// Conversion applies only when another vendor is chosen and the table has a
				// non-empty code. Otherwise the original code and vendor stay.
				if (ConversionVendorCode != null && ConversionVendorCode != color.VendorCode) {
					String newCode = CSColorConverter.Convert (upperCode, color.VendorCode, ConversionVendorCode);
					if (newCode != null) {
						upperCode = newCode;
						upperCodeVendor = CSVendor.Vendors [ConversionVendorCode].Title;
					}
				}
				
				lowerCode = color.ColorTitle;
				
				view.FindViewById<TextView> (Resource.Id.labelVendor).Visibility = ViewStates.Visible;
				view.FindViewById<CSGlyphButton> (Resource.Id.buttonContents).Visibility = ViewStates.Gone;
			} else {
				upperCodeVendor = "-";
				upperCode = context.Resources.GetString (Resource.String.thread_blend);
				lowerCode = context.Resources.GetString (Resource.String.thread_blendof) + ": " + color.Blends.Count.ToString ();
				
				view.FindViewById<TextView> (Resource.Id.labelVendor).Visibility = ViewStates.Gone;
				view.FindViewById<CSGlyphButton> (Resource.Id.buttonContents).Visibility = ViewStates.Visible;
			}
			
			view.FindViewById<TextView> (Resource.Id.labelCode).Text = upperCode;
			view.FindViewById<TextView> (Resource.Id.labelName).Text = lowerCode;
			view.FindViewById<TextView> (Resource.Id.labelVendor).Text = upperCodeVendor;
			
			LegendColorSample cs = view.FindViewById<LegendColorSample> (Resource.Id.viewColor);
			cs.Mode = Mode;
			cs.Color = color;
			
			LegendColorStrands cstr = view.FindViewById<LegendColorStrands> (Resource.Id.viewStrands);
			cstr.Strands = color.Strands;
			
			// Stitch variants are grouped by shape: all four corners of the quarter, petit and
			// three-quarter types share one image type, and any other type counts as full.
			if (target is CSStitch) {
				CSPattern.ItemType imgType;
				switch (((CSStitch)target).Type) {
				case CSStitch.StitchType.HalfTop:
				case CSStitch.StitchType.HalfBottom:
					imgType = CSPattern.ItemType.Half;
					break;
					
				case CSStitch.StitchType.QuarterTL:
				case CSStitch.StitchType.QuarterTR:
				case CSStitch.StitchType.QuarterBR:
				case CSStitch.StitchType.QuarterBL:
					imgType = CSPattern.ItemType.Quarter;
					break;
				
				case CSStitch.StitchType.PetitTL:
				case CSStitch.StitchType.PetitTR:
				case CSStitch.StitchType.PetitBR:
				case CSStitch.StitchType.PetitBL:
					imgType = CSPattern.ItemType.Petit;
					break;
								
				case CSStitch.StitchType.ThreeQuarterTL:
				case CSStitch.StitchType.ThreeQuarterTR:
				case CSStitch.StitchType.ThreeQuarterBR:
				case CSStitch.StitchType.ThreeQuarterBL:
					imgType = CSPattern.ItemType.ThreeQuarter;
					break;
					
				default:
					imgType = CSPattern.ItemType.Full;
					break;
				}
				
				cstr.Types = imgType;
				cstr.Mode = LegendMode.Stitches;
			} else if (target is CSNode) {
				
				if (((CSNode)target).Type == CSNode.NodeType.FrenchKnot) {
					cstr.Types = CSPattern.ItemType.FrenchKnot;
					cstr.Mode = LegendMode.Stitches;
				} else {
					cstr.Types = CSPattern.ItemType.None;
					cstr.Mode = LegendMode.Stitches;
				}
			} else if (target is CSBackstitch) {
				// Backstitch entries also switch the swatch to backstitch drawing, overriding the
				// adapter mode set above.
				cstr.Types = CSPattern.ItemType.BackStitch;
				cstr.Mode = LegendMode.Backstitch;
				cs.Mode = LegendMode.Backstitch;
			} else {
				// A plain colour entry shows every kind of item it has, drawn in the adapter's
				// current mode.
				cstr.Types = color.HasItems;
				cstr.Mode = Mode;
			}

			return view;
		}
	}
}
