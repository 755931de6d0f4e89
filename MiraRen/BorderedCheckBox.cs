/*
 * A push button that behaves as a two-state check box, with its own painting of a rounded border,
 * a fill colour for each state, an optional image for each state and centred text. Every
 * assignment to Checked goes through OnCheckedChanged, which stores the value, repaints and then
 * raises CheckedChanged. SetCheckedValueSilently is the only path that changes the state without
 * raising the event. A click toggles the state before the base Click handling runs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace MiraRen
{
	public class BorderedCheckBox : Button
	{
		private bool _Checked = false;
		protected Color BorderColor, DisabledBorderColor;
		public Color CheckedColor, UncheckedColor;
		public Image UncheckedImage;
		protected int BorderWidth, BorderRadius;

		public event EventHandler<CheckedChangedEventArgs> CheckedChanged;

		/// <summary>
		/// Stores the state and repaints without raising CheckedChanged, for callers that set the
		/// value from code and do not want their own handlers to run.
		/// </summary>
		public void SetCheckedValueSilently(bool toBeChecked)
		{
			_Checked = toBeChecked;
			Refresh();
		}

		/// <summary>
		/// The event fires on every assignment, even when the new value equals the old one; the
		/// event args carry the previous value first.
		/// </summary>
		public bool Checked { get => _Checked; set => OnCheckedChanged(new CheckedChangedEventArgs(_Checked, value)); }

		private Color CurrentCheckedStateColor { get => !Checked ? UncheckedColor : CheckedColor; }

		private Color CurrentBorderColor { get => !Enabled ? DisabledBorderColor : BorderColor; }

		private Image GetCurrentImage()
		{
			// When checked, or when unchecked with no UncheckedImage, Image is used, and it may be
			// null, in which case no image is drawn.
			return !Checked && UncheckedImage != null ? UncheckedImage : Image;
		}

		public BorderedCheckBox(string text, int borderWidth, int borderRadius,
			Color borderColor, Color backColor, Color checkedColor, Color uncheckedColor, Color disabledBorderColor, Image image = null,
			Image uncheckedImage = null)
		{
			// UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, and double
			// buffering avoids flicker on each Refresh.
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Text = text;
			this.BorderWidth = borderWidth;
			this.BorderRadius = borderRadius;
			this.BorderColor = borderColor;
			BackColor = backColor;
			CheckedColor = checkedColor;
			UncheckedColor = uncheckedColor;
			DisabledBorderColor = disabledBorderColor;
			Image = image;
			UncheckedImage = uncheckedImage;
		}

		/// <summary>
		/// Same as the other constructor, except BackColor is not set and keeps the Button default.
		/// </summary>
		public BorderedCheckBox(string text, int borderWidth, int borderRadius,
			Color borderColor, Color checkedColor, Color uncheckedColor, Color disabledBorderColor, Image image = null,
			Image uncheckedImage = null)
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Text = text;
			this.BorderWidth = borderWidth;
			this.BorderRadius = borderRadius;
			this.BorderColor = borderColor;
			CheckedColor = checkedColor;
			UncheckedColor = uncheckedColor;
			DisabledBorderColor = disabledBorderColor;
			Image = image;
			UncheckedImage = uncheckedImage;
		}

		protected override void OnPaint(PaintEventArgs pevent)
		{
			// The border and fill come first so that the image and the text are drawn on top of
			// them.
			Border.DrawBorder(CurrentBorderColor, BackColor, CurrentCheckedStateColor, new PaintEventArgs(pevent.Graphics, ClientRectangle), BorderWidth, BorderRadius);

			Graphics g = pevent.Graphics;
			Image toDraw = GetCurrentImage();
			if (toDraw != null)
			{
				// Centres the image in the client area. A 100x40 area with a 32x32 image gives
				// (34, 4).
				Rectangle drawRectangle = new Rectangle((ClientRectangle.Width - toDraw.Width) / 2,
					(ClientRectangle.Height - toDraw.Height) / 2, toDraw.Width, toDraw.Height);
				// When disabled, the image is drawn through the attributes returned by
				// Misc.DrawAsBlackAndWhite instead of in its own colours.
				if (Enabled)
					g.DrawImage(toDraw, drawRectangle);
				else
					g.DrawImage(toDraw, drawRectangle, 0, 0, toDraw.Width, toDraw.Height, GraphicsUnit.Pixel, Misc.DrawAsBlackAndWhite(new ImageAttributes()));
			}

			if (Text.Length > 0)
			{
				using StringFormat drawFormat = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
				using var textBrush = new SolidBrush(ForeColor);
				// The text is centred in the client area less the border on each side, so a 100x40
				// control with BorderWidth 2 uses the rectangle (2, 2, 96, 36).
				g.DrawString(Text, Font, textBrush, new RectangleF(BorderWidth, BorderWidth, ClientRectangle.Width - BorderWidth * 2, ClientRectangle.Height - BorderWidth * 2), drawFormat);
			}
		}

		protected override void OnClick(EventArgs e)
		{
			// Toggling before base.OnClick means Click handlers already see the new state.
			Checked = !Checked;
			base.OnClick(e);
		}

		protected virtual void OnCheckedChanged(CheckedChangedEventArgs e)
		{
			SetCheckedValueSilently(e.NewValue);
			CheckedChanged?.Invoke(this, e);
		}

		public class CheckedChangedEventArgs : EventArgs
		{
			public readonly bool OldValue;
			public readonly bool NewValue;

			public CheckedChangedEventArgs(bool oldValue, bool newValue)
			{
				OldValue = oldValue;
				NewValue = newValue;
			}
		}
	}
}
