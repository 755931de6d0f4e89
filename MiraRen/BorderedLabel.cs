/*
 * Label with a drawn border whose size follows its font. Each constructor funnels into
 * ConstructionAid, which stores the colors and sizes and then forces the size calculation. When
 * painting, it takes its parent's BackColor, draws the border with Border.DrawBorder and centers
 * the text inside.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MiraRen
{
	public class BorderedLabel : Label
	{
		protected Color? InteriorColor;
		protected Color BorderColor;
		protected Color DisabledBorderColor;
		protected int BorderWidth;
		protected int BorderRadius;
		/// <summary>
		/// A null interiorColor means the interior is painted with BackColor.
		/// </summary>
		private void ConstructionAid(string text, Color? interiorColor, Color borderColor, Color disabledBorderColor, int borderWidth, int borderRadius)
		{
			Text = text;
			InteriorColor = interiorColor;
			BorderColor = borderColor;
			DisabledBorderColor = disabledBorderColor;
			BorderWidth = borderWidth;
			BorderRadius = borderRadius;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			// Called after the fields are set so the first size already includes BorderWidth and
			// BorderRadius.
			OnFontChanged(EventArgs.Empty);
		}
		public BorderedLabel(string text, Color borderColor, int borderWidth, int borderRadius) : base()
		{
			ConstructionAid(text, null, borderColor, borderColor, borderWidth, borderRadius);
		}
		public BorderedLabel(string text, Color interiorColor, Color borderColor, int borderWidth, int borderRadius)
		{
			ConstructionAid(text, interiorColor, borderColor, borderColor, borderWidth, borderRadius);
		}
		public BorderedLabel(string text, Color interiorColor, Color borderColor, Color disabledBorderColor, int borderWidth, int borderRadius)
		{
			ConstructionAid(text, interiorColor, borderColor, disabledBorderColor, borderWidth, borderRadius);
		}
		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			// E.g. a preferred width of 50, border 2 and radius 10 give 50 + 2 + (int)(10 * 0.3) =
			// 55.
			Width = PreferredWidth + BorderWidth + (int)(BorderRadius * 0.3);
			Height = PreferredHeight + BorderWidth + (int)(BorderRadius * 0.3);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (Parent != null)
			{
				// Copied on every paint so the area outside rounded corners matches the current
				// parent.
				BackColor = Parent.BackColor;
			}
			// Text inset; border 2 and radius 10 give 2 + (int)2.93 = 4.
			int padding = BorderWidth + (int)(BorderRadius * 0.293);
			Color intColor = BackColor;
			if (InteriorColor != null)
			{
				intColor = (Color)InteriorColor;
			}
			Border.DrawBorder(Enabled ? BorderColor : DisabledBorderColor, BackColor, intColor, new PaintEventArgs(e.Graphics, ClientRectangle), BorderWidth, BorderRadius);
			Graphics g = e.Graphics;
			StringFormat sf = new StringFormat
			{
				Alignment = StringAlignment.Center,
				LineAlignment = StringAlignment.Center
			};
			// Always drawn in black, ignoring ForeColor.
			g.DrawString(Text, Font, Brushes.Black, new Rectangle(padding, padding, Width - 2 * padding, Height - 2 * padding), sf);
		}
	}
}
