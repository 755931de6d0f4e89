/*
 * Builds a fixed dialog with six label and text box rows that edit the Cube's entries in
 * SettingsConfig.Settings, but reads and writes the password through SettingsConfig.CubePassword.
 * Save stores the trimmed values, blank ones as null, and saves the settings file. Only if that
 * save succeeds does it set the password, log a note and close the dialog with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DradeNia.Logic;

namespace DradeNia
{
	/// <summary>
	/// The Heine Cube's settings: its server (which also gives the Cube's web address), share,
	/// user name and password, and the Best Practice recall file and patient mapping table.
	/// </summary>
	public class CubeSettingsForm : Form
	{
		private readonly TextBox txtServer = new TextBox();
		private readonly TextBox txtShareName = new TextBox();
		private readonly TextBox txtUsername = new TextBox();
		private readonly TextBox txtPassword = new TextBox { UseSystemPasswordChar = true };
		private readonly TextBox txtRecallFile = new TextBox();
		private readonly TextBox txtMappingTable = new TextBox();

		public CubeSettingsForm()
		{
			Text = "Cube Settings";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			TopMost = true;
			ClientSize = new Size(420, 250);

			// Each row holds a label, its box and the settings key it edits. Row i puts its label
			// at y = 18 + 32i and its box 3 pixels higher, so the last box sits at y = 175, above
			// the buttons at y = 212.
			var rows = new[]
			{
				("Server", txtServer, SettingsConfig.SettingsEnum.CubeServer),
				("Share name", txtShareName, SettingsConfig.SettingsEnum.CubeShareName),
				("User name", txtUsername, SettingsConfig.SettingsEnum.CubeUsername),
				("Password", txtPassword, SettingsConfig.SettingsEnum.CubePassword),
				("Recall file", txtRecallFile, SettingsConfig.SettingsEnum.BestPracticeRecallFile),
				("Mapping table", txtMappingTable, SettingsConfig.SettingsEnum.PatMappingTable),
			};
			for (int i = 0; i < rows.Length; i++)
			{
				Controls.Add(new Label { Text = rows[i].Item1, Location = new Point(15, 18 + i * 32), AutoSize = true });
				rows[i].Item2.Location = new Point(130, 15 + i * 32);
				rows[i].Item2.Width = 270;
				// The box is named after its key, so the server box is named "CubeServer".
				rows[i].Item2.Name = rows[i].Item3.ToString();
				// A key that is missing or null leaves its box empty.
				if (rows[i].Item2 != txtPassword && SettingsConfig.Settings.TryGetValue(rows[i].Item3, out object value) && value != null)
					rows[i].Item2.Text = value.ToString();
				Controls.Add(rows[i].Item2);
			}
			txtPassword.Text = SettingsConfig.CubePassword ?? string.Empty;

			var btnSave = new Button { Text = "Save", Location = new Point(244, 212), Name = "btnSave" };
			btnSave.Click += (s, e) => Save();
			var btnCancel = new Button { Text = "Cancel", Location = new Point(325, 212), DialogResult = DialogResult.Cancel };
			Controls.Add(btnSave);
			Controls.Add(btnCancel);
			AcceptButton = btnSave;
			CancelButton = btnCancel;
		}

		/// <summary>
		/// Writes the settings to the settings file; the password is stored encrypted.
		/// </summary>
		public void Save()
		{
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeServer] = ValueOf(txtServer);
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeShareName] = ValueOf(txtShareName);
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeUsername] = ValueOf(txtUsername);
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.BestPracticeRecallFile] = ValueOf(txtRecallFile);
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.PatMappingTable] = ValueOf(txtMappingTable);
			// On failure the dialog stays open and the password is left as it was, although the
			// other five values already sit in Settings.
			if (!SettingsConfig.SaveAppSettings())
				return;
			// Setting the password saves the settings file again.
			SettingsConfig.CubePassword = ValueOf(txtPassword);
			Logging.SendNote(false, "Cube settings saved");
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Text that is empty or only whitespace gives null, and " srv " gives "srv".
		/// </summary>
		private static string ValueOf(TextBox box) => box.Text.Trim().Length == 0 ? null : box.Text.Trim();
	}
}
