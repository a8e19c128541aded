using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;

namespace Evtelio
{
	/// <summary>
	/// The app's one activity and the context of every view. Sets up the shared state the views
	/// read (preferences, fonts, vendors, Dropbox) before the home screen is inflated.
	/// </summary>
	public class MainActivity : Activity
	{
		public static MainActivity CurrentInstance;
		public static CSPreferences Defaults;

		private HomeView homeView;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			CurrentInstance = this;
			Defaults = new CSPreferences();

			foreach (string name in new[] { "glyphs", "OpenSans", "OpenSans-Light", "symbols" })
			{
				string file = name == "OpenSans" ? "OpenSans-Regular" : name;
				CSFont.fonts[name] = new CSFont { typeface = Typeface.CreateFromAsset(Assets, "fonts/" + file + ".ttf") };
			}
			CSVendor.Init();
			CSColorConverter.Init();
			DBWrapper.Init(this);

			SetContentView(Resource.Layout.Home);
			homeView = FindViewById<HomeView>(Resource.Id.Home);
			DBWrapper.AuthenticationStarted += homeView.OnDropboxAuthStart;
			// A pattern opened from another app: HomeView copies it from this file-system path.
			if (Intent != null && Intent.Action == Intent.ActionView && Intent.Data != null)
				homeView.IntentFilePath = Intent.Data.Path;
		}

		protected override void OnResume()
		{
			base.OnResume();
			homeView.OnActivityResume();
		}

		public override void OnBackPressed()
		{
			if (!homeView.OnBack())
				base.OnBackPressed();
		}
	}
}
