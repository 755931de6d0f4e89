// Stand-in for Best Practice, the practice software DradeNia floats over (it can't be had here).
// "Best Practice.exe install <folder>" writes EXEPath under HKLM\SOFTWARE\Best Practice
// Software\Best Practice\General and puts "Best Practice.EXE" in that folder; "uninstall" removes
// the key. "Best Practice.exe <id> <first name> <last name> <birth date yyyy-MM-dd or -> <sex>"
// opens that patient: it writes PatientID under HKCU\Software\Best Practice Software\Best
// Practice\General and shows a patient window with a pane holding a tool bar with "Jump" and a
// menu bar (MenuBar) whose Open menu holds Demographics, which opens the "Edit patient" dialog.
// It serves that window's control tree to the UI Automation stand-in (stubs/UIAutomation) over
// the named pipe "BestPracticeUIA" (protocol in stubs/UIAutomation/Automation.cs).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class BestPracticeStandIn
{
	const string Key = @"SOFTWARE\Best Practice Software\Best Practice\General";

	[STAThread]
	static int Main(string[] args)
	{
		if (args.Length == 2 && args[0] == "install")
		{
			string folder = Path.GetFullPath(args[1]);
			File.Copy(typeof(BestPracticeStandIn).Assembly.Location, Path.Combine(folder, "Best Practice.EXE"), true);
			using (var key = Registry.LocalMachine.CreateSubKey(Key))
				key.SetValue("EXEPath", folder);
			return 0;
		}
		if (args.Length == 1 && args[0] == "uninstall")
		{
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Best Practice Software", false);
			return 0;
		}
		if (args.Length != 5)
		{
			Console.Error.WriteLine("usage: \"Best Practice.exe\" install <folder> | uninstall | <id> <first> <last> <yyyy-MM-dd or -> <sex>");
			return 2;
		}
		using (var key = Registry.CurrentUser.CreateSubKey(Key))
			key.SetValue("PatientID", int.Parse(args[0]), RegistryValueKind.DWord);
		string birthDate = args[3] == "-" ? "" : DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture).ToShortDateString();
		var window = new PatientWindow(args[1], args[2], birthDate, args[4]) { Text = $"{args[2]}, {args[1]} ({args[0]})" };
		new Thread(() => Serve(window)) { IsBackground = true }.Start();
		Application.Run(window);
		return 0;
	}

	/// <summary>
	/// Answers one request per connection; the tree is read and the actions done on the UI thread.
	/// The next pipe instance is made before the last one closes, so the pipe is always there.
	/// </summary>
	static void Serve(PatientWindow window)
	{
		var pipe = NewPipe();
		while (true)
		{
			pipe.WaitForConnection();
			var next = NewPipe();
			try
			{
				var reader = new StreamReader(pipe);
				var writer = new StreamWriter(pipe) { AutoFlush = true };
				var request = reader.ReadLine()?.Split('\t') ?? new string[0];
				if (request.Length == 1 && request[0] == "TREE")
					foreach (var line in (List<string>)window.Invoke(new Func<List<string>>(window.Tree)))
						writer.WriteLine(line);
				else if (request.Length == 2)
					writer.WriteLine((bool)window.Invoke(new Func<string, string, bool>(window.Act), request[0], request[1]) ? "OK" : "GONE");
				writer.WriteLine();
			}
			catch (IOException) { }
			pipe.Dispose();
			pipe = next;
		}
	}

	static NamedPipeServerStream NewPipe() =>
		new NamedPipeServerStream("BestPracticeUIA", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
}

class PatientWindow : Form
{
	readonly ToolStripMenuItem openItem = new ToolStripMenuItem("Open");
	readonly ToolStripMenuItem demographicsItem = new ToolStripMenuItem("Demographics");
	readonly string FirstName, LastName, BirthDate, Sex;
	Form editPatient;

