/*
 * Plain mutable value type holding red, green and blue channels as ints.
 */
namespace Evtelio
{
	public struct CSRGB
	{
		public int R;
		public int G;
		public int B;

		public CSRGB (int R, int G, int B)
		{
			this.R = R;
			this.G = G;
			this.B = B;
		}
	}
}
