/*
 * Runs the home screen: a file list with device and Dropbox tabs, a slide-out menu, and overlays
 * for help, feedback, a loading spinner and the pattern viewer. Picking a file calls LoadPattern,
 * which parses it on a background task; LoadMainView then slides a MainView in from the right, and
 * the spinner stays until that slide ends. The open pattern's path is saved in
 * MainActivity.Defaults, so OnActivityResume can reopen it, or instead import and open a file
 * passed in through IntentFilePath. OnBack closes the topmost overlay in a fixed order before
 * handing Back to the file adapter. Overlay fields are reset to null when their views are removed,
 * and the show methods test them so no overlay is added twice.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Util;
using Android.Animation;
using Android.Graphics;
using Android.Views.Animations;
using Android.Graphics.Drawables;

using System.Security.Cryptography;

namespace Evtelio
{
    /// <summary>
    /// Implements IBackListener so the host can route Back presses to OnBack, where true means the
    /// press was consumed here.
    /// </summary>
    public class HomeView : FrameLayout, IBackListener
    {
        /// <summary>
        /// These properties call FindViewById on every access instead of caching, so they only
        /// return views once the layout has been inflated.
        /// </summary>
        private ListView FileList { get { return FindViewById<ListView>(Resource.Id.SelectionFileList); } }
        private CSTabBar FileTabs { get { return FindViewById<CSTabBar>(Resource.Id.FileTabs); } }
        private FrameLayout FileFrame { get { return FindViewById<FrameLayout>(Resource.Id.SelectFileFrame); } }
        private CSMenuBar MenuBar { get { return FindViewById<CSMenuBar>(Resource.Id.HomeMenuBar); } }

        //Data
        public string IntentFilePath = "";
        /// <summary>
        /// Path of a pattern to reopen on the next resume, read from Defaults in Initialize; an
        /// empty string means there is nothing to reopen.
        /// </summary>
        private string recentPattern = "";

        //Views & View helpers
        private MainView activeMainView;
        /// <summary>
        /// Holds the viewer that is sliding out, so activeMainView can already be null or point to
        /// a new viewer while the old one animates away.
        /// </summary>
        private MainView hidingMainView;
        /// <summary>
        /// Shared by the slide-in and slide-out animations; the handlers set it back to null when a
        /// slide ends.
        /// </summary>
        private ValueAnimator mainViewSlider;
        /// <summary>
        /// Moves FileFrame sideways to open or close the home menu; each show or hide replaces it
        /// with a new animator.
        /// </summary>
        private ValueAnimator fileFrameSlider;

        private LinearLayout feedbackLayout;
        private LinearLayout helpLayout;

        private CSLoadingView spinner;
        /// <summary>
        /// Set when Dropbox sign-in starts, so the next OnActivityResume tries to finish the
        /// sign-in; cleared at the end of every resume.
        /// </summary>
        private bool dropboxIsAuthenticating = false;

        /// <summary>
        /// Every constructor runs Initialize, so recentPattern is loaded however the view is
        /// created.
        /// </summary>
        public HomeView(Context context) : base(context) => Initialize();
        public HomeView(Context context, IAttributeSet attrs) : base(context, attrs) => Initialize();
        public HomeView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) => Initialize();

        protected override void OnFinishInflate()
        {
            base.OnFinishInflate();

            // The cast means this view must be hosted by an Activity; the list starts in local
            // mode, matching tab 0.
            var adapter = new FilesAdapter((Activity)Context) { Mode = FilesAdapter.FilesMode.Local };
            FileList.Adapter = adapter;
            // Converts 2 dp to pixels with DensityDpi / 160 as the scale: at 480 dpi, 2 * 480 /
            // 160 gives 6 pixels.
            FileList.DividerHeight = (int)Math.Round(2f * (int)Context.Resources.DisplayMetrics.DensityDpi / 160f);

            // The adapter drives both loading and the spinner: a picked item opens its pattern,
            // and the adapter's own loading shows and hides the spinner with its message.
            adapter.ItemSelect += (item) => { LoadPattern(item.Path); };
            adapter.LoadingStart += (messageId) => { ShowSpinner(messageId); };
            adapter.LoadingComplete += (a, b) => { HideSpinner(); };

            {
                // Each tab's tag carries its FilesMode, which ItemSelect reads back. The order
                // matters: index 0 is local and index 1 is Dropbox, and the resume and sign-in
                // code select tabs by these indices.
                var item = new CSBarItem("", Resources.GetString(Resource.String.tab_device), CSBarItem.ItemAlignment.Left, FilesAdapter.FilesMode.Local);
                FileTabs.Items.Add(item);
            }
            {
                var item = new CSBarItem("\uE622", "Dropbox", CSBarItem.ItemAlignment.Left, FilesAdapter.FilesMode.Dropbox);
                item.SelectedBackColor = new ColorDrawable(Color.Argb(255, 46, 98, 204));
                item.ForeColor = new ColorDrawable(Color.Argb(255, 46, 98, 204));
                FileTabs.Items.Add(item);
            }

            FileTabs.ItemSelect += (item) =>
            {
                adapter.Mode = (FilesAdapter.FilesMode)item.Tag;
                // Only the local list gets dividers; Dropbox mode sets their height to 0.
                FileList.DividerHeight = adapter.Mode == FilesAdapter.FilesMode.Local ? (int)Math.Round(2f * (int)Context.Resources.DisplayMetrics.DensityDpi / 160f) : 0;
            };

            MenuBar.Items.Add(new CSBarItem("\uE625", "", CSBarItem.ItemAlignment.Left, "menu"));
            MenuBar.Items.Add(new CSBarItem("\uE627", "", CSBarItem.ItemAlignment.Right, "help"));

            // Clicks are routed by the tag strings given to the two items above.
            MenuBar.ItemClick += (item) =>
            {
                if ((string)item.Tag == "menu")
                    ShowHomeMenu();
                if ((string)item.Tag == "help")
                    ShowHelp();
            };
            FindViewById<CSButton>(Resource.Id.HomeMenu_RateButton).Click += (sender, e) =>
            {
                var packageName = Context.PackageName;
                // Opens the store page for this app through a market: URI built from the package
                // name.
                Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + packageName)));
            };
            FindViewById<CSButton>(Resource.Id.HomeMenu_FeedbackButton).Click += (sender, e) => { ShowFeedbackForm(); };
        }

        private void ShowHelp()
        {
            // Only one help overlay may exist; a second call while it is shown does nothing.
            if (helpLayout != null)
                return;

            helpLayout = (LinearLayout)((Activity)Context).LayoutInflater.Inflate(Resource.Layout.HelpView, this, false);
            helpLayout.Alpha = 0f;
            AddView(helpLayout);

            // Opening and closing the asset only tests that a page exists for the device language;
            // if it is missing, the exception falls back to English, so a "de" device gets
            // help/de.html only when that file is there.
            var lang = "en";
            try
            {
                lang = Java.Util.Locale.Default.Language;
                MainActivity.CurrentInstance.Assets.Open("help/" + lang + ".html").Close();
            }
            catch {
                lang = "en";
            }

            helpLayout.FindViewById<Android.Webkit.WebView>(Resource.Id.HelpView_Webkit).LoadUrl("file:///android_asset/help/" + lang + ".html");

            // Fades the overlay in over 150 ms; the null check lets the fade keep running
            // harmlessly if the overlay is closed before it ends.
            var anim = ValueAnimator.OfFloat(0f, 1f);
            {
                anim.SetDuration(150);
                anim.SetInterpolator(new DecelerateInterpolator());
                anim.Update += (sender, e) =>
                {
                    if (helpLayout != null)
                        helpLayout.Alpha = (float)e.Animation.AnimatedValue;
                };
                anim.Start();
            }
            // The close button and OnBack both remove the view, dispose it and null the field,
            // which lets ShowHelp open it again later.
            helpLayout.FindViewById<CSGlyphButton>(Resource.Id.HelpView_CloseButton).Click += (a) =>
            {
                RemoveView(helpLayout);
                helpLayout.Dispose();
                helpLayout = null;
            };
        }

        private void ShowFeedbackForm()
        {
            if (feedbackLayout != null)
                return;

            // The overlay is inflated without attaching, then added last so it draws above the
            // other children.
            feedbackLayout = (LinearLayout)((Activity)Context).LayoutInflater.Inflate(Resource.Layout.HelpFeedbackForm, this, false);
            feedbackLayout.Alpha = 0f;
            AddView(feedbackLayout);

            var anim = ValueAnimator.OfFloat(0f, 1f);
            {
                anim.SetDuration(150);
                anim.SetInterpolator(new DecelerateInterpolator());
                anim.Update += (sender, e) => { if (feedbackLayout != null) feedbackLayout.Alpha = (float)e.Animation.AnimatedValue; };
                anim.Start();
            }

            feedbackLayout.FindViewById<CSGlyphButton>(Resource.Id.HelpFeedbackForm_CloseButton).Click += (a) =>
            {
                RemoveView(feedbackLayout);
                feedbackLayout.Dispose();
                feedbackLayout = null;
            };

            // Sending disables both buttons and runs SendFeedback on a pool thread; only the
            // failure path turns them back on, since success removes the form.
            feedbackLayout.FindViewById<CSButton>(Resource.Id.HelpFeedbackForm_SendButton).Click += (a, b) =>
            {
                feedbackLayout.FindViewById<CSButton>(Resource.Id.HelpFeedbackForm_SendButton).Alpha = 0.3f;
                feedbackLayout.FindViewById<CSButton>(Resource.Id.HelpFeedbackForm_SendButton).Enabled = false;
                feedbackLayout.FindViewById<CSGlyphButton>(Resource.Id.HelpFeedbackForm_CloseButton).Disabled = true;
                Task.Factory.StartNew(SendFeedback);
            };
        }

        private static byte[] SHA1GetHash(string inputString)
        {
            HashAlgorithm algorithm = SHA1.Create();
            return algorithm.ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Builds an upper-case hex string of two characters per byte, 40 characters for a SHA-1
        /// hash.
        /// </summary>
        private static string SHA1GetHashString(string inputString)
        {
            var sb = new StringBuilder();
            foreach (byte b in SHA1GetHash(inputString))
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Runs off the UI thread: it builds a signed token, posts the form, then shows a success
        /// message for about two seconds before removing the form. Every change to views goes
        /// through RunOnUiThread.
        /// </summary>
        private void SendFeedback()
        {
            // The endpoint and the signing secret come from Defaults, with built-in fallbacks.
            var url = MainActivity.Defaults.GetString("feedbackUrl", "https://feedback-service.example/api/feedback/");
            var secret = MainActivity.Defaults.GetString("feedbackSecret", "YOUR_FEEDBACK_SECRET");

            var rand = new System.Random();
            // Two 40-character hashes of random numbers give 80 hex characters; rand.Next(33, 77)
            // keeps 33 to 76 of them, for example the first 50.
            var prefix = SHA1GetHashString(rand.Next(133, 977777777).ToString()) + SHA1GetHashString(rand.Next(133, 977777777).ToString());
            prefix = prefix.Substring(0, rand.Next(33, 77)).ToLower();
            var version = 1;
            var sdk = Android.OS.Build.VERSION.Sdk;

            // The token is the lower-case hash of sdk, secret, version and prefix (40 characters)
            // followed by the prefix itself, so a 50-character prefix gives a 90-character token.
            var token = SHA1GetHashString(sdk + secret + version.ToString() + prefix).ToLower() + prefix;

            var values = new System.Collections.Specialized.NameValueCollection();
            values.Add("__token", token);
            values.Add("__sdk", sdk);
            values.Add("__version", version.ToString());

            var email = FindViewById<EditText>(Resource.Id.HelpFeedbackForm_EmailField).Text;
            var message = FindViewById<EditText>(Resource.Id.HelpFeedbackForm_MessageField).Text;

            // The report from CSReport.Generate is sent along with the user's email and message.
            var report = CSReport.Generate(Context);

            values.Add("report", report);
            values.Add("email", email);
            values.Add("message", message);

            try
            {
                // UploadValues posts the collection as a form; any exception, network or server,
                // leads to the catch below.
                using (System.Net.WebClient client = new System.Net.WebClient())
                {
                    client.UploadValues(url, values);
                }
            }
            catch
            {
                // A failed upload keeps the form and its text and enables it again for another try.
                ((Activity)Context).RunOnUiThread(() =>
                {
                    // The form may have been closed with Back while the upload ran.
                    if (feedbackLayout == null)
                        return;
                    feedbackLayout.FindViewById<CSButton>(Resource.Id.HelpFeedbackForm_SendButton).Alpha = 1f;
                    feedbackLayout.FindViewById<CSButton>(Resource.Id.HelpFeedbackForm_SendButton).Enabled = true;
                    feedbackLayout.FindViewById<CSGlyphButton>(Resource.Id.HelpFeedbackForm_CloseButton).Disabled = false;
                });
                return;
            }

            // Back may have closed the form meanwhile; then there is nothing left to show or remove.
            ((Activity)Context).RunOnUiThread(() =>
            {
                if (feedbackLayout == null)
                    return;
                // On success the form's own children are replaced by a single message in the same
                // layout.
                feedbackLayout.RemoveAllViews();

                var successText = new CSTextView(Context);
                successText.SetTextColor(Color.White);
                successText.Alpha = 0f;
                successText.Font = "OpenSans-Light";
                feedbackLayout.AddView(successText);

                successText.Gravity = GravityFlags.Center;
                successText.Text = Resources.GetString(Resource.String.feedback_success);
                // Scales 24 by DensityDpi / 160: at 320 dpi the size becomes 48.
                successText.TextSize = 24f * (int)Resources.DisplayMetrics.DensityDpi / 160;

                // The parent is a LinearLayout, so after AddView the parameters are
                // LinearLayout.LayoutParams; they are set to fill the form so the centred text
                // sits in the middle.
                var successTextLP = (LinearLayout.LayoutParams)successText.LayoutParameters;
                successTextLP.Width = LinearLayout.LayoutParams.MatchParent;
                successTextLP.Height = LinearLayout.LayoutParams.MatchParent;
                successText.LayoutParameters = successTextLP;

                var anim = ValueAnimator.OfFloat(0f, 1f);
                {
                    anim.SetDuration(600);
                    anim.SetInterpolator(new AccelerateDecelerateInterpolator());
                    anim.Update += (sender, ae) =>
                    {
                        // The form can be closed and disposed during the 600 ms fade, so errors
                        // from setting alpha are ignored.
                        try
                        {
                            successText.Alpha = (float)ae.Animation.AnimatedValue;
                        }
                        catch { }
                    };
                    anim.Start();
                }
            });

            // The sleep blocks only this background thread, keeping the message visible for two
            // seconds before the form is removed.
            System.Threading.Thread.Sleep(2000);

            ((Activity)Context).RunOnUiThread(() =>
            {
                if (feedbackLayout == null)
                    return;
                RemoveView(feedbackLayout);
                feedbackLayout.Dispose();
                feedbackLayout = null;
            });
        }

        private void HideHomeMenu()
        {
            // Removes the tap-catching overlay found by its tag, then slides FileFrame from its
            // current X back to 0, so closing also works mid-slide.
            var overlay = FindViewWithTag("overlay");
            if (overlay != null)
            {
                RemoveView(overlay);
                overlay.Dispose();
            }

            fileFrameSlider = ValueAnimator.OfFloat(FileFrame.GetX(), 0);
            fileFrameSlider.SetDuration(200);
            fileFrameSlider.SetInterpolator(new DecelerateInterpolator());
            fileFrameSlider.Update += (sender, e) => {
                var val = (float)e.Animation.AnimatedValue;
                FileFrame.SetX(val);
            };
            fileFrameSlider.Start();
        }

        private void ShowHomeMenu()
        {
            // A plain view the size of FileFrame moves with it and closes the menu when tapped;
            // the tag lets HideHomeMenu find it.
            var overlay = new View(Context);
            overlay.Tag = "overlay";
            AddView(overlay);
            var lp = overlay.LayoutParameters;
            lp.Width = FileFrame.Width;
            lp.Height = FileFrame.Height;
            overlay.LayoutParameters = lp;
            overlay.Click += (sender, e) => { HideHomeMenu(); };

            // The slide distance is the menu box's width, so exactly the menu is revealed.
            var maxX = FindViewById<LinearLayout>(Resource.Id.HomeMenuBox).Width;

            fileFrameSlider = ValueAnimator.OfFloat(0, maxX);
            fileFrameSlider.SetDuration(200);
            fileFrameSlider.SetInterpolator(new DecelerateInterpolator());
            fileFrameSlider.Update += (sender, e) => {
                var val = (float)e.Animation.AnimatedValue;
                FileFrame.SetX(val);
                overlay.SetX(val);
            };
            fileFrameSlider.Start();
        }

        /// <summary>
        /// Selects the local tab and drops the spinner while sign-in happens elsewhere; the flag
        /// makes the next resume try to finish it.
        /// </summary>
        public void OnDropboxAuthStart()
        {
            dropboxIsAuthenticating = true;
            FileTabs.SelectedIndex = 0;
            HideSpinner();
        }

        public void OnActivityResume()
        {
            // When a file is waiting to open or reopen, any shown viewer is removed at once and
            // the spinner covers the screen while it loads.
            if (IntentFilePath != "" || recentPattern != "")
            {
                HideMainView(true);
                ShowSpinner(Resource.String.cs_loading);
            }

            // A finished sign-in switches to the Dropbox tab and skips opening files on this
            // resume.
            if (dropboxIsAuthenticating && DBWrapper.FinishAuthentication())
                FileTabs.SelectedIndex = 1;
            else
            {
                Task.Factory.StartNew(() =>
                {
                    // The delay and the file copy run on a pool thread, not the UI thread.
                    System.Threading.Thread.Sleep(300);
                    if (IntentFilePath != "")
                    {
                        // The passed file is copied into the write folder under its own name, for
                        // example writePath + "/rose.pat"; if a file of that name exists it is not
                        // overwritten and the existing copy is opened.
                        var writePath = FilesAdapter.GetWritePath();
                        var fileName = System.IO.Path.GetFileName(IntentFilePath);
                        var finalFilePath = writePath + "/" + fileName;
                        if (!System.IO.File.Exists(finalFilePath))
                            System.IO.File.Copy(IntentFilePath, finalFilePath);

                        (Context as Activity).RunOnUiThread(() =>
                        {
                            // Clearing recentPattern first means a passed-in file takes the place
                            // of the pattern that would otherwise reopen.
                            recentPattern = "";
                            LoadPattern(finalFilePath);
                        });

                        // Cleared after the load is posted, so the next resume does not import the
                        // file again.
                        IntentFilePath = "";
                    }
                    else
                    {
                        if (recentPattern != "")
                        {
                            (Context as Activity).RunOnUiThread(() =>
                            {
                                // Reopens the last pattern; on success LoadMainView stores its
                                // path in Defaults again, while the field stays empty.
                                LoadPattern(recentPattern);
                                recentPattern = "";
                            });
                        }
                    }
                });
            }
            // The flag is cleared on every resume, whether or not sign-in finished.
            dropboxIsAuthenticating = false;
        }

        public bool OnBack()
        {
            // Back closes one thing per press, in order: help (which can sit above the viewer),
            // then the viewer, then the feedback form, then the open menu.
            if (helpLayout != null)
            {
                RemoveView(helpLayout);
                helpLayout.Dispose();
                helpLayout = null;
                return true;
            }
            else if (activeMainView != null)
            {
                HideMainView(false);
                return true;
            }
            else if (feedbackLayout != null)
            {
                RemoveView(feedbackLayout);
                feedbackLayout.Dispose();
                feedbackLayout = null;
                return true;
            }
            else if (FileFrame.GetX() > 0)
            {
                HideHomeMenu();
                return true;
            }

            // With nothing to close here, the adapter's result is returned, so false lets the host
            // handle Back.
            return ((FilesAdapter)FileList.Adapter).OnBack();
        }

        private void HideSpinner()
        {
            // Does nothing when no spinner is shown, so the adapter, load and sign-in paths can
            // call it without checking.
            if (spinner == null)
                return;

            RemoveView(spinner);
            spinner.Dispose();
            spinner = null;
        }

        /// <summary>
        /// Reuses a spinner that is already shown and only changes its text, so overlapping loads
        /// never stack spinners.
        /// </summary>
        private void ShowSpinner(int textResourceId = Resource.String.cs_connecting)
        {
            if (spinner == null)
            {
                spinner = new CSLoadingView(Context);
                AddView(spinner);
                var lp = spinner.LayoutParameters;
                lp.Width = Width;
                lp.Height = Height;
                spinner.LayoutParameters = lp;
            }
            spinner.Text = Resources.GetString(textResourceId);
        }

        /// <summary>
        /// Keeps the spinner covering the whole view when the size changes after it was added, for
        /// example when it was sized before the first layout.
        /// </summary>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            base.OnLayout(changed, left, top, right, bottom);
            if (spinner != null)
            {
                var lp = spinner.LayoutParameters;
                lp.Width = Width;
                lp.Height = Height;
                spinner.LayoutParameters = lp;
            }
        }

        private void LoadPattern(string path)
        {
            ((FilesAdapter)FileList.Adapter).Cancel = true;
            ShowSpinner(Resource.String.cs_loading);
            // Parsing and the preview bitmap load run off the UI thread; a null pattern or any
            // exception only hides the spinner, so a bad file never leaves it up.
            Task.Factory.StartNew(() => {
                try {
                    var reader = new CSFormatReader(path);
                    if (reader.pattern != null)
                    {
                        reader.pattern.LoadPreviewBitmap(Context);
                        (Context as Activity).RunOnUiThread(() => LoadMainView(reader.pattern));
                    } else {
                        (Context as Activity).RunOnUiThread(() => HideSpinner());
                    }
                } catch {
                    (Context as Activity).RunOnUiThread(() => HideSpinner());
                }
            });
        }

        /// <summary>
        /// Cancelling first ends any running slide; a slide-out's cancel handler removes its view,
        /// which frees hidingMainView for the viewer being hidden now.
        /// </summary>
        private void HideMainView(bool instant = false)
        {
            if (mainViewSlider != null)
                mainViewSlider.Cancel();

            if (activeMainView == null)
                return;

            hidingMainView = activeMainView;
            activeMainView = null;

            // Closing the viewer clears the saved path in both Defaults and memory, so a closed
            // pattern is not reopened on resume.
            MainActivity.Defaults.SetString("recentPattern", "");
            recentPattern = "";

            // The instant path is used on resume and before a new pattern is shown, where no slide
            // is wanted.
            if (instant)
            {
                RemoveView(hidingMainView);
                hidingMainView.Dispose();
                hidingMainView = null;
                return;
            }
            else
            {
                // Slides the viewer from 0 to Width, off the right edge, over 250 ms at constant
                // speed.
                mainViewSlider = ValueAnimator.OfFloat(0, Width);
                mainViewSlider.SetDuration(250);
                mainViewSlider.SetInterpolator(new LinearInterpolator());
                mainViewSlider.Update += (sender, e) =>
                {
                    var value = (float)e.Animation.AnimatedValue;
                    hidingMainView.SetX(value);
                };
                mainViewSlider.AnimationEnd += (a, b) =>
                {
                    // Android raises this after the cancel handler below too, which has already
                    // removed the view.
                    if (hidingMainView == null)
                        return;
                    RemoveView(hidingMainView);
                    hidingMainView.Dispose();
                    hidingMainView = null;
                    mainViewSlider = null;
                };
                mainViewSlider.AnimationCancel += (a, b) =>
                {
                    RemoveView(hidingMainView);
                    hidingMainView.Dispose();
                    hidingMainView = null;
                    mainViewSlider = null;
                };
                mainViewSlider.Start();
            }

            // Reached only by the animated path, since the instant path returns early; the local
            // list is reloaded when the user closes the viewer.
            if (((FilesAdapter)FileList.Adapter).Mode == FilesAdapter.FilesMode.Local)
                ((FilesAdapter)FileList.Adapter).Reload();
        }

        /// <summary>
        /// Any current viewer is removed at once before the new one is created, so only one viewer
        /// is ever attached.
        /// </summary>
        private void LoadMainView(CSPattern pattern)
        {
            HideMainView(true);

            MainActivity.Defaults.SetString("recentPattern", pattern.FilePath);

            if (mainViewSlider != null)
                mainViewSlider.Cancel();

            // The viewer starts at X = Width, just off the right edge, and slides to 0 over 500
            // ms.
            activeMainView = (MainView)((Activity)Context).LayoutInflater.Inflate(Resource.Layout.MainView, null, false);

            activeMainView.BackButtonClick += (sender, e) => { HideMainView(); };
            activeMainView.HelpButtonClick += (sender, e) => { ShowHelp(); };
            activeMainView.StitchView.Pattern = pattern;
            activeMainView.SetX(Width);
            AddView(activeMainView);

            mainViewSlider = ValueAnimator.OfFloat(Width, 0);
            mainViewSlider.SetDuration(500);
            mainViewSlider.SetInterpolator(new AccelerateDecelerateInterpolator());
            mainViewSlider.Update += (sender, e) => {
                var value = (float)e.Animation.AnimatedValue;
                activeMainView.SetX(value);
            };
            // The spinner shown by LoadPattern is removed only when the slide-in finishes.
            mainViewSlider.AnimationEnd += (a, b) =>
            {
                HideSpinner();
                mainViewSlider = null;
            };
            mainViewSlider.Start();

        }

        /// <summary>
        /// Reads the persisted path so a pattern that was open before the app closed can be
        /// reopened on resume.
        /// </summary>
        private void Initialize() => recentPattern = MainActivity.Defaults.GetString("recentPattern", "");
    }
}
