/*
 * Finds the running Best Practice process in the current session, locates its patient window
 * through UI Automation, and reads the open patient's name, birth date and sex from a demographics
 * dialog opened via the menu, with the patient ID taken from the HKCU registry. IsInstalled
 * resolves and caches the install directory from the 32-bit registry view, and Repair depends on
 * it having done so before re-registering the support components. SendNote forwards diagnostic
 * text to the optional AddLog callback. BestPracticePatient holds one patient's details and can
 * re-read them or check them against the registry ID.
 */
using MiraRen;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Windows.Automation;

namespace BraraTix.BestPracticeInterface
{
    /// <summary>
    /// This class provides functions relating to Best Practice
    /// </summary>
    public static class BestPractice
    {
        #region Private Attributes

        private const string BASE_REGISTRY_KEY = @"SOFTWARE\Best Practice Software";

        /// <summary>
        /// Titles of process windows that IsPatientWindow rules out before inspecting their
        /// contents; they are matched exactly and case-sensitively.
        /// </summary>
        private static readonly string[] CommonWindowTitles = new[]
        {
            "Best Practice",
            "Bp Premier",
            "Messages"
        };

        #endregion

        #region DEFAULT_BASE_DIRECTORY / BaseDirectory / IsInstalled / CheckInstallationStatus(private)

        private const string DEFAULT_BASE_DIRECTORY = @"C:\Program Files\Best Practice Software\BPS\";
        /// <summary>
        /// Null until the IsInstalled getter first runs. It then holds the default or the
        /// registry's EXEPath passed through AddSlash, and Repair appends "BPSupport" to it with no
        /// separator of its own.
        /// </summary>
        private static string BaseDirectory = null;
        /// <summary>
        /// Caches the IsInstalled result; once set, later reads skip the registry and file checks,
        /// so an install or removal during the run is not seen.
        /// </summary>
        static bool? _IsInstalled = null;

        public static bool IsInstalled
        {
            get
            {
                if (_IsInstalled != null) return (bool)_IsInstalled;
                // assume the default first
                BaseDirectory = DEFAULT_BASE_DIRECTORY;
                //try and check the location from the registry
                using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (var bp = lm.OpenSubKey($@"{BASE_REGISTRY_KEY}\Best Practice"))
                    {
                        // Without the product key, BaseDirectory keeps the default but the result
                        // is false.
                        if (bp == null) return (bool)(_IsInstalled = false);
                        using (var general = bp.OpenSubKey("General"))
                        {
                            // EXEPath replaces the default only when it is a string naming an
                            // existing directory; otherwise the default stays and is checked
                            // below.
                            if (general?.GetValue("EXEPath") is string directory)
                            {
                                //  C:\Program Files\Best Practice Software\BPS
                                if (Directory.Exists(directory))
                                    BaseDirectory = directory.AddSlash();
                            }
                        }
                    }
                }
                // Installed means the chosen directory exists and contains Best Practice.EXE; each
                // outcome is stored in _IsInstalled before returning.
                if (!Directory.Exists(BaseDirectory)) return (bool)(_IsInstalled = false);

                var fullBpPath = Path.Combine(BaseDirectory, "Best Practice.EXE");
                //      C:\Program Files\Best Practice Software\BPS\Best Practice.EXE
                if (!File.Exists(fullBpPath)) return (bool)(_IsInstalled = false);

                return (bool)(_IsInstalled = true);
            }
        }

        #endregion

        /// <summary>
        /// Receives every note from SendNote with its alwaysWrite flag; while this is null, notes
        /// are dropped.
        /// </summary>
        public static Action<bool, string> AddLog { get; set; } = null;

        /// <summary>
        /// Set once DradeNia has logged in to Best Practice's database.
        /// </summary>
        public static bool IsLoggedIn { get; set; }

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Whether Best Practice's process owns the foreground window.
        /// </summary>
        public static bool IsActive()
        {
            using (var process = GetProcess())
            {
                if (process == null) return false;
                // Only the process GetProcess returns counts, so a foreground window belonging to
                // another Best Practice instance gives false.
                GetWindowThreadProcessId(Win32.GetForegroundWindow(), out uint processId);
                return processId == process.Id;
            }
        }

