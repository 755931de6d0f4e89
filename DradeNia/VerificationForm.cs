/*
 * Edits and saves the site licence and email. Save checks the email format, writes both values to
 * settings and stores them. If either box was edited, it verifies the new details on a worker
 * thread before closing; otherwise it just closes. TextChanged handlers, attached after the
 * designer fills the boxes, set the edit flags, so prefilled text does not count as an edit.
 */
using System;
using System.Windows.Forms;
using DradeNia.Logic;

namespace DradeNia
{
	public partial class VerificationForm : Form
	{

#region "Events Region"
		bool LicenceChanged;
		bool SiteEmailChanged;

		void txtVerification_Changed(object sender, EventArgs e)
		{
			LicenceChanged = true;
		}

		void txtSiteEmail_Changed(object sender, EventArgs e)
		{
			SiteEmailChanged = true;
		}
		#endregion

		public VerificationForm()
		{
			InitializeComponent();
			Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
			Text = "Settings";
		}

		/// <summary>
		/// Invalid email or a failed save keeps the dialog open.
		/// </summary>
		async void btnSave_ClickAsync(object sender, EventArgs e)
		{
			if (!Contact.ValidateEmail(txtSiteEmail.Text))
			{
				MessageBox.Show("Please enter a valid email address");
				return;
			}

			SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence] = txtVerification.Text;
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteEmail] = txtSiteEmail.Text;

			if (!SettingsConfig.SaveAppSettings())
			{
				return;
			}

			if (LicenceChanged || SiteEmailChanged)
			{
				// The handler is detached during verification so further Save presses do nothing
				// until it completes.
				btnSave.Click -= btnSave_ClickAsync;
				string email = txtSiteEmail.Text, licence = txtVerification.Text;
				await System.Threading.Tasks.Task.Run(async () =>
				{
					await SettingsConfig.VerifyDetailsAsync(email, licence);
				});
				btnSave.Click += btnSave_ClickAsync;
				Close();
			}

			if (!LicenceChanged && !SiteEmailChanged)
			{
				Close();
			}
		}
	}
}
