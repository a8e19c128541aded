/*
 * Static geometry and colour helpers for drawing, plus an immutable closed interval type. The
 * segment methods take two PointF ends and use cross-product signs to find which side of a line a
 * point lies on. PointVicinity relies on CheckPoint, and RectCollision relies on Transection.
 * Interval<T> operations never change the receiver's bounds; they return new intervals, lists or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Android.Graphics;
using Color = Android.Graphics.Color;
using PointF = System.Drawing.PointF;


namespace Evtelio
{
	public class CSGeometry
	{
		/// <summary>
		/// A negative factor scales each channel by one plus the factor, and a positive factor
		/// moves each channel toward 255 by that fraction. Red 100 with 0.5 gives 155 * 0.5 + 100 =
		/// 177.5, cast to 177, and with -0.25 it gives 75. Alpha is always set to 255.
		/// </summary>
		public static Color ColorWidthBrightness(Color color, float correctionFactor)
		{
			float red = color.R;
			float green = color.G;
			float blue = color.B;
			
			if (correctionFactor < 0)
			{
				correctionFactor = 1F + correctionFactor;
				red *= correctionFactor;
				green *= correctionFactor;
				blue *= correctionFactor;
			} 
			else
			{
				red = (255F - red) * correctionFactor + red;
				green = (255F - green) * correctionFactor + green;
				blue = (255F - blue) * correctionFactor + blue;
			}
			
			return Color.Argb(255, (int)red, (int)green, (int)blue);	
		}
		
		/// <summary>
		/// Moves the segment midpoint |d| at right angles to the segment. The offset works out to d
		/// * sign(py) * (py, -px) / l, with the sign taken as 1 when py is 0. From (0,0) to (10,0)
		/// with d 5 the result is (5,-5). Both d and l must be nonzero because each is a divisor.
		/// </summary>
		public static PointF GetQuadControlPoint(PointF p1, PointF p2, float d)
		{
			float px = p2.X - p1.X;
			float py = p2.Y - p1.Y;
			float l = (float)Math.Sqrt(Math.Pow(px, 2) + Math.Pow(py, 2));
			PointF mp = new PointF((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
						
			float yDir = (py != 0F) ? py / Math.Abs(py) : 1F;
			float ux = Math.Abs(d) / d;
			float cosa = px / l * yDir;
			float hd = Math.Abs(d) * cosa;
			float vd = (float)Math.Sqrt(Math.Pow(Math.Abs(d), 2) - Math.Pow(hd, 2));
			
			return new PointF(mp.X + vd * ux, mp.Y - hd * ux);
		}
		
		/// <summary>
		/// Cross product of (b - a) and (b - c). Its sign tells which side of line a-c point b lies
		/// on, and zero means b lies on that line.
		/// </summary>
		private static float CheckPoint(PointF a, PointF c, PointF b)
		{
			return (b.X - a.X) * (b.Y - c.Y) - (b.Y - a.Y) * (b.X - c.X);
		}
		
		/// <summary>
		/// When m lies strictly inside the rectangle of half-width t around p1-p2, returns where
		/// m's projection falls along the segment as a fraction of its length; otherwise returns
		/// -1. For (0,0), (10,0), t 2 and m (3,1) it returns 0.3.
		/// </summary>
		public static float PointVicinity(PointF m, PointF p1, PointF p2, float t)
		{
			float px = p2.X - p1.X;
			float py = p2.Y - p1.Y;
			float l = (float)Math.Sqrt(Math.Pow(px, 2) + Math.Pow(py, 2));
			float yDir = (py != 0F) ? py / Math.Abs(py) : 1F;
			float a = px / l * yDir;
			PointF p1tl = default(PointF), p2tl = default(PointF), p2br = default(PointF), p1br = default(PointF);
			float hd = t * a;
			float vd = (float)Math.Sqrt(Math.Pow(t, 2) - Math.Pow(hd, 2));
			
			p1tl.X = p1.X + vd;
			p1tl.Y = p1.Y - hd;
			p2tl.X = p2.X + vd;
			p2tl.Y = p2.Y - hd;
			p2br.X = p2.X - vd;
			p2br.Y = p2.Y + hd;
			p1br.X = p1.X - vd;
			p1br.Y = p1.Y + hd;
			
			// Multiplying by yDir undoes the winding flip caused by the offset side changing for
			// segments with negative py, so an interior point gives four positive values.
			float side1 = CheckPoint(p1tl, p2tl, m) * yDir;
			float side2 = CheckPoint(p2tl, p2br, m) * yDir;
			float side3 = CheckPoint(p2br, p1br, m) * yDir;
			float side4 = CheckPoint(p1br, p1tl, m) * yDir;
			
			if (side1 > 0 && side2 > 0 && side3 > 0 && side4 > 0) {
				// Heron's formula gives the area of triangle p1, m, p2, and s = 2 * area / l is
				// m's distance from the line. That makes sqrt(b² - s²) the distance from p1 to m's
				// foot point. In the example s is 1, so the result is 3 / 10.
				float apx = m.X - p1.X;
				float apy = m.Y - p1.Y;
				float b = (float)Math.Sqrt(Math.Pow(apx, 2) + Math.Pow(apy, 2));
				float bpx = p2.X - m.X;
				float bpy = p2.Y - m.Y;
				float c = (float)Math.Sqrt(Math.Pow(bpx, 2) + Math.Pow(bpy, 2));
				float p = (l + b + c) * 0.5F;
				float s = 2 * (float)Math.Sqrt(p * (p - l) * (p - b) * (p - c)) / l;
				return (float)Math.Sqrt(Math.Pow(b, 2) - Math.Pow(s, 2)) / Math.Abs(l);
			} else {
				return -1F;
			}
		}
		
		/// <summary>
		/// Assumes Top is at most Bottom. A segment lying wholly inside the rectangle crosses no
		/// edge, so the inclusive endpoint tests after the four edge tests catch it.
		/// </summary>
		public static bool RectCollision(PointF a, PointF b, RectangleF rect)
		{
			PointF ltVertex = default(PointF), lbVertex = default(PointF), rVertex = default(PointF), tVertex = default(PointF);
			
			ltVertex.X = rect.Left;
			ltVertex.Y = rect.Top;
			lbVertex.X = rect.Left;
			lbVertex.Y = rect.Bottom;
			rVertex.X = rect.Right;
			rVertex.Y = rect.Bottom;
			tVertex.X = rect.Right;
			tVertex.Y = rect.Top;
			
			if (Transection(ltVertex.X, ltVertex.Y, lbVertex.X, lbVertex.Y, a.X, a.Y, b.X, b.Y)) {
				return true;
			}
			
			if (Transection(lbVertex.X, lbVertex.Y, rVertex.X, rVertex.Y, a.X, a.Y, b.X, b.Y)) {
				return true;
			}
			
			if (Transection(rVertex.X, rVertex.Y, tVertex.X, tVertex.Y, a.X, a.Y, b.X, b.Y)) {
				return true;
			}
			
			if (Transection(tVertex.X, tVertex.Y, ltVertex.X, ltVertex.Y, a.X, a.Y, b.X, b.Y)) {
				return true;
			}
			
			if ((a.X >= lbVertex.X) && (a.X <= tVertex.X) && (a.Y >= tVertex.Y) && (a.Y <= lbVertex.Y)) {
				return true;
			}
			
			if ((b.X >= lbVertex.X) && (b.X <= tVertex.X) && (b.Y >= tVertex.Y) && (b.Y <= lbVertex.Y)) {
				return true;
			}
			
			return false;
		}
			
		private static bool Transection(float ax1, float ay1, float ax2, float ay2, float bx1, float by1, float bx2, float by2)
		{
			double s1 = (bx2 - bx1) * (ay1 - by1) - (by2 - by1) * (ax1 - bx1);
			double s2 = (bx2 - bx1) * (ay2 - by1) - (by2 - by1) * (ax2 - bx1);
			double s3 = (ax2 - ax1) * (by1 - ay1) - (ay2 - ay1) * (bx1 - ax1);
			double s4 = (ax2 - ax1) * (by2 - ay1) - (ay2 - ay1) * (bx2 - ax1);
			
			// Segments on one vertical line make every s zero, so the y values decide the result.
			// It is true on a shared end, or when an end of the first segment lies in the second's
			// y range, ends included.
			if (((s1 + s2 + s3 + s4)  == 0) && (ax1 == ax2) && (ax2 == bx1) && (bx1 == bx2)) {
				if ((ay1 == by1) || (ay1 == by2) || (ay2 == by1) || (ay2 == by2)) {
					return true;
				}
				
				if (((ay1 >= by1) && (ay1 <= by2)) || ((ay1 >= by2) && (ay1 <= by1))) {
					return true;
				}
				
				if (((ay2 >= by1) && (ay2 <= by2)) || ((ay2 >= by2) && (ay2 <= by1))) {
					return true;
				}
				
				return false;
			}
			
			// The same handling applies to a shared horizontal line, using x values.
			if (((s1 + s2 + s3 + s4) == 0) && (ay1 == ay2) && (ay2 == by1) && (by1 == by2)) {
				if ((ax1 == bx1) || (ax1 == bx2) || (ax2 == bx1) || (ax2 == bx2)) {
					return true;
				}							
				if (((ax1 >= bx1) && (ax1 <= bx2)) || ((ax1 >= bx2) && (ax1 <= bx1))) {
					return true;
				}							
				if (((ax2 >= bx1) && (ax2 <= bx2)) || ((ax2 >= bx2) && (ax2 <= bx1))) {
					return true;
				}
							
				return false;
			}
			// Neither segment may have both ends strictly on one side of the other's line. Zero
			// products count touching as a hit.
			return (s1 * s2 <= 0) && (s3 * s4 <= 0);
		}
	}
	
	public class Interval<T> : IEquatable<Interval<T>> where T : IComparable<T>
	{
		
		private readonly T min;
		private readonly T max;	
		
		public Interval(T min, T max)
		{
			this.min = min;
			this.max = max;
		}
		
		public T Min
		{
			get
			{
				return min;
			}
		}
		
		public T Max
		{
			get
			{
				return max;
			}
		}
		
		public bool Contains(T value)
		{
			return ((value.CompareTo(min) >= 0) && (value.CompareTo(max) <= 0));
		}
		
		public bool Contains(Interval<T> value)
		{
			return ((value.Max.CompareTo(value.Min) >= 0) && (this.Contains(value.Min)) && (this.Contains(value.Max)));
		}
		
		
		/// <summary>
		/// The overlap runs from the larger Min to the smaller Max, so touching intervals such as
		/// [1,3] and [3,5] intersect.
		/// </summary>
		public bool IsIntersection(Interval<T> value)
		{
			T intersectMin = (this.min.CompareTo(value.Min) > 0) ? this.min : value.Min;
			T intersectMax = (this.max.CompareTo(value.Max) < 0) ? this.max : value.Max;
			return (intersectMin.CompareTo(intersectMax) <= 0);
		}
		
		public bool IsIntersection(IEnumerable<Interval<T>> values)
		{
			foreach (Interval<T> value in values)
			{
				if (this.IsIntersection(value))
				{
					return true;
				}
			}
			return false;
		}
		
		public Interval<T> Intersect(Interval<T> value)
		{
			T intersectMin = (this.min.CompareTo(value.Min) > 0) ? this.min : value.Min;
			T intersectMax = (this.max.CompareTo(value.Max) < 0) ? this.max : value.Max;
			
			if (intersectMin.CompareTo(intersectMax) > 0)
			{
				return null;
			} 
			
			return new Interval<T>(intersectMin, intersectMax);
		}
		
		public List<Interval<T>> Intersect(IEnumerable<Interval<T>> values)
		{
			List<Interval<T>> result = new List<Interval<T>>();
			
			foreach (Interval<T> value in values)
			{
				if (this.IsIntersection(value))
				{	
					result.Add(this.Intersect(value));
				}
			}
			return result;
		}
		

		public bool IsCombination(Interval<T> value)
        {
            return IsIntersection(value);
        }

        /// <summary>
        /// Combines the intervals if its possible
        /// </summary>
        /// <param name="value"></param>
        /// <returns>Returns null in case if intervals cannot be combined</returns>
		public Interval<T> Combine(Interval<T> value)
		{
			if (!this.IsCombination(value))
			{
				return null;
			}
			
			T combineMin = (this.min.CompareTo(value.Min) < 0) ? this.min : value.Min;
			T combineMax = (this.max.CompareTo(value.Max) > 0) ? this.max : value.Max;

			return new Interval<T>(combineMin, combineMax);
		}
		
		/// <summary>
		/// Combines the intervals into minimal number of intervals
		/// </summary>
		/// <param name="values"></param>
		/// <returns></returns>
		public List<Interval<T>> Combine(List<Interval<T>> values)
		{			
			// Adds this interval to the caller's list and sorts that list in place. Sorted by Min,
			// one pass merges each interval into the last result or starts a new one: [1,3],
			// [2,5], [7,8] plus this [4,6] give [1,6] and [7,8].
			values.Add(this);
			values.Sort(SorterByMin);
			
			List<Interval<T>> result = new List<Interval<T>>();
			
			result.Add(values[0]);
			int index = 0;
			for (int i = 1; i < values.Count; i += 1)
			{
				if (result[index].IsCombination(values[i]))
				{
					result[index] = result[index].Combine(values[i]);
				} 
				else
				{
					result.Add(values[i]);
					index += 1;
				}
			}
			return result;
		}
		
		/// <summary>
		/// Returns what remains of value after removing this interval, or null if nothing remains.
		/// When this lies strictly inside value, the result is two pieces that share this
		/// interval's ends.
		/// </summary>
		public Interval<T>[] Exclude(Interval<T> value)
		{
			if ((this.min.CompareTo(value.Min) < 0) && (this.max.CompareTo(value.Max) > 0))
			{
				return null;
			}
			
			if ((this.min.CompareTo(value.Min) > 0) && (this.max.CompareTo(value.Max) < 0))
			{
				return new [] { new Interval<T>(value.Min, this.min), new Interval<T>(this.max, value.Max)};
			}
			
			// On partial overlap the remainder starts at this.max when this covers value's start,
			// and ends at this.min when this starts inside value. For example, this [0,5] and
			// value [3,8] leave [5,8].
			T excleudeMin = ((this.min.CompareTo(value.Min) <= 0) && ((this.max.CompareTo(value.Min) > 0))) ? this.max : value.Min;
			T excleudeMax = ((this.min.CompareTo(value.Max) < 0) && (this.min.CompareTo(value.Min) > 0)) ? this.min : value.Max;
			
			if (excleudeMin.CompareTo(excleudeMax) >= 0)
			{
				return null;
			}
			
			return new[] { new Interval<T>(excleudeMin, excleudeMax)};
		}
		
		public List<Interval<T>> Exclude(List<Interval<T>> values)
		{
			List<Interval<T>> result = new List<Interval<T>>();
			
			for (int i = 0; i < values.Count; i+=1) 
			{
				if (this.IsIntersection(values[i]))
				{
					Interval<T>[] excludeIntervals = this.Exclude(values[i]);
					if (excludeIntervals != null) 
					{
						result.AddRange(excludeIntervals);
					}
				}
				else
				{
					result.Add(values[i]);
				}
			}
			
			return result;
		}
		
		public static int SorterByMin(Interval<T> a, Interval<T> b)
		{
			return a.Min.CompareTo(b.Min);
		}
		
		public bool Equals(Interval<T> other)
		{
			return ((other.min.CompareTo(this.min) == 0) && (other.max.CompareTo(this.max) == 0));
		}
	}
}
