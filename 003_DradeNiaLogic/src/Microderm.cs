using System;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using MiraRen;
using GDTInterface;
using Microsoft.Win32;
using DialogResult = System.Windows.Forms.DialogResult;

namespace DradeNia.Logic
{
    public static class Microderm
    {
        internal static bool _IsMicroDermInstalled = false;
        internal static string _MicroDermPath;
        internal static string _GDTFilePath;

        internal static bool PopulateMicroDermVariables(out string errorDetails)
        {
            _IsMicroDermInstalled = false;
            errorDetails = null;
            RegistryKey microDermSubKey = null;
            RegistryKey regKeyLocalMaster = null;
            string applicationFilePath = null;
            string importPath = null;
            string appFile = null;
            string importFile = null;
            // Tries the 32-bit registry view first, then the 64-bit view only on a 64-bit OS; the
            // first view that yields every value ends the loop at the break below.
            for (int bit = 0; bit < 2; bit++)
            {
                applicationFilePath = null;
                importPath = null;
                appFile = null;
                importFile = null;
                try
                {
                    if (bit == 0)
                        regKeyLocalMaster = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                    else if (Environment.Is64BitOperatingSystem)
                        regKeyLocalMaster = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    else continue;
                    microDermSubKey = regKeyLocalMaster.OpenSubKey(@"SOFTWARE\Visiomed\microderm");
                    if (microDermSubKey == null)
                    {
                        // Only set if no earlier error exists, so a more specific message from the
                        // 32-bit pass is kept until the 64-bit key is found.
                        if (errorDetails == null)
                            errorDetails = "MicroDerm registry key is not available in the registry!";
                        continue;
                    }
                    // A key was found in this view, so an error left from the 32-bit pass is
                    // cleared; any error other than the missing-key one is logged first.
                    if (errorDetails != null)
                    {
                        if (!errorDetails.Equals("MicroDerm registry key is not available in the registry!"))
                        {
                            // corrupt 32-bit reg-key ... caused by errant registry compatibility tool
                            Logging.SendNote("Corrupt 32-bit Visiomed reg-key: {0}", errorDetails);
                        }
                        errorDetails = null;
                    }
                     
                    applicationFilePath = (string) microDermSubKey.GetValue("AppPath");
                    appFile = (string) microDermSubKey.GetValue("MDExeFile");

                    if (appFile == null)
                        appFile = "MD4.exe";
                    if (applicationFilePath == null)
                    {
                        errorDetails = "exe location is not listed in the registry (for MicroDerm)!";
                        // Each continue runs the finally block and skips the break, so the next
                        // view is tried; after the last view the loop ends with errorDetails still
                        // set.
                        continue;
                    }

                    microDermSubKey.Close();
                    microDermSubKey = regKeyLocalMaster.OpenSubKey(@"SOFTWARE\Visiomed\microderm\MDCOMInterface");
                    if (microDermSubKey == null)
                    {
                        errorDetails = "MicroDerm interface registry key is not available in the registry!";
                        continue;
                    }

                    importPath = (string) microDermSubKey.GetValue("GDTImportPathName");
                    importFile = (string) microDermSubKey.GetValue("GDTImportFileName");
                    if ((importPath == null) || (importFile == null))
                    {
                        errorDetails = "Linking file store location is not listed in the registry (for MicroDerm)!";
                        continue;
                    }
                }
                finally
                {
                    // Runs on every path, including continue, so neither key handle outlives its
                    // pass.
                    if (microDermSubKey != null)
                    {
                        microDermSubKey.Dispose();
                        microDermSubKey = null;
                    }

                    if (regKeyLocalMaster != null)
                    {
                        regKeyLocalMaster.Dispose();
                        regKeyLocalMaster = null;
                    }
                }
                break;
            }
            // Any errorDetails still set here means no view supplied all four values, so the paths
            // below are never built from partial data.
            if (errorDetails != null)
            {
                return false;
            }


            // Removing trailing slash if present
            string lastChar = applicationFilePath.Substring(applicationFilePath.Length - 1);
            if ((lastChar.Equals("/")) || (lastChar.Equals(@"\")))
            {
                applicationFilePath = applicationFilePath.Substring(0, applicationFilePath.Length - 1);
            }

            // Removing leading slash if present
            lastChar = appFile.Substring(0, 1);
            if ((lastChar.Equals("/")) || (lastChar.Equals(@"\")))
            {
                appFile = appFile.Substring(1);
            }

            // With AppPath "C:\MD\" and MDExeFile "\MD4.exe" the trims give "C:\MD\MD4.exe".
            _MicroDermPath = applicationFilePath + @"\" + appFile;
            if (!File.Exists(_MicroDermPath))
            {
                errorDetails = "MicroDerm exe doesn't exist in expected location!";
                return false;
            }

            // Removing trailing slash if present
            lastChar = importPath.Substring(importPath.Length - 1);
            if ((lastChar.Equals("/")) || (lastChar.Equals(@"\")))
            {
                importPath = importPath.Substring(0, importPath.Length - 1);
            }

            // Removing leading slash if present
            lastChar = importFile.Substring(0, 1);
            if ((lastChar.Equals("/")) || (lastChar.Equals(@"\")))
            {
                importFile = importFile.Substring(1);
            }

            // The import folder is created rather than reported as an error, so only a missing exe
            // fails after the registry step.
            if (!Directory.Exists(importPath))
            {
                // newly created folders do not allow non-admin users
                DirectorySecurity appSecurity = new DirectorySecurity();
                // InheritOnly with ObjectInherit applies the rule only to files created inside the
                // folder, not to the folder itself.
                appSecurity.AddAccessRule(
                    new FileSystemAccessRule(
                        "Everyone",
                        FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit,
                        PropagationFlags.InheritOnly, 
                        AccessControlType.Allow));
                Directory.CreateDirectory(importPath).SetAccessControl(appSecurity);
            }
            // _MicroDermPath is already set even when the exe check fails, so the lazy getter then
            // returns it without retrying.
            _GDTFilePath = importPath + @"\" + importFile;
            _IsMicroDermInstalled = true;
            return true;
        }
        
        internal static string MicroDermPath
        {
            get
            {
                // Reads the registry only while the path is null; a failed lookup is retried on
                // the next call and shows the error note each time.
                if (_MicroDermPath != null)
                {
                    return _MicroDermPath;
                }

                string errorDetails;
                if (PopulateMicroDermVariables(out errorDetails))
                {
                    return _MicroDermPath;
                }
                Misc.Note($"{errorDetails} Please contact support for assistance.");
                return null;
            }
        }

        /// <summary>
        /// Checks if MicroDerm is installed. Optionally returns an error details message when this is not successful.
        /// </summary>
        /// <param name="details">Error details string. will be null when validation succeeds</param>
        public static bool IsMicroDermInstalled(out string details)
        {
            details = null;
            // Once true the flag is never reset here, so later registry changes are not seen.
            if (_IsMicroDermInstalled)
            {
                return true;
            }

            // The result is ignored; the flag carries the same outcome and details gets the error
            // message.
            PopulateMicroDermVariables(out details);
            return _IsMicroDermInstalled;
        }

        internal static string GDTFilePath
        {
            get
            {
                if (_GDTFilePath != null)
                {
                    return _GDTFilePath;
                }

                string errorDetails;
                if (PopulateMicroDermVariables(out errorDetails))
                {
                    return _GDTFilePath;
                }
                Misc.Note($"{errorDetails} Please contact support for assistance.");
                return null;
            }
        }

        /// <summary>
        /// The file is written before the program starts, so the program finds the new patient's
        /// data when it opens.
        /// </summary>
        public static void SendGDTMicroDerm(GDTPatient patient)
        {
            patient.Version = "2.10";
            try
            {
                // GDTFilePath returns null when the lookup fails, after showing a note; only an
                // IOException from the write is caught here.
                patient.WriteFile(GDTFilePath, CommandType.NewPatient);
            }
            catch (IOException ex)
            {
                Misc.Note("Unable to write GDT file to path: \n{0}", patient.FilePath);
                Logging.SendNote(true, "Failed to write patient GDT file. \n{0}", ex.Message);
                return;
            }
            Logging.SendNote(false, "Created gdt file");
            if (SettingsConfig.IsDiagnostic)
            {
                Misc.Note("Created gdt file");
            }

            // Disposing the Process only frees the handle; the started program keeps running.
            using (Process process = new Process())
            {
                // MicroDermPath may be null after a failed lookup, in which case Start has no file
                // to run.
                process.StartInfo.FileName = MicroDermPath;
                process.Start();
            }
            
        }
        
        public static bool VerifySettings()
        {
            if (SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteLicence] == null || SettingsConfig.Settings[SettingsConfig.SettingsEnum.SiteEmail] == null)
            {
                return false;
            }

            return true;
        }
    }
}
