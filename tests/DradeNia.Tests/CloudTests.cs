using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CloudSql;
using DradeNia.Logic;
using MiraRen;
using Xunit;

namespace DradeNia.Tests
{
	/// <summary>
	/// Against the cloud stand-in that stubs/start-cloud.sh starts.
	/// </summary>
	public class CloudTests : IClassFixture<CloudRows>
	{
		const string Cloud = "https://service.example/";

		[Fact]
		public void RecordSetsCarryRowsFieldsAndNulls()
		{
			// Two rows: the first carries a number, text with markup-like and accented characters,
			// a NULL and the bytes 00 FF, and the second has NULL in its last two columns.
			var reader = CloudSqlMisc.OpenRecordSet("SELECT 1 AS n, 'a&b <~> é' AS s, NULL AS z, UNHEX('00FF') AS b UNION ALL SELECT 2, 'x', NULL, NULL", Cloud);

			Assert.True(reader.Read());
			Assert.Equal(1, Convert.ToInt32(reader["n"]));
			Assert.Equal("a&b <~> é", reader["s"]);
			Assert.Equal(DBNull.Value, reader["z"]);
			Assert.Equal(new byte[] { 0, 255 }, reader[3]);
			Assert.True(reader.Read());
			Assert.Equal(2, Convert.ToInt32(reader[0]));
			Assert.False(reader.Read());
			// Fields describes the columns per result set, and the text column of the first set
			// must report string.
			Assert.Equal(typeof(string), reader.Fields[0]["s"].Type);

			// Two statements give two result sets; MoveNext leaves the first after only one of its
			// two rows is read, and the next Read gets the single row of the second.
			var sets = CloudSqlMisc.OpenRecordSet("SELECT 1 AS n UNION ALL SELECT 2; SELECT 3 AS m", Cloud);
			Assert.True(sets.Read());
			Assert.True(sets.MoveNext());
			Assert.True(sets.Read());
			Assert.Equal(3, Convert.ToInt32(sets["m"]));
		}

		[Fact]
		public void ColumnNamesWithQuotesReadBack()
		{
			// The column is named after its expression, quotes included, and its value must still
			// come back.
			Assert.Equal("abcd", CloudSqlMisc.OpenScalar("SELECT CONCAT('ab', 'cd')", Cloud));
		}

		[Fact]
		public async Task ScalarsRowsAffectedAndOutputParameters()
		{
			// 40 plus the parameter 2 gives 42, which must come back as a long.
			Assert.Equal(42L, CloudSqlMisc.OpenScalar("SELECT 40 + CAST(@pTwo AS SIGNED)", Cloud, new CloudSqlParameter("@pTwo", CloudSqlDbType.Int32) { Value = 2 }));

			// The create and the insert go as one command, and the count expected is 3, the rows
			// the insert adds.
			Assert.Equal(3, await CloudSqlMisc.OpenNonQueryAsync("CREATE TEMPORARY TABLE scratch (n INT); INSERT INTO scratch VALUES (1), (2), (3)", Cloud));

			// The server sets the output parameter to 21 times 2, and the client must copy the 42
			// back into it as a long.
			var doubled = new CloudSqlParameter("@pOut", CloudSqlDbType.Int64) { Direction = ParameterDirection.Output };
			await CloudSqlMisc.OpenNonQueryAsync("SET @pOut = @pIn * 2", Cloud, new CloudSqlParameter("@pIn", CloudSqlDbType.Int32) { Value = 21 }, doubled);
			Assert.Equal(42L, doubled.Value);
		}

		[Fact]
		public async Task ErrorRepliesAndConnectionChecks()
		{
			// Asking for an unknown table gives a CloudSqlException whose message names that
			// table.
			var error = await Assert.ThrowsAsync<CloudSqlException>(() => CloudSqlMisc.OpenScalarAsync("SELECT * FROM nowhere", Cloud));
			Assert.Contains("nowhere", error.Message);

			Assert.True(CloudSqlMisc.IsValidServerPath("http://service.example/", out Exception none));
			// The test relies on nothing answering on port 9 here; the check then returns false
			// and hands out the exception.
			Assert.False(CloudSqlMisc.IsValidServerPath("http://127.0.0.1:9/", out Exception refused));
			Assert.NotNull(refused);
			Assert.Null(await CloudSqlMisc.CheckConnectionsAsync());
		}

