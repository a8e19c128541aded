/*
 * Hosts pages that sit side by side as children of one frame and switches between them with a
 * three-item segment bar (progress, counters, project info), sliding the pages horizontally. After
 * inflation, when a stitch view exists, it binds the progress and calendar lists to the pattern
 * and fills the project fields. It also sets up stitch-count sliders that change the pattern's
 * current counts and refresh the printed size. The selected page is kept in a static field. The
 * counter helpers start, stop, add and delete the pattern's counters and commit the statistics.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using System.Linq;
using System.Text.RegularExpressions;
using Android.Animation;

namespace Evtelio
{
    /// <summary>
    /// Обложка албома с тремя закладками "Прогресс", "Счетчики", "Проект".
    /// </summary>
    public class ProjectView : LinearLayout, View.IOnTouchListener
    {
        /// <summary>
        /// Index of the visible page. Because it is static, it carries over to new instances of
        /// this view.
        /// </summary>
        public static int ActivePage = 0;

        public struct CounterFigure
        {
            public int Total;
            public int Hatched;
            public CSPattern.ItemType ItemType;
        }

        List<List<CounterFigure>> counterFigures = new List<List<CounterFigure>>();

        /// <summary>
        /// Looked up through the hosting activity on every access, so Context must be an Activity.
        /// </summary>
        CSView StitchView
        {
            get
            {
                return ((Activity)Context).FindViewById<CSView>(Resource.Id.StitchView);
            }
        }

        FrameLayout Frame
        {
            get
            {
                return FindViewById<FrameLayout>(Resource.Id.projectFrame);
            }
        }

        ListView ProjectProgress
        {
            get
            {
                return FindViewById<ListView>(Resource.Id.projectProgress);
            }
        }

        ListView ProjectCalendar
        {
            get
            {
                return FindViewById<ListView>(Resource.Id.projectCalendar);
            }
        }

        View currentEditedItem = null;
        View prevEditedItem = null;

        ViewGroup swipeItem = null;
        float swipeStart = 0f;
        long swipeTime = 0;

        public ProjectView(Context context) : base(context)
        {
            Initialize();
        }

        public ProjectView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Initialize();
        }

        public ProjectView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
            Initialize();
        }

        void Initialize()
        {
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            base.OnLayout(changed, l, t, r, b);

            if (Width == 0)
            {
                return;
            }
            if (!changed)
            {
                return;
            }

            // Page c is placed (c - ActivePage) widths from the left, so the active page sits at 0
            // and the others are off-screen. At width 400 with page 1 active, the pages land at
            // -400, 0 and 400.
            for (int c = 0; c < Frame.ChildCount; c++)
            {
                int pos = c - ActivePage;
                Frame.GetChildAt(c).SetX(Width * pos);
            }
        }

        /// <summary>
        /// Fills a title/value row found by id under parent, which defaults to this view; the row
        /// must contain title and value text views.
        /// </summary>
        void CompleteProjectField(int id, int titleRes, string value, View parent = null)
        {
            if (parent == null)
            {
                parent = this;
            }
            string title = Resources.GetString(titleRes);
            var viewField = parent.FindViewById<LinearLayout>(id);
            viewField.FindViewById<CSTextView>(Resource.Id.title).Text = title;
            viewField.FindViewById<CSTextView>(Resource.Id.value).Text = value;
        }

        protected override void OnFinishInflate()
        {
            base.OnFinishInflate();

            if (StitchView != null)
            {
                // The header is added before the adapter is assigned, which older ListView
                // versions require.
                ProjectProgressAdapter adapterProgress = new ProjectProgressAdapter(Context, StitchView.Pattern);
                var progressHeader = adapterProgress.BuildGlobalView(ProjectProgress);
                ProjectProgress.AddHeaderView(progressHeader);
                ProjectProgress.Adapter = adapterProgress;
                ProjectCalendar.Adapter = new ProjectCalendarAdapter(Context, StitchView.Pattern);
            }

            var segmentBar = FindViewById<CSSegmentBar>(Resource.Id.segmentBar);
            segmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.top_header_title_progress), 
                                               CSBarItem.ItemAlignment.Left));
            segmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.top_header_title_counters), 
                                               CSBarItem.ItemAlignment.Left));
            segmentBar.Items.Add(new CSBarItem("", Resources.GetString(Resource.String.top_header_title_projectinfo), 
                                               CSBarItem.ItemAlignment.Left));
            segmentBar.SelectedIndex = ActivePage;
            segmentBar.Change += delegate(CSSegmentBar bar, CSBarItem selectedItem) {

                // Re-selecting the current page does nothing.
                int itemIndex = bar.Items.IndexOf(selectedItem);
                if (itemIndex == ActivePage)
                {
                    return;
                }

                ValueAnimator animator = ValueAnimator.OfFloat(0f, 1f);
                animator.SetDuration(300);
                animator.SetInterpolator(new Android.Views.Animations.AccelerateDecelerateInterpolator());
                animator.Update += (object sender, ValueAnimator.AnimatorUpdateEventArgs ae)=> {

                    // The offset grows from 0 to the full distance between the pages as the
                    // animated value runs from 0 to 1. It is negative when moving to a later page,
                    // so the pages slide left. Going from page 0 to page 2 at width 400, the
                    // halfway offset is -400.
                    int offset = (int)Math.Round((Math.Abs(itemIndex - ActivePage) * Width) * (float)ae.Animation.AnimatedValue);
                    if (itemIndex > ActivePage)
                    {
                        offset *= -1;
                    }

                    for(int c = 0; c < Frame.ChildCount; c++)
                    {
                        // Positions stay relative to the old ActivePage during the animation;
                        // ActivePage changes only at the end, where the pages snap to their final
                        // spots.
                        int pos = ((c - ActivePage) * Width);
                        Frame.GetChildAt(c).SetX(pos + offset);
                    }
                };
                animator.AnimationEnd += (object sender, EventArgs ae)=> {

                    ActivePage = itemIndex;
                    for (int c = 0; c < Frame.ChildCount; c++)
                    {
                        int pos = (c - ActivePage);
                        Frame.GetChildAt(c).SetX(Width * pos);
                    }
                };
                animator.Start();
            };
				
            // The rest reads the pattern, which only a stitch view has.
            if (StitchView == null)
                return;

            // The current counts drive the printed size and the initial slider selection.
            // ThreadCountX/Y decide which values join the option lists and whether the Y slider is
            // shown.
            ushort xThreads = StitchView.Pattern.CurrentThreadCountX;
            ushort yThreads = StitchView.Pattern.CurrentThreadCountY;

			// Strips a trailing .pat or .xsd from the file name; the result is the title when the
			// pattern's title is blank or whitespace.
			var rex = new Regex(@"\.(pat|xsd)$");

			FindViewById<CSTextView>(Resource.Id.projectTitle).Text = (StitchView.Pattern.info.title.Trim() != "")? StitchView.Pattern.info.title : rex.Replace(StitchView.Pattern.FileName, "");
			FindViewById<ProjectPatternPreview>(Resource.Id.projectPreview).Pattern = StitchView.Pattern;


            // Printed size in centimetres: stitches divided by the count per inch, times 2.54. For
            // example, 140 stitches at 14 count is 10 inches, 25.4 cm, shown as 25.
            float sx = ((float)StitchView.Pattern.Width / xThreads) * 2.54f;
            float sy = ((float)StitchView.Pattern.Height / yThreads) * 2.54f;
            int sizeX = (int)Math.Round(sx);
            int sizeY = (int)Math.Round(sy);

			CompleteProjectField(Resource.Id.projectAuthor, Resource.String.project_block_author, StitchView.Pattern.info.author);
			CompleteProjectField(Resource.Id.projectDimension, Resource.String.project_block_dimension, StitchView.Pattern.Width.ToString() + "x" + StitchView.Pattern.Height.ToString());
			CompleteProjectField(Resource.Id.projectAida, Resource.String.project_block_aida, StitchView.Pattern.canvas.Title);
			FindViewById<CSTextView>(Resource.Id.projectSize).Text = sizeX.ToString() + "x" + sizeY.ToString(); 


            // Стежки
			var optionsX = new List<int>(new int[] { 6, 8, 11, 14, 16, 18, 20, 22 });
			var optionsY = new List<int>(new int[] { 6, 8, 11, 14, 16, 18, 20, 22 });

			// Если определенное количество стежков отсутствует в списке, добавьте
			if (!optionsX.Contains(StitchView.Pattern.ThreadCountX))
			{
				if (StitchView.Pattern.ThreadCountX < optionsX[0])
				{
					optionsX.Insert(0, StitchView.Pattern.ThreadCountX);
				}
				else if (StitchView.Pattern.ThreadCountX > optionsX.Last())
				{
					optionsX.Add(StitchView.Pattern.ThreadCountX);
				}
				else
				{
					for (int c = 0; c < optionsX.Count; c++)
					{
						if ((StitchView.Pattern.ThreadCountX > optionsX[c]) &&
							(StitchView.Pattern.ThreadCountX < optionsX[c + 1]))
						{
							optionsX.Insert(c + 1, StitchView.Pattern.ThreadCountX);
						}
					}
				}
			}
			if (!optionsY.Contains(StitchView.Pattern.ThreadCountY))
			{
				if (StitchView.Pattern.ThreadCountY < optionsY[0])
				{
					optionsY.Insert(0, StitchView.Pattern.ThreadCountY);
				}
				else if (StitchView.Pattern.ThreadCountY > optionsY.Last())
				{
					optionsY.Add(StitchView.Pattern.ThreadCountY);
				}
				else
				{
					for (int c = 0; c < optionsY.Count; c++)
					{
						if ((StitchView.Pattern.ThreadCountY > optionsY[c]) &&
							(StitchView.Pattern.ThreadCountY < optionsY[c + 1]))
						{
							optionsY.Insert(c + 1, StitchView.Pattern.ThreadCountY);
						}
					}
				}
			}

			var xwise = FindViewById<CSOptionSlider>(Resource.Id.projectXwise);
			var ywise = FindViewById<CSOptionSlider>(Resource.Id.projectYwise);

			for (int c = 0; c < optionsX.Count; c++)
			{
				xwise.Items.Add(new CSBarItem("", optionsX[c].ToString(), CSBarItem.ItemAlignment.Left));
				// The selected index follows the current count, not ThreadCountX. If the current
				// count is not in the list, this loop sets no index.
				if (optionsX[c] == xThreads)
				{
					// Default selected value based on pattern
					xwise.SelectedIndex = c;
				}
			}
			for (int c = 0; c < optionsY.Count; c++)
			{
				ywise.Items.Add(new CSBarItem("", optionsY[c].ToString(), CSBarItem.ItemAlignment.Left));	
				if (optionsY[c] == yThreads)
				{
					// Default selected value based on pattern
					ywise.SelectedIndex = c;
				}
			}

			// The Y slider and its title are shown only when the pattern's two counts differ;
			// otherwise the X slider drives both axes.
			if (StitchView.Pattern.ThreadCountX != StitchView.Pattern.ThreadCountY)
			{
				FindViewById<TextView>(Resource.Id.projectWiseHack).Text = Resources.GetString(Resource.String.project_countoptions_title_mode2);
				FindViewById<TextView>(Resource.Id.projectYwiseTitle).Visibility = ViewStates.Visible;
				ywise.Visibility = ViewStates.Visible;
			}

			xwise.Select += (item) =>
			{
				// The item text is the count as displayed. When the pattern's counts are equal,
				// changing X also sets Y, so both axes use the chosen count.
				ushort value = System.Convert.ToUInt16(item.Text);

				StitchView.Pattern.CurrentThreadCountX = value;

				if (StitchView.Pattern.ThreadCountX == StitchView.Pattern.ThreadCountY)
				{
					StitchView.Pattern.CurrentThreadCountY = value;
				}

				UpdateFigures();
			};

			ywise.Select += (item) =>
			{
				ushort value = System.Convert.ToUInt16(item.Text);
				StitchView.Pattern.CurrentThreadCountY = value;
				UpdateFigures();
			};
        }

        public bool OnTouch(View v, MotionEvent e)
        {
            // Returns true for every event, consuming it.
            return true;
        }

        void CounterControlClick(CSGlyphButton button)
        {
            // The button's Tag holds the counter index, and an index past the end is ignored.
            // Otherwise the counter is toggled, the statistics are committed and the list is
            // refreshed.
            int counterIndex = (int)button.Tag;
            if (counterIndex >= StitchView.Pattern.Stats.Counters.Count)
            {
                return;
            }

            CSPatternStats.StatsCounter counter = StitchView.Pattern.Stats.Counters[counterIndex];
            if (counter.Status == true)
            {
                counter.Stop();
            }
            else
            {
                counter.Start();
            }

            StitchView.Pattern.Stats.Commit();

            UpdateCounterList();
        }

        void CounterDeleteClick(CSGlyphButton button)
        {
            int counterIndex = (int)button.Tag;
            // Deletes the counter at the button's Tag index, then refreshes the list.
            StitchView.Pattern.Stats.DeleteCustomCounter(counterIndex);

            UpdateCounterList();
        }

        void LoadCounterList()
        {

        }

        void AddCustomCounter()
        {
            // The counter is added to the pattern statistics first, then a view for it is created
            // as new, then the list is refreshed.
            StitchView.Pattern.Stats.AddCustomCounter();
            AddCustomCounterView(true);
            UpdateCounterList();
        }

        void AddCustomCounterView(bool isNew)
        {

        }

        void UpdateCounterList(int atIndex = -1)
        {

        }

        void UpdateFigures()
        {
            // Recomputes the printed size after a slider change, using the same formula as
            // OnFinishInflate.
            ushort xThreads = StitchView.Pattern.CurrentThreadCountX;
            ushort yThreads = StitchView.Pattern.CurrentThreadCountY;

            float sx = ((float)StitchView.Pattern.Width / xThreads) * 2.54f;
            float sy = ((float)StitchView.Pattern.Height / yThreads) * 2.54f;
            int sizeX = (int)Math.Round(sx);
            int sizeY = (int)Math.Round(sy);

            FindViewById<CSTextView>(Resource.Id.projectSize).Text = sizeX.ToString() + "x" + sizeY.ToString();
        }

    }
}
