/*
 * Draws a floating, draggable navigator panel over the stitch canvas. The panel has a header with
 * a move glyph and a minimize button, a scaled preview bitmap of the pattern, and a magenta
 * rectangle marking the part of the pattern the stitch view currently shows. OnLayout sizes the
 * panel from the view size and the preview's aspect ratio and restores its saved origin. OnDraw
 * paints the panel and records the hit rectangles that OnTouch later tests. A background task
 * polls the stitch view's offset and zoom factor and redraws the inner frame view when they
 * change, until Finish stops it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Java.Util.Concurrent;

namespace Evtelio
{
	/// <summary>
	/// CSWidget
	/// </summary>
	public class CSWidget : FrameLayout, View.IOnTouchListener
	{

		/// <summary>
		/// Sizes are in density-independent units; each use multiplies them by DensityDpi / 160 to
		/// get pixels, so a padding of 6 at 320 dpi becomes 12 pixels.
		/// </summary>
		private const int PreviewPadding = 6;
		private const int HeaderHeight = 40;
		private const float AreaStroke = 2f;
		private const string MoveGlyph = "\ue633";

		/// <summary>
		/// Child view stretched over the whole widget that draws only the visible-area rectangle,
		/// so the polling task can redraw it without repainting the preview bitmap. It reads all
		/// its inputs from the owning widget, including the PreviewFrame that the widget's OnDraw
		/// fills in.
		/// </summary>
		private class NavigatorFrame : View
		{
			public readonly CSWidget Widget;
			RectF frame = new RectF();

			public NavigatorFrame(CSWidget widget) : base(widget.Context)
			{
				Widget = widget;
			}

			protected override void OnDraw(Canvas canvas)
			{
				base.OnDraw(canvas);

				if (Widget.Minimized)
				{
					return;
				}

				// OnDraw creates PreviewFrame only while the panel is expanded, and SetMinimized
				// resets it to null, so nothing is drawn until the preview has been placed.
				if (Widget.PreviewFrame == null)
				{
					return;
				}

				var dm = Resources.DisplayMetrics;

				float stroke = AreaStroke * (int)dm.DensityDpi / 160;
				float padding = PreviewPadding * (int)dm.DensityDpi / 160f;
				// Preview height is recomputed from the bitmap's aspect ratio exactly as OnDraw
				// does, so the rectangle lines up with the drawn preview.
				float bmpRatio = (float)Widget.StitchView.Pattern.PreviewBitmap.Width / Widget.StitchView.Pattern.PreviewBitmap.Height;
				float fwidth = (float)Widget.WidgetWidth - (padding * 2);
				int previewHeight = (int)Math.Round(fwidth / bmpRatio);

				// pw and ph are the pattern size in canvas pixels at the current zoom. The canvas
				// offset is negative when the view is scrolled right or down, so its negation
				// divided by pw is where the visible area starts, as a fraction of the pattern,
				// scaled into preview pixels. Example: fwidth 200, pattern width 100 at factor 4
				// (pw 400) and Offset.X -100 give offx 50.
				float pw = Widget.StitchView.Pattern.Width * Widget.StitchView.Factor;
				float ph = Widget.StitchView.Pattern.Height * Widget.StitchView.Factor;
				float offx = fwidth * -Widget.StitchView.Offset.X / pw;
				// Clamped to half a stroke so the outline is not clipped at the preview's left or
				// top edge.
				if (offx < stroke * 0.5f)
				{
					offx = stroke * 0.5f;
				}

				float offy = previewHeight * -Widget.StitchView.Offset.Y / ph;
				if (offy < stroke * 0.5f)
				{
					offy = stroke * 0.5f;
				}

				// The stitch view's size as a fraction of the scaled pattern, in preview pixels;
				// with the example above and a 200-pixel-wide view, w is 100. The checks below
				// shorten the rectangle so it stays half a stroke inside the preview's right and
				// bottom edges.
				float w = fwidth * Widget.StitchView.Width / pw;
				float h = previewHeight * (float)Widget.StitchView.Height / ph;
				if (offx + w > fwidth - stroke * 0.5f)
				{
					w = fwidth - offx - (stroke * 0.5f);
				}

				if (offy + h > previewHeight - stroke * 0.5f)
				{
					h = previewHeight - offy - (stroke * 0.5f);
				}

				frame.Left = Widget.PreviewFrame.Left + offx;
				frame.Top = Widget.PreviewFrame.Top + offy;
				frame.Right = frame.Left + w;
				frame.Bottom = frame.Top + h;

				var outlinePaint = new Paint();
				outlinePaint.SetStyle(Paint.Style.Stroke);
				outlinePaint.StrokeWidth = stroke;
				outlinePaint.SetARGB(255, 248, 0, 255);
				canvas.DrawRect(frame, outlinePaint);
			}
		}

		NavigatorFrame navigatorFrame;

		/// <summary>
		/// Top-left of the panel in this view's coordinates. Dragging moves it, OnLayout restores
		/// and clamps it, and it is saved to the defaults when a touch ends.
		/// </summary>
		PointF widgetOrigin = new PointF(0, 0);
		int widgetWidth = 0;
		public int WidgetWidth { get { return widgetWidth; } }
		/// <summary>
		/// widgetFrame, moveControlFrame, minimizeControlFrame and previewFrame are hit rectangles
		/// that OnDraw fills in. They stay null until the first draw, and OnTouch ignores touches
		/// until widgetFrame exists.
		/// </summary>
		RectF widgetFrame = null;

		RectF moveControlFrame = null;
		/// <summary>
		/// Set by a Down on the move glyph and cleared by a later Down inside the widget; while it
		/// is non-null, Move events drag the panel.
		/// </summary>
		PointF moveOffset = null;

		RectF minimizeControlFrame = null;
		/// <summary>
		/// Set when a Down lands on the minimize button; the toggle itself happens on the Up.
		/// </summary>
		bool minimizeDown = false;

		public RectF PreviewFrame { get { return previewFrame; } }
		RectF previewFrame = null;
		/// <summary>
		/// True once a press starts on the preview. Later Moves keep recentring, and the Up is
		/// handled even when the finger is outside the widget.
		/// </summary>
		bool previewDown = false;
		PointF lastPreviewOffset = new PointF(0, 0);
		/// <summary>
		/// Last stitch-view offset and zoom seen by the polling task or by OnDraw; a difference
		/// triggers a redraw of the navigator frame.
		/// </summary>
		float lastPreviewFactor = 0;
		/// <summary>
		/// Looked up through the hosting activity on every access, so Context must be an Activity;
		/// returns null when there is no context or no view with that id.
		/// </summary>
		public CSView StitchView
		{
			get
			{
				if (Context != null)
				{
					return ((Activity)Context).FindViewById<CSView>(Resource.Id.StitchView);
				}
				return null;
			}
		}

		View extras = null;

		bool minimized = false;
		public bool Minimized { get { return minimized; } }

		/// <summary>
		/// Дополнительное представление, размещаемое под виджетом
		/// </summary>
		/// <value>The extras.</value>
		public View Extras
		{
			get
			{
				return extras;
			}
			// Replacing the extras removes and disposes the previous view. A new view starts Gone
			// and becomes visible only when SetExtrasPosition places it under the panel.
			set
			{
				if (extras != null)
				{
					RemoveView(extras);
					extras.Dispose();
				}
				extras = value;

				if (extras != null)
				{
					extras.Visibility = ViewStates.Gone;
					AddView(extras);
				}
			}
		}

		bool draged = false;
		/// <summary>
		/// Stop flag for the polling task, read and written under finishSem, a one-permit semaphore
		/// used as a lock.
		/// </summary>
		bool finish = false;
		Java.Util.Concurrent.Semaphore finishSem = new Java.Util.Concurrent.Semaphore(1);

		public CSWidget(Context context) : base(context)
		{
			Initialize();
		}

		public CSWidget(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs)
		{
			Initialize();
		}

		public CSWidget(Context context, Android.Util.IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
		{
			Initialize();
		}

		/// <summary>
		/// Инициализация виджета
		/// </summary>
		void Initialize()
		{
			// OnTouch обрабатывает касания виджета
			SetOnTouchListener(this);
			// FrameLayout skips OnDraw by default; this enables it so the panel itself is painted.
			SetWillNotDraw(false);

			// Загрузить состояние виджета (свернут или нет). Свернутый виджет занимает меньше места и не позволяет перетаскивать область предварительного просмотра.
			minimized = MainActivity.Defaults.GetBoolean("widgetMinimized", minimized);

			// Представление, которое рисует для предварительного просмотра рамку, обозначающую текущую видимую область
			navigatorFrame = new NavigatorFrame(this);
			// AddView supplies default layout parameters, which are then read and widened to fill
			// the widget.
			AddView(navigatorFrame);
			// Растянуть рамку на весь виджет
			var frameParams = navigatorFrame.LayoutParameters;
			frameParams.Width = ViewGroup.LayoutParams.MatchParent;
			frameParams.Height = ViewGroup.LayoutParams.MatchParent;
			navigatorFrame.LayoutParameters = frameParams;

			// Запустить поток для мониторинга перемещений и масштабирований холста. 
			// В ответ на эти события перерисовывает рамку видимой области
			Task.Factory.StartNew(() => {
				// Polling loop. While there is no stitch view or the panel is minimized, it sleeps
				// 500 ms. Otherwise, when the offset or factor has changed, it posts a redraw and
				// sleeps 40 ms; when nothing changed, it sleeps 200 ms. It exits only after Finish
				// sets the flag.
				while (true)
				{
					// Reads the flag under the same semaphore that Finish uses to write it.
					finishSem.Acquire();
					bool finished = finish;
					finishSem.Release();
					if (finished)
					{
						break;
					}

					if (StitchView == null)
					{
						Thread.Sleep(500);
						continue;
					}
					if (Minimized)
					{
						Thread.Sleep(500);
						continue;
					}

					// The remembered values are updated inside the posted UI action. Until that
					// action runs, the loop sees the same change again after each 40 ms sleep.
					if ((StitchView.Offset.X != lastPreviewOffset.X) ||
					    (StitchView.Offset.Y != lastPreviewOffset.Y) ||
					    (lastPreviewFactor != StitchView.Factor))
					{
							((Activity)Context).RunOnUiThread(() => {
								
								navigatorFrame.Invalidate();

								lastPreviewOffset.X = StitchView.Offset.X;
								lastPreviewOffset.Y = StitchView.Offset.Y;
								lastPreviewFactor = StitchView.Factor;
							});
						
						Thread.Sleep(40);
					}
					else
					{
						Thread.Sleep(200);
					}
				}
			});
		}

		/// <summary>
		/// Определяет, появляется ли точка в прямоугольной области
		/// </summary>
		/// <returns><c>true</c>, когда это происходит.</returns>
		/// <param name="point">Точка.</param>
		/// <param name="rect">Прямоугольник.</param>
		bool PointInRect(PointF point, RectF rect)
		{
			// Edges count as inside.
			return (point.X >= rect.Left) && (point.X <= rect.Right) && (point.Y >= rect.Top) && (point.Y <= rect.Bottom);
		}

		/// <summary>
		/// Обработка прикосновений для виджета
		/// </summary>
		/// <returns>Возвращается при обработке касания в рамках виджета.</returns>
		/// <param name="v">V.</param>
		/// <param name="e">Это событие</param>
		public bool OnTouch(View v, MotionEvent e)
		{
			// Only the first pointer is used.
			var point = new PointF(e.GetX(0), e.GetY(0));

			// Перетащить виджет с помощью значка перемещения
			if ((e.Action == MotionEventActions.Move) && (moveOffset != null))
			{
				// Moves the origin by the change since the last event and stores the new finger
				// position, so the panel follows the finger. A move from (100, 50) to (110, 45)
				// shifts the origin by (10, -5).
				float dx = e.GetX(0) - moveOffset.X;
				float dy = e.GetY(0) - moveOffset.Y;
				moveOffset.X = e.GetX(0);
				moveOffset.Y = e.GetY(0);

				widgetOrigin.X += dx;
				widgetOrigin.Y += dy;

				// Invalidate repaints the panel at the new origin, which also recomputes the hit
				// rectangles; the extras view moves with the panel.
				Invalidate();
				SetExtrasPosition();
				BringToFront();
				return true;
			}

			// Сценарии, когда прикосновение находится в пределах виджета. A press on the preview
			// ends wherever the finger is lifted.
			if ((widgetFrame != null) && (PointInRect(point, widgetFrame) || ((e.Action == MotionEventActions.Up) && previewDown)))
			{
				// Касание кнопок виджета.
				if (e.Action == MotionEventActions.Down)
				{
					// Each Down resets the press state, so only the control under this Down
					// responds to the following Moves and Up.
					moveOffset = null;
					previewDown = false;
					minimizeDown = false;

					if ((moveControlFrame != null) && (PointInRect(point, moveControlFrame)))
					{
						moveOffset = new PointF(point.X, point.Y);
					}

					if ((minimizeControlFrame != null) && (PointInRect(point, minimizeControlFrame)))
					{
						minimizeDown = true;
					}
				}

				// The toggle fires on any Up inside the widget that follows a Down on the button.
				if ((e.Action == MotionEventActions.Up) && (minimizeDown))
				{
					PlaySoundEffect (SoundEffects.Click);
					SetMinimized(!Minimized);
				}
					
				if ((previewFrame != null) && (PointInRect(point, previewFrame)))
				{
					// Касание области предварительного просмотра. Включает режим производительности на время касания. 
					// Центрировать карту вокруг точки касания. 
					if ((e.Action == MotionEventActions.Down) || ((e.Action == MotionEventActions.Move) && (previewDown)))
					{
						// Performance mode stays on for the whole press and is switched off on the
						// Up below.
						StitchView.Renderer.PerformanceMode(true);

						previewDown = true;

						// The touch point relative to the preview is scaled into canvas pixels by
						// the scaled pattern width over the preview width, and the offset then
						// puts that point at the stitch view's centre. The width-based ratio is
						// used for Y as well. Example: preview 200 wide, pattern 100 at factor 4
						// (ratio 2), touch 150 in and a 300-pixel view give Offset.X = -(300 -
						// 150) = -150.
						var offset = new PointF(point.X - previewFrame.Left, point.Y - previewFrame.Top);
						float pw = previewFrame.Right - previewFrame.Left;
						float ph = previewFrame.Bottom - previewFrame.Top;
						float pattw = StitchView.Pattern.Width * StitchView.Factor;
						float ratio = pattw/pw;   
						float newOffx = (offset.X * ratio) ;
						float newOffy = (offset.Y * ratio);
						StitchView.Offset.X = -(newOffx - (StitchView.Width * 0.5f));
						StitchView.Offset.Y = -(newOffy - (StitchView.Height * 0.5f));

						StitchView.CheckOffsetLimits();
					}
				}

				// Up ends any press. When moveOffset is set, the origin is saved, and performance
				// mode is switched off.
				if (e.Action == MotionEventActions.Up)
				{
					if (moveOffset != null)
					{
						MainActivity.Defaults.SetFloat("widgetOriginX", widgetOrigin.X);
						MainActivity.Defaults.SetFloat("widgetOriginY", widgetOrigin.Y);
					}
					StitchView.Renderer.PerformanceMode(false);
				}

				// Keeps the panel above its siblings. Returning true consumes the event so it does
				// not reach the canvas underneath; touches outside the widget return false.
				BringToFront();

				return true;	
			}
			return false;
		}

		/// <summary>
		/// Вызывается при изменении макета.
		/// </summary>
		/// <param name="changed">Если установлено значение <c>true</c>.</param>
		/// <param name="left">Left.</param>
		/// <param name="top">Top.</param>
		/// <param name="right">Right.</param>
		/// <param name="bottom">Bottom.</param>
		protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
		{
			base.OnLayout(changed, left, top, right, bottom);

			// Sizing needs the pattern, so a layout pass before the pattern is loaded leaves
			// widgetWidth unchanged.
			if (StitchView == null)
			{
				return;
			}
			if (StitchView.Pattern == null)
			{
				return;
			}

			// Пересчитать размер, если он изменился
			if (changed)
			{
				if (Width > 0)
				{
					// Определить подходящий размер для виджета на основе размера узора и размера холста
					if (StitchView.Pattern.PreviewBitmap != null)
					{
						float ratio = (float)StitchView.Pattern.PreviewBitmap.Width / 
						StitchView.Pattern.PreviewBitmap.Height;
						// Wide preview: the width is 30% of the view, but when the resulting
						// preview height would exceed 40% of the view height, the width becomes
						// 40% of the height. A 1000x600 view with ratio 2 gives 300, whose height
						// of 150 is under 240, so 300 is kept.
						if (ratio >= 1)
						{
							float ww = (float)Width * 0.3f;
							if ((ww / ratio) > (float)Height * 0.4f)
							{
								ww = (float)Height * 0.4f;
							}
							widgetWidth = (int)Math.Round(ww);

						}
						else
						{
							// Tall preview: the width is 40% of the view height, capped at 30% of
							// the view width; a 1000x600 view gives 240, which is under 300.
							float ww = (float)Height * 0.4f;
							if (ww > (float)Width * 0.3f)
							{
								ww = (float)Width * 0.3f;
							}
							widgetWidth = (int)Math.Round(ww);
						}
					}
					else
					{
						// Without a preview bitmap the width is 30% of the view.
						widgetWidth = (int)Math.Round(Width * 0.3);
					}
						
					// Получить сохраненную позицию. Если отсутствует, разместить в верхний левый угол
					float dw = 20f * (int)Resources.DisplayMetrics.DensityDpi / 160f;
					float dh = 20f * (int)Resources.DisplayMetrics.DensityDpi / 160f;
					widgetOrigin.X = MainActivity.Defaults.GetFloat("widgetOriginX", dw);
					widgetOrigin.Y = MainActivity.Defaults.GetFloat("widgetOriginY", dh);

					if (widgetOrigin.X + widgetWidth > Width)
					{
						widgetOrigin.X = Width - widgetWidth - dw;
					}
					if (widgetOrigin.X < 0)
					{
							widgetOrigin.X = dw; 
					}
					if (widgetOrigin.Y + CalculatedHeight > Height)
					{
						widgetOrigin.Y = Height - CalculatedHeight - dh;
					}
					if (widgetOrigin.Y < 0)
					{
						widgetOrigin.Y = dh;
					}

					// Записать фактическую позицию
					MainActivity.Defaults.SetFloat("widgetOriginX", widgetOrigin.X);
					MainActivity.Defaults.SetFloat("widgetOriginY", widgetOrigin.Y);
				}
			}

			// Расположить дополнительное представление под виджетом
			SetExtrasPosition();
		}

		/// <summary>
		/// Размещает дополнительное представление под виджетом
		/// </summary>
		private void SetExtrasPosition()
		{
			if (Extras != null)
			{
				// Without a preview bitmap (see OnLayout) the preview takes no height.
				float ratio = (StitchView.Pattern.PreviewBitmap == null) ? float.PositiveInfinity : (float)StitchView.Pattern.PreviewBitmap.Width / 
					StitchView.Pattern.PreviewBitmap.Height;
				
				float dh = HeaderHeight * (int)Resources.DisplayMetrics.DensityDpi / 160f;
				float dp = PreviewPadding * (int)Resources.DisplayMetrics.DensityDpi / 160f;

				int displayHeight = (int)Math.Round((widgetWidth - dp * 2) / ratio);

				// Distance below the origin: the header, plus the preview and one padding when
				// expanded. At 160 dpi, a 300-wide panel with ratio 2 gives 40 + 144 + 6 = 190.
				float offset = dh;
				if (!minimized)
				{
					offset += displayHeight + dp;
				}

				var extParams = Extras.LayoutParameters;
				extParams.Width = widgetWidth;
				Extras.LayoutParameters = extParams;

				Extras.SetX(widgetOrigin.X);
				Extras.SetY(widgetOrigin.Y + offset);

					// Extras stay Gone until their first placement here.
					Extras.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Set the minimized state of the widget
		/// </summary>
		/// <param name="minimized">If set to <c>true</c> minimize.</param>
		public void SetMinimized(bool minimized)
		{
			// Persisted so that Initialize restores the state on the next creation.
			this.minimized = minimized;
			MainActivity.Defaults.SetBoolean("widgetMinimized", minimized);

			// Force re-drawing the preview on the next pass
			previewFrame = null;

			// Force a re-draw
			Invalidate();
			SetExtrasPosition();
		}

		/// <summary>
		/// Макс. расчетная высота виджетa
		/// </summary>
		/// <value>The height of the calculated.</value>
		public float CalculatedHeight
		{
			get
			{

				// Besides computing the height, the getter moves and resizes the extras view to
				// sit under the panel. It counts the extras only once they have a measured height
				// (Height > 0).
				var dm = Resources.DisplayMetrics;

				float dp = PreviewPadding * (int)dm.DensityDpi / 160f;
				float dh = HeaderHeight * (int)dm.DensityDpi / 160f;
				float total = dh;

				// Without a preview bitmap (OnLayout's else branch) the preview takes no height.
				float ratio = (StitchView.Pattern.PreviewBitmap == null) ? float.PositiveInfinity : (float)StitchView.Pattern.PreviewBitmap.Width / 
					StitchView.Pattern.PreviewBitmap.Height;
				
				int displayHeight = (int)Math.Round((widgetWidth - (dp * 2)) / ratio);

				if (!minimized)
				{
					total += displayHeight + dp;
				}

				// Include space required to display extra controls
				if (Extras != null)
				{
					var extParams = Extras.LayoutParameters;
					extParams.Width = widgetWidth;
					Extras.LayoutParameters = extParams;

					Extras.SetX(widgetOrigin.X);
					Extras.SetY(widgetOrigin.Y + total);
					if (Extras.Height > 0)
					{
						total += Extras.Height + dp;
					}
				}

				return total;
			}
		}

		/// <summary>
		/// On draw
		/// </summary>
		/// <param name="canvas">An interface to the Canvas control</param>
		protected override void OnDraw(Canvas canvas)
		{
			base.OnDraw(canvas);

			// Nothing to draw before the pattern and its preview are loaded; OnLayout allows both.
			if ((StitchView == null) || (StitchView.Pattern == null) || (StitchView.Pattern.PreviewBitmap == null))
			{
				return;
			}

			var dm = Resources.DisplayMetrics;

			float dp = PreviewPadding * (int)dm.DensityDpi / 160f;
			float dh = HeaderHeight * (int)dm.DensityDpi / 160f;

			float ratio = (float)StitchView.Pattern.PreviewBitmap.Width / 
			              StitchView.Pattern.PreviewBitmap.Height;
			float fWidth = (float)widgetWidth - (dp * 2);
			int displayHeight = (int)Math.Round(fWidth / ratio);

			// Panel height: the header, then the preview and a padding when expanded, then the
			// extras and a padding once they are measured, the same sum as CalculatedHeight.
			float total = dh;

			if (!minimized)
			{
				total += displayHeight + dp;
			}

			if (Extras != null)
			{
				if (Extras.Height > 0)
				{
					total += Extras.Height + dp;
				}
			}

			// Нарисуйте фон виджета, который содержит все
			Paint backgroundPaint = new Paint();
			backgroundPaint.SetARGB(255, 63, 63, 63);
			backgroundPaint.SetStyle (Paint.Style.Fill);

			Paint bitmapPaint = new Paint();
			bitmapPaint.AntiAlias = true;
			bitmapPaint.FilterBitmap = true;
			bitmapPaint.Dither = true;

			Paint glyph = new Paint();
			glyph.SetTypeface(CSFont.fonts["glyphs"].typeface);
			glyph.AntiAlias = true;

			RectF drawFrame = new RectF();
			Rect fdim = new Rect();

			// Фрейм канвы
			if (widgetFrame == null)
			{
				// The hit rectangles are allocated once and updated in place on each draw, so
				// OnTouch always tests the most recently drawn layout.
				widgetFrame = new RectF();
			}
			widgetFrame.Left = widgetOrigin.X;
			widgetFrame.Top = widgetOrigin.Y;
			widgetFrame.Right = widgetFrame.Left + widgetWidth;
			widgetFrame.Bottom = widgetFrame.Top + total;
			canvas.DrawRect(widgetFrame, backgroundPaint);

			// Перетаскивание рисунка
			glyph.TextSize = dh * 0.5f;
			glyph.SetARGB(255, 255, 255, 0);
			// The glyph's bounds centre the move icon vertically in the header. Subtracting
			// fdim.Left and fdim.Top turns the bounds' top-left into the baseline position that
			// DrawText expects. The hit area spans the full header height.
			glyph.GetTextBounds(MoveGlyph, 0, 1, fdim);
			if (moveControlFrame == null)
			{
				moveControlFrame = new RectF();
			}
			float controlX = widgetOrigin.X + (dp * 2);
			float controlY = widgetOrigin.Y + (dh / 2) - (fdim.Height() / 2);
			canvas.DrawText(MoveGlyph, controlX - fdim.Left, controlY - fdim.Top, glyph);
			moveControlFrame.Left = controlX;
			moveControlFrame.Top = widgetOrigin.Y;
			moveControlFrame.Right = moveControlFrame.Left + fdim.Width();
			moveControlFrame.Bottom = moveControlFrame.Top + dh;

			// Рисование кнопки сворачивания
			if (minimizeControlFrame == null)
			{
				minimizeControlFrame = new RectF();
			}
			backgroundPaint.SetStyle(Paint.Style.Stroke);
			backgroundPaint.SetARGB(255, 160, 160, 160);
			backgroundPaint.StrokeWidth = 2f * (int)dm.DensityDpi / 160;	
			float size = dh * 0.5f;
			// The minimize button sits two paddings from the right edge. It is a horizontal line
			// when expanded and an outlined rectangle when minimized; the rectangle is shrunk and
			// shifted by the stroke width so its outline stays within the same span.
			controlX = widgetOrigin.X + widgetWidth - size - (dp * 2);
			if (!Minimized)
			{
				controlY = widgetOrigin.Y + (dh / 2);
				canvas.DrawLine(controlX, controlY, 
				                        controlX + size, controlY, backgroundPaint);
			}
			else
			{
				size -= backgroundPaint.StrokeWidth;
				controlX += backgroundPaint.StrokeWidth * 0.5f;
				float h = dh * 0.25f;
				controlY = widgetOrigin.Y + (dh / 2) - (h / 2);
				drawFrame.Left = controlX;
				drawFrame.Top = controlY;
				drawFrame.Right = drawFrame.Left + size;
				drawFrame.Bottom = drawFrame.Top + h;
				canvas.DrawRect(drawFrame, backgroundPaint);
			}

			// The hit area covers the button's width and the full header height.
			minimizeControlFrame.Left = controlX;
			minimizeControlFrame.Top = widgetOrigin.Y;
			minimizeControlFrame.Right = minimizeControlFrame.Left + size;
			minimizeControlFrame.Bottom = minimizeControlFrame.Top + dh;

			if (!Minimized)
			{
				// Рисование карты предпросмотра
				if (previewFrame == null)
				{
					previewFrame = new RectF();
				}
				previewFrame.Left = widgetOrigin.X + dp;
				previewFrame.Top = widgetOrigin.Y + dh;
				previewFrame.Right = previewFrame.Left + fWidth;
				previewFrame.Bottom = previewFrame.Top + displayHeight;
				canvas.DrawBitmap(StitchView.Pattern.PreviewBitmap,
				                  null,
				                  previewFrame,
				                  bitmapPaint);
			}

			// Recording the drawn state keeps the polling task from posting another redraw for the
			// same view state.
			lastPreviewOffset.X = StitchView.Offset.X;
			lastPreviewOffset.Y = StitchView.Offset.Y;
			lastPreviewFactor = StitchView.Factor;

			// Перерисовать рамку видимой области
			navigatorFrame.Invalidate();

			// Paints and rectangles are Java-backed objects created on every draw, so they are
			// disposed explicitly.
			drawFrame.Dispose();
			fdim.Dispose();
			bitmapPaint.Dispose();
			backgroundPaint.Dispose();
			glyph.Dispose();
		}

		/// <summary>
		/// Закрытие фрейма
		/// </summary>
		public void Finish()
		{
			// Флаг завершения устанавливается через семафор, чтобы избежать гонки потоков
			finishSem.Acquire();
			// The polling task sees the flag on its next iteration, after its current sleep of up
			// to 500 ms.
			finish = true;
			finishSem.Release();
		}
	}
}
