/*
 * Limits nothing: answers Licensed for any user id.
 */
namespace LicenseVerificationLibrary.DeviceLimiter
{
	public class NullDeviceLimiter : IDeviceLimiter
	{
		public PolicyServerResponse IsDeviceAllowed(string userId)
		{
			return PolicyServerResponse.Licensed;
		}
	}
}