        /// <summary>
        /// Whether Best Practice shows a patient window.
        /// </summary>
        public static bool IsPatientOpen()
        {
            using (var process = GetProcess())
            {
                // The process handle is disposed after the check, and the automation element found
                // is not kept.
                return process != null && GetPatientWindowFromProcess(process) != null;
            }
        }

        internal static void SendNote(bool alwaysWrite, string content, params object[] args)
        {
            if (AddLog == null) return;
            // Formatting happens only when args are given, so content with literal braces and no
            // args passes through unchanged; SendNote(false, "id={0}", 7) logs "id=7".
            AddLog.Invoke(alwaysWrite, args.Length == 0 ? content : string.Format(content, args));
        }

        /// <summary>
        /// The process of the executing code.
        /// </summary>
        /// <returns>The main Best Practice process, or null if it's not found.  The calling method must 
        /// dispose of it afterwards.
        /// </returns>
        public static Process GetProcess()
        {
            // Sessions separate logged-on users, so only an instance in the caller's session is
            // returned.
            int sessionId;
            using (var cp = Process.GetCurrentProcess())
            {
                sessionId = cp.SessionId;
            }

            var processes = Process.GetProcessesByName("Best Practice");
            // Both names are searched; processes under the first name come first, so one of them
            // wins when both run in the same session.
            processes = processes.Concat(Process.GetProcessesByName("BESTPR~1")).ToArray();
            Process foundProcess = null;
            for (int i = 0; i < processes.Length; i++)
            {
                // The first match in the session is kept, and every other process object,
                // including later matches, is disposed here, leaving only the returned one for the
                // caller to dispose.
                if (processes[i].SessionId == sessionId && foundProcess == null)
                {
                    foundProcess = processes[i];
                }
                else
                {
                    processes[i].Dispose();
                }
            }
            return foundProcess;
        }

        /// <summary>
        /// Checks if Best Practice is open
        /// </summary>
        /// <returns>Returns true if Best Practice is open</returns>
        public static bool IsOpen()
        {
            using (var process = GetProcess())
            {
                return process != null;
            }
        }

        #region GetPatientIDFromRegistry(), 
        public static int GetPatientIDFromRegistry()
        {
            // The ID is read per user from HKCU, not from the patient window shown.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Best Practice Software\Best Practice\General"))
            {
                if (key == null)
                {
                    SendNote(false, $"PatientIDFromRegistry: Not found");
                    return 0;
                }
                // A missing value yields 0, the same as a missing key; a value stored as anything
                // other than a DWORD makes the cast throw InvalidCastException.
                var id = (int)key.GetValue("PatientID", 0);
                SendNote(false, "PatientIDFromRegistry: {0}", id);
                return id;
            }


        }

        #endregion

        public static AutomationElement GetPatientWindowFromProcess(Process bpProcess)
        {
            if (bpProcess == null) throw new ArgumentNullException(nameof(bpProcess));
            // Only top-level windows of that process (direct children of the desktop root) are
            // considered; the first that passes IsPatientWindow is returned, otherwise null.
            var possibleWindows = AutomationElement.RootElement.FindAll(TreeScope.Children,
                                                           new PropertyCondition(
                                                               AutomationElement.ProcessIdProperty,
                                                               bpProcess.Id)).
                                                           Cast<AutomationElement>();
            return possibleWindows.FirstOrDefault(IsPatientWindow);
        }

        private static bool IsPatientWindow(AutomationElement possibleWindow)
        {
            try
            {
                var title = possibleWindow.Current.Name;
                if (String.IsNullOrEmpty(title)) return false;
                if (CommonWindowTitles.Contains(title)) return false;

                // A patient window is recognised by shape: its first child holds a tool bar
                // containing a Jump button. Any missing link returns false.
                var firstPane = possibleWindow.FindFirst(TreeScope.Children, Condition.TrueCondition);
                if (firstPane == null)
                {
                    SendNote(false, $"IsPatientWindow: firstPane not found");
                    return false;
                }

                // Matched by the localized control-type text rather than ControlType, so "tool
                // bar" must equal the string the UI Automation provider reports.
                var firstToolbar = firstPane.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.LocalizedControlTypeProperty, "tool bar"));

