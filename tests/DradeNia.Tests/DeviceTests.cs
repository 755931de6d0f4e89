using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Automation;
using BraraTix.BestPracticeInterface;
using DradeNia.Logic;
using MiraRen;
using Xunit;

namespace DradeNia.Tests
{
	/// <summary>
	/// Through the Best Practice, Windows desktop and device stand-ins.
	/// </summary>
	public class BestPracticeTests : IDisposable
	{
		public void Dispose() => StandIns.CloseBestPractice();

		[Fact]
		public void ReadsTheOpenPatient()
		{
			StandIns.OpenPatient(1234, "Jane", "Citizen", "1980-03-07", "Female");

			var patient = BestPractice.GetOpenPatient();

			Assert.Equal(1234, patient.ID);
			Assert.Equal("Jane", patient.FirstName);
			Assert.Equal("Citizen", patient.LastName);
			Assert.Equal(new DateTime(1980, 3, 7), patient.BirthDate);
			Assert.Equal("Female", patient.Gender);
			Assert.True(patient.IsCurrentPatient());
			using (var bp = BestPractice.GetProcess())
			{
				var window = BestPractice.GetPatientWindowFromProcess(bp);
				// Only the patient window is open, so no Edit patient dialog may be found among
				// its children.
				Assert.Null(window.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.NameProperty, "Edit patient")));
				Assert.False(window.IsMinimized());
			}
		}

		[Fact]
		public void APatientWithoutBirthDateHasNone()
		{
			// A birth date of "-" must yield a null BirthDate.
			StandIns.OpenPatient(77, "Sam", "Doe", "-", "Male");

			Assert.Null(BestPractice.GetOpenPatient().BirthDate);
		}

		[Fact]
		public void IconShowsOnlyWhileBestPracticeIsInFront()
		{
			// The check is private and static, so it is called by reflection; with no patient open
			// it gives false.
			var showable = typeof(FloatingIcon).GetMethod("IsFloatingIconShowable", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.False((bool)showable.Invoke(null, null));

			StandIns.OpenPatient(1234, "Jane", "Citizen", "1980-03-07", "Female");
			Assert.True((bool)showable.Invoke(null, null));
			Assert.True(BestPractice.IsActive());

			// Another window is opened to take the front, and the wait gives it time to appear
			// before the icon and IsActive checks must turn false.
			using (var other = Process.Start(new ProcessStartInfo("display", "-size 300x200 xc:white") { UseShellExecute = false }))
			{
				Thread.Sleep(2500);
				Assert.False((bool)showable.Invoke(null, null));
				Assert.False(BestPractice.IsActive());
				other.Kill();
			}
		}

		[Fact]
		public void IsInstalledFollowsTheStandInsInstall()
		{
			// IsInstalled caches its answer in this private field; clearing it to null makes the
			// next read check again.
			var cached = typeof(BestPractice).GetField("_IsInstalled", BindingFlags.NonPublic | BindingFlags.Static);
			StandIns.Script("start-desktop.sh");
			cached.SetValue(null, null);
			Assert.True(BestPractice.IsInstalled);

			Process.Start(new ProcessStartInfo(Path.Combine(StandIns.Run, "Best Practice"), $"\"{Path.Combine(StandIns.Run, "BestPractice", "Best Practice.exe")}\" uninstall") { UseShellExecute = false }).WaitForExit();
			cached.SetValue(null, null);
			Assert.False(BestPractice.IsInstalled);
			StandIns.Script("start-desktop.sh");
		}
	}

	public class SendPatientTests : IClassFixture<SettingsFiles>, IDisposable
	{
		public void Dispose() => StandIns.CloseBestPractice();

		/// <summary>
		/// Shows a FloatingIcon for the given system, calls its private Logo_Click on the icon's
		/// own thread as a click would, then closes it; diagnostic mode is switched off first.
		/// </summary>
		static void ClickLogo(DataSystemType system)
		{
			SettingsConfig.IsDiagnostic = false;
			var icon = Ui.Show(() => new FloatingIcon(system, false));
			var click = typeof(FloatingIcon).GetMethod("Logo_Click", BindingFlags.NonPublic | BindingFlags.Instance);
			icon.Invoke(new Action(() => click.Invoke(icon, null)));
			icon.Invoke(new Action(icon.Close));
		}

		/// <summary>
		/// Polls every 250 ms, at most 40 times (10 seconds), until the file exists and holds the
		/// end marker, then reads it whether the marker came or not, so a file never written throws
		/// here.
		/// </summary>
		static string WaitFor(string file, string end)
		{
			for (int i = 0; i < 40 && !(File.Exists(file) && File.ReadAllText(file).Contains(end)); i++)
				Thread.Sleep(250);
			return File.ReadAllText(file);
		}

		static void Settings(string device)
		{
			Directory.CreateDirectory(SettingsConfig.DATA_DIRECTORY);
			File.Delete(SettingsConfig.DATA_DIRECTORY + @"\Diagnostic");
			File.WriteAllText(SettingsConfig.APPLICATION_SETTINGS_PATH, $"CubeOrMicroDerm:{device}\r\nCubeServer:127.0.0.2\r\nCubeShareName:GDTin\r\nBestPracticeRecallFile:recall\r\nPatMappingTable:mapping\r\n");
			SettingsConfig.LoadSettings(false);
		}

		[Fact]
		public void ACubeClickSendsThePatientToTheCube()
		{
			StandIns.Script("start-devices.sh");
			Settings("cube");
			File.Delete("/127.0.0.2/GDTin/export.gdt");
			string browserLog = Path.Combine(StandIns.Run, "browser.log");
			File.Delete(browserLog);
			StandIns.OpenPatient(4321, "Ann", "Lee", "1975-12-01", "Female");

			ClickLogo(DataSystemType.HeineCube);

			var export = File.ReadAllLines("/127.0.0.2/GDTin/export.gdt");
			// Dropping the three-character length in front of each GDT line leaves field 3000
			// followed by the patient ID, 4321.
			Assert.Contains("30004321", export.Select(line => line.Substring(3)));
			Assert.Contains("<h1>Heine Cube: patient 4321</h1>", WaitFor(browserLog, "</html>"));
		}

		[Fact]
		public void AWrongShareGivesTheWindowsError()
		{
			// 53 is the Windows error for a network path that is not found; the right share with
			// the same credentials gives 0.
			var error = Assert.Throws<Win32Exception>(() => new NetworkAccess(@"\\127.0.0.2\Nowhere", "cubegdt", "cubegdt"));
			Assert.Equal(53, error.NativeErrorCode);
			Assert.Equal(0, NetworkAccess.TestCredentials(@"\\127.0.0.2\GDTin", "cubegdt", "cubegdt"));
		}

		[Fact]
		public void AMicrodermClickHandsThePatientToTheMicroderm()
		{
			StandIns.Script("start-devices.sh");
			Settings("microderm");
			string log = Path.Combine(StandIns.Run, "MicroDermApp", "md4.log");
			File.Delete(log);
			StandIns.OpenPatient(555, "Bo", "Tan", "2001-02-03", "Male");

			ClickLogo(DataSystemType.Microderm);

			// 2001-02-03 comes out as 03022001 (day, month, year), and Male as sex 1.
			Assert.Contains("Patient 555: Bo Tan, born 03022001, sex 1", WaitFor(log, "\n"));
			Assert.False(SettingsConfig.Verify("microderm", null));
			Process.Start("pkill", "-f MD4.exe").WaitForExit();
		}
	}
}
