namespace LicenseVerificationLibrary
{
	/// <summary>
	/// Errors that kept the licence check from reaching a decision.
	/// </summary>
	public enum CallbackErrorCode
	{
		InvalidPackageName = 1,
		NonMatchingUid = 2,
		NotMarketManaged = 3,
		CheckInProgress = 4,
		InvalidPublicKey = 5,
		MissingPermission = 6
	}
}
