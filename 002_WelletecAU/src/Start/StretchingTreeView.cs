/*
 * Makes tree items fill the full width. Each generated container is a StretchingTreeViewItem, and
 * once loaded it drops the third column of its template's root grid and makes the second column
 * star-sized.
 */
using System.Windows;
using System.Windows.Controls;

namespace Welletec.AU.Start
{
	public class StretchingTreeViewItem : TreeViewItem
	{
		public StretchingTreeViewItem()
		{
			Loaded += StretchingTreeViewItem_Loaded;
		}

		private void StretchingTreeViewItem_Loaded(object sender, RoutedEventArgs e)
		{
			if (VisualChildrenCount > 0)
			{
				// Only a root Grid with exactly three columns is changed, and any other template
				// is left as it is.
				if( GetVisualChild(0) is Grid grid && grid.ColumnDefinitions.Count == 3)
				{
					grid.ColumnDefinitions.RemoveAt(2);
					grid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
				}
			}
		}

		protected override DependencyObject GetContainerForItemOverride() =>
			new StretchingTreeViewItem();

		protected override bool IsItemItsOwnContainerOverride(object item) =>
			item is StretchingTreeViewItem;
	}

	public class StretchingTreeView : TreeView
	{
		protected override DependencyObject GetContainerForItemOverride() =>
			new StretchingTreeViewItem();

		protected override bool IsItemItsOwnContainerOverride(object item) =>
			item is StretchingTreeViewItem;
	}
}
