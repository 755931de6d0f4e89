/*
 * The constructor builds the splash form and runs its message loop on a background STA thread. It
 * waits up to five seconds for the form to be shown, so Create usually returns with the splash on
 * screen. Dispose posts Close to that thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MiraRen
{
	/// <summary>
	/// A small "please wait" window, shown on a thread of its own from Create until Dispose.
	/// </summary>
	public sealed class MiniSplashManager : IDisposable
	{
		private readonly Form Splash;

		private MiniSplashManager(IWin32Window owner, string text, bool showInTaskbar, Image image, bool topMost, bool centreScreen)
		{
			Splash = new Form
			{
				FormBorderStyle = FormBorderStyle.FixedToolWindow,
				ControlBox = false,
				ShowInTaskbar = showInTaskbar,
				TopMost = topMost,
				StartPosition = centreScreen || owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
				ClientSize = new Size(260, 80),
				BackColor = Color.White,
			};
			if (image != null)
				Splash.Controls.Add(new PictureBox { Image = image, Dock = DockStyle.Left, Width = image.Width });
			Splash.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });

			var shown = new ManualResetEventSlim();
			Splash.Shown += (s, e) => shown.Set();
			// Because the thread is a background thread, it does not keep the process alive.
			var thread = new Thread(() => Application.Run(Splash)) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// After 5000 ms the constructor returns even if Shown has not fired.
			shown.Wait(5000);
		}

		public static IDisposable Create(IWin32Window owner, string text, bool showInTaskbar, Image image, bool topMost, bool centreScreen)
		{
			return new MiniSplashManager(owner, text, showInTaskbar, image, topMost, centreScreen);
		}

		public void Dispose()
		{
			// BeginInvoke needs the handle. It runs Close on the splash's own thread.
			if (Splash.IsHandleCreated)
				Splash.BeginInvoke(new Action(Splash.Close));
		}
	}
}
