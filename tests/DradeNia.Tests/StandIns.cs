using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CloudSql;
using DradeNia.Logic;

namespace DradeNia.Tests
{
	/// <summary>
	/// Starts the stand-ins in stubs/ as a user would, through their scripts.
	/// </summary>
	internal static class StandIns
	{
		public static readonly string Stubs = FindStubs();
		public static string Run => Path.Combine(Stubs, ".run");

		static string FindStubs()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "native")))
				dir = dir.Parent;
			return Path.Combine(dir.FullName, "stubs");
		}

		static StandIns()
		{
			// As the start commands do: the native stand-ins, the browser links and the shell stand-ins.
			Environment.SetEnvironmentVariable("PATH", Path.Combine(Run, "browser") + ":" + Path.Combine(Stubs, "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
		}

		public static void Script(string name, params string[] args)
		{
			using (var script = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(Stubs, name)}\" {string.Join(" ", args)}") { UseShellExecute = false }))
			{
				script.WaitForExit();
				if (script.ExitCode != 0) throw new InvalidOperationException(name + " failed");
			}
		}

		/// <summary>
		/// Opens a patient in the Best Practice stand-in (birth date yyyy-MM-dd or -).
		/// </summary>
		public static void OpenPatient(int id, string first, string last, string birthDate, string sex)
		{
			Script("start-desktop.sh", id.ToString(), first, last, birthDate, sex);
			Thread.Sleep(1500);
		}

		public static void CloseBestPractice()
		{
			foreach (var bp in Process.GetProcessesByName("Best Practice"))
			{
				bp.Kill();
				bp.WaitForExit();
			}
		}
	}

	/// <summary>
	/// Puts both settings files back as they were before the tests of a class.
	/// </summary>
	public sealed class SettingsFiles : IDisposable
	{
		static readonly (string Folder, string File)[] Files = { (SettingsConfig.DATA_DIRECTORY, SettingsConfig.APPLICATION_SETTINGS_PATH), (SettingsConfig.USER_DATA_DIRECTORY, SettingsConfig.USER_SETTINGS_PATH) };
		readonly byte[][] before = Files.Select(f => File.Exists(f.File) ? File.ReadAllBytes(f.File) : null).ToArray();

		public void Dispose()
		{
			for (int i = 0; i < Files.Length; i++)
				if (before[i] != null)
				{
					Directory.CreateDirectory(Files[i].Folder);
					File.WriteAllBytes(Files[i].File, before[i]);
				}
				else if (File.Exists(Files[i].File))
					File.Delete(Files[i].File);
		}
	}

	/// <summary>
	/// Puts the rows of the cloud stand-in's tables back as they were before the tests of a class.
	/// </summary>
	public sealed class CloudRows : IDisposable
	{
		public CloudRows() => Each("CREATE OR REPLACE TABLE {0}_before AS SELECT * FROM {0}");

		public void Dispose() => Each("DELETE FROM {0}; INSERT INTO {0} SELECT * FROM {0}_before; DROP TABLE {0}_before");

		static void Each(string sql)
		{
			foreach (var table in new[] { "sites", "devices", "settings", "clicks" })
				CloudSqlMisc.OpenNonQuery(string.Format(sql, table), "https://service.example/");
		}
	}
}
