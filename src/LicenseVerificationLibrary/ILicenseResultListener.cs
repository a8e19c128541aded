/*
 * Receives a license response code with its signed data and signature, as an Android IInterface
 * Java object.
 */
using System;
using Android.OS;
using Android.Runtime;

namespace LicenseVerificationLibrary
{
	public interface ILicenseResultListener : IInterface, IJavaObject, IDisposable
	{
		void VerifyLicense (ServerResponseCode responseCode, string signedData, string signature);
	}
}
