using System.Drawing;
using System.Windows.Forms;
using DradeNia.Logic;

namespace DradeNia
{
	partial class VerificationForm
	{
		private TextBox txtSiteEmail;
		private TextBox txtVerification;
		private Label lblSiteEmail;
		private Label lblVerification;
		private Button btnSave;
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			lblVerification = new Label();
			txtVerification = new TextBox();
			lblSiteEmail = new Label();
			txtSiteEmail = new TextBox();
			btnSave = new Button();
			SuspendLayout();

			if (SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence] != null)
			{
				txtVerification.Text = (string)SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence];
			}
			if (SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteEmail] != null)
			{
				txtSiteEmail.Text = (string)SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteEmail];
			}

			// txtSiteEmail
			txtSiteEmail.Location = new Point(121, 57);
			txtSiteEmail.Size = new Size(583, 26);
			txtSiteEmail.TabIndex = 2;
			txtSiteEmail.TextChanged += txtSiteEmail_Changed;
			txtSiteEmail.MaxLength = 256;

			// txtVerification
			txtVerification.Location = new Point(121, 23);
			txtVerification.Margin = new Padding(4, 5, 4, 5);
			txtVerification.Size = new Size(583, 26);
			txtVerification.TabIndex = 1;
			txtVerification.TextChanged += txtVerification_Changed;
			txtVerification.MaxLength = 64;

			// lblSiteEmail
			lblSiteEmail.AutoSize = true;
			lblSiteEmail.Location = new Point(33, 60);
			lblSiteEmail.Size = new Size(80, 20);
			lblSiteEmail.Text = "Site Email";

			// lblVerification
			lblVerification.AutoSize = true;
			lblVerification.Location = new Point(17, 23);
			lblVerification.Margin = new Padding(4, 0, 4, 0);
			lblVerification.Size = new Size(96, 20);
			lblVerification.Text = "Site Licence";

			// btnSave
			btnSave.Location = new Point(592, 91);
			btnSave.Margin = new Padding(4, 5, 4, 5);
			btnSave.Size = new Size(112, 35);
			btnSave.Text = "Save";
			btnSave.UseVisualStyleBackColor = true;
			btnSave.Click += btnSave_ClickAsync;
			btnSave.TabIndex = 3;

			// VerificationForm
			AutoScaleDimensions = new SizeF(9F, 20F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(721, 140);
			Controls.Add(txtSiteEmail);
			Controls.Add(lblSiteEmail);
			Controls.Add(btnSave);
			Controls.Add(txtVerification);
			Controls.Add(lblVerification);
			Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			Margin = new Padding(4, 5, 4, 5);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "MicroDermSettingsForm";
			Text = "SettingsForm";
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
