/*
 * Lets a holder hear when a CSBarItem is added or requests an update.
 */
namespace Evtelio
{
	public interface ICSBarItemHolder
	{
		void ItemRequestsUpdate(CSBarItem item);
		void ItemAdded(CSBarItem item);
	}
}
