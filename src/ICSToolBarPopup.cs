/*
 * Declares one callback that passes the CSToolBar whose right action changed.
 */
namespace Evtelio
{
	public interface ICSToolBarPopup
	{
		void RightActionChanged(CSToolBar toolBar);
	}
}