                if (firstToolbar == null)
                {
                    SendNote(false, $"IsPatientWindow: firstToolbar not found");
                    return false;
                }

                //  At a time when Best Practice is loading another patient, the toolbar stuff won't be populated.
                var jumpButton = firstToolbar.FindFirst(TreeScope.Children,
                                                        new PropertyCondition(AutomationElement.NameProperty, "Jump"));

                if (jumpButton == null)
                {
                    SendNote(false, $"IsPatientWindow: no jumpButton found");
                    return false;
                }

                return true;
            }
            catch (ElementNotAvailableException x)
            {
                SendNote(false, $"IsPatientWindow: about to return false {x}");
                return false;
            }
        }

        /// <summary>
        /// Expands the menu bar's Open item, waits for its Demographics entry, clicks it, collapses
        /// the menu, then waits up to 5 s for an "Edit patient" child of the patient window. It
        /// returns null for a null window or when the dialog never shows. A missing menu element
        /// throws instead, and GetOpenPatient catches that.
        /// </summary>
        private static AutomationElement GetEditPatientDialog(AutomationElement bpMainPatientWindow)
        {
            if (bpMainPatientWindow == null) return null;
            var menuBar = bpMainPatientWindow.FindFirst(
                TreeScope.Children,
                new PropertyCondition(AutomationElement.AutomationIdProperty, "MenuBar"));

            var openButton = menuBar.FindFirst(
                TreeScope.Children,
                new PropertyCondition(AutomationElement.NameProperty, "Open"));



            var openToggle = openButton.GetCurrentPattern(ExpandCollapsePattern.Pattern) as ExpandCollapsePattern;
            openToggle.Expand();



            var demographicsButton = AutomationElementExtension.WaitTillExists(() =>
            {
                // The submenu is looked for as a child named Open of the Open button itself,
                // retried with WaitTillExists's defaults while the menu renders.
                var openMenu = openButton.FindFirst(
                    TreeScope.Children,
                    new PropertyCondition(AutomationElement.NameProperty, "Open"));

                if (openMenu == null)
                {
                    SendNote(false, "openMenu was null");
                    return null;
                }
                return openMenu.FindFirst(
                    TreeScope.Children,
                    new PropertyCondition(AutomationElement.NameProperty, "Demographics"));
            }
            );

            demographicsButton.Click();
            openToggle.Collapse();

            var result = AutomationElementExtension.WaitTillExists(() => bpMainPatientWindow.
                FindFirst(TreeScope.Children,
                new PropertyCondition(
                AutomationElement.NameProperty, "Edit patient")),

                timeoutMilliSeconds: 5000,

                increment: 250);
            return result;
        }

        /// <summary>
        /// Returns null when Best Practice is not running, shows no patient window, cannot open the
        /// dialog, or any read throws. The object from MiniSplashManager.Create is disposed on
        /// every path.
        /// </summary>
        public static BestPracticePatient GetOpenPatient()
        {
            SendNote(false, "GetOpenPatient Start");
            using (MiniSplashManager.Create(null, "Retrieving patient details.\nPlease Wait...", false, null, true, true))
            {
                using (var bpProcess = GetProcess())
                {
                    if (bpProcess == null) return null;
                    var patientWindow = GetPatientWindowFromProcess(bpProcess);
                    if (patientWindow == null) return null;

                    AutomationElement editPatientDialog = null;
                    try
                    {
                        // The ID comes from the registry, while the other fields come from the
                        // dialog opened below.
                        var id = GetPatientIDFromRegistry();
                        SendNote(false, "GetOpenPatient: id={0}", id);
                        editPatientDialog = GetEditPatientDialog(patientWindow);

                        if (editPatientDialog == null)
                        {
                            SendNote(false, $"GetOpenPatient: editPatientDialog was null");
                            return null;
                        }
                        // Each field is a direct child of the dialog matched by AutomationId.
                        // Names are read through the Value pattern (GetText), and birth date and
                        // sex come from the element's Name.
                        var firstName = editPatientDialog.FindFirst(
                            TreeScope.Children,
                            new PropertyCondition(AutomationElement.AutomationIdProperty, "102")).GetText();

                        var lastName = editPatientDialog.FindFirst(
                            TreeScope.Children,
                            new PropertyCondition(AutomationElement.AutomationIdProperty, "101")).GetText();

                        var birthDateValue = editPatientDialog.FindFirst(
                            TreeScope.Children,
                            new PropertyCondition(AutomationElement.AutomationIdProperty, "105")).Current.Name;
                        DateTime? birthDate = null;
                        // Parsed with the current culture; text that does not parse leaves
                        // BirthDate null rather than failing the read.
                        if (DateTime.TryParse(birthDateValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime dt))
                            birthDate = dt;

                        var birthSex = editPatientDialog.FindFirst(
                            TreeScope.Children,
                            new PropertyCondition(AutomationElement.AutomationIdProperty, "106")).Current.Name;

                        SendNote(false, $"GetOpenPatient: birthSex={birthSex}");

                        return new BestPracticePatient(id, firstName, lastName,
                            birthDate, birthSex);
                    }
                    catch (Exception x)
                    {
                        SendNote(false, $"GetOpenPatient: {x.ToString()}");
                        return null;
                    }
                    finally
                    {
                        // Runs after the return value is built, so the dialog is closed whether
                        // reading succeeded or threw; a null dialog is skipped.
                        editPatientDialog?.CloseWindow();
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless IsInstalled is true, which also sets the BaseDirectory used below.
        /// The steps run in order: grant read access, uninstall devices, delete the BPDevice GAC
        /// folders, reinstall, then RegisterAll. Later steps are skipped when a program is missing
        /// or the uninstall or install exits nonzero.
        /// </summary>
        public static void Repair()
        {
            if (!IsInstalled) return;

            //grant SID local machine everyone read access
            using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var bp = lm.OpenSubKey(BASE_REGISTRY_KEY, true))
                {
                    // Gives the Everyone (World) SID ReadKey on the 32-bit base key, inherited by
                    // subkeys; SetAccessRule replaces any existing allow rules for that SID.
                    var ac = bp.GetAccessControl();
                    ac.SetAccessRule(
                        new RegistryAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                        RegistryRights.ReadKey,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                    bp.SetAccessControl(ac);
                }
            }

            #region remove existing drivers

            // Joined by plain concatenation, so this relies on BaseDirectory ending in a
            // separator, as the default path does.
            var supportDirectory = BaseDirectory + "BPSupport";
            var gacFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\Microsoft.NET\assembly";

            //      C:\Windows\Microsoft.NET\assembly\GAC_64
            //      C:\Windows\Microsoft.NET\assembly\GAC_MSIL
            //      C:\Windows\Microsoft.NET\assembly\GAC_32

            //      C:\Program Files\Best Practice Software\BPS\BPSupport\

            var removalProgram = Path.Combine(supportDirectory, "BPDeviceUninstall.exe");

            if (!File.Exists(removalProgram)) return;
            using (var pRemove = new Process())
            {
                pRemove.StartInfo.FileName = removalProgram;
                pRemove.StartInfo.WorkingDirectory = supportDirectory;
                pRemove.Start();
                pRemove.WaitForExit();
                // A failed uninstall stops Repair before any folder is deleted.
                if (pRemove.ExitCode != 0) return;
            }
            // get rid of all the BestPractice drivers
            var dirsToRemove = new[]
            {
                    Path.Combine(gacFolder, @"GAC_MSIL","BPDevice"),
                    Path.Combine(gacFolder, @"GAC_MSIL","BPDevice.Data"),
                    Path.Combine(gacFolder, @"GAC_32","BPDevice"),
                    Path.Combine(gacFolder, @"GAC_32","BPDevice.Data"),
                    Path.Combine(gacFolder, @"GAC_64","BPDevice"),
                    Path.Combine(gacFolder, @"GAC_64","BPDevice.Data")
            };

            // Removes each listed folder that exists, with all its contents, across the MSIL,
            // 32-bit and 64-bit caches.
            foreach (var directory in dirsToRemove.Where((directory) => Directory.Exists(directory)))
                Directory.Delete(directory, true);

            #endregion

            #region install again
            var installProgram = Path.Combine(supportDirectory, "BPDeviceInstall.exe");
            //      C:\Program Files\Best Practice Software\BPS\BPSupport\BPDeviceInstall.exe
            if (!File.Exists(installProgram)) return;
            using (var pInstall = new Process())
            {
                pInstall.StartInfo.FileName = installProgram;
                pInstall.StartInfo.WorkingDirectory = supportDirectory;
                pInstall.Start();
                pInstall.WaitForExit();
                // A nonzero exit from the installer stops Repair before RegisterAll.
                if (pInstall.ExitCode != 0) return;
            }
            #endregion

            var registerAllBP = Path.Combine(supportDirectory, "RegisterAll.exe");
            //      C:\Program Files\Best Practice Software\BPS\BPSupport\RegisterAll.exe
            if (!File.Exists(registerAllBP)) return;
            using (var pRegAll = new Process())
            {
                //      C:\Program Files\Best Practice Software\BPS\BPSupport\RegisterAll.exe
                pRegAll.StartInfo.FileName = registerAllBP;
                pRegAll.StartInfo.WorkingDirectory = supportDirectory;
                // Runs without a console window; its exit code is not checked.
                pRegAll.StartInfo.CreateNoWindow = true;
                pRegAll.StartInfo.UseShellExecute = false;
                pRegAll.Start();
                pRegAll.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Snapshot of one patient as read by GetOpenPatient. ID is fixed at construction and
    /// identifies the patient in Refresh and IsCurrentPatient, while the other fields can be
    /// replaced.
    /// </summary>
    public class BestPracticePatient
    {
        public int ID { get; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Gender { get; set; }
        /// <summary>
        /// Measurements; this version reads none from Best Practice.
        /// </summary>
        public decimal? Height { get; set; }
        public decimal? Weight { get; set; }

        /// <summary>
        /// Set once the user has been told that Best Practice shows another patient than this one.
        /// </summary>
        public static bool _DoneWarningForMultiplePatients = false;

        public BestPracticePatient(int id, string firstName, string lastName, DateTime? birthDate, string gender)
        {
            ID = id;
            FirstName = firstName;
            LastName = lastName;
            BirthDate = birthDate;
            Gender = gender;
        }

        /// <summary>
        /// Reads this patient's details again from Best Practice, as GetOpenPatient does. With
        /// warnOnOtherPatient, a note (once) tells when another patient is open there.
        /// </summary>
        public void Refresh(bool readMeasurements, bool warnOnOtherPatient)
        {
            // Re-reads through the UI, so the demographics dialog is opened and closed again.
            var open = BestPractice.GetOpenPatient();
            if (open == null)
                throw new InvalidOperationException("The patient could not be read from Best Practice.");
            // A different ID throws every time; the note is shown at most once per process,
            // because the flag is static and shared by all patients.
            if (open.ID != ID)
            {
                if (warnOnOtherPatient && !_DoneWarningForMultiplePatients)
                {
                    _DoneWarningForMultiplePatients = true;
                    Misc.Note("Best Practice now shows another patient. Please try again.");
                }
                throw new InvalidOperationException("Best Practice shows another patient.");
            }
            // Only the four fields the dialog supplies are copied; Height and Weight keep their
            // values.
            FirstName = open.FirstName;
            LastName = open.LastName;
            BirthDate = open.BirthDate;
            Gender = open.Gender;
        }

        public bool IsCurrentPatient()
        {
            // Checks the registry only, without touching the UI, so it is cheaper than Refresh but
            // does not confirm that a patient window is open.
            var result = ID == BestPractice.GetPatientIDFromRegistry();
            BestPractice.SendNote(false, "IsCurrentPatient: {0}", result);
            return result;
        }
    }
}
