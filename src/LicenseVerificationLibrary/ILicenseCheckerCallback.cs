namespace LicenseVerificationLibrary
{
	/// <summary>
	/// Application-side handler for license check events.
	/// </summary>
	public interface ILicenseCheckerCallback
	{
		/// <summary>
		/// Allows access for apps that are licensed are authorized to download or access the
		/// application.
		/// </summary>
		void Allow (PolicyServerResponse reason);

		/// <summary>
		/// The application error codes are not equivalent to the server response codes and
		/// indicate an error that prevented the library from verifying with the server.  This
		/// includes conditions such as network unavailability, media being unavailable (for APK
		/// expansion files), cancelled requests, etc.
		/// </summary>
		void ApplicationError (CallbackErrorCode errorCode);

		/// <summary>
		/// The app is not licensed to the current user.
		/// </summary>
		void DontAllow (PolicyServerResponse reason);
	}
}
