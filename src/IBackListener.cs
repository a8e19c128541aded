/*
 * Declares a single OnBack callback that returns a bool to its caller.
 */
namespace Evtelio
{
	public interface IBackListener
	{
		bool OnBack();
	}
}
