/*
 * Paints solid frames, square or rounded, and wraps existing controls in them. The static
 * DrawBorder overloads fill whatever area ClipRectangle gives, so callers pass the full bounds.
 * BorderControl places a Border panel, padded around the control, in that control's parent and
 * keeps it in step with the control's moves and resizes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MiraRen
{
	public class Border : Panel
	{
		int BorderWidth;
		int BorderRadius;
		Color BorderColor;
		public Border(int width, int height, int borderWidth, Color borderColor, int borderRadius = 0)
		{
			Width = width;
			Height = height;
			BorderWidth = borderWidth;
			BorderColor = borderColor;
			BorderRadius = borderRadius;
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			// A fresh PaintEventArgs is used because DrawBorder treats ClipRectangle as the whole
			// area, while the incoming clip may cover only the invalidated part.
			DrawBorder(BorderColor, BackColor, new PaintEventArgs(e.Graphics, ClientRectangle), BorderWidth, BorderRadius);
		}
		public static void DrawBorder(Color borderColor, Color backgroundColor, PaintEventArgs e, int borderWidth, int borderRadius = 0)
		{
			DrawBorder(borderColor, backgroundColor, backgroundColor, e, borderWidth, borderRadius);
		}
		public static void DrawBorder(Color borderColor, Color backgroundColor, Color interiorColor, PaintEventArgs e, int borderWidth, int borderRadius = 0)
		{
			using Brush backBrush = new SolidBrush(backgroundColor);
			using Brush interiorBrush = new SolidBrush(interiorColor);
			using Brush borderBrush = new SolidBrush(borderColor);
			Graphics g = e.Graphics;
			// Rounded case: the background is filled first so the corners outside the curve take
			// backgroundColor, then the border shape is drawn, then the interior inset by
			// borderWidth on each side.
			if (borderRadius > 0)
			{
				g.FillRectangle(backBrush, e.ClipRectangle);
				using (var outerPath = Misc.CreateRoundedRectangle(e.ClipRectangle.Left, e.ClipRectangle.Top, e.ClipRectangle.Width, e.ClipRectangle.Height, borderRadius + borderWidth))
					g.FillPath(borderBrush, outerPath);
				using (var innerPath = Misc.CreateRoundedRectangle(e.ClipRectangle.Left + borderWidth, e.ClipRectangle.Top + borderWidth, e.ClipRectangle.Width - (borderWidth * 2), e.ClipRectangle.Height - (borderWidth * 2), borderRadius))
					g.FillPath(interiorBrush, innerPath);
			}
			else
			{
				// Square case: backgroundColor is unused, and the interior overwrites everything
				// but a borderWidth frame.
				g.FillRectangle(borderBrush, e.ClipRectangle);
				g.FillRectangle(interiorBrush, e.ClipRectangle.Left + borderWidth, e.ClipRectangle.Top + borderWidth, e.ClipRectangle.Width - (borderWidth * 2), e.ClipRectangle.Height - (borderWidth * 2));
			}
		}
		public static void BorderControl(Control borderMe, Color borderColor, int borderWidth, int borderRadius = 0)
		{
			// The radius share is rounded to the nearest integer, e.g. width 2 and radius 10 give
			// 2 + (int)(2.93 + 0.5) = 5 px of padding on each side.
			int borderPadding = borderWidth + (int)((borderRadius * 0.293) + 0.5);
			Border returnValue = new Border(borderMe.Width + borderPadding * 2, borderMe.Height + borderPadding * 2, borderWidth, borderColor, borderRadius);
			returnValue.Left = borderMe.Left - borderPadding;
			returnValue.Top = borderMe.Top - borderPadding;
			Action resize = () =>
			{
				returnValue.Width = borderMe.Width + borderPadding * 2;
				returnValue.Height = borderMe.Height + borderPadding * 2;
				returnValue.Left = borderMe.Left - borderPadding;
				returnValue.Top = borderMe.Top - borderPadding;
				returnValue.Refresh();
			};
			borderMe.Move += (s, e) => { resize(); };
			borderMe.Resize += (s, e) => { resize(); };
			if (borderMe is TextBoxBase)
			{
				(borderMe as TextBoxBase).BorderStyle = BorderStyle.None;
			}
			// The control must already have a parent; BringToFront keeps it drawn above the Border
			// just added there.
			borderMe.Parent.Controls.Add(returnValue);
			borderMe.BringToFront();
		}
	}
}
