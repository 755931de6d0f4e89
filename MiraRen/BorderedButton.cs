/*
 * Button that paints itself entirely: a border drawn with Border.DrawBorder, then a centered image
 * and centered text. When disabled it uses a separate border color and draws the image through
 * Misc.DrawAsBlackAndWhite attributes. Repeating while held down comes from HoldDownButton.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;

namespace MiraRen
{
	public class BorderedButton : HoldDownButton
	{
		public Color BorderColor;
		public Color DisabledBorderColor;
		protected int BorderWidth;
		protected int BorderRadius;
		private Color CurrentBorderColor => Enabled ? BorderColor : DisabledBorderColor;
		public BorderedButton(string text, Color borderColor, int borderWidth, int borderRadius, Color borderDisabledColor, Image image = null, bool canHoldDown = false) : base(canHoldDown)
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Text = text;
			BorderColor = borderColor;
			DisabledBorderColor = borderDisabledColor;
			BorderWidth = borderWidth;
			BorderRadius = borderRadius;
			Image = image;
		}
		/// <summary>
		/// This overload never enables holding down, and it also sets the fill color.
		/// </summary>
		public BorderedButton(string text, Color borderColor, Color backColor, int borderWidth, int borderRadius, Color borderDisabledColor, Image image = null) : this(text, borderColor, borderWidth, borderRadius, borderDisabledColor, image, false)
		{
			BackColor = backColor;
		}
		protected override void OnPaint(PaintEventArgs pevent)
		{
			// The parent's BackColor fills the area outside rounded corners so they blend into it,
			// so Parent must be set by paint time; BackColor fills the inside.
			Border.DrawBorder(CurrentBorderColor, Parent.BackColor, BackColor, new PaintEventArgs(pevent.Graphics, ClientRectangle), BorderWidth, BorderRadius);
			Graphics g = pevent.Graphics;
			if (Image != null)
			{
				// Centers the image at its natural size, e.g. a 100x40 client area and a 16x16
				// image place it at (42, 12).
				Rectangle imageRect = new Rectangle( (ClientRectangle.Width - Image.Width) / 2, ( (ClientRectangle.Height - Image.Height) / 2 ), Image.Width, Image.Height );
				if (Enabled) { g.DrawImage(Image, imageRect); }
				else { g.DrawImage(Image, imageRect, 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel, Misc.DrawAsBlackAndWhite(new ImageAttributes())); }
			}
			if (Text.Length > 0)
			{
				using StringFormat sf = new StringFormat
				{
					Alignment = StringAlignment.Center,
					LineAlignment = StringAlignment.Center
				};
				using var textBrush = new SolidBrush(ForeColor);
				// Text is centered in the client area less BorderWidth on each side.
				g.DrawString(Text, Font, textBrush, new RectangleF(BorderWidth, BorderWidth, ClientRectangle.Width - BorderWidth * 2, ClientRectangle.Height - BorderWidth * 2), sf);
			}
		}
	}
}
