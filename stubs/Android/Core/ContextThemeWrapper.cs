// Part of the Android stand-in (stubs/Android): Android.Views.ContextThemeWrapper, the base of Activity.
using System;

namespace Android.Views
{
	public class ContextThemeWrapper : Android.Content.ContextWrapper
	{
	}
}
