using System;
using System.Threading;
using System.Windows.Forms;

namespace DradeNia.Tests
{
	/// <summary>
	/// Runs a form's message loop on a thread of its own, as the programs do.
	/// </summary>
	internal static class Ui
	{
		public static T Show<T>(Func<T> create) where T : Form
		{
			T form = null;
			var shown = new ManualResetEventSlim();
			var thread = new Thread(() =>
			{
				form = create();
				form.Shown += (s, e) => shown.Set();
				Application.Run(form);
			}) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			if (!shown.Wait(20000)) throw new TimeoutException("The form did not show");
			return form;
		}

		public static TResult On<TResult>(Control control, Func<TResult> action) => (TResult)control.Invoke(action);
	}
}
