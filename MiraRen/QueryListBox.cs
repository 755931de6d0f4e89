/*
 * Shows a modal drop-down of string options and returns the chosen index, or -1 when cancelled.
 * GetInput wraps the default index in a Wrapper<int>. The constructor builds the same
 * top-to-bottom layout as the text prompt but with a ComboBox, and the OK handler stores
 * SelectedIndex in that wrapper before the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace MiraRen
{
	public class QueryListBox : Form
	{
		Label lblInstructions;
		ComboBox lstResponse;
		Button btnOkay;
		Button btnCancel;

		Wrapper<int> ReturnValue;

		const int MARGIN = 15;
		const int PADDING = 10;

		QueryListBox(Wrapper<int> resultantValue, List<string> options, string instructions, string caption, Icon icon)
		{
			if (resultantValue == null)
				throw new ArgumentNullException("resultantValue");
			this.ReturnValue = resultantValue;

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
			this.Font = new Font(this.Font.FontFamily, 12);
			this.Width = 400;

			this.StartPosition = FormStartPosition.CenterScreen;

			// The label wraps at the client width less MARGIN on each side and grows downward to
			// fit the text.
			if (instructions != null && instructions.Length > 0)
			{
				lblInstructions = new Label()
				{
					AutoSize = true,
					Text = instructions,
					Font = this.Font,
					MaximumSize = new Size(ClientSize.Width - MARGIN * 2, 0),
					Left = QueryListBox.MARGIN,
					Top = QueryListBox.MARGIN
				};
				this.Controls.Add(lblInstructions);
			}

			// DropDownList lets the user pick only from the list and never type free text.
			lstResponse = new ComboBox()
			{
				DropDownStyle = ComboBoxStyle.DropDownList,
				Font = this.Font,
				Width = ClientSize.Width - MARGIN * 2,
				Left = QueryListBox.MARGIN
			};
			// options must not be null; items keep their list order, so the returned index matches
			// the caller's list.
			for (int i = 0; i < options.Count; i++)
				lstResponse.Items.Add(options[i]);

			// A negative default leaves nothing selected; a default at or beyond options.Count
			// makes the SelectedIndex setter throw ArgumentOutOfRangeException.
			if (ReturnValue.Value >= 0)
				lstResponse.SelectedIndex = ReturnValue.Value;

			if (lblInstructions == null)
				lstResponse.Top = QueryListBox.MARGIN;
			else
				lstResponse.Top = QueryListBox.PADDING + lblInstructions.Top + lblInstructions.PreferredHeight;

			this.Controls.Add(lstResponse);

			btnCancel = new Button()
			{
				DialogResult = DialogResult.Cancel,
				Text = "Cancel",
				Font = this.Font,
				AutoSize = true,
				Top = lstResponse.Bottom + QueryListBox.PADDING
			};

			btnCancel.Left = ClientSize.Width - btnCancel.PreferredSize.Width - MARGIN;
			this.Controls.Add(btnCancel);

			btnOkay = new Button()
			{
				Text = "OK",
				Font = this.Font,
				AutoSize = true,
				Top = lstResponse.Bottom + QueryListBox.PADDING
			};
			btnOkay.Left = btnCancel.Left - QueryListBox.PADDING - btnOkay.PreferredSize.Width;
			btnOkay.Click += this.BtnOkay_Click;

			this.Controls.Add(btnOkay);

			this.AcceptButton = btnOkay;
			this.CancelButton = btnCancel;

			// Sizes the form so the client area ends MARGIN below the buttons, because height
			// minus client height is the border and title thickness.
			this.Height = this.Height - ClientSize.Height + btnOkay.Bottom + MARGIN;
		}
		void BtnOkay_Click(object sender, EventArgs e)
		{
			// With nothing selected, SelectedIndex is -1, so pressing OK then also returns -1, the
			// same as Cancel.
			this.ReturnValue.Value = lstResponse.SelectedIndex;
			this.DialogResult = DialogResult.OK;
		}

		public static int GetInput(
			IWin32Window owner,
			List<string> options,
			Icon icon = null,
			string instructions = null,
			string caption = null,
			int defaultIndex = -1)
		{
			var resultant = new Wrapper<int>(defaultIndex);

			using (var qBox = new QueryListBox(resultant, options, instructions, caption, icon))
			{
				if (qBox.ShowDialog(owner) == DialogResult.OK)
					return resultant.Value;
			}

			return -1;
		}
	}
}
