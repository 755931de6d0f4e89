/*
 * Shows a modal text prompt built entirely in code and returns the typed text, or null when
 * cancelled. GetInput wraps the starting text in a Wrapper<string>. The constructor lays out the
 * label, text box and buttons from top to bottom, and the OK handler writes the text back into
 * that same wrapper before the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiraRen
{
	public class QueryBox : Form
	{
		readonly Label lblInstructions;
		readonly TextBox txtResponse;
		readonly Button btnOkay;
		readonly Button btnCancel;

		readonly Wrapper<string> ReturnValue;

		const int MARGIN = 15;
		const int PADDING = 10;

		QueryBox(Wrapper<string> resultantValue, string instructions, string caption, Icon icon, bool isPassword)
		{
			if (resultantValue == null)
				throw new ArgumentNullException("resultantValue");
			this.ReturnValue = resultantValue;

			// A null or empty caption gives a borderless form with no title bar.
			if (caption != null && caption.Length > 0)
			{
				this.MaximizeBox = false;
				this.MinimizeBox = false;
				this.FormBorderStyle = FormBorderStyle.FixedDialog;
				this.Text = caption;
			}
			else
				this.FormBorderStyle = FormBorderStyle.None;

			if (icon != null)
				this.Icon = icon;

			this.TopMost = true;
			// Width is set before the child controls are built because their sizes are computed
			// from ClientSize.Width.
			this.Font = new Font(this.Font.FontFamily, 12);
			this.Width = 400;

			this.StartPosition = FormStartPosition.CenterScreen;

			if (instructions != null && instructions.Length > 0)
			{
				// Wraps at the client width less MARGIN on both sides, and grows downward.
				lblInstructions = new Label()
				{
					AutoSize = true,
					Text = instructions,
					Font = this.Font,
					MaximumSize = new Size(ClientSize.Width - MARGIN * 2, 0),
					Left = QueryBox.MARGIN,
					Top = QueryBox.MARGIN
				};
				this.Controls.Add(lblInstructions);
			}

			txtResponse = new TextBox()
			{
				Font = this.Font,
				Width = ClientSize.Width - MARGIN * 2,
				Left = QueryBox.MARGIN,
				UseSystemPasswordChar = isPassword
			};
			if (ReturnValue.Value != null && ReturnValue.Value.Length > 0)
			{
				txtResponse.Text = ReturnValue.Value;
				txtResponse.SelectionStart = txtResponse.Text.Length;
			}

			if (lblInstructions == null)
				txtResponse.Top = QueryBox.MARGIN;
			else
				txtResponse.Top = QueryBox.PADDING + lblInstructions.Top + lblInstructions.PreferredHeight;

			this.Controls.Add(txtResponse);

			btnCancel = new Button()
			{
				DialogResult = DialogResult.Cancel,
				Text = "Cancel",
				Font = this.Font,
				AutoSize = true,
				Top = txtResponse.Bottom + QueryBox.PADDING
			};

			// Cancel is right-aligned MARGIN from the edge and OK sits PADDING to its left;
			// Cancel's DialogResult closes the form without a handler.
			btnCancel.Left = ClientSize.Width - btnCancel.PreferredSize.Width - MARGIN;
			this.Controls.Add(btnCancel);

			btnOkay = new Button()
			{
				Text = "OK",
				Font = this.Font,
				AutoSize = true,
				Top = txtResponse.Bottom + QueryBox.PADDING
			};
			btnOkay.Left = btnCancel.Left - QueryBox.PADDING - btnOkay.PreferredSize.Width;
			btnOkay.Click += this.BtnOkay_Click;

			this.Controls.Add(btnOkay);

			this.AcceptButton = btnOkay;
			this.CancelButton = btnCancel;

			// Height minus ClientSize.Height is the border and title thickness, so adding the
			// button bottom and MARGIN makes the client area end MARGIN below the buttons, e.g. 39
			// + 120 + 15 = 174.
			this.Height = this.Height - ClientSize.Height + btnOkay.Bottom + MARGIN;
		}
		void BtnOkay_Click(object sender, EventArgs e)
		{
			this.ReturnValue.Value = txtResponse.Text;
			// Setting DialogResult on a modal form closes it, so the text must be stored first.
			this.DialogResult = DialogResult.OK;
		}

		public static string GetInput(
			IWin32Window owner = null,
			Icon icon = null,
			string instructions = null,
			string caption = null,
			string text = null,
			bool   isPassword = false)
		{
			var resultant = new Wrapper<string>(text);

			using (var qBox = new QueryBox(resultant, instructions, caption, icon, isPassword))
			{
				if (qBox.ShowDialog(owner) == DialogResult.OK)
					return resultant.Value;
			}

			return null;
		}
	}
}
