using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using DradeNia.Logic;

namespace DradeNia.Uninstall
{
    public static class Program
    {
        /// <summary>
        /// Starts a hidden cmd that waits and then removes the folder recursively. The call does
        /// not wait for it, so the folder outlives the caller for a short time.
        /// </summary>
        public static void DeleteMeAfter(string folderToDelete, int secondsToWait)
        {
            // Quotes or percent signs would break out of the quoted path or expand variables
            // inside the cmd line. Such a path is silently not deleted.
            if (folderToDelete != null && folderToDelete.IndexOfAny(new char[] { '"', '%' }) >= 0)
            {
                return;
            }

            using (Process p = new Process())
            {
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.FileName = "cmd.exe";
                // The ping count doubles as a delay, roughly one second per echo after the first.
                // For example, -n 2 gives about one second. The & runs rmdir even if ping fails.
                p.StartInfo.Arguments = string.Format("/C ping localhost -n {0} > nul & rmdir /S /Q \"{1}\"", secondsToWait, folderToDelete);
                try
                {
                    p.Start();
                }
                catch
                {
                    throw;
                }
            }
        }

        public static string logFile = Path.Combine(Path.GetTempPath(), "DradeNia_uninstall_log.txt");

        /// <summary>
        /// Defaults to keeping data. It is overwritten from the checkbox before RunInstall reads
        /// it.
        /// </summary>
        public static bool keepData = true;

