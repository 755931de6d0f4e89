/*
 * Installs the DradeNia add-on. Main creates the shared and per-user data folders if they are
 * missing, then starts the setup window with RunSetup as its work routine. RunSetup works through
 * five numbered steps: it refuses to run alongside another installer, checks Best Practice, ends
 * old add-on processes, and removes old BPMicroDerm and BPCube folders and Run values. It then
 * copies this folder's files into the program folder, adds the program to the machine's Run key
 * and imports old settings. Each failure marks its step as failed, marks the form as failed and
 * returns early.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using BraraTix.BestPracticeInterface;

namespace DradeNia.Setup
{
    public class Program
    {
        /// <summary>
        /// Stays 1 on every early return or abort, and is set to 0 only after the final step
        /// succeeds.
        /// </summary>
        private static int ReturnValue = 1;
        /// <summary>
        /// Set only when a ThreadAbortException reaches RunSetup's outer catch.
        /// </summary>
        private static bool wasAborted = false;

        /// <summary>
        /// The step indices passed to UpdateStep are positions in the list given to SetSteps, so 0
        /// is initialising and 4 is finalising. Only ThreadAbortException is caught at this level;
        /// any other exception that a step does not catch itself leaves this method.
        /// </summary>
        private static void RunSetup(SetupForm.SetupForm frmSetup)
        {
            try
            {
                frmSetup.SetSteps(new string[] {
                    "Initialising Setup",
                    "Validate Best Practice",
                    "Clear still-open processes",
                    "Create program files",
                    "Finalise setup"
                });

                System.Diagnostics.Process[] processes = null;

                using (var curProcess = System.Diagnostics.Process.GetCurrentProcess())
                {
                    // GetProcessesByName includes this process, so a count above 1 means another
                    // copy with the same name is running; for example, one other installer gives
                    // 2. Only the count is needed, so every handle is disposed at once, and Length
                    // is still valid afterwards.
                    processes = System.Diagnostics.Process.GetProcessesByName(curProcess.ProcessName);
                    for (int a = 0; a < processes.Length; a++)
                    {
                        processes[a].Dispose();
                    }

                    if (processes.Length > 1)
                    {
                        frmSetup.UpdateStep(0, "Setup was already running", false);
                        frmSetup.SetStepsFailure();
                        return;
                    }
                }

                frmSetup.UpdateStep(0, "Setup initialised", true);

                frmSetup.UpdateStep(1, "Validating Best Practice");

                try
                {
                    if (!BestPractice.IsInstalled)
                    {
                        frmSetup.UpdateStep(1, "Best Practice is invalid", false);
                        frmSetup.SetStepsFailure();
                        return;
                    }
                }
                catch (Exception e)
                {
                    // Details are shown only when the exception has an inner exception; either way
                    // step 1 fails and the run stops.
                    if (e.InnerException != null)
                    {
                        MessageBox.Show(e.Message + "\n" + e.StackTrace + "\n" + e.InnerException.Message + "\n" + e.InnerException.StackTrace);
                    }
                    frmSetup.UpdateStep(1, "Failed to validate Best Practice", false);
                    frmSetup.SetStepsFailure();
                    return;
                }

                // Errors from Repair are ignored, so step 1 is reported valid whether or not the
                // repair succeeded.
                try { BestPractice.Repair(); }
                catch { }

                frmSetup.UpdateStep(1, "Best Practice is valid", true);
                frmSetup.UpdateStep(2, "Clearing still-open processes");


                // Each named process is killed and waited for before any folder is deleted,
                // because a running executable keeps its files in use. The list holds upper-case
                // and short-name spellings as well as the normal ones.
                foreach (string processName in new string[] { "DradeNia", "BPMicroDerm", "BPCube", "DRADENIA", "BPMICR~1", "BPCUBE" })
                {
                    processes = System.Diagnostics.Process.GetProcessesByName(processName);
                    for (int a = 0; a < processes.Length; a++)
                    {
                        try
                        {
                            // Any exception from Kill or WaitForExit fails step 2 and ends the
                            // run; a handle is disposed only after a successful wait.
                            processes[a].Kill();
                            processes[a].WaitForExit();
                        }
                        catch (Exception ex)
                        {
                            frmSetup.UpdateStep(2, String.Format("Unable to end process: {0} ({1})", processes[a], ex.Message), false);
                            frmSetup.SetStepsFailure();
                            return;
                        }
                        processes[a].Dispose();
                    }
                }

                System.Threading.Thread.Sleep(500);

                frmSetup.UpdateStep(2, "Processes cleared", true);

                frmSetup.AddNote($"User Directory: {Logic.SettingsConfig.USER_DATA_DIRECTORY}");
                frmSetup.AddNote($"User Settings: {Logic.SettingsConfig.USER_SETTINGS_PATH}");
                frmSetup.AddNote($"Common Directory: {Logic.SettingsConfig.DATA_DIRECTORY}");
                frmSetup.AddNote($"Common Settings: {Logic.SettingsConfig.APPLICATION_SETTINGS_PATH}");

                // These are folders of earlier installs under both Program Files roots; each one
                // that exists is deleted with all its contents.
                string[] directories = new string[] {
                    @"C:\Program Files\BPMicroDerm",
                    @"C:\Program Files (x86)\BPMicroDerm",
                    @"C:\Program Files (x86)\BPCube",
                    @"C:\Program Files\BPCube"
                };

                bool retry;
                // Choosing Retry on an in-use error restarts the pass from the first folder.
                // Folders already deleted fail the Exists check and are skipped, so only the
                // remaining ones are tried again. Cancel, or any other error, fails the run.
                do
                {
                    retry = false;

                    foreach (string directory in directories)
                    {
                        if (Directory.Exists(directory))
                        {
                            try
                            {
                                // The note is added before the delete, so it appears in the log
                                // even when the delete then fails.
                                frmSetup.AddNote($"Removed previous DradeNia folder: \n{directory}");
                                Directory.Delete(directory, true);
                            }
                            catch (Exception ex)
                            {
                                // In-use errors are told apart from other errors only by this
                                // English message text.
                                if (ex.Message.Contains("because it is being used by another process."))
                                {
                                    if (MessageBox.Show($"Error occurred while removing previous DradeNia files: \n{ex.Message}", "Error", MessageBoxButtons.RetryCancel) == DialogResult.Retry)
                                    {
                                        retry = true;
                                        break;
                                    }
                                    else
                                    {
                                        frmSetup.SetStepsFailure();
                                        return;
                                    }
                                }
                                else
                                {
                                    MessageBox.Show($"Error occurred while removing previous DradeNia files: \n{ex.Message}");
                                    frmSetup.SetStepsFailure();
                                    return;
                                }
                            }
                        }
                    }
                }
                while (retry);

                // The BPMicroDerm Run value is removed from both the 32-bit and 64-bit registry
                // views. On a 32-bit system the Registry64 request opens the 32-bit view again,
                // where the value is already gone.
                foreach (RegistryView registryView in new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 })
                {
                    using var rkLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                    using var rk = rkLM.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if (rk.GetValue("BPMicroDerm") != null)
                    {
                        try
                        {
                            rk.DeleteValue("BPMicroDerm");
                            frmSetup.AddNote($"Removed previous DradeNia value in registry key: {registryView.ToString()}");
                        }
                        catch (Exception ex)
                        {
                            var ms = new ScrollableMessageBox(ex.ToString(), "Error occurred while removing previous DradeNia registry key values:", "DradeNia Installation");
                            ms.ShowDialog();
                            frmSetup.SetStepsFailure();
                            return;
                        }
                    }
                }

                string directoryPath = MiraRen.Misc.GetParentDirectory(System.Reflection.Assembly.GetExecutingAssembly().Location);

                // The copy is skipped when the installer already runs from the program folder.
                // This is an exact, case-sensitive string match, and it only succeeds when
                // directoryPath ends with a backslash.
                if (!directoryPath.Equals(Logic.SettingsConfig.PROGRAM_DIRECTORY + @"\"))
                {
                    frmSetup.UpdateStep(3, "Creating program files");
                    Directory.CreateDirectory(Logic.SettingsConfig.PROGRAM_DIRECTORY);
                    string[] fileList = Directory.GetFiles(directoryPath);
                    for (int a = 0; a < fileList.Length; a++)
                    {
                        // Each file gets up to four copy attempts, with b running from 0 to 3 and
                        // a one-second pause after each of the first three IOExceptions; the
                        // fourth failure fails step 3. The break ends the attempts after the first
                        // success, and files whose path contains Setup.exe are never copied.
                        for (int b = 0; b <= 3; b++)
                        {
                            if (!fileList[a].Contains("Setup.exe"))
                            {
                                try
                                {
                                    File.Copy(fileList[a], Logic.SettingsConfig.PROGRAM_DIRECTORY + @"\" + Path.GetFileName(fileList[a]), true);
                                    break;
                                }
                                catch (IOException ex)
                                {
                                    if (b < 3)
                                    {
                                        System.Threading.Thread.Sleep(1000);
                                    }
                                    else
                                    {
                                        frmSetup.UpdateStep(3, String.Format("Unable to create program files ({0})", ex.Message), false);
                                        frmSetup.SetStepsFailure();
                                        return;
                                    }
                                }
                            }
                        }
                    }

                    frmSetup.UpdateStep(3, "Program files created", true);
                }
                else
                {
                    frmSetup.UpdateStep(3, "Program files already exist", true);
                }

                frmSetup.UpdateStep(4, "Finalising Setup");

                string programPath = Logic.SettingsConfig.PROGRAM_DIRECTORY + @"\DradeNia.exe";

                // The startup value is written in this process's registry view of HKLM, named
                // DradeNia after the file name, with the path quoted so that spaces in it survive.
                // If the Run key cannot be opened, no value is written and the step still
                // succeeds.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (rk != null)
                    {
                        rk.SetValue(Path.GetFileNameWithoutExtension(programPath), $"\"{programPath}\"");
                    }
                }

                // Old settings are imported only when no application settings file exists yet, so
                // this block never replaces an existing one. Which old folder is read depends on
                // Setup.CubeOrMicroDerm being "cube" or "microderm"; any other value imports
                // nothing.
                if (!File.Exists(Logic.SettingsConfig.APPLICATION_SETTINGS_PATH))
                {
                    if (Setup.CubeOrMicroDerm == "cube")
                    {
                        string previousSettings = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\\BPCube\settings.txt";
                        if (File.Exists(previousSettings))
                        {
                            Logic.SettingsConfig.LoadSettings(true, previousSettings);
                            Logic.SettingsConfig.SaveAppSettings();

                        }
                    }
                    else if (Setup.CubeOrMicroDerm == "microderm")
                    {
                        string previousSettings = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\\BPMicroDerm\settings.txt";
                        if (File.Exists(previousSettings))
                        {
                            Logic.SettingsConfig.LoadSettings(true, previousSettings);
                            Logic.SettingsConfig.SaveAppSettings();
                        }
                    }
                }

                frmSetup.UpdateStep(4, "Install successful", true);

                // The message box blocks this thread until the user closes it, so ReturnValue is
                // set only afterwards.
                MessageBox.Show("Installation Complete. Please log out and log back in to begin using DradeNia.");

                ReturnValue = 0;
            }
            catch (System.Threading.ThreadAbortException) { wasAborted = true; }
        }

        /// <summary>
        /// STAThread is required for the Windows Forms UI started below.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Each missing data folder is created with full control for the Everyone SID,
            // inherited by every file and subfolder created in it. PropagationFlags.None makes the
            // rule apply to the folder itself as well. Folders that already exist keep their
            // permissions.
            if (!Directory.Exists(Logic.SettingsConfig.DATA_DIRECTORY) || !Directory.Exists(Logic.SettingsConfig.USER_DATA_DIRECTORY))
            {
                DirectorySecurity sec = new DirectorySecurity();

                // Using this instead of the "Everyone" string means we work on machines where
                // "Everyone" is translated to a different language.
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                sec.AddAccessRule(new FileSystemAccessRule(everyone, FileSystemRights.FullControl, 
                    InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));

                if (!Directory.Exists(Logic.SettingsConfig.DATA_DIRECTORY))
                {
                    Directory.CreateDirectory(Logic.SettingsConfig.DATA_DIRECTORY).SetAccessControl(sec);
                }
                if (!Directory.Exists(Logic.SettingsConfig.USER_DATA_DIRECTORY))
                {
                    Directory.CreateDirectory(Logic.SettingsConfig.USER_DATA_DIRECTORY).SetAccessControl(sec);
                }
            }

            string logFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DradeNia_setuplog.txt");

            // Do Setup stuff
            try                
            {
                // RunSetup is passed in as the routine that performs the install steps. An
                // exception during startup is shown in full in a scrollable box instead of going
                // unhandled.
                Setup.SetupSplash(
                    "Best Practice - DradeNia Integration Setup",
                    logFilePath,
                    Properties.Resources.Logo,
                    RunSetup,
                    null,
                    Properties.Resources.Icon,
                    true);
            }
            catch (Exception ex)
            {
                var ms = new ScrollableMessageBox(ex.ToString(), "Unable to start DradeNia installer. See below for the full error message.", "DradeNia");
                ms.ShowDialog();
            }
        }
    }
}
