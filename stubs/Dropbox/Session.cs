// Stand-in for the Dropbox Core API (stubs/Dropbox): sessions; none is ever linked, so sign-in never completes.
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
		public string OAuth2AccessToken { get; set; }
		public bool IsLinked { get { return false; } }

		public AndroidAuthSession(AppKeyPair appKeyPair)
		{
		}

		public bool AuthenticationSuccessful()
		{
			return false;
		}

		public string FinishAuthentication()
		{
			return OAuth2AccessToken;
		}

		public void StartOAuth2Authentication(Context context)
		{
		}

		public void Unlink()
		{
		}
	}
}