	public PatientWindow(string firstName, string lastName, string birthDate, string sex)
	{
		FirstName = firstName;
		LastName = lastName;
		BirthDate = birthDate;
		Sex = sex;
		ClientSize = new Size(640, 420);
		StartPosition = FormStartPosition.Manual;
		Location = new Point(100, 100);
		var pane = new Panel { Dock = DockStyle.Fill, BackColor = Color.AliceBlue };
		var toolBar = new ToolStrip();
		toolBar.Items.Add("Jump");
		pane.Controls.Add(toolBar);
		pane.Controls.Add(new Label { Text = $"{firstName} {lastName}\nBorn {birthDate}\n{sex}", Location = new Point(20, 60), AutoSize = true });
		var menuBar = new MenuStrip { Name = "MenuBar" };
		openItem.DropDownItems.Add(demographicsItem);
		menuBar.Items.Add(openItem);
		demographicsItem.Click += (s, e) => ShowEditPatient();
		Controls.Add(pane);
		Controls.Add(menuBar);
		MainMenuStrip = menuBar;
	}

	void ShowEditPatient()
	{
		editPatient = new Form { Text = "Edit patient", ClientSize = new Size(320, 160), StartPosition = FormStartPosition.CenterParent };
		editPatient.Controls.Add(new TextBox { Name = "102", Text = FirstName, Location = new Point(10, 10) });
		editPatient.Controls.Add(new TextBox { Name = "101", Text = LastName, Location = new Point(10, 40) });
		editPatient.Controls.Add(new Label { Name = "105", Text = BirthDate, Location = new Point(10, 70) });
		editPatient.Controls.Add(new Label { Name = "106", Text = Sex, Location = new Point(10, 100) });
		editPatient.FormClosed += (s, e) => editPatient = null;
		editPatient.Show(this);
	}

	/// <summary>
	/// One line a node: id, parent, name, automation id, control type, localized control type,
	/// process id, native window, patterns, value, selected.
	/// </summary>
	public List<string> Tree()
	{
		int pid = Process.GetCurrentProcess().Id;
		var lines = new List<string>();
		void Node(string id, string parent, string name, string automationId, string type, string localized, IntPtr window, string patterns = "", string value = "") =>
			lines.Add(string.Join("\t", id, parent, name, automationId, type, localized, pid, (long)window, patterns, value, "0"));

		Node("w", "", Text, "", "Window", "window", Handle, "WindowPatternIdentifiers.Pattern");
		Node("w/pane", "w", "", "", "Pane", "pane", IntPtr.Zero);
		Node("w/pane/tools", "w/pane", "", "", "ToolBar", "tool bar", IntPtr.Zero);
		Node("w/pane/tools/jump", "w/pane/tools", "Jump", "", "Button", "button", IntPtr.Zero, "InvokePatternIdentifiers.Pattern");
		Node("w/menu", "w", "Application", "MenuBar", "MenuBar", "menu bar", IntPtr.Zero);
		Node("w/menu/open", "w/menu", "Open", "", "MenuItem", "menu item", IntPtr.Zero, "ExpandCollapsePatternIdentifiers.Pattern");
		if (openItem.DropDown.Visible)
		{
			Node("w/menu/open/menu", "w/menu/open", "Open", "", "Menu", "menu", IntPtr.Zero);
			Node("w/menu/open/menu/demographics", "w/menu/open/menu", "Demographics", "", "MenuItem", "menu item", IntPtr.Zero, "InvokePatternIdentifiers.Pattern");
		}
		if (editPatient != null)
		{
			Node("w/edit", "w", editPatient.Text, "", "Window", "dialog", editPatient.Handle, "WindowPatternIdentifiers.Pattern");
			foreach (Control field in editPatient.Controls)
			{
				if (field is TextBox)
					Node("w/edit/" + field.Name, "w/edit", "", field.Name, "Edit", "edit", IntPtr.Zero, "ValuePatternIdentifiers.Pattern", field.Text);
				else
					Node("w/edit/" + field.Name, "w/edit", field.Text, field.Name, "Text", "text", IntPtr.Zero);
			}
		}
		return lines;
	}

	public bool Act(string verb, string id)
	{
		switch (verb + " " + id)
		{
			case "EXPAND w/menu/open": openItem.ShowDropDown(); return true;
			case "COLLAPSE w/menu/open": openItem.HideDropDown(); return true;
			case "INVOKE w/pane/tools/jump": return true;
			case "INVOKE w/menu/open/menu/demographics" when openItem.DropDown.Visible: BeginInvoke(new Action(demographicsItem.PerformClick)); return true;
			case "CLOSE w/edit" when editPatient != null: editPatient.Close(); return true;
			case "CLOSE w": BeginInvoke(new Action(Close)); return true;
			default: return false;
		}
	}
}
