/*
 * Button that reports touch pointer presses and left-mouse presses as mouse-down and mouse-up
 * events at its center, handling those messages itself instead of passing them to the base. With
 * CanHoldDown set, a held press repeats the mouse-down from a timer, first after 500 ms and then
 * every 40 ms, until release or until the mouse leaves.
 */
using System;
using System.Windows.Forms;

namespace MiraRen
{
	public class HoldDownButton : Button
	{
		Timer tmrPerformMouseDown = new Timer();
		public bool CanHoldDown;
		private bool ignoreMouseUp;

		public HoldDownButton(bool canHoldDown)
		{
			CanHoldDown = canHoldDown;
		}
		/// <summary>
		/// Attaches the Tick handler that StopTimer detaches, and resets the interval to 500 ms so
		/// each new press waits before repeating.
		/// </summary>
		private void StartTimer()
		{
			tmrPerformMouseDown.Interval = 500;
			tmrPerformMouseDown.Tick += tmrPerformMouseDown_Tick;
			tmrPerformMouseDown.Enabled = true;
		}
		private void StopTimer()
		{
			tmrPerformMouseDown.Enabled = false;
			tmrPerformMouseDown.Tick -= tmrPerformMouseDown_Tick;
		}
		private void tmrPerformMouseDown_Tick(object sender, EventArgs e)
		{
			base.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, Width / 2, Height / 2, 0));
			// Only the first tick changes the interval, switching to the 40 ms repeat rate.
			if (tmrPerformMouseDown.Interval == 500)
			{
				tmrPerformMouseDown.Interval = 40;
			}
		}
		protected override void WndProc(ref Message m)
		{
			if (m.Msg == 0x245) { return; } //WM_POINTERUPDATE
			if (m.Msg == (int)Win32.WindowsMessage.WM_POINTERDOWN)
			{
				// Until WM_POINTERUP, left-button messages are dropped so one touch press is not
				// reported twice.
				ignoreMouseUp = true;
				base.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, Width / 2, Height / 2, 0));
				if (CanHoldDown) { StartTimer(); }
				return;
			}
			if (m.Msg == (int)Win32.WindowsMessage.WM_POINTERUP)
			{
				// A handled pointer message is not turned into mouse messages, so no WM_LBUTTONUP
				// follows to clear the flag.
				ignoreMouseUp = false;
				if (CanHoldDown) { StopTimer(); }
				base.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, Width / 2, Height / 2, 0));
				return;
			}
			if (m.Msg == (int)Win32.WindowsMessage.WM_LBUTTONDOWN || m.Msg == (int)Win32.WindowsMessage.WM_LBUTTONDBLCLK)
			{
				if (ignoreMouseUp) { return; }
				base.OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, Width / 2, Height / 2, 0));
				if (CanHoldDown) { StartTimer(); }
				return;
			}
			if (m.Msg == (int)Win32.WindowsMessage.WM_LBUTTONUP)
			{
				if (ignoreMouseUp) { ignoreMouseUp = false; return; }
				if (CanHoldDown) { StopTimer(); }
				base.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, Width / 2, Height / 2, 0));
				return;
			}
			if (m.Msg == 0x2A3)//WM_MOUSELEAVE
			{
				// This only ends a held press; the message still goes on to the base.
				if (tmrPerformMouseDown.Enabled)
				{
					StopTimer();
					base.OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, Width / 2, Height / 2, 0));
				}
			}
			base.WndProc(ref m);
		}
	}
}
