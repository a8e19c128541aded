// Part of the Android stand-in (stubs/Android): Android.Runtime (binding attributes, IJavaObject, the one JNI call).
using System;
using System.Diagnostics;

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable
	{
		IntPtr Handle { get; }
	}

	[AttributeUsage (AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Constructor
		| AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute (string name, string signature, string connector)
		{
			Name = name;
			Signature = signature;
			Connector = connector;
		}

		public string Name { get; }

		public string Signature { get; }

		public string Connector { get; }
	}

	[AttributeUsage (AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
	public sealed class GeneratedEnumAttribute : Attribute
	{
	}

	public static class ResourceIdManager
	{
		/// <summary>Nothing to update: the ids of the app's Resource class are used as they are.</summary>
		public static void UpdateIdValues ()
		{
		}
	}

	/// <summary>Answers the one static call the app makes: java/lang/System.nanoTime, from a monotonic clock.</summary>
	public static class JNIEnv
	{
		private static readonly IntPtr systemClass = (IntPtr)1;
		private static readonly IntPtr nanoTimeMethod = (IntPtr)1;

		public static IntPtr FindClass (string classname)
		{
			if (classname == "java/lang/System")
				return systemClass;
			throw new NotSupportedException ("Stand-in JNIEnv knows no class " + classname);
		}

		public static IntPtr GetStaticMethodID (IntPtr jclass, string name, string sig)
		{
			if (jclass == systemClass && name == "nanoTime" && sig == "()J")
				return nanoTimeMethod;
			throw new NotSupportedException ("Stand-in JNIEnv knows no static method " + name + sig);
		}

		public static long CallStaticLongMethod (IntPtr jclass, IntPtr jmethod)
		{
			if (jclass != systemClass || jmethod != nanoTimeMethod)
				throw new NotSupportedException ("Stand-in JNIEnv knows no such static method");
			long ticks = Stopwatch.GetTimestamp ();
			return ticks / Stopwatch.Frequency * 1000000000L + ticks % Stopwatch.Frequency * 1000000000L / Stopwatch.Frequency;
		}
	}
}
