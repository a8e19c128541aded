namespace LicenseVerificationLibrary.Obfuscator
{
	/// <summary>
	/// Reversible obfuscation of stored strings; key is the preference name. Unobfuscate throws
	/// ValidationException for data that does not check out.
	/// </summary>
	public interface IObfuscator
	{
		string Obfuscate(string original, string key);
		string Unobfuscate(string obfuscated, string key);
	}
}
