/*
 * Draws a horizontal bar of tappable items with an optional back glyph and title, and turns
 * touches on it into click, back and choice events. OnDraw lays out left-aligned items from the
 * left edge and right-aligned items from the right edge. It records the hit rectangles
 * (itemBounds, backButtonBounds, downBounds) that OnTouch then tests, so touch handling works
 * against the layout of the last draw. An item with more than one sub-item opens a list under it
 * instead of raising ItemClick; ShowDropDown and HideDropDown animate that list in two phases
 * through downVisibility and downOpacity, and a choice reaches ItemChange only when the close
 * animation ends. Select and Deselect fade the highlight colour through itemTransitionIndex and
 * itemTransitionValue, and state changes end in Invalidate so OnDraw repaints from the fields.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Animation;
using Android.Views.Animations;

namespace Evtelio
{
    /// <summary>
    /// CS menu bar.
    /// </summary>
    public class CSMenuBar : CSAttributedView, ICSBarItemHolder, View.IOnTouchListener
    {
        #region Declarations
        /// <summary>
        /// Converted with Dp2Px at draw time and halved in CompactMode; added on both sides of each
        /// item, of the back button and of the title, and on both sides of the drop-down text.
        /// </summary>
        private const int ItemPadding = 16;     // Horizontal padding around item content in dp
        private const int BarPadding = 12;      // Horizontal padding at start and end of bar
        private const int GlyphSpacing = 8;     // Horizontal padding between glyph and text
        /// <summary>
        /// Drawn with the "glyphs" typeface; both glyph strings are one character long, which the
        /// GetTextBounds calls with a count of 1 rely on.
        /// </summary>
        private const string BackGlyph = "\uE624";
        private const string DownGlyph = "\uE62F";
        /// <summary>
        /// Font sizes are fractions of the bar height in pixels: at 165 px, glyphs are about 74 px,
        /// text about 58 px and the down arrow about 30 px, with glyphs and text shrunk to three
        /// quarters in CompactMode.
        /// </summary>
        private const float GlyphSizeFactor = 0.45f;
        private const float TextSizeFactor = 0.35f;
        private const float DownSizeFactor = 0.18f;

        /// <summary>
        /// Item event delegate.
        /// </summary>
        public delegate void ItemEventDelegate(CSBarItem item);

        /// <summary>
        /// Occurs when item click.
        /// </summary>
        public event ItemEventDelegate ItemClick;
        /// <summary>
        /// Occurs when item change.
        /// </summary>
        public event ItemEventDelegate ItemChange;
        /// <summary>
        /// Occurs when back button click.
        /// </summary>
        public event EventHandler BackButtonClick;

        /// <summary>
        /// Items collection.
        /// </summary>
        public CSBarItem.ItemCollection Items;

        private int itemTransitionIndex = -1;               // Index of item in selection transition
        private float itemTransitionValue;                  // Current value of item transition
        private ValueAnimator transitionAnimator;           // Animator that applies item transition

        /// <summary>
        /// Bar height in dp; both the drawn bar height and each drop-down row height come from it
        /// through BarHeight.
        /// </summary>
        private float barHeightDP = 55;
        private string title = "";
        private bool enableBackButton;
        /// <summary>
        /// Index into Items of the highlighted item, or -1 for none. It is separate from each
        /// item's own SelectedIndex, which picks one of that item's sub-items.
        /// </summary>
        private int selectedIndex = -1;
        /// <summary>
        /// Rebuilt on every draw in Items order, with one rect added for each Left or Right item,
        /// so OnTouch and GetItemBounds reach it with the same index as Items.
        /// </summary>
        private List<Rect> itemBounds = new List<Rect>();   // List of rectangles representing the bounds of items in the bar

        /// <summary>
        /// Set only while the back button is drawn and null otherwise, so OnTouch ignores back taps
        /// when EnableBackButton is off.
        /// </summary>
        private Rect backButtonBounds;

        private int downIndex = -1;             // Index of item whose drop down is currently opened
        private Rect downBounds;                // Rectangle representing bounds of drop down
        private float downVisibility;           // Opacity of drop down background
        private float downOpacity;              // Opacity of drop down title text and individual item background
        private ValueAnimator downAnimator;     // Animator that applies drop down opacity and visibility
        #endregion

        /// <summary>
        /// CS menu bar height in dp.
        /// </summary>
        public float BarHeightDP
        {
            get { return barHeightDP; }
            set { barHeightDP = value; Invalidate(); }
        }
        /// <summary>
        /// Pixel height of the bar, rounded; at a DensityDpi of 480 the default 55 dp gives 55 *
        /// 480 / 160 = 165 px. Also the height of each drop-down row and the divisor that turns a
        /// tap's Y offset into a row.
        /// </summary>
        private int BarHeight
        {
            get { return (int) Math.Round(Dp2Px(BarHeightDP)); }
        }
        /// <summary>
        /// CS menu bar title.
        /// </summary>
        public string Title
        {
            get { return title; }
            set { title = value; Invalidate(); }
        }
        /// <summary>
        /// CS menu bar back button display.
        /// </summary>
        public bool EnableBackButton
        {
            get { return enableBackButton; }
            set { enableBackButton = value; Invalidate(); }
        }
        /// <summary>
        /// Returns the index of the item with selection. Set value to show/hide selection (not visible beyond CSMenuBar).
        /// </summary>
        /// <value>The index of the selected item.</value>
        public int SelectedIndex
        {
            get
            {
                return selectedIndex;
            }
            set
            {
                // -1 clears the selection. A non-selectable item leaves the selection unchanged
                // but still redraws.
                if (value < 0 || Items[value].Selectable)
                {
                    selectedIndex = value;
                }
                Invalidate();
            }
        }
        /// <summary>
        /// Returns the item with selection. Set value to show/hide selection (not visible beyond CSMenuBar).
        /// </summary>
        /// <value>The selected item.</value>
        public CSBarItem SelectedItem
        {
            get
            {
                // Guards both the -1 no-selection value and an index beyond the end of Items.
                if (SelectedIndex < 0 || SelectedIndex >= Items.Count)
                {
                    return null;
                }
                return Items[SelectedIndex];
            }
            set
            {
                // An item not in the collection falls back to the first item, which the
                // SelectedIndex setter applies only if that item is selectable, or to -1 when
                // Items is empty.
                if (Items.IndexOf(value) >= 0)
                {
                    SelectedIndex = Items.IndexOf(value);
                }
                else
                {
                    SelectedIndex = Items.Count > 0 ? 0 : -1;
                }
            }
        }
        /// <summary>
        /// Shows drop down for item at specified index.
        /// </summary>
        /// <param name="itemIndex">Item index.</param>
        public void ShowDropDown(int itemIndex)
        {
            // Both levels restart at zero so the list grows from nothing; OnDraw uses downIndex to
            // paint the open item and its list, and downVisibility to scale the list height.
            downVisibility = 0;
            downOpacity = 0;
            downIndex = itemIndex;
            // First phase, 150 ms accelerating: downVisibility grows the white list from zero
            // height to full size while downOpacity stays zero, so no text shows before the list
            // has room for it.
            downAnimator = ValueAnimator.OfFloat(0f, 1f);
            downAnimator.SetInterpolator(new AccelerateInterpolator());
            downAnimator.SetDuration(150);
            downAnimator.Update += (visAnim, visEv) =>
            {
                downVisibility = (float)visEv.Animation.AnimatedValue;
                Invalidate();
            };
            // The second phase starts only when the first ends: a fresh 150 ms decelerating
            // animator fades the row text in through downOpacity. The finished animator is
            // disposed and replaced in the same field, so downAnimator refers to the phase now
            // running.
            downAnimator.AnimationEnd += (visAnim, visEv) =>
            {
                downAnimator.Dispose();
                downAnimator = ValueAnimator.OfFloat(0f, 1f);
                downAnimator.SetInterpolator(new DecelerateInterpolator());
                downAnimator.SetDuration(150);
                downAnimator.Update += (OpaAnim, OpaEv) =>
                {
                    downOpacity = (float)OpaEv.Animation.AnimatedValue;
                    Invalidate();
                };
                downAnimator.Start();
            };
            downAnimator.Start();
        }
        /// <summary>
        /// Hides the drop down.
        /// </summary>
        public void HideDropDown(int selectItemIndex = -1)
        {
            // With no list open there is nothing to hide, and a choice passed here is dropped
            // without raising ItemChange.
            if (downIndex < 0)
            {
                return;
            }
            var hideIndex = downIndex;
            // Closing runs the opening in reverse and faster: text fades out over 50 ms, then the
            // list shrinks over 100 ms, so no text is drawn over a shrinking list.
            downAnimator = ValueAnimator.OfFloat(1f, 0f);
            downAnimator.SetInterpolator(new LinearInterpolator());
            downAnimator.SetDuration(50);
            downAnimator.Update += (OpaAnim, OpaEv) =>
            {
                downOpacity = (float)OpaEv.Animation.AnimatedValue;
                Invalidate();
            };
            downAnimator.AnimationEnd += (OpaAnim, OpaEv) =>
            {
                downAnimator.Dispose();
                downAnimator = ValueAnimator.OfFloat(1f, 0f);
                downAnimator.SetInterpolator(new LinearInterpolator());
                downAnimator.SetDuration(100);
                downAnimator.Update += (visAnim, visEv) =>
                {
                    downVisibility = (float)visEv.Animation.AnimatedValue;
                    Invalidate();
                };
                downAnimator.AnimationEnd += (visAnim, visEv) =>
                {
                    // The item's choice is applied and ItemChange is raised only after the close
                    // animation ends, to the item that was open even if a touch has closed the
                    // list meanwhile. downIndex is cleared before the handler runs, so the handler
                    // sees no open drop down.
                    if (selectItemIndex > -1)
                    {
                        // selectItemIndex is an index into the open item's own sub-items, as
                        // computed by OnTouch, not into the bar's Items.
                        Items[hideIndex].SelectedIndex = selectItemIndex;
                        var changedItem = Items[hideIndex];
                        downIndex = -1;
                        Invalidate();
                        if (ItemChange != null)
                        {
                            ItemChange(changedItem);
                        }
                    }
                    else
                    {
                        downIndex = -1;
                        Invalidate();
                    }
                };
                downAnimator.Start();
            };
            downAnimator.Start();
        }
        /// <summary>
        /// Select the specified item.
        /// </summary>
        /// <param name="item">Item to be selected.</param>
        /// <param name="animated">Animates transition</param>
        public void Select(CSBarItem item, bool animated = true)
        {
            // Items that are not selectable or not in this bar are ignored without a redraw; the
            // highlight index is set at once, and the animation only fades its colour.
            if (item.Selectable && Items.IndexOf(item) >= 0)
            {
                selectedIndex = Items.IndexOf(item);
                if (animated)
                {
                    // A running transition is cancelled first. Its cancel handler clears the
                    // transition state, so the new index is set after it.
                    if (transitionAnimator != null)
                    {
                        transitionAnimator.Cancel();
                    }
                    // OnDraw blends this item's colour from white toward the highlight by
                    // itemTransitionValue, ahead of the plain selected colour; running 0 to 1 over
                    // 200 ms fades the highlight in.
                    itemTransitionIndex = selectedIndex;
                    transitionAnimator = ValueAnimator.OfFloat(0f, 1f);
                    transitionAnimator.SetInterpolator(new LinearInterpolator());
                    transitionAnimator.SetDuration(200);
                    transitionAnimator.Update += (sender, e) =>
                    {
                        itemTransitionValue = (float)e.Animation.AnimatedValue;
                        Invalidate();
                    };
                    // Ending and cancelling both clear the transition, so OnDraw falls back to the
                    // plain selectedIndex colour.
                    transitionAnimator.AnimationEnd += (a, b) =>
                    {
                        transitionAnimator = null;
                        itemTransitionIndex = -1;
                        Invalidate();
                    };
                    transitionAnimator.AnimationCancel += (a, b) =>
                    {
                        transitionAnimator = null;
                        itemTransitionIndex = -1;
                        Invalidate();
                    };
                    transitionAnimator.Start();
                }
                else
                {
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Deselect the item with selection.
        /// </summary>
        /// <param name="animated">Animates transition</param>
        public void Deselect(bool animated = true)
        {
            // Does nothing when nothing is selected, so a running transition is left to finish.
            if (selectedIndex != -1)
            {
                if (animated)
                {
                    if (transitionAnimator != null)
                    {
                        transitionAnimator.Cancel();
                    }
                    // The old index is kept in itemTransitionIndex so the item can fade from the
                    // highlight colour to white after selectedIndex is cleared; it is set after the
                    // cancel above, whose handlers clear it.
                    itemTransitionIndex = selectedIndex;
                    selectedIndex = -1;
                    // Runs from 1 to 0, so the same white-to-highlight blend in OnDraw fades the
                    // old item back to white.
                    transitionAnimator = ValueAnimator.OfFloat(1f, 0f);
                    transitionAnimator.SetInterpolator(new LinearInterpolator());
                    transitionAnimator.SetDuration(200);
                    transitionAnimator.Update += (sender, e) =>
                    {
                        itemTransitionValue = (float)e.Animation.AnimatedValue;
                        Invalidate();
                    };
                    transitionAnimator.AnimationEnd += (a, b) =>
                    {
                        transitionAnimator = null;
                        itemTransitionIndex = -1;
                        Invalidate();
                    };
                    transitionAnimator.AnimationCancel += (a, b) =>
                    {
                        transitionAnimator = null;
                        itemTransitionIndex = -1;
                        Invalidate();
                    };
                    transitionAnimator.Start();
                }
                else
                {
                    selectedIndex = -1;
                    Invalidate();
                }
            }
        }

        /// <summary>
        /// Notify CSMenuBar that an item has been added.
        /// </summary>
        /// <param name="item">Item that has been added.</param>
        public void ItemAdded(CSBarItem item)
        {
            // Only repaints; widths and bounds are recomputed in full by the next OnDraw.
            Invalidate();
        }
        /// <summary>
        /// Notify CSMenuBar that an item has changed.
        /// </summary>
        /// <param name="item">Item that has updates.</param>
        public void ItemRequestsUpdate(CSBarItem item)
        {
            Invalidate();
        }
        /// <summary>
        /// Works on the first pointer only and on the rectangles recorded by the last OnDraw;
        /// returning true consumes the event and false lets it pass on.
        /// </summary>
        public bool OnTouch(View v, MotionEvent e)
        {
            var tapPoint = new Point((int)e.GetX(0), (int)e.GetY(0));
            if (e.Action == MotionEventActions.Down)
            {
                if (downBounds != null && PointInRect(tapPoint, downBounds))
                {
                    // Absorb this touch, but don't close any drop down
                    // If a drop down item is contacted, it will receive the up event regardless of whether the user moves the
                    // finger to another CSBarItem or not
                    return true;
                }
                // A press anywhere outside the open list closes it at once, with no close
                // animation and no choice, so ItemChange is not raised.
                if (downIndex >= 0)
                {
                    downIndex = -1;
                    Invalidate();
                }
                // Returning true for a press on the bar strip claims the gesture so its Up arrives
                // here; presses outside the strip return false.
                if (PointInRect(tapPoint, new Rect(0, 0, this.Width, BarHeight)))
                {
                    // Absorb touch events when the finger is on the bar, but don't fire events
                    return true;
                }
            }
            else if (e.Action == MotionEventActions.Up)
            {
                if (backButtonBounds != null && PointInRect(tapPoint, this.backButtonBounds))
                {
                    PlaySoundEffect(SoundEffects.Click);
                    if (BackButtonClick != null)
                    {
                        BackButtonClick(this, new EventArgs());
                    }
                    return true;
                }
                else if (downBounds != null && PointInRect(tapPoint, this.downBounds))
                {
                    PlaySoundEffect(SoundEffects.Click);
                    // Row under the finger, counted from the top of the list. The list skips the
                    // item's selected sub-item, so rows at or past its index shift up by one: with
                    // four sub-items and sub-item 1 selected, rows 0, 1 and 2 show sub-items 0, 2
                    // and 3, and a tap 200 px down a list of 165 px rows gives row 1, which
                    // becomes sub-item 2.
                    var itemIndex = (int)Math.Floor((double)(tapPoint.Y - downBounds.Top) / BarHeight);
                    if (itemIndex >= Items[downIndex].SelectedIndex)
                    {
                        itemIndex++;
                    }
                    // The choice is handed to the close animation and applied when it ends; while
                    // closing, downIndex stays set, so the shrinking list still absorbs touches.
                    HideDropDown(itemIndex);
                    Invalidate();
                    return true;
                }
                else
                {
                    // Items are tested in Items order; bounds include their edges, so a tap
                    // exactly on an edge shared by two items goes to the earlier one.
                    for (var z = 0; z < Items.Count; z++)
                    {
                        if (PointInRect(tapPoint, itemBounds[z]))
                        {
                            // Disabled items swallow the tap with no sound and no event.
                            if (Items[z].Disabled)
                            {
                                return true;
                            }
                            // An item with more than one sub-item opens its list instead of
                            // raising ItemClick; a single sub-item is treated like none.
                            if (Items[z].Items.Count > 1)
                            {
                                PlaySoundEffect(SoundEffects.Click);
                                ShowDropDown(z);
                            }
                            else
                            {
                                PlaySoundEffect(SoundEffects.Click);
                                if (ItemClick != null)
                                {
                                    ItemClick(Items[z]);
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            // Moves, and taps that hit nothing, fall through unconsumed.
            return false;
        }

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="Evtelio.CSMenuBar"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public CSMenuBar(Context context) : base(context)
        {
            Initialize();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Evtelio.CSMenuBar"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">Attrs.</param>
        public CSMenuBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Evtelio.CSMenuBar"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="attrs">Attrs.</param>
        /// <param name="defStyle">Def style.</param>
        public CSMenuBar(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }
        #endregion

        #region Implementation
        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            // Hit rectangles are cleared first and rebuilt below from what is actually drawn, so a
            // hidden back button or a closed list leaves nothing to tap.
            downBounds = null;
            backButtonBounds = null;
            itemBounds.Clear();

            // Paints
            var glyphPaint = new Paint();
            // Each draw creates fresh paints and disposes of them at the end; typefaces are looked
            // up by name in CSFont.fonts.
            glyphPaint.SetTypeface(CSFont.fonts["glyphs"].typeface);
            glyphPaint.TextSize = BarHeight * GlyphSizeFactor;
            glyphPaint.AntiAlias = true;
            glyphPaint.Color = Color.White;
            if (CompactMode)
            {
                glyphPaint.TextSize *= 0.75f;
            }

            var textPaint = new Paint();
            textPaint.SetTypeface(CSFont.fonts["OpenSans-Light"].typeface);
            textPaint.TextSize = BarHeight * TextSizeFactor;
            textPaint.AntiAlias = true;
            textPaint.Color = Color.White;
            if (CompactMode)
            {
                textPaint.TextSize *= 0.75f;
            }

            var downPaint = new Paint();
            downPaint.SetTypeface(CSFont.fonts["glyphs"].typeface);
            downPaint.TextSize = BarHeight * DownSizeFactor;
            downPaint.AntiAlias = true;
            downPaint.Color = Color.White;

            var whitePaint = new Paint();
            whitePaint.Color = Android.Graphics.Color.White;
            whitePaint.SetStyle(Paint.Style.Fill);

            var glyphBounds = new Rect();
            var titleBounds = new Rect();

            // Calculate real horizontal padding (based on spacing mode - compact, large)
            var padding = (int)Dp2Px(ItemPadding);
            // At a DensityDpi of 480, 16 dp is 48 px, or 24 px in CompactMode.
            if (CompactMode)
            {
                padding = (int)Math.Round(padding * 0.5);
            }

            // The measuring pass mirrors the drawing below without painting. It gives each side's
            // total width for the back button's extra spacing, and the open item's width for its
            // white background, which must be painted before the item is laid out.
            var downWidth = 0;
            var leftWidth = 0;
            var rightWidth = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                // An item's own GlyphSpacing in dp is used when it is zero or more; a negative
                // value falls back to the 8 dp default.
                var itemGlyphSpacing = (int)Dp2Px(item.GlyphSpacing >= 0 ? item.GlyphSpacing : GlyphSpacing);
                var itemWidth = padding * 2;
                if (item.Glyph != "")
                {
                    glyphPaint.GetTextBounds(item.Glyph, 0, item.Glyph.Length, glyphBounds);
                    itemWidth += glyphBounds.Width();
                }
                if (item.Glyph != "" && item.Text != "")
                {
                    itemWidth += itemGlyphSpacing;
                }
                if (item.Text != "")
                {
                    textPaint.GetTextBounds(item.Text, 0, item.Text.Length, titleBounds);
                    itemWidth += titleBounds.Width();
                }
                // The down arrow is counted only for left items, matching the drawing pass, which
                // draws it only for them.
                if (item.Items.Count > 1 && item.Alignment == CSBarItem.ItemAlignment.Left)
                {
                    downPaint.GetTextBounds(DownGlyph, 0, 1, glyphBounds);
                    itemWidth += itemGlyphSpacing + glyphBounds.Width();
                }
                if (i == downIndex)
                {
                    downWidth = itemWidth;
                }
                if (item.Alignment == CSBarItem.ItemAlignment.Left)
                {
                    leftWidth += itemWidth;
                }
                if (item.Alignment == CSBarItem.ItemAlignment.Right)
                {
                    rightWidth += itemWidth;
                }
            }
            
            // Render left-aligned items
            var BarPaddingScaled = (int)Dp2Px(BarPadding);
            var currentX = BarPaddingScaled;
            // Right items are placed from here toward the left, with this value moving left by
            // each item's width.
            var rightAlignPosition = Width - (int)Dp2Px(BarPadding);
            if (enableBackButton)
            {
                glyphPaint.GetTextBounds(BackGlyph, 0, 1, glyphBounds);
                var width = padding;
                var left = currentX + width;
                var top = (BarHeight / 2) - (glyphBounds.Height() / 2);
                width += glyphBounds.Width();
                canvas.DrawText(BackGlyph, left - glyphBounds.Left, top - glyphBounds.Top, glyphPaint);
                width += padding;
                backButtonBounds = new Rect(currentX, 0, currentX + width, BarHeight);
                currentX += width;
                //Extra padding for space
                var extra = Width - currentX - (Width - rightAlignPosition) - leftWidth - rightWidth;
                // The back button pushes the title and left items right by 30% of the free space
                // between the two item groups. A 1000 px bar with currentX at 150 after the
                // button, a 36 px right margin, 300 px of left items and 200 px of right items
                // leaves 314 px, so 94 px are added; the title's width is not part of this sum.
                currentX += (int)Math.Round(extra * 0.3);
            }
            // The title sits after the back button and before the left items; it advances currentX
            // but gets no hit rectangle, so taps on it do nothing.
            if (Title != "")
            {
                textPaint.Color = Color.Argb(255, 255, 255, 255);
                textPaint.GetTextBounds(Title, 0, Title.Length, titleBounds);
                var width = padding;
                var left = currentX + width;
                var top = (BarHeight / 2) - (titleBounds.Height() / 2);
                width += titleBounds.Width() + padding;
                canvas.DrawText(Title, left - titleBounds.Left, top - titleBounds.Top, textPaint);
                currentX += width;
            }
            for (var i = 0; i < Items.Count; i++)
            {
                // Colour order for each item: a running transition comes first unless the item is
                // disabled, then the selected highlight (alpha 100 when disabled), then white
                // (alpha 40 when disabled); the open drop-down item then overrides these with
                // black on white.
                if (i == itemTransitionIndex && !Items[i].Disabled)
                {
                    textPaint.Color = ColorBlend(Color.White, Color.Argb(255, 248, 0, 255), itemTransitionValue);
                    glyphPaint.Color = ColorBlend(Color.White, Color.Argb(255, 248, 0, 255), itemTransitionValue);
                }
                else if (i == selectedIndex)
                {
                    textPaint.Color = Items[i].Disabled ? Color.Argb(100, 255, 255, 255) : Color.Argb(255, 248, 0, 255);
                    glyphPaint.Color = Items[i].Disabled ? Color.Argb(100, 255, 255, 255) : Color.Argb(255, 248, 0, 255);
                }
                else
                {
                    textPaint.Color = Items[i].Disabled ? Color.Argb(40, 255, 255, 255) : Color.White;
                    glyphPaint.Color = Items[i].Disabled ? Color.Argb(40, 255, 255, 255) : Color.White;
                }
                
                var item = Items[i];
                var itemGlyphSpacing = (int)Dp2Px(item.GlyphSpacing >= 0 ? item.GlyphSpacing : GlyphSpacing);

                // The white background uses downWidth from the measuring pass because it has to be
                // painted before the item's content is drawn on top of it.
                if (downIndex == i)
                {
                    //Render background of item being spawned
                    if (item.Alignment == CSBarItem.ItemAlignment.Left)
                    {
                        canvas.DrawRect(new Rect(currentX, 0, currentX + downWidth, BarHeight), whitePaint);
                    }
                    else
                    {             
                        canvas.DrawRect(new Rect(rightAlignPosition - downWidth, 0, rightAlignPosition, BarHeight), whitePaint);
                    }
                    textPaint.Color = Color.Black;
                    glyphPaint.Color = Color.Black;
                    downPaint.Color = Color.Black;
                }

                if (item.Alignment == CSBarItem.ItemAlignment.Left)
                {
                    var width = padding;
                    if (item.Glyph != "")
                    {
                        glyphPaint.GetTextBounds(item.Glyph, 0, item.Glyph.Length, glyphBounds);
                        var left = currentX + width;
                        var top = (BarHeight / 2) - (glyphBounds.Height() / 2);
                        width += glyphBounds.Width();
                        // Subtracting the bounds' Left and Top turns the wanted top-left corner of
                        // the ink into the baseline origin that DrawText expects.
                        canvas.DrawText(item.Glyph, left - glyphBounds.Left, top - glyphBounds.Top, glyphPaint);
                    }
                    if (item.Glyph != "" && item.Text != "")
                    {
                        width += itemGlyphSpacing;
                    }
                    if (item.Text != "")
                    {
                        textPaint.GetTextBounds(item.Text, 0, item.Text.Length, titleBounds);
                        var left = currentX + width;
                        // Text is centred on its height above the baseline (the absolute Top), so
                        // descenders do not move it; with a Top of -40 the baseline lands 40 px
                        // below top.
                        var top = (float)((BarHeight * 0.5) - (Math.Abs(titleBounds.Top) * 0.5));
                        canvas.DrawText(item.Text, left - titleBounds.Left, top - titleBounds.Top, textPaint);
                        width += titleBounds.Width();
                    }
                    if (item.Items.Count > 1)
                    {
                        width += itemGlyphSpacing;
                        downPaint.GetTextBounds(DownGlyph, 0, 1, glyphBounds);
                        var left = currentX + width;
                        var top = (float)((BarHeight * 0.5) - (glyphBounds.Height() * 0.5));
                        canvas.DrawText(DownGlyph, left - glyphBounds.Left, top - glyphBounds.Top, downPaint);
                        width += glyphBounds.Width();
                    }
                    width += padding;
                    // The hit rect spans the whole item, padding included, and the full bar
                    // height.
                    itemBounds.Add(new Rect(currentX, 0, currentX + width, BarHeight));
                    currentX += width;
                }
                else if (item.Alignment == CSBarItem.ItemAlignment.Right)
                {
                    // Right items are laid out from the right edge inward, text first and then the
                    // glyph to its left, so later items sit further left. No down glyph is drawn
                    // here, and the measuring pass counts none.
                    var width = padding;
                    if (item.Text != "")
                    {
                        textPaint.GetTextBounds(item.Text, 0, item.Text.Length, titleBounds);
                        width += titleBounds.Width();
                        var left = rightAlignPosition - width;
                        var top = (float)((BarHeight * 0.5) - (Math.Abs(titleBounds.Top) * 0.5));
                        canvas.DrawText(item.Text, left - titleBounds.Left, top - titleBounds.Top, textPaint);
                    }
                    if (item.Glyph != "" && item.Text != "")
                    {
                        width += itemGlyphSpacing;
                    }
                    if (item.Glyph != "")
                    {
                        glyphPaint.GetTextBounds(item.Glyph, 0, item.Glyph.Length, glyphBounds);
                        width += glyphBounds.Width();
                        var left = rightAlignPosition - width;
                        var top = (BarHeight / 2) - (glyphBounds.Height() / 2);
                        canvas.DrawText(item.Glyph, left - glyphBounds.Left, top - glyphBounds.Top, glyphPaint);
                    }
                    width += padding;
                    // rightAlignPosition ends up at this item's left edge, where the next right
                    // item's right edge goes.
                    rightAlignPosition -= width;
                    itemBounds.Add(new Rect(rightAlignPosition, 0, rightAlignPosition + width, BarHeight));
                }
            }

            if (downIndex >= 0)
            {
                // Row text alpha follows downOpacity; 0.5 gives 128.
                textPaint.Color = Color.Argb((int)Math.Round(255 * downOpacity), 0, 0, 0);
                var downItemBounds = itemBounds[downIndex];
                var textLeft = downItemBounds.Left + padding;
                var viewTop = downItemBounds.Bottom;
                var viewLeft = downItemBounds.Left;
                var listTop = viewTop;
                // One row per sub-item except the selected one, scaled by downVisibility while the
                // list grows or shrinks: with four sub-items, 165 px rows and a visibility of 0.4,
                // the list is 3 * 165 * 0.4 = 198 px.
                var listHeight = (int)Math.Round(((float)Items[downIndex].Items.Count - 1) * BarHeight * downVisibility);
                //Widen the drop down to fit the widest item text
                var downBoundsWidth = (itemBounds[downIndex].Width() - (padding * 2));
                // Starts from the open item's inner width, then widens to the widest sub-item text
                // measured with the same paint the rows use.
                foreach (var item in Items[downIndex].Items)
                {
                    textPaint.GetTextBounds(item.Text, 0, item.Text.Length, titleBounds);
                    if (titleBounds.Width() > downBoundsWidth)
                    {
                        downBoundsWidth = titleBounds.Width();
                    }
                }
                downBoundsWidth += padding * 2;
                downBounds = new Rect(viewLeft, listTop, viewLeft + downBoundsWidth, listTop + listHeight);
                whitePaint.SetStyle(Paint.Style.Fill);
                whitePaint.Color = Color.Argb(255, 100, 100, 100);
                // A grey rect one pixel larger on the left, right and bottom is painted first, so
                // after the white fill it shows as a border on those three sides.
                canvas.DrawRect(new Rect(downBounds.Left - 1, downBounds.Top, downBounds.Right + 1, downBounds.Bottom + 1), whitePaint);
                whitePaint.Color = Color.White;
                canvas.DrawRect(downBounds, whitePaint);
                // z counts only the rows drawn, so skipping the selected sub-item closes the gap
                // and the row order matches the tap mapping in OnTouch.
                var z = 0;
                foreach (var item in Items[downIndex].Items)
                {
                    if (item != Items[downIndex].SelectedItem)
                    {
                        textPaint.GetTextBounds(item.Text, 0, item.Text.Length, titleBounds);
                        var top = viewTop + (z * BarHeight) + (BarHeight * 0.5f) - (Math.Abs(titleBounds.Top) * 0.5f);
                        canvas.DrawText(item.Text, textLeft - titleBounds.Left, top - titleBounds.Top, textPaint);
                        z++;
                    }
                }
            }

            // The paints and rects are Android graphics objects created on each draw, so each draw
            // disposes of its own.
            textPaint.Dispose();
            glyphPaint.Dispose();
            downPaint.Dispose();
            whitePaint.Dispose();
            glyphBounds.Dispose();
            titleBounds.Dispose();
        }
        #endregion

        /// <summary>
        /// Gets the item bounds.
        /// </summary>
        /// <returns>The item bounds.</returns>
        /// <param name="item">Item.</param>
        public Rect GetItemBounds(CSBarItem item)
        {
            // Returns the rect recorded by the most recent draw, in view pixels, or null for an
            // item not in this bar.
            var index = Items.IndexOf(item);
            if (index >= 0)
            {
                return itemBounds[index];
            }
            return null;
        }
        public void SelectItem(CSBarItem item)
        {
        }
        public void RemoveSelection()
        {
        }

        #region Helpers
        private void Initialize()
        {
            // The bar listens to its own touches, and the collection is created with this bar as
            // its holder.
            this.SetOnTouchListener(this);
            this.Items = new CSBarItem.ItemCollection(this);
            this.SetBackgroundColor(Color.Transparent);
        }
        /// <summary>
        /// Converts dp to px on the 160-dpi baseline: 16 dp at a DensityDpi of 320 gives 32 px. The
        /// result is not rounded, so callers truncate or round it.
        /// </summary>
        private float Dp2Px(float dpSize)
        {
            var displayMetrics = Resources.DisplayMetrics;
            return dpSize * (int)displayMetrics.DensityDpi / 160;
        }
        /// <summary>
        /// Edges count as inside on all four sides.
        /// </summary>
        private bool PointInRect(Point point, Rect rect)
        {
            return point.X >= rect.Left && point.X <= rect.Right && point.Y >= rect.Top && point.Y <= rect.Bottom;
        }
        /// <summary>
        /// Per-channel linear blend where 0 gives c1 and 1 gives c2: white toward (248, 0, 255) at
        /// 0.25 gives red 255 - 2 = 253, green 255 - 64 = 191 and blue 255.
        /// </summary>
        private Color ColorBlend(Color c1, Color c2, float amount)
        {
            var aDiff = c2.A - c1.A;
            var rDiff = c2.R - c1.R;
            var gDiff = c2.G - c1.G;
            var bDiff = c2.B - c1.B;
            var a = c1.A + (int)Math.Round(aDiff * amount);
            var r = c1.R + (int)Math.Round(rDiff * amount);
            var g = c1.G + (int)Math.Round(gDiff * amount);
            var b = c1.B + (int)Math.Round(bDiff * amount);
            return Color.Argb(a, r, g, b);
        }
        #endregion
    }
}
