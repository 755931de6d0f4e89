/*
 * Shows a borderless, topmost tool window holding a device logo button with a small settings
 * button over its corner. Pressing and dragging either button moves the window; releasing it near
 * a primary-screen edge snaps it there and saves the position. A release within 2 pixels of where
 * it started counts as a click. On the logo, a click runs a chain of checks: device settings,
 * changed site details, registration, database password, verification and a cloud click record. It
 * then refreshes the patient, checks required fields and sends the patient as a GDT record to the
 * chosen device. On the settings button, a click opens that device's settings dialog. The device
 * setting is read in the constructor and steers the images, dialogs and send step.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Win32;
using MiraRen;

using DradeNia.Logic;
using BraraTix.BestPracticeInterface;
using GDTInterface;

namespace DradeNia
{
	public class Sidebar : Form
	{
		/// <summary>
		/// Device choice, compared as a string with "cube" or "microderm"; any other value matches
		/// neither branch, so no image, dialog or send is chosen.
		/// </summary>
		private static object CubeOrMicroDerm;
		/// <summary>
		/// Distance in pixels from a primary-screen edge within which a dropped window snaps to
		/// that edge.
		/// </summary>
		private const int SNAP_TO_DISTANCE = 20;
		private Background frmBackground;

		public BestPracticePatient CurrentPatient;
		public PictureBox btnDerm;
		public PictureBox btnSettings;
		/// <summary>
		/// Set while a click is being handled, so a second release during an awaited click does
		/// nothing.
		/// </summary>
		private bool AlreadyClicked = false;
		/// <summary>
		/// Set on every mouse down; on mouse up it marks either a click or the end of a drag.
		/// </summary>
		private bool beingDragged;
		/// <summary>
		/// Cursor screen position at the last mouse down or move; each move adds the delta from
		/// here.
		/// </summary>
		private Point mousePosition;
		/// <summary>
		/// Window position at mouse down, used on release to tell a click from a drag.
		/// </summary>
		private Point initialPreferredPosition = new Point();

		protected override CreateParams CreateParams
		{
			get{
				var baseParams = base.CreateParams;
				// As a tool window the sidebar also stays out of the Alt+Tab list.
				baseParams.ExStyle |= 0x80; // WS_EX_TOOLWINDOW

				return baseParams;
			}
		}

		/// <summary>
		/// The constructor calls this async void method without waiting, so the upload runs while
		/// construction continues. It uploads only when IsRegistered is true, and errors other than
		/// the not-registered message are shown to the user.
		/// </summary>
		public async void UpdateDeviceSetting()
		{
			if (SettingsConfig.IsRegistered == true)
			{
				SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.CubeOrMicroDerm, out object _CurrentDevice);
				try
				{
					await UserInfo.UpdateBPSettingAsync(SettingsConfig.SettingsEnum.CubeOrMicroDerm, _CurrentDevice.ToString());
				}
				catch (Exception ex)
				{
					if (ex.Message != "The current device is not registered")
					{
						MessageBox.Show(string.Format("Unable to send diagnostic info to cloud server. The error is as follows: \n{0}", ex.ToString()));
					}
				}
			}
		}

		public Sidebar(Background backgroundForm, BestPracticePatient currentPatient)
		{
			// Registration is checked first so UpdateDeviceSetting sees a current IsRegistered
			// value.
			InstallationSite.CheckIfDeviceIsRegistered();
			UpdateDeviceSetting();

			// Properties
			AutoScaleMode = AutoScaleMode.Font;
			BackColor = Color.White;
			FormBorderStyle = FormBorderStyle.None;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			Text = "Sidebar";
			TopMost = true;
			Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.CubeOrMicroDerm, out CubeOrMicroDerm);

			btnDerm = new PictureBox() { BorderStyle = BorderStyle.FixedSingle };
			btnDerm.MouseUp += BtnDradeNia_MouseUp;
			btnDerm.MouseDown += BtnDradeNia_MouseDown;
			btnDerm.MouseMove += BtnDradeNia_MouseMove;


			// After a display change, the window is pulled back inside the virtual screen, at most
			// 59 px from its right and 50 px from its bottom. The new coordinate goes into both
			// PreferredPosition and the settings. Example: virtual width 1920 and Left 1900 give
			// Left 1861.
			SystemEvents.DisplaySettingsChanged += (sender, e) =>
			{
				if (Left > SystemInformation.VirtualScreen.Width - 59)
				{
					Left = SystemInformation.VirtualScreen.Width - 59;
					SettingsConfig.PreferredPosition.X = Left;
					SettingsConfig.Settings[SettingsConfig.SettingsEnum.PreferredX] = Left;
				}
				else if (Left < 0)
				{
					Left = 0;
					SettingsConfig.PreferredPosition.X = Left;
					SettingsConfig.Settings[SettingsConfig.SettingsEnum.PreferredX] = Left;
				}

				if (Top > SystemInformation.VirtualScreen.Height - 50)
				{
					Top = SystemInformation.VirtualScreen.Height - 50;
					SettingsConfig.PreferredPosition.Y = Top;
					SettingsConfig.Settings[SettingsConfig.SettingsEnum.PreferredY] = Top;
				}
				else if (Top < 0)
				{
					Top = 0;
					SettingsConfig.PreferredPosition.Y = Top;
					SettingsConfig.Settings[SettingsConfig.SettingsEnum.PreferredY] = Top;
				}
			};

			Controls.Add(btnDerm);

			btnSettings = new PictureBox()
			{
				BorderStyle = BorderStyle.None,
				Width = Properties.Resources.SettingsIcon.Width,
				Height = Properties.Resources.SettingsIcon.Height,
				Image = Properties.Resources.SettingsIcon,
				Top = 2
			};

			if (CubeOrMicroDerm.ToString() == "cube")
			{
				btnDerm.Image = Properties.Resources.Logo_HEINE;
			}
			else if (CubeOrMicroDerm.ToString() == "microderm")
			{
				btnDerm.Image = Properties.Resources.Logo_VISIOMED;
			}

			// The logo image fixes both the button size and the window size.
			btnDerm.Width = btnDerm.Image.Width;
			btnDerm.Height = btnDerm.Image.Height;

			Width = btnDerm.Image.Width;
			Height = btnDerm.Image.Height;

			// The settings button sits 2 px in from the top right of the logo; BringToFront draws
			// it above the logo it overlaps.
			btnSettings.Left = btnDerm.Width - btnSettings.Width - 2;
			btnSettings.MouseUp += BtnDradeNia_MouseUp;
			btnSettings.MouseDown += BtnDradeNia_MouseDown;
			btnSettings.MouseMove += BtnDradeNia_MouseMove;
			Controls.Add(btnSettings);
			btnSettings.BringToFront();

			frmBackground = backgroundForm;
			CurrentPatient = currentPatient;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// On load, the size is reapplied and the saved position restored.
			Width = btnDerm.Image.Width;
			Height = btnDerm.Image.Height;
			SetPreferredPosition(SettingsConfig.PreferredPosition);
		}
		#region "Movement Region"
		/// <summary>
		/// Keeping PreferredPosition equal to Location matters because MouseMove adds cursor deltas
		/// to PreferredPosition, not to Location.
		/// </summary>
		private void SetPreferredPosition(Point pos)
		{
            SettingsConfig.PreferredPosition = pos;
            Location = pos;
		}

		private void SetPreferredPosition(int x, int y)
		{
			SetPreferredPosition(new Point(x, y));
		}
		#endregion

		/// <summary>
		/// Opens the device's settings as a modal dialog owned by the sidebar.
		/// </summary>
		internal void BtnSettings_Click(object sender, EventArgs e)
		{
			if (CubeOrMicroDerm.ToString() == "cube")
			{
				new CubeSettingsForm().ShowDialog(this);
			}
			else if (CubeOrMicroDerm.ToString() == "microderm")
			{
				new VerificationForm().ShowDialog(this);
			}
		}
		
		/// <summary>
		/// Each failed check returns early, several of them by opening the settings dialog instead.
		/// The steps run in order because later ones rely on the settings, registration and
		/// password that earlier ones establish.
		/// </summary>
		async Task BtnDradeNia_ClickAsync(object sender, EventArgs e)
		{
			Logging.SendNote(false, "BtnDradeNia_Click started");

			if (CubeOrMicroDerm.ToString() == "cube")
			{
				if (Cube.VerifySettings() == false)
				{
					Logging.SendNote(false, "BtnDradeNia_Click causes BtnSettings_Click to fail due to incomplete settings");
					BtnSettings_Click(sender, e);
					return;
				}
			}
			else if (CubeOrMicroDerm.ToString() == "microderm")
			{
				if (Microderm.VerifySettings() == false)
				{
					Logging.SendNote(false, "BtnDradeNia_Click causes BtnSettings_Click to fail due to incomplete settings");
					BtnSettings_Click(sender, e);
					return;
				}
			}

			SettingsConfig.CheckSettings();


			// After a settings change, the site email and licence are read before and after the
			// reload. If either differs, VerifyDetailsAsync runs with the values read before the
			// reload, and Wait blocks this thread until it finishes.
			if (SettingsConfig.SettingsChanged == true)
			{
				SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.SiteEmail, out object siteEmail);
				SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.SiteLicence, out object siteLicence);
				SettingsConfig.LoadSettings(false);
				SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.SiteEmail, out object currentSiteEmail);
				SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.SiteLicence, out object currentSiteLicence);

				if (!string.Equals(siteEmail.ToString(), currentSiteEmail.ToString()) || !string.Equals(siteLicence.ToString(), currentSiteLicence.ToString()))
				{
					System.Threading.Tasks.Task.Run(() =>
					{
						return SettingsConfig.VerifyDetailsAsync(siteEmail.ToString(), siteLicence.ToString());
					}).Wait();
				}
			}

			// Registration is rechecked only when it is unknown; a false result sends the user to
			// settings.
			if (SettingsConfig.IsRegistered == null)
			{
				InstallationSite.CheckIfDeviceIsRegistered();
				if (SettingsConfig.IsRegistered == false)
				{
					BtnSettings_Click(sender, e);
					return;
				}
			}

			// Check for Password
			if (SettingsConfig.DatabasePassword == null)
			{
				if (SettingsConfig.GetPassword(this, e) == false)
				{
					BtnSettings_Click(this, e);
					return;
				}
			}

			try
			{
				// A false result ends the click silently; an exception shows its message, plus the
				// inner message when there is one.
				if (!SettingsConfig.Verify(CubeOrMicroDerm, CurrentPatient)) return;
			}
			catch (Exception ex)
			{
				if (ex.InnerException != null)
				{
					MessageBox.Show(string.Format("Sorry, there was an error connecting to the BP database. The error is as follows: \n\n{0}\n{1}", ex.Message, ex.InnerException.Message));
				}
				else
				{
					MessageBox.Show(string.Format("Sorry, there was an error connecting to the BP database. The error is as follows: \n\n{0}", ex.Message));
				}
				return;
			}

			// Both flags must be true here; null counts the same as false.
			if (SettingsConfig.IsVerified == null || SettingsConfig.IsVerified == false || (SettingsConfig.IsRegistered == null || SettingsConfig.IsRegistered == false))
			{
				MessageBox.Show("Please verify your installation site before attempting to use the program.");
				BtnSettings_Click(sender, e);
				return;
			}

			try
			{
				// Records the click in the cloud; any failure stops the send before the patient is
				// read.
				await Task.Run(() =>
				{
					return UserInfo.AddDradeNiaClickAsync();
				});
			}
			catch (Exception ex)
			{

				if (ex.InnerException != null)
				{
					MessageBox.Show(string.Format("Sorry, there was an error connecting to the cloud. The error is as follows: \n\n{0}\n{1}", ex.Message, ex.InnerException.Message));
				}
				else
				{
					MessageBox.Show(string.Format("Sorry, there was an error connecting to the cloud. The error is as follows: \n\n{0}", ex.Message));
				}
				return;
			}

			Logging.SendNote(false, "Get Patient details from database");
			BestPracticePatient._DoneWarningForMultiplePatients = false;

			// Get Patient Details from database
			try
			{
				// Exceptions propagate to BtnDradeNia_MouseUp, which logs them.
				CurrentPatient.Refresh(false, true);
			}
			catch
			{
				throw;
			}
			Logging.SendNote(false, "Got Patient details from database");

			// Check for DOB
			if (CurrentPatient.BirthDate.HasValue == false)
			{
				Misc.Note(@"The current patient does not have a date of birth listed. You will need to enter the date of birth into Best Practice before the patient can be opened by Cube.");
				Logging.SendNote(false, "BtnDradeNia_Click ended because patient needs a date of birth");
				return;
			}

			// Check for First Name
			if (CurrentPatient.FirstName == null)
			{
				Misc.Note(@"The current patient does not have a first name listed. You will need to enter the first name into Best Practice before the patient can be opened by Cube.");
				Logging.SendNote(false, "BtnDradeNia_Click ended because patient needs a first name");
				return;
			}

			// Populate patient
			if (!(Enum.TryParse(CurrentPatient.Gender.ToString(), out Sex Gender)))
			{
				Gender = Sex.Indeterminate;
			}
			GDTPatient tmpPatient = new GDTPatient(CurrentPatient.ID.ToString(), CurrentPatient.FirstName, CurrentPatient.LastName, CurrentPatient.BirthDate.Value, Gender);
			// A missing height or weight asks Yes/No in a topmost, foreground box so it appears
			// above this topmost window; any answer but Yes cancels.
			if ((CurrentPatient.Height.HasValue == false) || (CurrentPatient.Weight.HasValue == false))
			{
				bool HeightMissing = !CurrentPatient.Height.HasValue;
				bool WeightMissing = !CurrentPatient.Weight.HasValue;
				string WarningMessage;

				if (HeightMissing && WeightMissing)
				{
					WarningMessage = "No height or weight measurements exist for this patient. Do you want to continue anyway?";
				}
				else if (HeightMissing)
				{
					WarningMessage = "No height measurement exists for this patient. Do you want to continue anyway?";
				}
				else
				{
					WarningMessage = "No weight measurement exists for this patient. Do you want to continue anyway?";
				}

				if (Win32.MessageBox(Handle, WarningMessage, "Missing Measurements", Win32.MessageBoxType.YesNo | Win32.MessageBoxType.TopMost | Win32.MessageBoxType.SetForeground) != (int)Win32.MessageBoxResult.Yes)
				{
					Logging.SendNote(false, "BtnDradeNia_Click ended because the user chose not to continue without first entering a height or weight");
					return;
				}
			}

			// Build diagnostic info
			string diagnosticInfo = null;
			{
				// diagnosticInfo stays null unless diagnostics are on, yet height and weight are
				// copied into the GDT patient either way.
				if (SettingsConfig.IsDiagnostic)
				{
					diagnosticInfo = $"ID: {tmpPatient.ID}\nName: {tmpPatient.FirstName} {tmpPatient.LastName}\nDOB: {tmpPatient.BirthDate}\n";
				}
				if (CurrentPatient.Height.HasValue)
				{
					tmpPatient.Height = CurrentPatient.Height.Value;
					if (SettingsConfig.IsDiagnostic)
						diagnosticInfo += "\nHeight: " + tmpPatient.Height.Value.ToString();
				}
				if (CurrentPatient.Weight.HasValue)
				{
					tmpPatient.Weight = CurrentPatient.Weight.Value;
					if (SettingsConfig.IsDiagnostic)
						diagnosticInfo += "\nWeight: " + tmpPatient.Weight.Value.ToString();
				}
				Logging.SendNote(false, diagnosticInfo);
			}


			if (CubeOrMicroDerm.ToString() == "cube")
			{
				Cube.SendGDTCube(tmpPatient);
			}
			else if (CubeOrMicroDerm.ToString() == "microderm")
			{
				Microderm.SendGDTMicroDerm(tmpPatient);
			}
		}

		private async void BtnDradeNia_MouseUp(object sender, MouseEventArgs e)
		{
			// A release counts as a click when the window moved less than 2 px on both axes since
			// mouse down. Example: start (100,100) and end (101,100) is a click; end (105,100) is
			// a drag.
			if (beingDragged && Math.Abs(SettingsConfig.PreferredPosition.X - initialPreferredPosition.X) < 2 && Math.Abs(SettingsConfig.PreferredPosition.Y - initialPreferredPosition.Y) < 2)
			{
				beingDragged = false;
				if (!AlreadyClicked)
				{
					AlreadyClicked = true;
					if (sender == btnDerm)
					{
						try
						{
							await BtnDradeNia_ClickAsync(sender, EventArgs.Empty);
						}
						catch (Exception ex)
						{
							// A failed click is logged and the guard cleared; a
							// NullReferenceException returns at once, other exceptions fall
							// through to the clear below.
							Logging.SendNote(ex.ToString());
							AlreadyClicked = false;
							if (ex.GetType() == typeof(NullReferenceException))
							{
								return;
							}
						}
					}
					else
					{
						BtnSettings_Click(sender, EventArgs.Empty);
					}
					AlreadyClicked = false;
				}
			}
			else if (beingDragged)
			{
				int new_left = Left;
				// Example: screen width 1920, window width 59, Right 1905 leaves a 15 px gap,
				// below 20, so Left becomes 1861. The left edge is tested only when the right does
				// not snap.
				if ((Screen.PrimaryScreen.Bounds.Width - Right) < SNAP_TO_DISTANCE)
				{
					new_left = Screen.PrimaryScreen.Bounds.Width - Width;
				}
				else if (Left < SNAP_TO_DISTANCE)
				{
					new_left = 0;
				}

				int new_top = Top;
				if ((Screen.PrimaryScreen.Bounds.Height - Bottom) < SNAP_TO_DISTANCE)
				{
					new_top = Screen.PrimaryScreen.Bounds.Height - Height;
				}
				else if (Top < SNAP_TO_DISTANCE)
				{
					new_top = 0;
				}

				// The position is persisted once, at the drop; moves during the drag change it
				// only in memory.
				SetPreferredPosition(new_left, new_top);
				SettingsConfig.SavePreferredPosition(new_left, new_top);
				beingDragged = false;
			}
		}

		private void BtnDradeNia_MouseMove(object sender, MouseEventArgs e)
		{
			if (beingDragged)
			{
				// The delta uses screen coordinates from Cursor.Position, so moving the window
				// under the cursor does not distort it.
				Point difference = new Point(Cursor.Position.X - mousePosition.X, Cursor.Position.Y - mousePosition.Y);
				SetPreferredPosition((SettingsConfig.PreferredPosition.X + difference.X), (SettingsConfig.PreferredPosition.Y + difference.Y));
				mousePosition = Cursor.Position;
			}
		}

		private void BtnDradeNia_MouseDown(object sender, MouseEventArgs e)
		{
			mousePosition = Cursor.Position;
			initialPreferredPosition = SettingsConfig.PreferredPosition;
			// Every press starts a possible drag; mouse up decides whether it was a click.
			beingDragged = true;
		}
	}
}