        /// <summary>
        /// Runs on the worker thread after the user clicks Next. The step indexes passed to
        /// UpdateStep must match the step list chosen here: 5 steps when keeping data, 6 when
        /// removing it.
        /// </summary>
        static void RunInstall(Uninstall frmUninstall)
        {
            try
            {
                if (keepData)
                {
                    frmUninstall.SetSteps(new string[] { "Initialise uninstaller", "Validate DradeNia", "Clear still-open processes", "Remove registry entries", "Remove program files" });
                }
                else
                {
                    frmUninstall.SetSteps(new string[] { "Initialise Uninstaller", "Validate DradeNia", "Clear still-open processes", "Remove user data", "Remove registry entries", "Remove program files" });
                }

                Process[] processes = null;

                using (Process proProcess = Process.GetCurrentProcess())
                {
                    // Matches on this executable's own process name. More than one match means
                    // another copy of the uninstaller is running, so this one stops.
                    processes = Process.GetProcessesByName(proProcess.ProcessName);

                    for (int i = 0; i < processes.Length; i++)
                    {
                        // Only the count is needed, so the handles are released right away.
                        processes[i].Dispose();
                    }
                    
                    if (processes.Length > 1)
                    {
                        frmUninstall.UpdateStep(0, "Uninstall was already running", false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }
                }

                frmUninstall.UpdateStep(0, "Setup initialised", true);

                #region Check DradeNia

                frmUninstall.UpdateStep(1, "Validating DradeNia", null);

                // The result is cached, so the check is only evaluated once per run.
                if (!Uninstall.IsDradeNiaInstalled)
                {
                    frmUninstall.UpdateStep(1, string.Format("DradeNia isn't installed", new object[] { }), false);
                    frmUninstall.SetStepsFailure();
                    return;
                }
                else
                {
                    frmUninstall.UpdateStep(1, "DradeNia is installed", true);
                }

                #endregion

                #region End DradeNia process

                frmUninstall.UpdateStep(2, "Ending DradeNia process", null);

                try
                {
                    Uninstall.EndDradeNiaProcess();
                }
                catch (Exception ex)
                {
                    frmUninstall.UpdateStep(2, string.Format("Unable to end DradeNia process ({0})", ex.Message), false);
                    frmUninstall.SetStepsFailure();
                    return;
                }

                #endregion

                // Both branches repeat the same work. The step numbers shift by one because the
                // user-data step sits at index 3 in the longer list.
                if (keepData)
                {
                    frmUninstall.UpdateStep(2, "Ended DradeNia process", true);

                    #region Remove Registry Entries
                    
                    frmUninstall.UpdateStep(3, "Removing registry entries", null);

                    try
                    {
                        // DeleteSubKey throws if the key is missing, so a partly removed install
                        // fails at this step. OpenSubKey returns null when the Run key is absent,
                        // which makes DeleteValue throw.
                        Registry.LocalMachine.DeleteSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL);
                        RegistryKey runKey = Registry.LocalMachine.OpenSubKey(SettingsConfig.REGISTRY_KEY_STARTUP, true);
                        runKey.DeleteValue("DradeNia");
                    }
                    catch (Exception ex)
                    {
                        frmUninstall.UpdateStep(3, string.Format("Unable to remove DradeNia registry entries ({0})", ex.Message), false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }

                    frmUninstall.UpdateStep(3, "Removed registry entries", true);

                    #endregion

                    #region Remove Program Files

                    // No files are deleted here. The folder is removed only when Finish is
                    // clicked, via DeleteMeAfter.
                    frmUninstall.UpdateStep(4, "Removing program files", true);

                    frmUninstall.UpdateStep(4, "Uninstall successful", true);

                    #endregion
                }
                else
                {
                    frmUninstall.UpdateStep(2, "Ended DradeNia process", true);

                    #region Remove User Data

                    frmUninstall.UpdateStep(3, "Removing user data", null);

                    try
                    {
                        // The check is made on one directory but a different settings path is
                        // deleted.
                        if (Directory.Exists(SettingsConfig.DATA_DIRECTORY))
                        {
                            Directory.Delete(SettingsConfig.APPLICATION_SETTINGS_PATH, true);
                        }

                        if (Directory.Exists(SettingsConfig.USER_DATA_DIRECTORY))
                        {
                            Directory.Delete(SettingsConfig.USER_SETTINGS_PATH, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        frmUninstall.UpdateStep(3, string.Format("Unable to remove DradeNia user files ({0})", ex.Message), false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }

                    frmUninstall.UpdateStep(3, "Removed user data", true);

                    #endregion

                    #region Remove Registry Entries

                    frmUninstall.UpdateStep(4, "Removing registry entries", null);

                    try
                    {
                        Registry.LocalMachine.DeleteSubKey(SettingsConfig.REGISTRY_KEY_UNINSTALL);
                        RegistryKey runKey = Registry.LocalMachine.OpenSubKey(SettingsConfig.REGISTRY_KEY_STARTUP, true);
                        runKey.DeleteValue("DradeNia");
                    }
                    catch (Exception ex)
                    {
                        frmUninstall.UpdateStep(4, string.Format("Unable to remove DradeNia registry entries ({0})", ex.Message), false);
                        frmUninstall.SetStepsFailure();
                        return;
                    }

                    frmUninstall.UpdateStep(4, "Removed registry entries", true);

                    #endregion

                    #region Remove Program Files

                    frmUninstall.UpdateStep(5, "Removing program files", null);

                    frmUninstall.UpdateStep(5, "Uninstall successful", true);

                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Catches anything not handled by a step. The form is left without a failure state
                // being set.
                MessageBox.Show(string.Format("An error occurred while attempting to uninstall DradeNia: \n{0}\n\nPlease refer to the log for more info: {1}", ex.Message, logFile));
            }
        }

        [STAThread]
        static void Main()
        {
            try
            {
                // RunInstall is passed as the callback that runs once the user has clicked Next.
                Uninstall.SetupSplash("Clinic Suite - DradeNia Integration Uninstaller", logFile, Properties.Resources.Logo, RunInstall, null, Properties.Resources.Icon);
            }
            catch (Exception ex)
            {
                // Shows the full exception text when the form cannot be created or run.
                Setup.ScrollableMessageBox frmMessage = new Setup.ScrollableMessageBox(ex.ToString(), "Unable to start DradeNia uninstaller. See below for the full error message.", "DradeNia");

                frmMessage.ShowDialog();
            }
        }
    }
}