		[Fact]
		public async Task NoPasswordIsSentWithoutSsl()
		{
			// The listener plays the server at a fixed local port to capture the raw request body,
			// then answers 500 so the pending command ends in a CloudSqlException.
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:8931/");
			listener.Start();
			var command = new CloudSqlCommand(new CloudSqlConnection("http://127.0.0.1:8931/", "s3cret") { UseSSL = false }) { CommandText = "SELECT 1;" };
			var sent = command.ExecuteScalarAsync();
			var context = await listener.GetContextAsync();
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			context.Response.StatusCode = 500;
			context.Response.Close();
			listener.Stop();

			await Assert.ThrowsAsync<CloudSqlException>(() => sent);
			// With UseSSL off, the body must carry the query but not the connection password.
			Assert.Contains("SELECT", body);
			Assert.DoesNotContain("s3cret", body);
		}

		[Fact]
		public async Task EncryptsWithTheCloudsPublicKey()
		{
			// Both calls encrypt the same three bytes; 512-byte results fit a 4096-bit key, and
			// the two differ because RSA padding is randomized.
			var first = await CloudSqlMisc.RSAEncryptBytesAsync(null, new byte[] { 1, 2, 3 });
			var second = await CloudSqlMisc.RSAEncryptBytesAsync(null, new byte[] { 1, 2, 3 });

			Assert.Equal(512, first.Length);
			Assert.NotEqual(first, second);
		}

		[Fact]
		public async Task RegistrationAndUsageCalls()
		{
			// These deletes clear this computer's device and its site, found by the 64-byte
			// SHA-512 of the computer id, and any site under the test email, so registration
			// starts from nothing; Settings is then replaced with just a licence of 64 'c'
			// characters.
			var device = new CloudSqlParameter("@pDevice", CloudSqlDbType.Binary, 64) { Value = new SHA512CryptoServiceProvider().ComputeHash(Misc.GetComputerId(false)) };
			await CloudSqlMisc.OpenNonQueryAsync("DELETE s, d FROM devices d JOIN sites s ON s.id = d.site_id WHERE d.device_hash = @pDevice", Cloud, device);
			await CloudSqlMisc.OpenNonQueryAsync("DELETE FROM sites WHERE email = @pEmail", Cloud, new CloudSqlParameter("@pEmail", CloudSqlDbType.VarChar, 256) { Value = "test@clinic.example" });
			SettingsConfig.Settings = new Dictionary<SettingsConfig.SettingsEnum, object> { { SettingsConfig.SettingsEnum.SiteLicence, new string('c', 64) } };

			// Unregistered, the check gives 0 and the server refuses a usage click.
			Assert.Equal(0, await InstallationSite.DeviceAlreadyRegisteredAsync());
			Assert.Equal("The current device is not registered", (await Assert.ThrowsAsync<CloudSqlException>(() => UserInfo.AddDradeNiaClickAsync())).Message);

			// After registering, the same email is refused by the server as a CloudSqlException,
			// while a new email from the same machine is refused with an
			// InstallationSiteException.
			await new InstallationSite("Jane", "Smith", "0400 000 000", "Test Clinic", "test@clinic.example").RegisterInstallationSiteAsync();
			Assert.Equal(1, InstallationSite.DeviceAlreadyRegistered());
			Assert.Equal("A site is already registered under the specified email address.",
				(await Assert.ThrowsAsync<CloudSqlException>(() => new InstallationSite("Jo", "Bloggs", "1", "Other Clinic", "test@clinic.example").RegisterInstallationSiteAsync())).Message);
			Assert.Equal("Machine ID already registered to another installation site.",
				(await Assert.ThrowsAsync<InstallationSite.InstallationSiteException>(() => new InstallationSite("Jo", "Bloggs", "1", "Other Clinic", "other@clinic.example").RegisterInstallationSiteAsync())).Message);

			// Each usage call now updates one row.
			Assert.Equal(1, await UserInfo.AddDradeNiaClickAsync());
			Assert.Equal(1, await UserInfo.UpdateBPSettingAsync(SettingsConfig.SettingsEnum.CubeShareName, "GDTin"));
			Assert.Equal(1, await UserInfo.UpdateEncryptedBPSettingAsync(SettingsConfig.SettingsEnum.CubePassword, "s3cret"));

			// The licence calls reach the licence server's stand-in, which always refuses.
			Assert.Equal("The installation site could not be found, please check you have the right site licence code.",
				Assert.Throws<InstallationSite.InstallationSiteException>(() => InstallationSite.RegisterDeviceWithSite(new string('a', 64))).Message);
			// With the licence refused, password retrieval throws and verification leaves the
			// settings unverified with no database password.
			await Assert.ThrowsAsync<InstallationSite.InstallationSiteException>(() => InstallationSite.GetDradeNiaPasswordAsync("test@clinic.example", new string('a', 64)));
			await SettingsConfig.VerifyDetailsAsync("test@clinic.example", new string('a', 64));
			Assert.False(SettingsConfig.IsVerified);
			Assert.Null(SettingsConfig.DatabasePassword);
		}
	}
}
