/*
 * A TreeView that also holds a column collection and a reorder flag as dependency properties, for
 * its style and templates to use. The static constructor makes WPF look up a default style keyed
 * by this type.
 */
using System.Windows;
using System.Windows.Controls;

namespace Valbevel.RalraVia.Controls
{
	public class TreeListView : TreeView
	{
		public static readonly DependencyProperty AllowsColumnReorderProperty = DependencyProperty.Register("AllowsColumnReorder", typeof(bool), typeof(TreeListView), new UIPropertyMetadata(false));
		public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns", typeof(GridViewColumnCollection), typeof(TreeListView), new UIPropertyMetadata(null));

		static TreeListView()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(TreeListView), new FrameworkPropertyMetadata(typeof(TreeListView)));
		}

		public TreeListView()
		{
			// The registered default is null, not a collection, because a metadata default would
			// be one object shared by every instance; each control creates its own here.
			Columns = new GridViewColumnCollection();
		}

		public GridViewColumnCollection Columns
		{
			get
			{
				return (GridViewColumnCollection)GetValue(ColumnsProperty);
			}
			set
			{
				SetValue(ColumnsProperty, value);
			}
		}

		public bool AllowsColumnReorder
		{
			get
			{
				return (bool)GetValue(AllowsColumnReorderProperty);
			}
			set
			{
				SetValue(AllowsColumnReorderProperty, value);
			}
		}
	}
}
