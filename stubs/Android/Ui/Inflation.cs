// Part of the Android stand-in (stubs/Android): layout inflation from the app's Resources/layout/<name>.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Android.Content;
using Android.Graphics;
using Android.StandIn;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
	/// <summary>
	/// Builds a view tree from a layout file: each element through its (Context, IAttributeSet)
	/// constructor (plain names from Android.Widget, Android.Views, Android.Webkit; dotted names are
	/// app classes, matched without regard to case), then the android: attributes the stand-in knows,
	/// LayoutParams of the parent's kind, the children, and OnFinishInflate bottom-up.
	/// </summary>
	internal static class Inflation
	{
		internal const string AndroidNamespace = "http://schemas.android.com/apk/res/android";
		static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

		internal static View Inflate(Context context, int resource, ViewGroup root, bool attachToRoot)
		{
			string name = Host.ResourceName(resource);
			if (name == null || !name.StartsWith("layout/"))
				throw new InvalidOperationException("Resource ID #0x" + resource.ToString("x") + " is not a layout");
			// This stub reads a plain XML file at Resources/layout/<name>.xml under the app
			// directory, unlike Android, which inflates the compiled layout packed into the app's
			// resources.
			string path = System.IO.Path.Combine(Host.AppDirectory, "Resources", "layout", name.Substring(7) + ".xml");
			if (!File.Exists(path)) throw new FileNotFoundException("No layout file " + path, path);
			var doc = new XmlDocument();
			doc.Load(path);
			View view = Build(context, doc.DocumentElement, root, name.Substring(7));
			if (root != null && attachToRoot)
			{
				root.AddView(view, view.LayoutParameters);
				return root;
			}
			return view;
		}

		static View Build(Context context, XmlElement e, ViewGroup parent, string layout)
		{
			var attrs = new AttributeList();
			foreach (XmlAttribute a in e.Attributes)
				if (a.Prefix != "xmlns" && a.Name != "xmlns") attrs.Add(a.NamespaceURI, a.LocalName, a.Value);
			// Every element is resolved as a view class here, so include, merge and fragment tags
			// fail with "no view class", unlike Android's inflater, which handles them specially.
			Type type = Resolve(e.Name, layout);
			ConstructorInfo ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
			if (ctor == null) throw new InvalidOperationException(layout + ".xml: " + e.Name + " has no (Context, IAttributeSet) constructor");
			View view;
			try
			{
				view = (View)ctor.Invoke(new object[] { context, attrs });
			}
			catch (TargetInvocationException x)
			{
				throw new InvalidOperationException(layout + ".xml: error inflating class " + e.Name, x.InnerException);
			}
			Apply(context, view, attrs);
			if (parent != null) view.LayoutParameters = LayoutParamsFor(parent, attrs, layout, e.Name);
			foreach (XmlNode node in e.ChildNodes)
			{
				var child = node as XmlElement;
				if (child == null) continue;
				var group = view as ViewGroup;
				if (group == null) throw new InvalidOperationException(layout + ".xml: " + e.Name + " is no ViewGroup and cannot hold " + child.Name);
				View c = Build(context, child, group, layout);
				group.AddView(c, c.LayoutParameters);
			}
			view.OnFinishInflate();
			return view;
		}

		static Type Resolve(string name, string layout)
		{
			lock (types)
			{
				Type type;
				if (types.TryGetValue(name, out type)) return type;
				if (name.IndexOf('.') < 0)
					foreach (string ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
						type = type ?? typeof(View).Assembly.GetType(ns + name);
				else
					foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
						if (!a.IsDynamic) type = type ?? a.GetType(name, false, true);
				if (type == null || !typeof(View).IsAssignableFrom(type))
					throw new InvalidOperationException(layout + ".xml: no view class " + name);
				return types[name] = type;
			}
		}

		static string Value(IAttributeSet attrs, string name)
		{
			return attrs.GetAttributeValue(AndroidNamespace, name);
		}

		static void Apply(Context context, View view, IAttributeSet attrs)
		{
			float density = context.Resources.DisplayMetrics.Density;
			string v;
			if ((v = Value(attrs, "id")) != null) view.Id = Host.ResourceId("id", v.Substring(v.IndexOf('/') + 1));
			if ((v = Value(attrs, "visibility")) != null)
				view.Visibility = v == "gone" ? ViewStates.Gone : v == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
			if ((v = Value(attrs, "background")) != null)
			{
				// Only #-colors and the transparent color are applied in this stub; any other
				// value, such as a drawable or color resource reference, is ignored, unlike
				// Android, which resolves it.
				if (v.StartsWith("#")) view.SetBackgroundColor(Color.ParseColor(v));
				else if (v == "@android:color/transparent") view.SetBackgroundColor(Color.Transparent);
			}
			int padding = Dimension(Value(attrs, "padding"), density, 0);
			if (Value(attrs, "padding") != null || Value(attrs, "paddingLeft") != null || Value(attrs, "paddingTop") != null
				|| Value(attrs, "paddingRight") != null || Value(attrs, "paddingBottom") != null)
				view.SetPadding(Dimension(Value(attrs, "paddingLeft"), density, padding), Dimension(Value(attrs, "paddingTop"), density, padding),
					Dimension(Value(attrs, "paddingRight"), density, padding), Dimension(Value(attrs, "paddingBottom"), density, padding));
			var linear = view as LinearLayout;
			if (linear != null)
			{
				if ((v = Value(attrs, "orientation")) != null) linear.Orientation = v == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
				if ((v = Value(attrs, "gravity")) != null) linear.LayoutGravity = Gravity(v);
			}
			var text = view as TextView;
			if (text != null)
			{
				if ((v = Value(attrs, "text")) != null) text.Text = v.StartsWith("@string/") ? context.Resources.GetString(Host.ResourceId("string", v.Substring(8))) : v;
				if ((v = Value(attrs, "gravity")) != null) text.Gravity = Gravity(v);
				// A textColor that is a resource or state-list reference is ignored in this stub,
				// unlike Android, which resolves it.
				if ((v = Value(attrs, "textColor")) != null && v.StartsWith("#")) text.SetTextColor(Color.ParseColor(v));
				if ((v = Value(attrs, "textSize")) != null) text.SetTextSize(ComplexUnitType.Px, Dimension(v, density, 0));
			}
		}

		static ViewGroup.LayoutParams LayoutParamsFor(ViewGroup parent, IAttributeSet attrs, string layout, string element)
		{
			float density = parent.Context.Resources.DisplayMetrics.Density;
			string width = Value(attrs, "layout_width"), height = Value(attrs, "layout_height");
			if (width == null || height == null)
				throw new InvalidOperationException(layout + ".xml: " + element + " must supply layout_width and layout_height");
			var m = new ViewGroup.MarginLayoutParams(Dimension(width, density, 0), Dimension(height, density, 0));
			int margin = Dimension(Value(attrs, "layout_margin"), density, 0);
			m.SetMargins(Dimension(Value(attrs, "layout_marginLeft") ?? Value(attrs, "layout_marginStart"), density, margin),
				Dimension(Value(attrs, "layout_marginTop"), density, margin),
				Dimension(Value(attrs, "layout_marginRight") ?? Value(attrs, "layout_marginEnd"), density, margin),
				Dimension(Value(attrs, "layout_marginBottom"), density, margin));
			ViewGroup.LayoutParams lp = parent.GenerateLayoutParams(m);
			string weight = Value(attrs, "layout_weight"), gravity = Value(attrs, "layout_gravity");
			var l = lp as LinearLayout.LayoutParams;
			if (l != null)
			{
				if (weight != null) l.Weight = float.Parse(weight, CultureInfo.InvariantCulture);
				if (gravity != null) l.Gravity = Gravity(gravity);
			}
			var f = lp as FrameLayout.LayoutParams;
			if (f != null && gravity != null) f.Gravity = Gravity(gravity);
			return lp;
		}

		/// <summary>match_parent/fill_parent (-1), wrap_content (-2), or N with dp, dip, sp, px or no unit, rounded as Android does.</summary>
		internal static int Dimension(string value, float density, int defValue)
		{
			if (value == null) return defValue;
			if (value == "match_parent" || value == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
			if (value == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
			float scale = 1;
			foreach (string unit in new[] { "dip", "dp", "sp", "px" })
				if (value.EndsWith(unit))
				{
					value = value.Substring(0, value.Length - unit.Length);
					// sp is scaled by the plain density in this stub, unlike Android, which uses
					// the scaled density so that the user's font size setting counts; for example,
					// 14sp at density 2 gives 28 px here whatever the font scale.
					if (unit != "px") scale = density;
					break;
				}
			float f = float.Parse(value, CultureInfo.InvariantCulture) * scale;
			int px = (int)(f >= 0 ? f + 0.5f : f - 0.5f);
			return px == 0 && f != 0 ? Math.Sign(f) : px;
		}

		internal static GravityFlags Gravity(string value)
		{
			GravityFlags g = GravityFlags.NoGravity;
			foreach (string part in value.Split('|'))
				switch (part.Trim())
				{
					case "left": g |= GravityFlags.Left; break;
					case "right": g |= GravityFlags.Right; break;
					case "start": g |= GravityFlags.Start; break;
					case "end": g |= GravityFlags.End; break;
					case "top": g |= GravityFlags.Top; break;
					case "bottom": g |= GravityFlags.Bottom; break;
					case "center": g |= GravityFlags.Center; break;
					case "center_vertical": g |= GravityFlags.CenterVertical; break;
					case "center_horizontal": g |= GravityFlags.CenterHorizontal; break;
					case "fill": g |= GravityFlags.Fill; break;
					case "fill_vertical": g |= GravityFlags.FillVertical; break;
					case "fill_horizontal": g |= GravityFlags.FillHorizontal; break;
				}
			return g;
		}
	}
}
