// Stand-in for the Dropbox Core API (stubs/Dropbox): sessions. Sign-in starts a stand-in sign-in activity; when the
// app resumes, it has succeeded if an account folder (EVTELIO_DROPBOX_DIR) exists, and finishing links the session
// with a new token. A session given a stored token is linked.
using System;
using System.IO;
using Android.Content;

namespace Dropbox.CoreApi.Android.Session
{
	public interface ISession
	{
		void Unlink();
	}

	public class AppKeyPair
	{
		public AppKeyPair(string key, string secret)
		{
		}
	}

	public class AndroidAuthSession : ISession
	{
		private bool signedIn;

		public string OAuth2AccessToken { get; set; }

		public bool IsLinked
		{
			get { return !string.IsNullOrEmpty(OAuth2AccessToken); }
		}

		public AndroidAuthSession(AppKeyPair appKeyPair)
		{
		}

		public bool AuthenticationSuccessful()
		{
			return signedIn;
		}

		/// <summary>Links the session with a new token and returns it.</summary>
		public string FinishAuthentication()
		{
			if (!signedIn)
				throw new InvalidOperationException("Sign-in did not complete.");
			signedIn = false;
			return OAuth2AccessToken = Guid.NewGuid().ToString("N");
		}

		/// <summary>Starts the sign-in activity (the app pauses and resumes).</summary>
		public void StartOAuth2Authentication(Context context)
		{
			string account = DropboxApi.AccountDirectory;
			signedIn = account != null && Directory.Exists(account);
			context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("https://www.dropbox.com/1/oauth2/authorize")));
		}

		public void Unlink()
		{
			OAuth2AccessToken = null;
		}
	}
}
