/*
 * Calls Java's System.nanoTime over JNI, looking up the class and method ID once when the type
 * initializes.
 */
using System;
using Android.Runtime;

namespace Evtelio
{
	public static class JavaLangSystem
	{
		static IntPtr class_ref = JNIEnv.FindClass ("java/lang/System");

		static IntPtr id_nanoTime = JNIEnv.GetStaticMethodID (class_ref, "nanoTime", "()J");
		
		[Register ("nanoTime", "()J", "")]
		public static long NanoTime ()
		{
			return JNIEnv.CallStaticLongMethod (class_ref, id_nanoTime);
		}

	}
}
