/*
 * Holds the application's settings in a dictionary keyed by SettingsEnum. They are read from a
 * shared "Name:value" text file under the common application data folder, while window position
 * and the diagnostic flag come from a per-user file. LoadSettings rebuilds the dictionary and
 * fills in defaults, SaveAppSettings writes it back, and CheckSettings polls the shared file and
 * reloads it when its text changes. The password setting is kept encrypted with ProtectedData and
 * stored as base64. The class also keeps the cloud verification state, the database password and
 * the login status that Login derives from them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using BraraTix.BestPracticeInterface;

namespace DradeNia.Logic
{
	public static class SettingsConfig
	{
		public static Point PreferredPosition;

		public const string DEFAULT_CUBE_USERNAME = "cubegdt";
		public const string DEFAULT_CUBE_PASSWORD = "cubegdt";
		public const string DEFAULT_CUBE_SHARENAME = "GDTin";
		public const string DEFAULT_CUBE_SERVER = "192.168.1.1";
		/// <summary>
		/// The additional entropy passed to every ProtectedData call here; text encrypted with one
		/// value cannot be decrypted with another.
		/// </summary>
		private static readonly byte[] entropy = Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

		public enum SettingsEnum
		{
			CubeUsername,
			CubePassword,
			CubeShareName,
			CubeServer,
			CubeOrMicroDerm,
			PreferredX,
			PreferredY,
			SiteLicence,
			SiteEmail,
			BestPracticeRecallFile,
			PatMappingTable,
			// Other names of the settings above; the file stores a setting under any of its names.
			CUBE_OR_MICRODERM = CubeOrMicroDerm,
			DataCapturingSystem = CubeOrMicroDerm,
			SETTINGS_APP_DEVICE = CubeOrMicroDerm,
			CubeNetwork = CubeServer,
			FileServer = CubeUsername,
			SETTINGS_FORM_LEFT = PreferredX,
			SETTINGS_FORM_TOP = PreferredY,
			SETTINGS_SITE_LICENCE = SiteLicence,
			SETTINGS_SITE_EMAIL = SiteEmail,
			SUPPORT_EMAIL = SiteEmail,
		};
		/// <summary>
		/// Null until LoadSettings runs. After a completed load, CubePassword, CubeServer,
		/// CubeUsername and CubeShareName are always present, which the indexers in FullPath,
		/// GetURL and GetEncryptedSetting rely on.
		/// </summary>
		public static Dictionary<SettingsEnum, object> Settings;
		/// <summary>
		/// Values for these keys are held in memory as byte arrays and saved to the file as base64.
		/// </summary>
		private static readonly SettingsEnum[] EncryptedSettingsList = { SettingsEnum.CubePassword };
		public static bool IsDiagnostic = false;
		/// <summary>
		/// null until the cloud has answered whether this device is registered, or the site
		/// verified.
		/// </summary>
		public static bool? IsRegistered;
		public static bool? IsVerified;
		/// <summary>
		/// The site's database password from the cloud; null until known.
		/// </summary>
		public static byte[] DatabasePassword;
		/// <summary>
		/// After each CheckSettings call: true if the text was read for the first time or changed,
		/// false if unchanged, null if the file is missing, unreadable or the user cancelled.
		/// </summary>
		public static bool? SettingsChanged { get; private set; } = null;

		public static readonly string USER_SETTINGS_PATH = USER_DATA_DIRECTORY + "\\settings.txt";
		public static readonly string APPLICATION_SETTINGS_PATH = DATA_DIRECTORY + "\\settings.txt";
		public static readonly string REGISTRY_KEY_UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DradeNia";
		public static readonly string REGISTRY_KEY_STARTUP = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
		/// <summary>
		/// The last raw text read from the shared file; CheckSettings compares the next read
		/// against it.
		/// </summary>
		private static string settings;

		public static string CubePassword
		{
			get { return GetEncryptedSetting(SettingsEnum.CubePassword); }
			set { SetEncryptedSetting(SettingsEnum.CubePassword, value); }
		}

		public static string FullPath
		{
			get
			{
				// Builds a UNC share path, so a server "srv" and share "GDTin" give \\srv\GDTin.
				var path = string.Format(@"\\{0}\{1}", Settings[SettingsEnum.CubeServer], Settings[SettingsEnum.CubeShareName]);
				Logging.SendNote(false, path);
				return path;
			}
		}

		public static string PROGRAM_DIRECTORY
		{
			get
			{
				// Try a 64-bit system first
				string directory = Environment.GetEnvironmentVariable("ProgramW6432");

				// If that doesn't exist, then we are probably on 32-bit system
				if (string.IsNullOrEmpty(directory))
					directory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				return directory + "\\DradeNia";
			}
		}
		public static string DATA_DIRECTORY { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\DradeNia"; } }
		public static string USER_DATA_DIRECTORY { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\DradeNia"; } }


		/// <summary>
		/// This is run - /checkSettings - every x seconds to check for any change in the settings
		/// </summary>
		public static void CheckSettings()
		{
			SettingsChanged = null; //< -- reset change checker
			// The first successful read only stores the text and reports a change, without calling
			// LoadSettings. Later reads reload the settings only when the text differs.
			if (string.IsNullOrEmpty(settings))
			{
				//Load settings
				if (File.Exists(SettingsConfig.APPLICATION_SETTINGS_PATH))
				{
					//Settings file found
					bool loading = true;
					int tries = 0;
					while (loading)
					{
						// After 10 failed attempts, about five seconds at 500 ms each, the user
						// chooses whether to retry or cancel. The loop ends only through a return.
						if (tries >= 10)
						{
							var result = MessageBox.Show("Unable to access DradeNia settings file. Please ensure no other programs are currently accessing it. \nWould you like to retry or cancel?", "DradeNia", MessageBoxButtons.RetryCancel);
							if (result == System.Windows.Forms.DialogResult.Retry)
							{
								tries = 0;
							}
							else if (result == System.Windows.Forms.DialogResult.Cancel)
							{
								return;
							}
						}

						try
						{
							using (var fileStream = new FileStream(SettingsConfig.APPLICATION_SETTINGS_PATH, FileMode.Open, FileAccess.Read, FileShare.Read))
							using (var streamReader = new StreamReader(fileStream))
							{
								settings = streamReader.ReadToEnd(); //< -- read the data - the compare with the 'internal'/memory version will be done next static check
								SettingsChanged = true;
								return;
							}
						}
						catch (Exception ex)
						{
							// The exact type is compared, so IOException subclasses such as
							// FileNotFoundException are not retried; they go to the error box.
							if (ex.GetType() == typeof(IOException))
							{
								tries++;
								Thread.Sleep(500);
								continue;
							}
							else
							{
								System.Windows.Forms.MessageBox.Show("An error occurred. The error is as follows: \n" + ex.Message + " \n" + ex.StackTrace, "DradeNia");
								return;
							}
						}

					}
				}
				else
				{
					return;
				}
			}
			else
			{
				if (File.Exists(SettingsConfig.APPLICATION_SETTINGS_PATH))
				{
					//Settings file found
					bool loading = true;
					int tries = 0;
					while (loading)
					{
						if (tries >= 10)
						{
							var result = MessageBox.Show("Unable to access DradeNia settings file. Please ensure no other programs are currently accessing it. \nWould you like to retry or cancel?", "DradeNia", MessageBoxButtons.RetryCancel);
							if (result == System.Windows.Forms.DialogResult.Retry)
							{
								tries = 0;
							}
							else if (result == System.Windows.Forms.DialogResult.Cancel)
							{
								return;
							}
						}

						try
						{
							using (var fileStream = new FileStream(SettingsConfig.APPLICATION_SETTINGS_PATH, FileMode.Open, FileAccess.Read, FileShare.Read))
							using (var streamReader = new StreamReader(fileStream))
							{
								var newSettings = streamReader.ReadToEnd();
								if (settings != newSettings)
								{
									settings = newSettings;    //< -- read the data - the compare with the 'internal'/memory version will be done next static check
									SettingsConfig.LoadSettings(true); //< -- load the settings to the memory
									SettingsChanged = true;
									return;
								}
								SettingsChanged = false;
								return;
							}
						}
						catch (Exception ex)
						{
							if (ex.GetType() == typeof(IOException))
							{
								tries++;
								Thread.Sleep(500);
								continue;
							}
							else
							{
								System.Windows.Forms.MessageBox.Show("An error occurred. The error is as follows: \n" + ex.Message + " \n" + ex.StackTrace, "DradeNia");
								return;
							}
						}

					}
				}
				else
				{
					return;
				}
			}
		}
		public static void SavePreferredPosition(int x, int y)
		{
			if (!Directory.Exists(SettingsConfig.USER_DATA_DIRECTORY))
			{
				Directory.CreateDirectory(SettingsConfig.USER_DATA_DIRECTORY);
			}

			try
			{
				// FileMode.Create replaces the whole per-user file. The optional "d" line is what
				// LoadSettings reads back as the diagnostic flag. Any error is swallowed.
				using (var fileStream = new FileStream(SettingsConfig.USER_SETTINGS_PATH, FileMode.Create, FileAccess.Write, FileShare.Read))
				using (var streamWriter = new StreamWriter(fileStream))
				{
					streamWriter.WriteLine("x:{0}", x);
					streamWriter.WriteLine("y:{0}", y);
					if (SettingsConfig.IsDiagnostic) streamWriter.WriteLine("d");
				}
			}
			catch
			{
			}
		}



		/// <summary>
		/// Returns false when the microDERM is not installed or the patient is no longer the current one.
		/// </summary>
		public static bool Verify(object CubeOrMicroDerm, BestPracticePatient CurrentPatient)
		{
			// Checks only apply when the setting is "microderm"; any other value passes. The user
			// sees a message only when the install lookup failed, because a cached success leaves
			// error null.
			if (CubeOrMicroDerm.ToString() == "microderm")
			{
				if (!Microderm.IsMicroDermInstalled(out var error) || CurrentPatient == null || !CurrentPatient.IsCurrentPatient())
				{
					if (error != null)
					{
						MiraRen.Misc.Note(error + " Please contact support for assistance.");
						Logging.SendNote("BtnDradeNia_Click stopped {0}", CurrentPatient == null ? "null" : "not null");
					}
					else
						Logging.SendNote("BtnDradeNia_Click stopped {0}", CurrentPatient == null ? "null" : "not null");
					return false;
				}
			}
			return true;
		}



		public static bool LoadSettings(bool fullLoad = false, string filePath = null)
		{
			// The dictionary is replaced on every call, so keys that were only in memory are lost.
			// A load that fails partway leaves a partly filled dictionary.
			Settings = new Dictionary<SettingsEnum, object>();

			if (filePath == null)
			{
				filePath = SettingsConfig.APPLICATION_SETTINGS_PATH;
			}

			if (File.Exists(filePath))
			{
				//Settings file found
				bool loading = true;
				int tries = 0;
				while (loading)
				{
					if (tries >= 10)
					{
						var result = MessageBox.Show("Unable to access DradeNia settings file. Please ensure no other programs are currently accessing it. \nWould you like to retry or cancel?", "DradeNia", MessageBoxButtons.RetryCancel);
						if (result == System.Windows.Forms.DialogResult.Retry)
						{
							tries = 0;
						}
						else if (result == System.Windows.Forms.DialogResult.Cancel)
						{
							return false;
						}
					}

					try
					{
						using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
						using (var streamReader = new StreamReader(fileStream))
						{
							string line;
							while ((line = streamReader.ReadLine()) != null)
							{
								// The line is split at the first colon only, so values may
								// themselves contain colons. Lines without a colon or with an
								// unknown name are skipped.
								var index = line.IndexOf(':');
								if (index == -1)
								{
									continue;
								}

								SettingsEnum setting;
								// TryParse also accepts numeric text, so a line such as "3:x" is
								// read as the setting with value 3.
								if (!System.Enum.TryParse(line.Substring(0, index), out setting))
								{
									continue;
								}

								var value = line.Substring(index + 1);
								value = value.Trim(new[] { '\r', '\n' });

								object converted;
								// An empty value becomes null, which mirrors how SaveAppSettings
								// writes null. Text that is not valid base64 throws a
								// FormatException, which the non-IO branch below reports.
								if (value.Length == 0)
									converted = null;
								else if (Array.IndexOf(EncryptedSettingsList, setting) > -1)
									converted = Convert.FromBase64String(value);
								else
									converted = value;

								// A second line for the same setting, under any of its names,
								// makes Add throw. That is handled below as a non-IO error, so the
								// load shows the message and returns false.
								Settings.Add(setting, converted);
							}
							loading = false;
						}
					}
					catch (Exception ex)
					{
						if (ex.GetType() == typeof(IOException))
						{
							tries++;
							Thread.Sleep(500);
							continue;
						}
						else
						{
							System.Windows.Forms.MessageBox.Show("An error occurred. The error is as follows: \n" + ex.Message + " \n" + ex.StackTrace, "DradeNia");
							return false;
						}
					}
				}
			}

			// Defaults are filled in even when the file is missing or empty; a setting that is
			// absent or null gets its constant default.
			if (!Settings.ContainsKey(SettingsEnum.CubePassword))
			{
				Settings.Add(SettingsEnum.CubePassword, null);
			}

			if (!Settings.ContainsKey(SettingsEnum.CubeServer))
			{
				Settings.Add(SettingsEnum.CubeServer, DEFAULT_CUBE_SERVER);
			}
			else if (Settings[SettingsEnum.CubeServer] == null)
			{
				Settings[SettingsEnum.CubeServer] = DEFAULT_CUBE_SERVER;
			}

			if (!Settings.ContainsKey(SettingsEnum.CubeUsername))
			{
				Settings.Add(SettingsEnum.CubeUsername, DEFAULT_CUBE_USERNAME);
			}
			else if (Settings[SettingsEnum.CubeUsername] == null)
			{
				Settings[SettingsEnum.CubeUsername] = DEFAULT_CUBE_USERNAME;
			}

			if (!Settings.ContainsKey(SettingsEnum.CubeShareName))
			{
				Settings.Add(SettingsEnum.CubeShareName, DEFAULT_CUBE_SHARENAME);
			}
			else if (Settings[SettingsEnum.CubeShareName] == null)
			{
				Settings[SettingsEnum.CubeShareName] = DEFAULT_CUBE_SHARENAME;
			}

			// A plain load stops here and leaves the window position and the diagnostic flag
			// untouched.
			if (!fullLoad) return true;

			// The default position is horizontally centred and at the top of the screen, for
			// example (960, 0) on a primary screen 1920 pixels wide.
			int x = Screen.PrimaryScreen.Bounds.Width / 2;
			int y = 0;


			if (File.Exists(SettingsConfig.USER_SETTINGS_PATH))
			{
				using (var fileStream = new FileStream(SettingsConfig.USER_SETTINGS_PATH, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var streamReader = new StreamReader(fileStream))
				{
					string[] split = null;
					string line = streamReader.ReadLine();
					while (line != null)
					{
						if (line.Equals("d") ||
							line.Equals("d:"))
						{
							SettingsConfig.IsDiagnostic = true;
						}
						else
						{
							split = line.Split(new[] { ':' }, 2);
							if (split[0].Equals("x"))
							{
								x = int.Parse(split[1]);
								// These are stored as boxed ints rather than strings, which is why
								// SaveAppSettings leaves them out.
								SettingsConfig.Settings[SettingsConfig.SettingsEnum.PreferredX] = x;
							}
							else if (split[0].Equals("y"))
							{
								y = int.Parse(split[1]);
								SettingsConfig.Settings[SettingsConfig.SettingsEnum.PreferredY] = y;
							}
						}
						line = streamReader.ReadLine();
					}
				}
			}

			// A file named Diagnostic in the data folder also turns diagnostics on. Nothing here
			// ever sets the flag back to false.
			if (File.Exists(SettingsConfig.DATA_DIRECTORY + "\\Diagnostic"))
			{
				SettingsConfig.IsDiagnostic = true;
			}

			SettingsConfig.PreferredPosition = new Point(x, y);
			return true;
		}

		public static bool SaveAppSettings()
		{
			Logging.SendNote("Saving app settings");
			if (!Directory.Exists(SettingsConfig.DATA_DIRECTORY))
			{
				Directory.CreateDirectory(SettingsConfig.DATA_DIRECTORY);
			}

			bool saving = true;
			int tries = 0;

			Logging.SendNote("Saving user settings");
			while (saving)
			{
				if (tries >= 10)
				{
					var result = MessageBox.Show("Unable to write to DradeNia settings file. Please ensure no other programs are currently accessing it. \nWould you like to retry or cancel?", "DradeNia", MessageBoxButtons.RetryCancel);
					if (result == System.Windows.Forms.DialogResult.Retry)
					{
						tries = 0;
					}
					else if (result == System.Windows.Forms.DialogResult.Cancel)
					{
						return false;
					}
				}

				try
				{
					// SavePreferredPosition swallows its own errors, so it never causes a retry
					// here.
					SavePreferredPosition(SettingsConfig.PreferredPosition.X, SettingsConfig.PreferredPosition.Y);

					string fileContents = "";

					foreach (var setting in SettingsConfig.Settings)
					{
						// Besides belonging to the per-user file, these values are ints, and the
						// string cast below would throw on them.
						if (setting.Key == SettingsConfig.SettingsEnum.PreferredX ||
							setting.Key == SettingsConfig.SettingsEnum.PreferredY)
						{
							//do not save these settings - they're user-specific and stored in the AppData folder
							continue;
						}
						string value;
						if (setting.Value == null)
							value = string.Empty;
						else if (Array.IndexOf(EncryptedSettingsList, setting.Key) > -1)
							value = Convert.ToBase64String((byte[])setting.Value);
						else
						{
							value = (string)setting.Value;
						}
						// Each line has the form "Name:value\r\n"; encrypted values are written as
						// base64 and null values as an empty string.
						fileContents += string.Format("{0}:{1}\r\n", setting.Key, value);
					}

					System.IO.File.WriteAllText(SettingsConfig.APPLICATION_SETTINGS_PATH, fileContents);
					saving = false;
				}
				catch (Exception ex)
				{
					if (ex.GetType() == typeof(IOException))
					{
						tries++;
						Thread.Sleep(500);
						continue;
					}
					else
					{
						System.Windows.Forms.MessageBox.Show("An error occurred. The error is as follows: \n" + ex.Message + " \n" + ex.StackTrace, "DradeNia");
						return false;
					}
				}
			}
			return true;
		}

		private static string GetEncryptedSetting(SettingsEnum setting)
		{
			// Decryption uses LocalMachine scope, so it works for any user on this machine but not
			// with data copied from another machine. There it throws.
			if (Settings[setting] == null) return null;
			return Encoding.UTF8.GetString(
				ProtectedData.Unprotect((byte[])Settings[setting], entropy,
					DataProtectionScope.LocalMachine)
				);
		}

		private static void SetEncryptedSetting(SettingsEnum setting, string value)
		{
			byte[] encrypted;
			// A null value removes the setting, saves the file without it and then reloads. The
			// reload adds CubePassword back as null and drops the in-memory PreferredX and
			// PreferredY entries.
			if (value == null)
			{
				if (Settings.ContainsKey(setting))
				{
					Settings.Remove(setting);
					var saveSettings = SettingsConfig.SaveAppSettings();
					if (!saveSettings)
					{
						return;
					}
					//Reload Settings
					var loadSettings = SettingsConfig.LoadSettings(false);
					if (!loadSettings)
					{
						return;
					}
				}
			}
			else
			{
				//Encrypting password
				encrypted =
					ProtectedData.Protect(
						Encoding.UTF8.GetBytes(value),
						entropy,
						DataProtectionScope.LocalMachine
						);

				if (Settings.ContainsKey(setting))
				{
					Settings[setting] = encrypted;
				}
				else
				{
					Settings.Add(setting, encrypted);
				}

				// The result of the save is ignored, so the new value stays in memory even if the
				// write was cancelled.
				SettingsConfig.SaveAppSettings();
			}
		}

		/// <summary>
		/// Asks the cloud for the site's database password and records whether the site email
		/// and licence were verified.
		/// </summary>
		public static async Task VerifyDetailsAsync(string email, string licence)
		{
			try
			{
				// ConfigureAwait(false) lets the continuation run without the caller's context,
				// which GetPassword needs because it blocks on this task.
				DatabasePassword = await InstallationSite.GetDradeNiaPasswordAsync(email, licence).ConfigureAwait(false);
				IsVerified = true;
			}
			catch (Exception ex)
			{
				// Any failure clears the password, marks the site unverified and is logged
				// whatever the diagnostic flag says.
				DatabasePassword = null;
				IsVerified = false;
				Logging.SendNote(true, "Site verification failed: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Verifies the saved site email and licence; returns whether the password is known.
		/// </summary>
		public static bool GetPassword(object sender, EventArgs e)
		{
			Settings.TryGetValue(SettingsEnum.SiteEmail, out object email);
			Settings.TryGetValue(SettingsEnum.SiteLicence, out object licence);
			// With no saved email or licence, the site is marked unverified without asking the
			// cloud.
			if (email == null || licence == null)
			{
				IsVerified = false;
				return false;
			}
			// This blocks the caller until verification ends. VerifyDetailsAsync catches its own
			// exceptions, so Wait does not throw for a failed verification.
			Task.Run(() => VerifyDetailsAsync(email.ToString(), licence.ToString())).Wait();
			return DatabasePassword != null;
		}

		/// <summary>
		/// Logs in to Best Practice once the database password is known; force logs in again.
		/// </summary>
		public static void Login(bool force)
		{
			if (BestPractice.IsLoggedIn && !force) return;
			// Login counts as successful only when a database password is known and
			// BestPractice.IsOpen returns true.
			BestPractice.IsLoggedIn = DatabasePassword != null && BestPractice.IsOpen();
			Logging.SendNote(false, "Best Practice login: {0}", BestPractice.IsLoggedIn);
		}

		internal static string GetURL(string ID)
		{
			return string.Format(@"http://{0}/patientext/{1}", Settings[SettingsEnum.CubeServer], ID);
		}
	}
}
