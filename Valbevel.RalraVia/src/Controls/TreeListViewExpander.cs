/*
 * A ToggleButton subtype with no added behaviour, giving styles a distinct type to target.
 */
using System.Windows.Controls.Primitives;

namespace Valbevel.RalraVia.Controls
{
	public class TreeListViewExpander : ToggleButton
	{
		public TreeListViewExpander()
		{
		}
	}
}
