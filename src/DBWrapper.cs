/*
 * A static wrapper around a Dropbox Core API session. Init must run first: it stores the activity
 * and builds the session from the token saved in MainActivity.Defaults. DownloadFile and
 * GetFileList run their network call on a background task and post the callback back to the UI
 * thread with RunOnUiThread. If the session is not linked, or the call throws, they start OAuth2
 * authentication instead and raise AuthenticationStarted. FinishAuthentication completes the flow
 * and saves the new access token for the next Init.
 */
using System;
using Dropbox.CoreApi.Android;

using Android.App;
using Android.Widget;
using Android.Content;
using Dropbox.CoreApi.Android.Session;
using System.Threading.Tasks;
using System.IO;

namespace Evtelio
{
	public class DBWrapper
	{
		static string dropboxAppKey = "YOUR_DROPBOX_APP_KEY";
		static string dropboxAppSecret = "YOUR_DROPBOX_APP_SECRET";

		public delegate void FileListRetrievedDelegate (DropboxApi.Entry metadata);

		private static Activity Activity;
		private static DropboxApi dropboxApi;
		public static event Action AuthenticationStarted;

		static public void Init (Activity activity)
		{
			DBWrapper.Activity = activity;
			AppKeyPair pair = new AppKeyPair (dropboxAppKey, dropboxAppSecret);
			AndroidAuthSession session = new AndroidAuthSession (pair);
			session.OAuth2AccessToken = MainActivity.Defaults.GetString ("dropboxToken");
			dropboxApi = new DropboxApi (session);
		}

		/// <summary>
		/// Returns false without touching the saved token when the session reports no successful
		/// authentication. Any exception while finishing is ignored, and the result then comes from
		/// IsLinked.
		/// </summary>
		static public bool FinishAuthentication ()
		{
			AndroidAuthSession session = ((AndroidAuthSession)dropboxApi.Session);
			if (!session.AuthenticationSuccessful ())
				return false;

			try
			{
				session.FinishAuthentication ();
				string accessToken = session.OAuth2AccessToken;
				MainActivity.Defaults.SetString ("dropboxToken", accessToken);
			}
			catch
			{
			}
			return session.IsLinked;
		}

		/// <summary>
		/// Raises the event first, then unlinks so the new OAuth2 flow starts from an unlinked
		/// session. A failure to unlink is ignored.
		/// </summary>
		private static void StartAuthentication ()
		{
			if (AuthenticationStarted != null)
				AuthenticationStarted ();
			try
			{
				dropboxApi.Session.Unlink ();
			}
			catch
			{
			}
			((AndroidAuthSession)dropboxApi.Session).StartOAuth2Authentication (Activity);
		}

		static public void DownloadFile (string remotePath, string localPath, Action callback)
		{
			if (((AndroidAuthSession)dropboxApi.Session).IsLinked)
			{
				Task.Factory.StartNew (new Action (delegate
				{
					try
					{
						// File.Create truncates any existing local file. The using block closes
						// the stream before the callback is posted, so the callback sees the
						// complete file.
						using (FileStream fs = File.Create (localPath))
						{
							dropboxApi.GetFile (remotePath, null, fs, null);
						}
						Activity.RunOnUiThread (new Action (delegate
						{
							callback ();
						}));
					}
					catch
					{
						Activity.RunOnUiThread (new Action (delegate
						{
							StartAuthentication ();
						}));
					}
				}));
			}
			else
				StartAuthentication ();
		}

		static public void GetFileList (string path, FileListRetrievedDelegate callback)
		{
			if (((AndroidAuthSession)dropboxApi.Session).IsLinked)
			{
				Task.Factory.StartNew (new Action (delegate
				{
					try
					{
						// Passing true for the list argument makes the returned entry include the
						// folder's contents, which the callback receives.
						DropboxApi.Entry metadata = dropboxApi.Metadata (path, 1000, null, true, null);
						Activity.RunOnUiThread (new Action (delegate
						{
							callback (metadata);
						}));
					}
					catch
					{
						Activity.RunOnUiThread (new Action (delegate
						{
							StartAuthentication ();
						}));
					}
				}));
			}
			else
				StartAuthentication ();
		}
	}
}
