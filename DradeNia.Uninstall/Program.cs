/*
 * Runs the DradeNia uninstaller. Main hands RunUninstall to the splash form, which calls it with
 * the form. RunUninstall registers a list of step labels, then works through them in order. It
 * reports each step with UpdateStep and stops at the first failure with SetStepsFailure. The
 * static keepData flag picks a five-step list or a six-step list that adds the removal of user
 * data. DeleteMeAfter starts a hidden cmd process that waits and then deletes a folder, so the
 * folder can go after this process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DradeNia.Logic;
using DradeNia.Setup;
using Microsoft.Win32;

namespace DradeNia.Uninstall
{
    public static class Program
    {
        /// <summary>
        /// Quotes are stripped so the path cannot close the quoted rmdir argument early, and a null
        /// path becomes an empty string. ping sends N echo requests about a second apart, so 3
        /// waits roughly two seconds. The &amp; makes rmdir run after ping whatever ping returns.
        /// Disposing the Process object only releases its handle, so cmd keeps running after this
        /// returns.
        /// </summary>
        public static void DeleteMeAfter(string folderToDelete, int secondsToWait)
        {
            string safeFolder = (folderToDelete ?? string.Empty).Replace("\"", string.Empty);
            using (var p = new Process())
            {
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.Arguments = $"/C ping localhost -n {secondsToWait} > nul & rmdir /S /Q \"{safeFolder}\"";
                p.Start();
            }


        }

        /// <summary>
        /// Step indexes must match the list chosen at the top. With keepData, registry removal is
        /// step 3. Without it, user data is step 3 and registry removal shifts to step 4. Every
        /// failure path reports its own index and returns, so later steps never start.
        /// </summary>
        private static void RunUninstall(Uninstall frmUninstall)
        {
            try
            {
                if (keepData)
                {
                    frmUninstall.SetSteps(new string[] {
                    "Initialise uninstaller",
                    "Validate DradeNia",
                    "Clear still-open processes",
                    "Remove registry entries",
                    "Remove program files",
                });
                }
                else
                {
                    frmUninstall.SetSteps(new string[] {
                    "Initialise Uninstaller",
                    "Validate DradeNia",
                    "Clear still-open processes",
                    "Remove user data",
                    "Remove registry entries",
                    "Remove program files",
                });
                }
                // The current process has its own name, so the array always counts this instance.
                // For example, two running copies give a length of 2 and fail step 0. Each entry
                // is disposed at once because only the count is used.
                Process[] processes = null;
                using (var curr = Process.GetCurrentProcess())
                {
                    processes = Process.GetProcessesByName(curr.ProcessName);
                    for (var i = 0; i < processes.Length; i++)
                        processes[i].Dispose();
                    if (processes.Length > 1)
                    {
                        frmUninstall.UpdateStep(0, $"Uninstall was already running", false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }
                }
                frmUninstall.UpdateStep(0, $"Setup initialised", true);

                frmUninstall.UpdateStep(1, $"Validating DradeNia");
                // Stop here if the program folder or DradeNia.exe is missing. This check is cached
                // for the rest of the run.
                if (!Uninstall.IsDradeNiaInstalled)
                {
                    frmUninstall.UpdateStep(1, $"DradeNia isn't installed", false);
                    frmUninstall.SetStepsFailure();
                    return;
                }
                frmUninstall.UpdateStep(1, $"DradeNia is installed", true);
                // Stopping the process first lets its files and data folders be deleted. Any
                // exception is shown with its message on step 2.
                frmUninstall.UpdateStep(2, $"Ending DradeNia process");
                try
                {
                    // MUST END THE PROCESS BEFORE WE ARE ABLE TO DELETE IT
                    Uninstall.EndDradeNiaProcess();
                }
                catch (Exception ex)
                {
                    frmUninstall.UpdateStep(2, $"Unable to end DradeNia process ({ex.Message})", false);
                    frmUninstall.SetStepsFailure();
                    return;
                }
                if (keepData)
                {

                    frmUninstall.UpdateStep(2, $"Ended DradeNia process", true);
                    frmUninstall.UpdateStep(3, $"Removing registry entries");
                    try
                    {
                        // The uninstall key is deleted before the startup value, so if the second
                        // call fails the first is already gone. DeleteSubKey and DeleteValue throw
                        // when the key or value is missing. A null from OpenSubKey fails on
                        // DeleteValue. Each of these ends up as a step 3 failure.
                        Registry.LocalMachine.DeleteSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL);
                        using RegistryKey rk = Registry.LocalMachine.OpenSubKey(SettingsConfig.REGISTRY_KEY_STARTUP, true);
                        rk.DeleteValue("DradeNia");
                    }
                    catch (Exception ex)
                    {
                        frmUninstall.UpdateStep(3, $"Unable to remove DradeNia registry entries ({ex.Message})", false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }
                    frmUninstall.UpdateStep(3, $"Removed registry entries", true);
                    frmUninstall.UpdateStep(4, $"Removing program files", true);
                    frmUninstall.UpdateStep(4, $"Uninstall successful", true);
                }
                else
                {
                    frmUninstall.UpdateStep(2, $"Ended DradeNia process", true);
                    frmUninstall.UpdateStep(3, $"Removing user data");
                    try
                    {
                        // Each Exists check lets a data directory that is already absent count as
                        // success. Delete with true removes all contents recursively.
                        if (Directory.Exists(SettingsConfig.DATA_DIRECTORY))
                        {
                            Directory.Delete(SettingsConfig.DATA_DIRECTORY, true);
                        }
                        if (Directory.Exists(SettingsConfig.USER_DATA_DIRECTORY))
                        {
                            Directory.Delete(SettingsConfig.USER_DATA_DIRECTORY, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        frmUninstall.UpdateStep(3, $"Unable to remove DradeNia user files ({ex.Message})", false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }
                    frmUninstall.UpdateStep(3, $"Removed user data", true);
                    frmUninstall.UpdateStep(4, $"Removing registry entries");
                    try
                    {
                        // Same registry removal as the keepData branch, reported as step 4 because
                        // user data took step 3.
                        Registry.LocalMachine.DeleteSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL);
                        using RegistryKey rk = Registry.LocalMachine.OpenSubKey(SettingsConfig.REGISTRY_KEY_STARTUP, true);
                        rk.DeleteValue("DradeNia");
                    }
                    catch (Exception ex)
                    {
                        frmUninstall.UpdateStep(4, $"Unable to remove DradeNia registry entries ({ex.Message})", false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }
                    frmUninstall.UpdateStep(4, $"Removed registry entries", true);
                    frmUninstall.UpdateStep(5, $"Removing program files");
                    frmUninstall.UpdateStep(5, $"Uninstall successful", true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the per-step catches land here and show a message box that
                // points to the temp-folder log. SetStepsFailure is not called on this path.
                System.Windows.Forms.MessageBox.Show($"An error occurred while attempting to uninstall DradeNia: \n{ex.Message}" + $"\n\nPlease refer to the log for more info: {Program.logFile}");
            }
        }

        // Hold the name for the external log file
        public static string logFile = Path.Combine(Path.GetTempPath(), $"DradeNia_uninstall_log.txt");

        /// <summary>
        /// This is set from the checkbox on the first page before RunUninstall reads it. The default
        /// keeps user data.
        /// </summary>
        public static bool keepData = true;

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread for dialogs and COM-based
        /// controls.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // RunUninstall runs on the form's worker thread once the user clicks Next, not on
                // this UI thread.
                Uninstall.SetupSplash("Best Practice - DradeNia Integration Uninstaller", logFile, Properties.Resources.Logo, RunUninstall, null, Properties.Resources.Icon, true);
            }
            catch (Exception ex)
            {
                // ToString carries the exception type and stack trace as well as the message,
                // which is why a scrollable box is used.
                ScrollableMessageBox msgBox = new ScrollableMessageBox(ex.ToString(), $"Unable to start DradeNia uninstaller. See below for the full error message.", $"DradeNia");
                msgBox.ShowDialog();
            }
        }
    }
}
