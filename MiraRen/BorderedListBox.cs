/*
 * A bordered label that shows the selected string of Items and, when clicked, opens a borderless
 * popup listing every item beneath a header row that repeats the selection. The popup is one
 * control height tall per item plus one, is placed over the control's screen position, and uses
 * the parent's colours, border settings and font. A click in the popup turns its Y position into
 * an index and writes SelectedIndex, which raises SelectedIndexChanged and updates Text. When the
 * popup loses activation it resets IsOpen and closes. ClearShield, an almost invisible full-screen
 * form that swallows input messages for a timed period, is declared here as well.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MiraRen
{
	public class BorderedListBox : BorderedLabel
	{
		public List<string> Items;
		protected Color SelectedItemColor;
		private bool _IsOpen;
		private int _SelectedIndex;
		public bool IsOpen
		{
			get => _IsOpen;
			set
			{
				_IsOpen = value;
				Refresh();
				// Each assignment of true creates and shows a new popup owned by the containing
				// form; false only repaints.
				if (_IsOpen)
					new BorderedListItems(this).Show(FindForm());
			}
		}
		public int SelectedIndex
		{
			get => _SelectedIndex;
			set
			{
				// Out-of-range values are ignored silently, so with an empty Items list no index
				// can be set.
				if (value < 0 || value >= Items.Count)
					return;
				_SelectedIndex = value;
				// Handlers run before Text is updated, so they still see the previous text; the
				// event fires even when the index is unchanged.
				SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
				Text = Items[_SelectedIndex];
				Refresh();
			}
		}

		public event EventHandler SelectedIndexChanged;

		public BorderedListBox(Color selectedItemColor, Color borderColor, int borderWidth, int borderRadius) : base("", borderColor, borderWidth, borderRadius)
		{
			Items = new List<string>();
			IsOpen = false;
			SelectedItemColor = selectedItemColor;
			BorderColor = borderColor;
			BorderWidth = borderWidth;
			BorderRadius = borderRadius;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			OnFontChanged(EventArgs.Empty);
		}

		/// <summary>
		/// Replaces Items with the enum's names in the order Enum.GetNames returns them.
		/// SelectedIndex is left as it was, unless it is past the new items: then it is the first.
		/// </summary>
		public void GrabEnum(Type grabMe)
		{
			Items.Clear();
			foreach (string name in Enum.GetNames(grabMe))
				Items.Add(name);
			// If the enum has no names, the setter rejects 0 and the old index is kept.
			if (_SelectedIndex >= Items.Count)
				SelectedIndex = 0;
		}

		protected override void OnClick(EventArgs e)
		{
			IsOpen = true;
		}

		private class BorderedListItems : Form
		{
			BorderedListBox ParentListBox;
			readonly Color SelectedItemColour;
			public BorderedListItems(BorderedListBox parentListBox)
			{
				ParentListBox = parentListBox ?? throw new ArgumentNullException(nameof(parentListBox));
				SelectedItemColour = ParentListBox.SelectedItemColor;
				FormBorderStyle = FormBorderStyle.None;
				ShowInTaskbar = false;
				Width = ParentListBox.Width;
				// One header row plus one row per item: with a control height of 30 and 4 items,
				// the popup is 150 tall.
				Height = ParentListBox.Height * (ParentListBox.Items.Count + 1);
				StartPosition = FormStartPosition.Manual;
				// This requires the control to have a parent; it converts the control's position
				// in that parent to screen coordinates so the popup starts exactly over it.
				Location = ParentListBox.Parent.PointToScreen(ParentListBox.Location);
				this.BackColor = ParentListBox.BackColor;
				this.ForeColor = ParentListBox.ForeColor;
				this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			}

			protected override CreateParams CreateParams
			{
				get
				{
					CreateParams cp = base.CreateParams;
					cp.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW
					return cp;
				}
			}

			protected override void OnMouseClick(MouseEventArgs e)
			{
				// Row 0 is the header, so Y 75 with height 30 gives 75 / 30 - 1 = 1, the second
				// item; a click on the header gives -1, which only closes the popup.
				int newIndex = e.Y / ParentListBox.Height - 1;
				if (newIndex >= 0)
					ParentListBox.SelectedIndex = newIndex;
				Close();
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				int selected = ParentListBox.SelectedIndex;
				int height = ParentListBox.Height;
				int borderWidth = ParentListBox.BorderWidth;
				int borderRadius = ParentListBox.BorderRadius;
				Graphics g = e.Graphics;
				using Brush backBrush = new SolidBrush(BackColor), selectedItemBrush = new SolidBrush(SelectedItemColour), borderBrush = new SolidBrush(ParentListBox.BorderColor), textBrush = new SolidBrush(ForeColor);
				using Brush whiteInnerBrush = new SolidBrush(Color.FromArgb(200, 255, 255));
				// The sum of radius and border width is used as the height of patches that square
				// off rounded corners.
				int doubleInsetBorderWidth = (borderRadius + borderWidth);
				Border.DrawBorder(ParentListBox.BorderColor, BackColor, new PaintEventArgs(e.Graphics, ClientRectangle), borderWidth, borderRadius);

				// The header is filled as a rounded shape, then a rectangle is laid over its lower
				// part so that only the top corners stay round; with width 2, radius 6 and height
				// 30 the shape spans y 2 to 29 and the patch covers y 21 to 29.
				g.FillPath(whiteInnerBrush, Misc.CreateRoundedRectangle(ClientRectangle.X + borderWidth, ClientRectangle.Y + borderWidth, ClientRectangle.Width - 2 * borderWidth, height - borderWidth * 3 / 2, borderRadius));
				g.FillRectangle(whiteInnerBrush, ClientRectangle.Left + borderWidth, height - borderWidth / 2 - doubleInsetBorderWidth, ClientRectangle.Width - 2 * borderWidth, doubleInsetBorderWidth);

				// A border-coloured divider under the header, starting at height minus half the
				// border width, which is y 29 in that example.
				g.FillRectangle(borderBrush, ClientRectangle.Left, ClientRectangle.Top + height - borderWidth / 2, ClientRectangle.Width, borderWidth);
				// Middle items get a plain rectangle one row below their index, since row 0 is the
				// header. With a single item, index 0 takes the next branch and not the last-item
				// one.
				if (selected > 0 && selected < ParentListBox.Items.Count - 1)
				{
					g.FillRectangle(selectedItemBrush, ClientRectangle.X + borderWidth, ClientRectangle.Y + (selected + 1) * height, ClientRectangle.Width - borderWidth * 2, height);
				}
				else if (selected == 0)
				{
					// The first item's highlight starts half a border width lower to sit under the
					// divider.
					g.FillRectangle(selectedItemBrush, ClientRectangle.X + borderWidth, ClientRectangle.Y + borderWidth / 2 + height, ClientRectangle.Width - borderWidth * 2, height - borderWidth / 2);
				}
				else if (selected == ParentListBox.Items.Count - 1)
				{
					// The last item's highlight is rounded to fit the popup's bottom corners, and
					// the rectangle that follows covers its top corners so only the bottom ones
					// stay round.
					g.FillPath(selectedItemBrush, Misc.CreateRoundedRectangle(ClientRectangle.X + borderWidth, ClientRectangle.Y + (selected + 1) * height + borderWidth,
						ClientRectangle.Width - borderWidth * 2, height - borderWidth * 2, ParentListBox.BorderRadius));
					g.FillRectangle(selectedItemBrush, ClientRectangle.X + borderWidth, ClientRectangle.Y + (selected + 1) * height, ClientRectangle.Width - borderWidth * 2, doubleInsetBorderWidth);
				}

				StringFormat drawFormat = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
				RectangleF innerDrawRectangle = new RectangleF() { X = ClientRectangle.X + borderWidth, Width = ClientRectangle.Width - borderWidth * 2, Height = height - borderWidth * 2, Y = ClientRectangle.Y + borderWidth };

				// The header repeats the selected item; this indexing needs a non-empty Items
				// list.
				g.DrawString(ParentListBox.Items[ParentListBox.SelectedIndex], ParentListBox.Font, textBrush, innerDrawRectangle, drawFormat);
				for (int i = 0; i < ParentListBox.Items.Count; i++)
				{
					// Item i is drawn in row i + 1, inset by the border width like the header
					// text.
					innerDrawRectangle.Y = ClientRectangle.Y + (i + 1) * height + borderWidth;
					g.DrawString(ParentListBox.Items[i], ParentListBox.Font, textBrush, innerDrawRectangle, drawFormat);
				}
			}

			protected override void OnDeactivate(EventArgs e)
			{
				// Setting IsOpen to false repaints the list box before the popup closes.
				ParentListBox.IsOpen = false;
				Close();
			}
		}
	}



	public class ClearShield : Form
	{
		System.Windows.Forms.Timer tmrDuration;
		bool IsTimerOn;

		/// <summary>
		/// Covers the primary screen from its top-left corner at one percent opacity, so it is
		/// barely visible but still takes the mouse and touch input meant for windows below it.
		/// </summary>
		private ClearShield(int duration, bool isTimerOn)
		{
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.Manual;
			Location = Point.Empty;
			Size = Screen.PrimaryScreen.Bounds.Size;
			Opacity = 0.01;
			IsTimerOn = isTimerOn;

			tmrDuration = new System.Windows.Forms.Timer();
			tmrDuration.Interval = duration;
			tmrDuration.Tick += tmrDuration_Tick;
		}

		private void tmrDuration_Tick(object sender, EventArgs e)
		{
			// The timer fires only once: it is disposed before the form closes.
			tmrDuration.Dispose();
			Close();
		}

		/// <summary>
		/// Starts the countdown for a shield that was created with isTimerOn false; until then it
		/// stays open.
		/// </summary>
		public void TurnTimerOn()
		{
			tmrDuration.Enabled = true;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			if (IsTimerOn)
				tmrDuration.Enabled = true;
		}

		protected override void WndProc(ref Message m)
		{
			// Only messages listed in Win32.WindowsMessage are checked; their lowercased names are
			// matched against the substrings below, and any match is dropped before the base
			// handling runs.
			if (Enum.IsDefined(typeof(Win32.WindowsMessage), unchecked((uint)m.Msg)))
			{
				string m_string = ((Win32.WindowsMessage)unchecked((uint)m.Msg)).ToString().ToLower();

				if (m_string.Contains("touch") || m_string.Contains("button") || m_string.Contains("up") || m_string.Contains("down") || m_string.Contains("press"))
					return;
			}

			base.WndProc(ref m);
		}

		public static ClearShield Show(IWin32Window parent, int duration, bool isTimerOn = true)
		{
			// The duration is the timer interval in milliseconds and must be at least 1, or
			// setting Interval throws.
			var tmp = new ClearShield(duration, isTimerOn);
			tmp.Show(parent);
			return tmp;
		}
	}
}
