/*
 * Draws a WinForms button by hand: the background is filled with BackColor and the text is
 * centered, in ForeColor when enabled or silver when disabled. The private constructor wires the
 * click handler, sets the text and color, and turns on user-painted double buffering. The public
 * constructors chain to it, then size the button either from its preferred size for the chosen
 * font or from the given dimensions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiraRen;

public class TextButton : Button {
	Color PreferredForeColor;

	TextButton(string text, Color textColor, EventHandler handler) {
		if (handler != null) { this.Click += handler; }
		PreferredForeColor = textColor;
		this.ForeColor = PreferredForeColor;
		this.Text = text;
		this.SetStyle(ControlStyles.UserPaint
			| ControlStyles.AllPaintingInWmPaint 
			| ControlStyles.OptimizedDoubleBuffer, true);
	}

	protected override void OnPaint(PaintEventArgs pevent) {
		var graphics = pevent.Graphics;

		SizeF proposedSize = graphics.MeasureString(this.Text, this.Font);

		using var backBrush = new SolidBrush(BackColor);
		graphics.FillRectangle(backBrush, 0, 0, Width, Height);

		Brush foreBrush;
		if (Enabled) {
			foreBrush = new SolidBrush(ForeColor);
		} else {
			foreBrush = Brushes.Silver;
		}
		graphics.DrawString(Text, Font, foreBrush, (Width - proposedSize.Width) / 2f, (Height - proposedSize.Height) / 2f);
		// Only the brush made here is disposed; the shared Brushes.Silver must not be.
		if (Enabled) foreBrush.Dispose();

	}

	public TextButton(string text, Color textColor, Font fontToUse, EventHandler handler) : this(text, textColor, handler) {
		Font = fontToUse;
		Width = PreferredSize.Width;
		Height = PreferredSize.Height;
	}

	public TextButton(string text, int width, int height, Color textColor, EventHandler handler) : this(text, textColor, handler) {
		Width = width;
		Height = height;
	}

	public TextButton(string text, int width, int height, EventHandler handler) : this(text, width, height, Color.Black, handler) { }

	protected override void OnEnabledChanged(EventArgs e) {
		base.OnEnabledChanged(e);
	}
}
