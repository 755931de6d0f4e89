/*
 * Fixed dialog showing a message in a read-only, borderless multiline TextBox so the text can be
 * selected, with an OK button that returns DialogResult.OK. The constructor builds the controls
 * first; assigning Message then sizes the box to the text and the form around it.
 */
using System.Windows.Forms;
using System.Drawing;

namespace MiraRen
{
	public class SelectableMessageBox : Form
	{
		const int BUTTON_SECTION_HEIGHT = 42;
		const int DEFAULT_MAX_WIDTH = 413;
		const int HORIZONTAL_MARGIN = 7;
		const int VERTICAL_MARGIN = 10;
		const int HORIZONTAL_BUTTON_MARGIN = 15;
		const int VERTICAL_BUTTON_MARGIN = 9;
		TextBox txtSelectableMessage;
		Button btnOK;
		string _Message;
		string Message
		{
			get => _Message;
			set
			{
				_Message = value;
				// Frame size plus margins, e.g. a 16 px horizontal frame gives 16 + 14 = 30.
				int widthPadding = Width - ClientRectangle.Width + HORIZONTAL_MARGIN * 2;
				int heightPadding = Height - ClientRectangle.Height + VERTICAL_MARGIN * 2 + BUTTON_SECTION_HEIGHT;
				// The width is capped so the form fits the primary screen, and a height of 0
				// leaves the height unlimited.
				txtSelectableMessage.MaximumSize = new Size(Screen.PrimaryScreen.Bounds.Width - widthPadding, 0);
				txtSelectableMessage.Text = _Message;
				txtSelectableMessage.Size = txtSelectableMessage.PreferredSize;
				Width = txtSelectableMessage.Width + widthPadding;
				Height = txtSelectableMessage.Height + heightPadding;
				// The OK button goes to the bottom-right corner, 9 px above and 15 px left of the
				// client edges.
				btnOK.Top = ClientRectangle.Height - btnOK.Height - VERTICAL_BUTTON_MARGIN;
				btnOK.Left = ClientRectangle.Width - btnOK.Width - HORIZONTAL_BUTTON_MARGIN;
			}
		}
		private void SetDefaults()
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			Text = "Message";
			Width = DEFAULT_MAX_WIDTH;
			txtSelectableMessage = new TextBox
			{
				Top = VERTICAL_MARGIN,
				Left = HORIZONTAL_MARGIN,
				ReadOnly = true,
				Multiline = true,
				BorderStyle = BorderStyle.None
			};
			Controls.Add(txtSelectableMessage);
			btnOK = new Button
			{
				Text = "OK",
				DialogResult = DialogResult.OK
			};
			Controls.Add(btnOK);
		}
		public SelectableMessageBox(string message)
		{
			SetDefaults();
			Message = message;
		}
	}
}
