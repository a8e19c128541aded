using System;

namespace Evtelio
{
	/// <summary>
	/// A backstitch segment from (x1, y1) to (x2, y2) in half-cell units: even values are grid
	/// corners, odd values cell centres.
	/// </summary>
	public class CSBackstitch
	{
		public ushort x1;
		public ushort y1;
		public ushort x2;
		public ushort y2;
		public CSColor color;

		/// <summary>
		/// Length in cells; a line's progress is its done fraction times this.
		/// </summary>
		public float CellCount
		{
			get
			{
				float dx = x2 - x1;
				float dy = y2 - y1;
				return (float)Math.Sqrt(dx * dx + dy * dy) / 2f;
			}
		}
	}
}
