using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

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
}
