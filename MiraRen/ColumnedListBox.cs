/*
 * A ListBox subclass whose empty constructor adds no behaviour.
 */
using System.Windows.Forms;

namespace MiraRen
{
	public class ColumnedListBox : ListBox
	{
		public ColumnedListBox()
		{
		}
	}
}
