/*
 * Finds where the device program and its patient exchange file live by reading two registry keys,
 * caches both paths in static fields, and uses them to hand a patient over and start the program.
 * PopulateMicroDermVariables does the lookup. The MicroDermPath and GDTFilePath getters and
 * IsMicroDermInstalled run that lookup lazily while their cached value is missing, so the first
 * caller pays for the registry read. SendGDTMicroDerm writes the patient file first, and it starts
 * the program only if that write did not fail with an IOException.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;
using MiraRen;
using GDTInterface;

namespace DradeNia.Logic
{
	public static partial class Microderm
	{
		/// <summary>
		/// Set to true only at the end of a fully successful lookup; while it is false,
		/// IsMicroDermInstalled repeats the lookup on every call.
		/// </summary>
		internal static bool _IsMicroDermInstalled = false;
		internal static string _MicroDermPath;
		internal static string _GDTFilePath;

		internal static bool PopulateMicroDermVariables(out string errorDetails)
		{
			_IsMicroDermInstalled = false;
			errorDetails = null;

			RegistryKey key = null;
			RegistryKey keyBase = null;

			string GDTImportPathName = null;
			string GDTImportFileName = null;

			string AppPath = null;
			string ExeFile = null;

			// Two passes are made, the 32-bit registry view first and then the 64-bit view. Only a
			// pass that reads every value gets to the break at the end. Each continue runs the
			// finally block, which disposes both keys, and moves on to the next pass, so an
			// errorDetails still set after the loop means both passes failed.
			for (int i = 0; i < 2; i++)
			{
				GDTImportPathName = null;
				GDTImportFileName = null;

				AppPath = null;
				ExeFile = null;

				try
				{
					if (i == 0)
					{
						//32 bit
						keyBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
					}
					else if (Environment.Is64BitOperatingSystem)
					{
						keyBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
					}
					else
					{
						//32 bit operating system, so there is no 64 bit registry to read.
						continue;
					}

					key = keyBase.OpenSubKey(@"SOFTWARE\Visiomed\microderm");
					if (key == null)
					{
						if (errorDetails == null)
						{
							errorDetails = "MicroDerm registry key is not available in the registry!";
						}
						continue;
					}

					// This is reached only when the key was found. An error left by the first pass
					// that is more than a missing key is logged and then cleared, so that this
					// pass can still succeed.
					if (errorDetails != null)
					{
						if (!errorDetails.Equals("MicroDerm registry key is not available in the registry!"))
							Logging.SendNote("Corrupt 32-bit Visiomed reg-key: {0}", errorDetails);
						errorDetails = null;
					}

					AppPath = (string)key.GetValue("AppPath");
					ExeFile = (string)key.GetValue("MDExeFile");
					if (ExeFile == null) ExeFile = "MD4.exe";
					// on some systems, this registry is
					// ExeFile MD3.exe (or md4.exe)


					if (AppPath == null)
					{
						errorDetails = "exe location is not listed in the registry (for MicroDerm)!";
						continue;
					}

					key.Close();

					key = keyBase.OpenSubKey(@"SOFTWARE\Visiomed\microderm\MDCOMInterface");
					if (key == null)
					{
						errorDetails = "MicroDerm interface registry key is not available in the registry!";
						continue;
					}

					GDTImportPathName = (string)key.GetValue("GDTImportPathName");
					GDTImportFileName = (string)key.GetValue("GDTImportFileName");

					if (GDTImportPathName == null || GDTImportFileName == null)
					{
						errorDetails = "Linking file store location is not listed in the registry (for MicroDerm)!";
						continue;
					}
				}
				finally
				{
					if (key != null)
					{
						key.Dispose();
						key = null;
					}
					if (keyBase != null)
					{
						keyBase.Dispose();
						keyBase = null;
					}
				}
				break;
			}
			if (errorDetails != null) return false;

			// One trailing separator is removed from the folder and one leading separator from the
			// file name, so the join adds exactly one. For example, "C:\App\" and "\MD4.exe"
			// become "C:\App\MD4.exe".
			var ch = AppPath.Substring(AppPath.Length - 1);
			if (ch.Equals("/") || ch.Equals("\\"))
				AppPath = AppPath.Substring(0, AppPath.Length - 1);
			ch = ExeFile.Substring(0, 1);
			if (ch.Equals("/") || ch.Equals("\\"))
				ExeFile = ExeFile.Substring(1);

			_MicroDermPath = AppPath + @"\" + ExeFile;
			if (!File.Exists(_MicroDermPath))
			{
				errorDetails = "MicroDerm exe doesn't exist in expected location!";
				_MicroDermPath = null;
				return false;
			}

			ch = GDTImportPathName.Substring(GDTImportPathName.Length - 1);
			if (ch.Equals("/") || ch.Equals("\\"))
				GDTImportPathName = GDTImportPathName.Substring(0, GDTImportPathName.Length - 1);
			ch = GDTImportFileName.Substring(0, 1);
			if (ch.Equals("/") || ch.Equals("\\"))
				GDTImportFileName = GDTImportFileName.Substring(1);

			// The exchange folder is created if missing, with the current user given full control
			// over files created in it. InheritOnly means the rule does not cover the folder itself.
			if (!Directory.Exists(GDTImportPathName))
			{
				DirectorySecurity sec = new DirectorySecurity();
				// using the FileSystemAccessRule for simplicity 
				sec.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
				Directory.CreateDirectory(GDTImportPathName).SetAccessControl(sec);
			}

			// Assigned only after the executable check and the folder setup have passed, so a
			// non-null value means the whole lookup succeeded.
			_GDTFilePath = GDTImportPathName + "\\" + GDTImportFileName;

			_IsMicroDermInstalled = true;
			return true;
		}

		internal static string MicroDermPath
		{
			get
			{
				// The value is cached after the first success. A failed lookup shows the error to
				// the user and returns null, and the next read tries the lookup again.
				if (_MicroDermPath != null) return _MicroDermPath;

				if (PopulateMicroDermVariables(out var error))
				{
					return _MicroDermPath;
				}
				else
				{
					Misc.Note(error + " Please contact support for assistance.");
					return null;
				}
			}
		}

		public static bool IsMicroDermInstalled(out string details)
		{
			// Only a cached success skips the lookup; otherwise details receives the lookup's
			// error, or null when it succeeds.
			details = null; if (_IsMicroDermInstalled) return true;
			PopulateMicroDermVariables(out details);
			return _IsMicroDermInstalled;
		}

		internal static string GDTFilePath
		{
			get
			{
				if (_GDTFilePath != null) return _GDTFilePath;

				if (PopulateMicroDermVariables(out var error))
				{
					return _GDTFilePath;
				}
				else
				{
					Misc.Note(error + " Please contact support for assistance.");
					return null;
				}
			}
		}

		public static void SendGDTMicroDerm(GDTPatient patient)
		{
			patient.Version = "2.10";
			try
			{

				// Reading GDTFilePath may run the registry lookup. Only IOException is handled
				// here, and it reports the error and returns before the program is started.
				patient.WriteFile(GDTFilePath, CommandType.SendData);

			}
			catch (IOException fileEx)
			{
				Misc.Note("Unable to write GDT file to path: \n{0}", patient.FilePath);
				Logging.SendNote(true, "Failed to write patient GDT file. \n{0}", fileEx.Message);
				return;
			}

			Logging.SendNote("Created gdt file");
			if (SettingsConfig.IsDiagnostic)
				Misc.Note("Created gdt file");

			// Disposing the Process object after Start releases only its handle; the launched
			// program keeps running.
			using (Process myProcess = new Process())
			{
				myProcess.StartInfo.FileName = MicroDermPath;

				myProcess.Start();
			}

		}

	}
}
