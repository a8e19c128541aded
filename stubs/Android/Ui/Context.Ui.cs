// Part of the Android stand-in (stubs/Android): styled attributes (Context.ObtainStyledAttributes, TypedArray, IAttributeSet).
using System.Collections.Generic;
using System.Globalization;
using Android.Content.Res;
using Android.Graphics;
using Android.StandIn;
using Android.Util;

namespace Android.Content
{
	public partial class Context
	{
		public TypedArray ObtainStyledAttributes(IAttributeSet set, int[] attrs)
		{
			return new TypedArray(this, set, attrs);
		}
	}
}

namespace Android.Content.Res
{
	/// <summary>Index i holds the value of the attribute whose id is attrs[i], taken from the element's app-namespace attributes.</summary>
	public class TypedArray : Java.Lang.Object
	{
		const string AndroidNamespace = "http://schemas.android.com/apk/res/android";
		readonly Context context;
		readonly string[] values;

		/// <summary>
		/// Reads only the element's own attributes outside the android namespace, matched by the
		/// name after the resource name's slash; Android also takes values from the theme and the
		/// default style.
		/// </summary>
		internal TypedArray(Context context, IAttributeSet set, int[] attrs)
		{
			this.context = context;
			values = new string[attrs != null ? attrs.Length : 0];
			if (set == null) return;
			for (int i = 0; i < values.Length; i++)
			{
				string name = Host.ResourceName(attrs[i]);
				if (name == null) continue;
				name = name.Substring(name.IndexOf('/') + 1);
				for (int j = 0; j < set.AttributeCount && values[i] == null; j++)
					if (set.GetAttributeName(j) == name && set.GetAttributeNamespace(j) != AndroidNamespace) values[i] = set.GetAttributeValue(j);
			}
		}

		public int Length { get { return values.Length; } }

		public bool HasValue(int index) { return Raw(index) != null; }
		/// <summary>
		/// Empty here; Android pools the array and throws if it is recycled twice.
		/// </summary>
		public void Recycle() { }

		string Raw(int index) { return index >= 0 && index < values.Length ? values[index] : null; }

		public string GetString(int index)
		{
			string value = Raw(index);
			if (value != null && value.StartsWith("@string/"))
				return context.Resources.GetString(Host.ResourceId("string", value.Substring(8)));
			return value;
		}

		public bool GetBoolean(int index, bool defValue)
		{
			bool result;
			return bool.TryParse(Raw(index), out result) ? result : defValue;
		}

		public Color GetColor(int index, int defValue)
		{
			string value = Raw(index);
			return value != null && value.StartsWith("#") ? Color.ParseColor(value) : new Color(defValue);
		}

		/// <summary>"Npx", "Ndp"/"Ndip", "Nsp" or a plain number (pixels).</summary>
		public float GetDimension(int index, float defValue)
		{
			string value = Raw(index);
			if (value == null) return defValue;
			float scale = 1;
			foreach (string unit in new[] { "dip", "dp", "sp", "px" })
				if (value.EndsWith(unit))
				{
					value = value.Substring(0, value.Length - unit.Length);
					// sp is scaled by Density here, where Android uses the scaled density that
					// includes the user's font scale.
					if (unit != "px") scale = context.Resources.DisplayMetrics.Density;
					break;
				}
			float number;
			return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number * scale : defValue;
		}
	}
}

namespace Android.Util
{
	public interface IAttributeSet
	{
		int AttributeCount { get; }
		string GetAttributeName(int index);
		string GetAttributeNamespace(int index);
		string GetAttributeValue(int index);
		string GetAttributeValue(string namespaceUri, string name);
	}

	/// <summary>The attributes of one layout element: namespace URI, local name and value each.</summary>
	internal sealed class AttributeList : Java.Lang.Object, IAttributeSet
	{
		readonly List<string[]> items = new List<string[]>();

		public void Add(string namespaceUri, string name, string value) { items.Add(new[] { namespaceUri ?? "", name, value }); }

		public int AttributeCount { get { return items.Count; } }
		public string GetAttributeNamespace(int index) { return items[index][0]; }
		public string GetAttributeName(int index) { return items[index][1]; }
		public string GetAttributeValue(int index) { return items[index][2]; }

		public string GetAttributeValue(string namespaceUri, string name)
		{
			foreach (string[] item in items)
				if (item[0] == (namespaceUri ?? "") && item[1] == name) return item[2];
			return null;
		}
	}
}
