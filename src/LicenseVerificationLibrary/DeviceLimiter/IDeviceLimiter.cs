namespace LicenseVerificationLibrary.DeviceLimiter
{
	/// <summary>
	/// Decides whether a user id may use the app on this device.
	/// </summary>
	public interface IDeviceLimiter
	{
		PolicyServerResponse IsDeviceAllowed(string userId);
	}
}
