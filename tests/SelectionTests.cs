/*
 * Checks how ListViewTools.getSelectedIndex and SELRARIAListView report the first selected row.
 * Rows fills a view with four rows whose image index is 10 plus the row, creates the control, and
 * then selects the given rows.
 */
using System.Windows.Forms;
using SELRARIA;
using Xunit;

namespace AlbumMaker.Tests
{
	public class SelectionTests
	{
		private static T Rows<T>(T view, params int[] selected) where T : ListView
		{
			for (int i = 0; i < 4; i++) view.Items.Add(new ListViewItem("row " + i, 10 + i));
			view.CreateControl();
			foreach (int i in selected) view.Items[i].Selected = true;
			return view;
		}

		[Fact]
		public void getSelectedIndex_gives_the_first_selected_row_or_0()
		{
			Assert.Equal(0, ListViewTools.getSelectedIndex(Rows(new ListView())));
			Assert.Equal(1, ListViewTools.getSelectedIndex(Rows(new ListView(), 1, 3)));
		}

		[Fact]
		public void SELRARIAListView_gives_the_first_selected_row()
		{
			SELRARIAListView none = Rows(new SELRARIAListView());
			Assert.Equal(0, none.SelectedIndex);
			// With no row selected, both indexes give 0 and the item is null.
			Assert.Equal(0, none.SelectedImageIndex);
			Assert.Null(none.SelectedItem);

			SELRARIAListView two = Rows(new SELRARIAListView(), 2, 3);
			Assert.Equal(2, two.SelectedIndex);
			// Row 2 was given image index 10 + 2 = 12.
			Assert.Equal(12, two.SelectedImageIndex);
			Assert.Same(two.Items[2], two.SelectedItem);
		}
	}
}
