/*
 * Tests the program's logic layer in three parts. GDTPatient writes a patient file whose lines are
 * checked field by field, and SettingsConfig loads and saves the application settings file at
 * SettingsConfig.APPLICATION_SETTINGS_PATH itself. InstallationSite checks contact details and
 * turns result codes into exceptions. The SettingsFiles fixture puts both settings files back
 * after the settings tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CloudSql;
using DradeNia.Logic;
using GDTInterface;
using Xunit;

namespace DradeNia.Tests
{
	public class GdtTests
	{
		[Fact]
		public void WrittenFileReadsBackLineByLine()
		{
			string path = Path.GetTempFileName();
			var patient = new GDTPatient("1234", "Jane", "Müller", new DateTime(1980, 3, 7), Sex.Female) { Version = "2.10", Height = 170, Weight = 65.5m };

			patient.WriteFile(path);

			byte[] bytes = File.ReadAllBytes(path);
			// The file is read as ISO-8859-1 and split on CRLF. Each line holds a three-digit
			// length, then a four-digit field code, then the content from index 7.
			var lines = Encoding.GetEncoding("ISO-8859-1").GetString(bytes).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(new[] { "8000", "8100", "9218", "3000", "3101", "3102", "3103", "3110", "3622", "3623" }, lines.Select(l => l.Substring(3, 4)));
			foreach (var line in lines)
				Assert.Equal(int.Parse(line.Substring(0, 3)), line.Length + 2);
			Assert.Equal("6301", lines[0].Substring(7));
			// The second line holds the size of the whole file in bytes.
			Assert.Equal(bytes.Length, int.Parse(lines[1].Substring(7)));
			// ü reads back correctly only if it was written as a single ISO-8859-1 byte.
			Assert.Equal("Müller", lines[4].Substring(7));
			// The birth date 7 March 1980 is written as ddMMyyyy, Female as 2 and the weight 65.5
			// with a point.
			Assert.Equal("07031980", lines[6].Substring(7));
			Assert.Equal("2", lines[7].Substring(7));
			Assert.Equal("65.5", lines[9].Substring(7));
			Assert.Equal(path, patient.FilePath);
		}

		[Fact]
		public void UnknownSexAndMissingMeasurementsAreLeftOut()
		{
			string path = Path.GetTempFileName();
			// Indeterminate sex and an unset Height or Weight leave their fields out of the file
			// rather than writing them empty.
			new GDTPatient("1", "A", "B", new DateTime(2000, 1, 1), Sex.Indeterminate).WriteFile(path, CommandType.SendData);

			var fields = File.ReadAllLines(path).Select(l => l.Substring(3, 4)).ToArray();
			Assert.DoesNotContain("3110", fields);
			Assert.DoesNotContain("3622", fields);
		}
	}

	/// <summary>
	/// xUnit builds the fixture before this class's tests and disposes it after them, which
	/// restores both settings files.
	/// </summary>
	public class SettingsTests : IClassFixture<SettingsFiles>
	{
		[Fact]
		public void ASettingLoadsUnderAllItsNames()
		{
			Directory.CreateDirectory(SettingsConfig.DATA_DIRECTORY);
			// Each line is NAME:value, and a setting can be named in more than one way:
			// CUBE_OR_MICRODERM and CubeNetwork load into CubeOrMicroDerm and CubeServer.
			File.WriteAllText(SettingsConfig.APPLICATION_SETTINGS_PATH, "CUBE_OR_MICRODERM:cube\r\nCubeNetwork:cube.local\r\nSUPPORT_EMAIL:site@clinic.example\r\nSiteLicence:\r\n");

			Assert.True(SettingsConfig.LoadSettings());

			Assert.Equal("cube", SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeOrMicroDerm]);
			Assert.Equal("cube.local", SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeServer]);
			Assert.Equal("site@clinic.example", SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteEmail]);
			// An empty value loads as null, and a setting missing from the file takes its default.
			Assert.Null(SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence]);
			Assert.Equal(SettingsConfig.DEFAULT_CUBE_USERNAME, SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeUsername]);
			// GetURL builds the link from the CubeServer value and the given id.
			Assert.Equal("http://cube.local/patientext/7", SettingsConfig.GetURL("7"));
		}

		[Fact]
		public void SavedSettingsLoadBack()
		{
			Directory.CreateDirectory(SettingsConfig.DATA_DIRECTORY);
			// The test starts from an empty file, then saves the two settings set here and reads
			// them back with LoadSettings(false).
			File.WriteAllText(SettingsConfig.APPLICATION_SETTINGS_PATH, "");
			SettingsConfig.LoadSettings();
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeOrMicroDerm] = "microderm";
			SettingsConfig.Settings[SettingsConfig.SettingsEnum.PatMappingTable] = "map";

			Assert.True(SettingsConfig.SaveAppSettings());
			SettingsConfig.LoadSettings(false);

			Assert.Equal("microderm", SettingsConfig.Settings[SettingsConfig.SettingsEnum.CubeOrMicroDerm]);
			Assert.Equal("map", SettingsConfig.Settings[SettingsConfig.SettingsEnum.PatMappingTable]);
		}
	}

	public class SiteValidationTests
	{
		[Theory]
		[InlineData("Mary Ann", "Smith", "a@b.example", "Sitename", "Invalid contact name entered. Only alphabetic characters are allowed.")]
		[InlineData("", "Smith", "a@b.example", "Sitename", "Firstname cannot be null.")]
		[InlineData("Jane", "Smith", "not an email", "Sitename", "Invalid email address: must follow the format 'name@name.domain'")]
		[InlineData("Jane", "Smith", "a@b.example", "Site 2", "Sitename must only contain alphabetic characters.")]
		[InlineData("Jane", "Smith", "a@b.example", "", "Sitename cannot be null.")]
		public void BadDetailsAreRejectedWithTheirMessage(string first, string surname, string email, string site, string message)
		{
			// Each case has one bad field and expects its exact message; the first case shows that
			// a space is refused in a first name.
			var e = Assert.Throws<ArgumentException>(() => new InstallationSite(first, surname, "0400 000 000", site, email));
			Assert.Equal(message, e.Message);
		}

		[Fact]
		public void GoodDetailsMakeASite()
		{
			// The site name Clinic Site, which has a space, is accepted, so in Site 2 it is the
			// digit that is refused.
			var site = new InstallationSite("Jane", "Smith", "0400 000 000", "Clinic Site", "jane@clinic.example");
			Assert.Equal("jane@clinic.example", site.ContactDetails.Email);
			// HardwareID is the computer id bytes read as UTF-8 text.
			Assert.Equal(Encoding.UTF8.GetString(MiraRen.Misc.GetComputerId(false)), site.HardwareID);
		}

		[Fact]
		public void CheckResultTurnsCodesIntoErrors()
		{
			// A code of 1 returns without throwing. 0 raises CloudSqlException, -1 and -2 raise
			// InstallationSiteException with their own messages, and 5 raises a plain Exception,
			// which Assert.Throws matches by exact type.
			InstallationSite.CheckResult(1);
			Assert.IsType<CloudSqlException>(Record.Exception(() => InstallationSite.CheckResult(0)));
			Assert.Equal("The installation site could not be found, please check you have the right site licence code.",
				Assert.Throws<InstallationSite.InstallationSiteException>(() => InstallationSite.CheckResult(-1)).Message);
			Assert.Equal("This device is already registered to a different installation site.",
				Assert.Throws<InstallationSite.InstallationSiteException>(() => InstallationSite.CheckResult(-2)).Message);
			Assert.Equal("something went wrong", Assert.Throws<Exception>(() => InstallationSite.CheckResult(5)).Message);
		}
	}
}
