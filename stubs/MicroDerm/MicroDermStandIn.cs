// Stand-in for the VISIOMED microDERM software (MD4.exe), which can't be had here.
// "MD4.exe install <program folder> <import folder>" writes the keys that DradeNia reads
// (HKLM\SOFTWARE\Visiomed\microderm: AppPath, MDExeFile; ...\MDCOMInterface: GDTImportPathName,
// GDTImportFileName = import.gdt), puts MD4.exe in the program folder and makes the import folder
// (Mono refuses the access rule DradeNia would set on a folder it makes). "uninstall" removes the
// keys. Run with no arguments, as DradeNia starts it, it reads the GDT file in the import folder
// and shows that patient; it also writes the patient to md4.log beside itself.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

static class MicroDermStandIn
{
	const string Key = @"SOFTWARE\Visiomed\microderm";

	[STAThread]
	static int Main(string[] args)
	{
		if (args.Length == 3 && args[0] == "install")
		{
			Directory.CreateDirectory(args[1]);
			Directory.CreateDirectory(args[2]);
			File.Copy(typeof(MicroDermStandIn).Assembly.Location, Path.Combine(args[1], "MD4.exe"), true);
			using (var key = Registry.LocalMachine.CreateSubKey(Key))
			{
				key.SetValue("AppPath", Path.GetFullPath(args[1]));
				key.SetValue("MDExeFile", "MD4.exe");
			}
			using (var key = Registry.LocalMachine.CreateSubKey(Key + @"\MDCOMInterface"))
			{
				key.SetValue("GDTImportPathName", Path.GetFullPath(args[2]));
				key.SetValue("GDTImportFileName", "import.gdt");
			}
			return 0;
		}
		if (args.Length == 1 && args[0] == "uninstall")
		{
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Visiomed", false);
			return 0;
		}

		string file;
		using (var key = Registry.LocalMachine.OpenSubKey(Key + @"\MDCOMInterface"))
			file = Path.Combine((string)key.GetValue("GDTImportPathName"), (string)key.GetValue("GDTImportFileName"));
		var fields = File.ReadAllLines(file, Encoding.GetEncoding("ISO-8859-1"))
			.Where(line => line.Length >= 7)
			.GroupBy(line => line.Substring(3, 4))
			.ToDictionary(g => g.Key, g => g.First().Substring(7));
		string patient = $"Patient {Get(fields, "3000")}: {Get(fields, "3102")} {Get(fields, "3101")}, born {Get(fields, "3103")}, sex {Get(fields, "3110")}";
		File.AppendAllText(Path.Combine(Path.GetDirectoryName(typeof(MicroDermStandIn).Assembly.Location), "md4.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {patient}\n");
		var window = new Form { Text = "microDERM", ClientSize = new Size(480, 120), StartPosition = FormStartPosition.CenterScreen };
		window.Controls.Add(new Label { Text = patient, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
		Application.Run(window);
		return 0;
	}

	static string Get(Dictionary<string, string> fields, string id) => fields.TryGetValue(id, out var value) ? value : "";
}
