/*
 * Returns the list view's first selected index, or 0 when nothing is selected.
 */
using System.Windows.Forms;

namespace SELRARIA
{
	public class ListViewTools
	{
		public static int getSelectedIndex(ListView lvw)
		{
            foreach (int index in lvw.SelectedIndices) return index;
			return 0;
		}
	}
	
	
}
