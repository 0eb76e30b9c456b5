/*
 * Adds accessors to ListView that each take the first entry of its selection collections.
 */
using System.Windows.Forms;

namespace SELRARIA
{
	/// <summary>
	/// Enhanced ListView ( handle multi-selects nicely )
	/// </summary>
	internal class SELRARIAListView : ListView
	{
/// <summary>
/// Returns 0 when nothing is selected, the same value as when the first item is selected;
/// SelectedImageIndex also returns 0 in that case.
/// </summary>
public int SelectedIndex
{
get
{
foreach (int index in SelectedIndices) return index;
return 0;
}
}

public int SelectedImageIndex
{
get
{
foreach (int index in SelectedIndices) return Items[index].ImageIndex; 
return 0;
}
}

		/// <summary>
		/// Null when nothing is selected.
		/// </summary>
		public ListViewItem SelectedItem
		{
			get 
			{
                foreach (ListViewItem item in SelectedItems) return item;
				return null;
			}
		}
	}
}
