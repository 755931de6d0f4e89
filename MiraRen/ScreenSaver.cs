/*
 * Covers the primary screen with a borderless, nearly transparent topmost form while setting
 * Misc.Brightness to a chosen level, then restores the earlier brightness and closes on the first
 * key or mouse press.
 */
using System.Windows.Forms;
using System.Drawing;

namespace MiraRen
{
	public class ScreenSaver : Form
	{
		private byte InitialBrightness;
		private ScreenSaver(byte desiredBrightness)
		{
			this.TopMost = true;
			this.FormBorderStyle = FormBorderStyle.None;
			this.StartPosition = FormStartPosition.Manual;
			this.Location = Point.Empty;

			this.Size = Screen.PrimaryScreen.Bounds.Size;
			// At 0.01 opacity the form is almost invisible yet still receives the input that ends
			// it.
			this.Opacity = 0.01;

			this.InitialBrightness = Misc.Brightness;
			Misc.Brightness = desiredBrightness;

			this.KeyDown += (object s, KeyEventArgs e) => this.UserReturns();
			this.MouseDown += (object s, MouseEventArgs e) => this.UserReturns();
		}
		void UserReturns()
		{
			Misc.Brightness = this.InitialBrightness;
			this.Close();
		}
		public static void StartScreenSaver(byte brightness)
		{
			new ScreenSaver(brightness).Show();
		}
	}
}
