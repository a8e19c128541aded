/*
 * Starts a license check for a package name with a long nonce, handing over an
 * ILicenseResultListener.
 */
using System;
using Android.OS;
using Android.Runtime;

namespace LicenseVerificationLibrary
{
	public interface ILicensingService : IInterface, IJavaObject, IDisposable
	{
		void CheckLicense (long nonce, string packageName, ILicenseResultListener listener);
	}
}
