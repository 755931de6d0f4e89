using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DradeNia.SetupForm
{
	/// <summary>
	/// The installer's and uninstaller's window: MiraRen's step list with its notes log and Finish
	/// button, after a first page of the caller's own controls. That page sets SetupComplete, the
	/// worker thread then runs the steps and Finalise shows Finish.
	/// </summary>
	public class SetupForm : MiraRen.SetupForm
	{
		public enum StateEnum
		{
			None,
			Success,
			Failure,
		}

		public static Font headerFont = new Font(FontFamily.GenericSansSerif, 12F, FontStyle.Bold);

		public Action<bool> OnFormClosedDelegate;
		public Thread WorkingThread;
		public volatile bool SetupComplete;
		public StateEnum State { get; private set; } = StateEnum.None;
		/// <summary>
		/// Set when the run failed: Finish then just closes the window.
		/// </summary>
		public bool DoClose { get; private set; }
		/// <summary>
		/// The pipe of a program that started this one; null when none did.
		/// </summary>
		public string CalledPipe;
		/// <summary>
		/// The logo, which stays when a page clears its controls.
		/// </summary>
		protected readonly Panel LogoPanel;

		public SetupForm(string text, string logFile, Image setupImage, Icon formIcon) : base(text, logFile, setupImage, formIcon)
		{
			LogoPanel = imgSetup == null
				? new Panel { Size = Size.Empty }
				: new Panel { Bounds = imgSetup.Bounds, BackgroundImage = imgSetup.Image };
		}

		public void SetStepsFailure()
		{
			State = StateEnum.Failure;
			DoClose = true;
		}

		/// <summary>
		/// Ends the run: shows Finish (or Exit) and returns once the window is closed. Call it off
		/// the UI thread.
		/// </summary>
		public void Finalise()
		{
			if (State != StateEnum.Failure)
				State = StateEnum.Success;
			ConcludeAsync().Wait();
		}

		/// <summary>
		/// The run succeeded and the user is done: close the window.
		/// </summary>
		protected void OnInclude()
		{
			Close();
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			OnFormClosedDelegate?.Invoke(State == StateEnum.Success);
		}
	}
}
