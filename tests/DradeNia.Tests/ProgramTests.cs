/*
 * Drives the program's forms as a user would. Ui.Show creates and runs each form on its own STA
 * thread, and the tests read and set its controls through Ui.On on that thread. The tests cover
 * three forms: the settings form saving what VerifySettings needs, the setup form choosing its
 * finish button while Finalise waits for a click, and the uninstaller removing the program's files
 * and registry entries, plus the user data unless keepData is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using DradeNia.Logic;
using Microsoft.Win32;
using Xunit;

namespace DradeNia.Tests
{
	public class CubeSettingsTests : IClassFixture<SettingsFiles>
	{
		[Fact]
		public void VerifySettingsWantsTheFormsSettings()
		{
			Directory.CreateDirectory(SettingsConfig.DATA_DIRECTORY);
			// Only CubeOrMicroDerm is set, so VerifySettings fails until the form supplies the
			// rest.
			File.WriteAllText(SettingsConfig.APPLICATION_SETTINGS_PATH, "CubeOrMicroDerm:cube\r\n");
			SettingsConfig.LoadSettings(false);
			Assert.False(Cube.VerifySettings());

			// The form's thread owns its controls, so the fields are filled and Save is called
			// inside Ui.On; the 0 it returns only satisfies the Func.
			var form = Ui.Show(() => new CubeSettingsForm());
			Ui.On(form, () =>
			{
				Set(form, SettingsConfig.SettingsEnum.CubeServer, "127.0.0.1");
				Set(form, SettingsConfig.SettingsEnum.CubeShareName, "GDTin");
				Set(form, SettingsConfig.SettingsEnum.CubePassword, "s3cret");
				Set(form, SettingsConfig.SettingsEnum.BestPracticeRecallFile, "recall.txt");
				Set(form, SettingsConfig.SettingsEnum.PatMappingTable, "mapping");
				form.Save();
				return 0;
			});

			SettingsConfig.LoadSettings(false);
			Assert.True(Cube.VerifySettings());
			// The password reads back through SettingsConfig.CubePassword, but its plain text does
			// not appear in the settings file.
			Assert.Equal("s3cret", SettingsConfig.CubePassword);
			Assert.DoesNotContain("s3cret", File.ReadAllText(SettingsConfig.APPLICATION_SETTINGS_PATH));

			var again = Ui.Show(() => new CubeSettingsForm());
			// A second form loads the saved values into its fields, the password included.
			Assert.Equal("127.0.0.1", Ui.On(again, () => Get(again, SettingsConfig.SettingsEnum.CubeServer)));
			Assert.Equal("s3cret", Ui.On(again, () => Get(again, SettingsConfig.SettingsEnum.CubePassword)));
			again.Invoke(new Action(again.Close));
		}

		/// <summary>
		/// Each field is found by a control Name equal to the setting's enum name, and both helpers
		/// are called on the form's thread.
		/// </summary>
		static void Set(Form form, SettingsConfig.SettingsEnum setting, string text) => form.Controls[setting.ToString()].Text = text;

		static string Get(Form form, SettingsConfig.SettingsEnum setting) => form.Controls[setting.ToString()].Text;
	}

	public class SetupFormTests
	{
		/// <summary>
		/// Probe exposes the text of the form's btnFinish and a click on it.
		/// </summary>
		class Probe : SetupForm.SetupForm
		{
			public Probe() : base("Test", null, null, null) { }
			public string FinishText => btnFinish.Text;
			public void ClickFinish() => btnFinish.PerformClick();
		}

		[Theory]
		[InlineData(true, "Finish")]
		[InlineData(false, "Exit")]
		public void StepResultsChooseTheFinishButton(bool succeeds, string finish)
		{
			var form = Ui.Show(() => new Probe());
			bool? closedWith = null;
			form.OnFormClosedDelegate = ok => closedWith = ok;
			form.SetSteps("One", "Two");
			form.UpdateStep(0, "One done", true);
			form.UpdateStep(1, "Two running");
			form.UpdateStep(1, succeeds ? "Two done" : "Two failed", succeeds);
			// The failing case calls SetStepsFailure as well as marking the step failed.
			if (!succeeds) form.SetStepsFailure();

			// Finalise blocks until the finish button is clicked, so it runs on a pool thread; not
			// finishing within 300 ms shows it is still waiting.
			var finalise = Task.Run(() => form.Finalise());
			Assert.False(finalise.Wait(300));
			// After every step succeeds the button shows Finish and DoClose stays false; after a
			// failure it shows Exit and DoClose is true.
			Assert.Equal(finish, Ui.On(form, () => form.FinishText));
			Assert.Equal(!succeeds, form.DoClose);

			// The click through Invoke releases Finalise, and the close callback receives whether
			// the steps succeeded.
			form.Invoke(new Action(form.ClickFinish));
			Assert.True(finalise.Wait(5000));
			Assert.Equal(succeeds, closedWith);
		}
	}

	public class UninstallTests : IClassFixture<SettingsFiles>
	{
		/// <summary>
		/// Temporary folder that ProgramW6432 is set to during these tests.
		/// </summary>
		static readonly string ProgramFiles = Path.Combine(Path.GetTempPath(), "uninstall-test");

		static Uninstall.Uninstall Run(bool installed, bool keepData)
		{
			Environment.SetEnvironmentVariable("ProgramW6432", ProgramFiles);
			// Static fields keep their values across tests in one process, so the private
			// _IsDradeNiaInstalled is set back to null through reflection before each run.
			typeof(Uninstall.Uninstall).GetField("_IsDradeNiaInstalled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
			if (installed)
			{
				// The installed state is built from the program file, the uninstall and startup
				// registry entries and a user settings file.
				Directory.CreateDirectory(SettingsConfig.PROGRAM_DIRECTORY);
				File.WriteAllText(Path.Combine(SettingsConfig.PROGRAM_DIRECTORY, "DradeNia.exe"), "");
				Registry.LocalMachine.CreateSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL).Dispose();
				using (var run = Registry.LocalMachine.CreateSubKey(SettingsConfig.REGISTRY_KEY_STARTUP))
					run.SetValue("DradeNia", "DradeNia.exe");
				Directory.CreateDirectory(SettingsConfig.USER_DATA_DIRECTORY);
				File.WriteAllText(SettingsConfig.USER_SETTINGS_PATH, "x:0\r\ny:0\r\n");
			}
			else if (Directory.Exists(ProgramFiles))
				Directory.Delete(ProgramFiles, true);

			Uninstall.Program.keepData = keepData;
			var form = Ui.Show(() => new Uninstall.Uninstall("Uninstall", null, null, null));
			// RunUninstall is private, so it is called through reflection with the shown form; it
			// runs with the static keepData flag set just before.
			typeof(Uninstall.Program).GetMethod("RunUninstall", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { form });
			return form;
		}

		/// <summary>
		/// The step labels are read in control order on the form's thread.
		/// </summary>
		static string[] Steps(Form form) => Ui.On(form, () => form.Controls.OfType<Label>().Select(l => l.Text).ToArray());

		[Fact]
		public void RemovesEverythingButTheKeptData()
		{
			var form = Run(true, true);

			// With keepData the list has no user-data step, and the user settings file is still
			// there.
			Assert.Equal(new[] { "Setup initialised", "DradeNia is installed", "Ended DradeNia process", "Removed registry entries", "Uninstall successful" }, Steps(form));
			Assert.Null(Registry.LocalMachine.OpenSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL));
			Assert.True(File.Exists(SettingsConfig.USER_SETTINGS_PATH));
			form.Invoke(new Action(form.Close));
		}

		[Fact]
		public void RemovesTheUserDataFolders()
		{
			var form = Run(true, false);

			// Without keepData the fourth label reports the user data removal, and both data
			// folders are gone.
			Assert.Equal("Removed user data", Steps(form)[3]);
			Assert.False(Directory.Exists(SettingsConfig.USER_DATA_DIRECTORY));
			Assert.False(Directory.Exists(SettingsConfig.DATA_DIRECTORY));
			form.Invoke(new Action(form.Close));
		}

		[Fact]
		public void StopsWhenDradeNiaIsNotInstalled()
		{
			var form = Run(false, true);

			// When nothing is installed the second label says so and the form is set to close.
			Assert.Equal("DradeNia isn't installed", Steps(form)[1]);
			Assert.True(form.DoClose);
			form.Invoke(new Action(form.Close));
		}
	}
}
