/*
 * Drives the installer's pages. Page one picks the product and can mark the site as already
 * registered. Its Next button looks up the device's registration off the UI thread, then either
 * installs at once or shows the contact form on page two. Next changes role by swapping its Click
 * handlers, so page one runs btnNext_Click and page two runs SubmitForm. InstallSoftware saves
 * settings, writes the uninstall registry key and sets SetupComplete, which the worker thread
 * started in SetupSplash polls before it runs its callback.
 */
using DradeNia.Logic;
using DradeNia.SetupForm;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DradeNia.Setup
{
	public partial class Setup : SetupForm.SetupForm
	{
		/// <summary>
		/// Makes the registration lookup run at most once per form, even if the user goes back to
		/// page one.
		/// </summary>
		private bool registrationChecked = false;
		/// <summary>
		/// Lookup result: 0 means not registered, 1 registered but unverified, 2 verified. It stays
		/// 0 if the lookup fails, and any value other than 1 or 2 leads to page two.
		/// </summary>
		private int deviceRegistered = 0;
		private bool completedRegistrationAlready = false;

		/// <summary>
		/// Set by the radio handlers and saved as a setting. It stays empty until a radio button is
		/// checked, and Next only becomes visible after that.
		/// </summary>
		public static string CubeOrMicroDerm = "";

		/// <summary>
		/// Writes the uninstall entry only when the key is absent, so an existing entry keeps its
		/// values. A failure is shown in a dialog and not rethrown, so installation still
		/// completes.
		/// </summary>
		private void CreateRegKeys()
		{
			using RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL);
			if (uninstallKey == null)
			{
				try
				{
					using RegistryKey newRegKey = Registry.LocalMachine.CreateSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL);
					newRegKey.SetValue("DisplayName", "DradeNia");
					newRegKey.SetValue("UninstallString", SettingsConfig.PROGRAM_DIRECTORY + @"\uninstall.exe");
					newRegKey.SetValue("DisplayIcon", SettingsConfig.PROGRAM_DIRECTORY + @"\Resources\EVBENO_Logo.ico");
					newRegKey.SetValue("InstallLocation", SettingsConfig.PROGRAM_DIRECTORY);
					newRegKey.SetValue("InstallDate", DateTime.Now.ToString());
					newRegKey.SetValue("RegOwner", "Example Vendor Pty Ltd");
					newRegKey.SetValue("URLInfoAbout", "https://vendor.example");
				}
				catch (Exception ex)
				{
					new ScrollableMessageBox(ex.ToString(), "An error occurred while trying to create the DradeNia registry keys, the error is as follows:", "Error creating registry key").ShowDialog();
				}
			}
		}

		private void InstallSoftware()
		{
			SettingsConfig.LoadSettings(true);
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeOrMicroDerm] = CubeOrMicroDerm;
			// An empty email leaves the saved site email unchanged.
			if (!string.IsNullOrEmpty(txtEmail.Text))
			{
				SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteEmail] = txtEmail.Text;
			}
			SettingsConfig.SaveAppSettings();
			
			CreateRegKeys();

			// Removes the pages and buttons and leaves only the logo panel.
			Controls.Clear();
			Controls.Add(LogoPanel);

			// Set last, so the polling thread runs its callback only after the settings and
			// registry key are written.
			SetupComplete = true;
		}

		/// <summary>
		/// The outer catch sees ArgumentException from the InstallationSite constructor; the inner
		/// catch takes every exception from registration itself.
		/// </summary>
		private async void NewInstallationAsync(string firstName, string surname, string phone, string email, string sitename)
		{
			try
			{
				AddNote("Trying to create a new installation site.");
				
				InstallationSite newInstallation = new InstallationSite(firstName, surname, phone, sitename, email);
				
				try
				{
					lblRegistering.Visible = true;
					btnNext.Click -= SubmitForm;
					btnBack.Visible = false;

					// Task.Run unwraps the returned task, so this await waits for registration to
					// finish and rethrows its exception.
					await Task.Run(() =>
					{
						return newInstallation.RegisterInstallationSiteAsync();
					});

					AddNote("Succesfully created a site, installing software.");
					InstallSoftware();
				}
				catch (Exception nex)
				{
					btnNext.Click += SubmitForm;
					btnBack.Visible = true;
					lblRegistering.Visible = false;
					AddNote("Error occurred while trying to create new installation site: " + nex.Message);

					if (nex.InnerException != null)
					{
						MessageBox.Show(String.Format("Sorry, there was an error registering your installation. The error is as follows: \n\n{0}\n{1}", nex.Message, nex.InnerException.Message));
					}
					else
					{
						MessageBox.Show(String.Format("Sorry, there was an error registering your installation. The error is as follows: \n\n{0}", nex.Message, nex.StackTrace));
					}

				}
			}
			catch (ArgumentException aex)
			{
				MessageBox.Show(String.Format("Sorry, there was an error validating your registration details. The error is as follows: \n\n{0}\n\n Please check your input and try again.", aex.Message));
			}
		}

		private void SubmitForm(object s, EventArgs e)
		{
			NewInstallationAsync(txtFirstName.Text, txtSurname.Text, txtPhone.Text, txtEmail.Text, txtSiteName.Text);
		}
		private void btnCancel_Click(object s, EventArgs e)
		{
			Application.Exit();
		}
		private void btnCube_Checked(object s, EventArgs e)
		{
			CubeOrMicroDerm = "cube";
		}
		private void btnMicroDerm_Checked(object s, EventArgs e)
		{
			CubeOrMicroDerm = "microderm";
		}
		private void pnlRadioButtons_Checked(object s, EventArgs e)
		{
			if (!btnNext.Visible)
			{
				btnNext.Visible = true;
			}
		}
		private void btnCompletedRegistration_Checked(object s, EventArgs e)
		{
			completedRegistrationAlready = btnCompletedRegistration.Checked;
		}
		/// <summary>
		/// Only acts on page two. It swaps the handlers back, and since registrationChecked stays
		/// true, Next will not repeat the lookup.
		/// </summary>
		private void btnBack_Click(object s, EventArgs e)
		{
			if (pnlPageTwo.Visible)
			{
				pnlPageTwo.Visible = false;
				pnlPageOne.Visible = true;
				btnNext.Click -= SubmitForm;
				btnNext.Click += btnNext_Click;
			}
		}

		private async Task CheckRegistration()
		{
			try
			{
				int registered = await Task.Run(() => InstallationSite.DeviceAlreadyRegisteredAsync());

				deviceRegistered = registered;
			}
			catch (Exception ex)
			{
				// Only reports the error; deviceRegistered keeps its value, so Next continues to
				// page two.
				ScrollableMessageBox sm = new ScrollableMessageBox(ex.ToString(), "Unable to connect to the Gartetro database server to complete your device registration." +
					"See below for the full error details.", "Connection Error");

				sm.ShowDialog();
				sm.Dispose();

				lblCheckingDevice.Visible = false;
			}
		}

		private void ShowPageTwo()
		{
			if (!btnBack.Visible)
			{
				btnBack.Visible = true;
			}

			pnlPageOne.Visible = false;
			pnlPageTwo.Visible = true;

			btnNext.Click += SubmitForm;
			btnNext.Click -= btnNext_Click;
		}

		private async void btnNext_Click(object s, EventArgs e)
		{
			if (pnlPageOne.Visible)
			{
				// If nothing has been checked, we just need to check if the device has already been registered.
				if (!registrationChecked && completedRegistrationAlready == false)
				{

					btnNext.Click -= btnNext_Click;
					lblCheckingDevice.Visible = true;

					await CheckRegistration();
					registrationChecked = true;

					lblCheckingDevice.Visible = false;
					btnNext.Click += btnNext_Click;
				}

				// A checked box skips the lookup, and installs even when a lookup already ran.
				if (completedRegistrationAlready)
				{
					AddNote("User has already registered a site. Installing software");
					// We'll create the registry key and save settings.
					InstallSoftware();
					return;
				}


				switch (deviceRegistered)
				{
					case 0:
						// Device not registered. We need to show them page two to register
						AddNote("Device not registered");
						break;
					case 1:
						// Device registered but site not yet verified.
						AddNote("Device registered but site not yet verified. Installing software.");
						InstallSoftware();
						return;
					case 2:
						// Device registered and site verified.
						AddNote("Device registered and site verified. Installing software.");
						InstallSoftware();
						return;
				}

				ShowPageTwo();

			}
		}
	}
}
