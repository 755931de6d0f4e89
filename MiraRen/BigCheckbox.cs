/*
 * Square flat button that flips Checked on each click and fires CheckedChange only when the value
 * really changes. SideLength sets its size, its border and its Wingdings font, and OnFontChanged
 * puts that font back whenever another is assigned.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MiraRen
{
	public class BigCheckbox : Button
	{
		public event EventHandler CheckedChange;
		private int _SideLength;
		public int SideLength
		{
			get => _SideLength;
			set
			{
				_SideLength = value;
				Width = _SideLength;
				Height = _SideLength;
				// A side of 48 gives a font size of 32 divided by WinMisc.GetDPI() and a 4 px
				// border.
				Font = new Font(new FontFamily("Wingdings"), (_SideLength / 1.5f) / WinMisc.GetDPI());
				FlatAppearance.BorderSize = _SideLength / 12;
			}
		}
		private bool _Checked;
		public bool Checked
		{
			get => _Checked;
			set
			{
				if (_Checked != value)
				{
					_Checked = value;
					if (CheckedChange != null)
					{
						CheckedChange(this, new EventArgs());
					}
				}
				// Set on every assignment so the constructor's initial false still sets the text.
				Text = _Checked ? "ü" : "";
			}
		}
		public BigCheckbox(int size, bool ticked = false)
		{
			TextAlign = ContentAlignment.MiddleCenter;
			FlatStyle = FlatStyle.Flat;
			BackColor = Color.FromArgb(238, 238, 238);
			FlatAppearance.MouseOverBackColor = BackColor;
			SideLength = size;
			AutoSize = false;
			Checked = ticked;
		}
		protected override void OnClick(EventArgs e)
		{
			// Toggled first, so Click handlers see the new state.
			Checked = !Checked;
			base.OnClick(e);
		}
		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			Font = new Font(new FontFamily("Wingdings"), (_SideLength / 1.5f) / WinMisc.GetDPI());
		}
	}
}
