/*
 * Keeps an invisible, off-screen form alive whose timer watches the Best Practice program and
 * drives the Sidebar. Each tick compares Best Practice's open state with the state saved on the
 * previous tick. When it newly opens, the tick tries a login if none exists and a password is
 * known, and polls every 2 seconds; when it closes, polling returns to every 5 seconds. The tick
 * then reads the open patient, shows or hides the sidebar, and passes it any changed patient. It
 * stores the open state and the patient for the next comparison.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DradeNia.Logic;
using MiraRen;

using BraraTix.BestPracticeInterface;
using GDTInterface;

namespace DradeNia
{
	public class Background : Form
	{
		private Timer PollingTimer;
		private Sidebar frmSidebar;
		/// <summary>
		/// Open state from the previous tick; comparing it with the fresh reading detects the
		/// moments Best Practice opens or closes.
		/// </summary>
		internal bool IsBestPracticeOpen = false;
		/// <summary>
		/// Patient from the previous tick, compared with the newly read patient to detect a change
		/// or a closed patient.
		/// </summary>
		internal BestPracticePatient CurrentBestPracticePatient;
		public Background()
		{
			// Form properties
			ShowInTaskbar = false;
			FormBorderStyle = FormBorderStyle.FixedToolWindow;
			Text = "DradeNia";
			Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

			SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.CubeOrMicroDerm, out object _CurrentDevice);
			// Twice the primary screen size, together with zero opacity, keeps this host form off
			// every visible area.
			Left = Screen.PrimaryScreen.Bounds.Width * 2;
			Top = Screen.PrimaryScreen.Bounds.Height * 2;
			StartPosition = FormStartPosition.Manual;
			Opacity = 0;

			BestPractice.AddLog = Logging.SendNote;

			// The sidebar starts without a patient and is not shown until a tick calls Show and
			// assigns its patient.
			frmSidebar = new Sidebar(this, null);
			frmSidebar.Opacity = 1;

			try
			{
				// The password is fetched before the first tick so the login check can see it; a
				// failure only shows a message, and polling still starts.
				SettingsConfig.GetPassword(this, new EventArgs());
			}
			catch (Exception ex)
			{
				MessageBox.Show("An error occurred while attempting to retrieve the BP database password: \n" + ex.Message, "DradeNia");
			}

			PollingTimer = new Timer();
			PollingTimer.Tick += PollingTimer_Tick;
			PollingTimer.Interval = 5000;
			PollingTimer.Start();
			// One tick runs at once rather than after the first 5-second wait.
			PollingTimer_Tick(null, EventArgs.Empty);
		}

		private void PollingTimer_Tick(object sender, EventArgs e)
		{
			bool isBestPracticeOpen = BestPractice.IsOpen();
			bool isBestPracticeActive = BestPractice.IsActive();
			BestPracticePatient tmpPatient = null;
			if (isBestPracticeOpen && !IsBestPracticeOpen)
			{
				// Best Practice was opened
				Logging.SendNote(false, "Clinical BestPractice is newly open");

				if (BestPractice.IsLoggedIn == false && SettingsConfig.DatabasePassword != null)
				{
					// The timer is paused so no tick runs while the login is in progress; it
					// restarts even after a failed login, because the catch handles the exception.
					PollingTimer.Stop();
					try
					{
						SettingsConfig.Login(false);
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
					PollingTimer.Start();
				}

				// Increase the polling frequency
				PollingTimer.Interval = 2000;
			}
			else if (!isBestPracticeOpen && IsBestPracticeOpen)
			{
				// Best Practice was closed
				Logging.SendNote(false, "Clinical BestPractice is newly closed");

				// Reduce the polling frequency back
				PollingTimer.Interval = 5000;
			}

			// Without a login, the sidebar follows only whether a patient is open and Best
			// Practice is active. The open state is saved here because the early return below
			// skips the save at the end.
			if (BestPractice.IsLoggedIn == false)
			{
				if (frmSidebar.Visible == false && BestPractice.IsPatientOpen() && isBestPracticeActive)
				{
					Logging.SendNote(false, "Show sidebar with no login");
					frmSidebar.Show();
					Application.DoEvents();
				}
				else if (frmSidebar.Visible && BestPractice.IsPatientOpen() == false)
				{
					Logging.SendNote(false, "Hide sidebar with no login");
					frmSidebar.Hide();
				}
				IsBestPracticeOpen = isBestPracticeOpen;
			}

			if (isBestPracticeOpen)
			{
				tmpPatient = BestPractice.GetOpenPatient();

				if (tmpPatient == null)
				{
					Logging.SendNote(false, "tmpPatient == null");
				}
				else
				{
					Logging.SendNote(false, "tmpPatient = {0}", tmpPatient.ID);
				}

				if (!BestPractice.IsLoggedIn)
				{
					// With no login the tick stops before patient tracking, so
					// CurrentBestPracticePatient keeps its old value.
					return;
				}
			}

			// This shows and hides the sidebar as required
			if (tmpPatient != null)
			{
				if (!isBestPracticeActive)
				{
					Logging.SendNote(false, "Patient open hide");
					frmSidebar.Hide();
				}
				else if (!frmSidebar.Visible)
				{
					// BP is active, so we should display the sidebar
					Logging.SendNote(false, "Patient open show");
					frmSidebar.Show();
					Application.DoEvents();
				}

				// Only a changed patient is assigned to the sidebar, so repeated ticks on the same
				// patient leave it untouched.
				if (!(tmpPatient.Equals(CurrentBestPracticePatient)))
				{
					// Patient has changed
					Logging.SendNote(false, "Patient change");
					frmSidebar.CurrentPatient = tmpPatient;
				}
			}
			else
			{
				// The hide and clear happen once, on the first tick after the patient went away,
				// because the previous patient is then still non-null.
				if (!(CurrentBestPracticePatient is null))
				{
					Logging.SendNote(false, "An open patient is no longer");
					frmSidebar.Hide();
					frmSidebar.CurrentPatient = null;
				}
			}

			// Update things for next time
			CurrentBestPracticePatient = tmpPatient;
			IsBestPracticeOpen = isBestPracticeOpen;
		}
	}
}
