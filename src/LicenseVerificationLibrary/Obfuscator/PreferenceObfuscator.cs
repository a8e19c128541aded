using Android.Content;
using System;

namespace LicenseVerificationLibrary.Obfuscator
{
	public class PreferenceObfuscator
	{
		private readonly IObfuscator obfuscator;
		private readonly ISharedPreferences preferences;
		private ISharedPreferencesEditor editor;

		public PreferenceObfuscator(ISharedPreferences sp, IObfuscator o)
		{
			preferences = sp;
			obfuscator = o;
			editor = null;
		}

		/// <summary>
		/// Commits all updated values. Until this method is invoked no updated value (put*) will be saved.
		/// You can put as many key-value pairs as you wish and then commit() to accomplish a batch commit.
		/// </summary>
		public void Commit()
		{
			if (editor != null)
			{
				editor.Commit();
				editor = null;
			}
		}

		public string GetString(string key, string defValue)
		{
			// A stored value that fails validation is treated like a missing one, so the default
			// is returned instead of an exception.
			var v = defValue;
			var str = preferences.GetString(key, null);
			if (str != null)
			{
				try
				{
					v = obfuscator.Unobfuscate(str, key);
				}
				catch (ValidationException)
				{
					//Validation failed, fall back to the default value
				}
			}
			return v;
		}

		public T GetValue<T>(string key, T defValue)
		{
			var type = typeof(T);
			// The default goes through its string form, so a key that was never stored parses back
			// to defValue.
			var value = GetString(key, defValue.ToString());
			if (type.IsEnum)
				return (T)Enum.Parse(type, value, ignoreCase:true);

			// Nullable types are converted through their underlying type, because
			// Convert.ChangeType cannot target Nullable directly.
			type = Nullable.GetUnderlyingType(type) ?? type;
			return (T)Convert.ChangeType(value, type);
		}

		public T GetValue<T>(string key)
		{
			return GetValue<T>(key, default(T));
		}

		public void PutString(string key, string value)
		{
			if (editor == null)
			{
				// The editor is created on the first put and reused until Commit clears it, so all
				// puts in between are saved as one batch.
				editor = preferences.Edit();
			}
			editor.PutString(key, obfuscator.Obfuscate(value, key));
		}

		public void PutValue<T>(string key, T value)
		{
			PutString(key, value.ToString());
		}
	}

	public class ValidationException : Exception
	{
		public ValidationException():base() { }
		public ValidationException(string message):base(message) { }
	}
}
