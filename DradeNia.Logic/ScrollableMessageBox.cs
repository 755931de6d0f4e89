/*
 * Shows a long message in a fixed-size, centred dialog: a header label above a read-only text box
 * that scrolls both ways, and an OK button that closes it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DradeNia.Setup
{
	/// <summary>
	/// A message with a header and its text in a scrollable box, for long error reports.
	/// </summary>
	public class ScrollableMessageBox : Form
	{
		public ScrollableMessageBox(string text, string header, string caption)
		{
			Text = caption;
			ClientSize = new Size(560, 340);
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = false;
			MaximizeBox = false;
			var lblHeader = new Label { Text = header, Location = new Point(10, 10), Size = new Size(540, 36) };
			// With WordWrap off and both scroll bars, long lines such as stack traces stay whole
			// and scroll sideways, and ReadOnly still lets the text be selected and copied.
			var txtText = new TextBox
			{
				Text = text,
				Multiline = true,
				ReadOnly = true,
				ScrollBars = ScrollBars.Both,
				WordWrap = false,
				Location = new Point(10, 50),
				Size = new Size(540, 245),
			};
			var btnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(475, 305) };
			Controls.AddRange(new Control[] { lblHeader, txtText, btnOK });
			AcceptButton = btnOK;
		}
	}
}
