namespace LicenseVerificationLibrary
{
	/// <summary>
	/// Licence policy decision passed to ILicenseCheckerCallback.
	/// </summary>
	public enum PolicyServerResponse
	{
		Licensed = 0x0100,
		NotLicensed = 0x0231,
		Retry = 0x0123
	}
}
