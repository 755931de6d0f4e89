using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using DradeNia.Logic;

using DradeNia.SetupForm;
using MiraRen;

namespace DradeNia.Uninstall
{
    public class Uninstall : SetupForm.SetupForm
    {
        private static bool? _IsDradeNiaInstalled = null;

        Panel pnlPageOne;
        private Label lblHeader;
        private Label lblKeepData;
        private CheckBox chkKeepData;
        private Button btnNext;
        private Button btnCancel;

        public static void SetupSplash(string text, string logFile, Image setupImage, Action<Uninstall> callback, Action<bool> closed = null, Icon formIcon = null, bool useMultiThreaded = true)
        {
            Uninstall frmUninstall = new Uninstall(text, logFile, setupImage, formIcon);
            frmUninstall.OnFormClosedDelegate = closed;
            frmUninstall.Shown += (s, e) =>
            {
                // The worker thread waits until the Next button sets SetupComplete, then runs the
                // callback and finalises the form.
                frmUninstall.WorkingThread = new Thread(async () =>
                {
                    // Waits until the setup has become ready before continuing
                    while (!frmUninstall.SetupComplete)
                        await Task.Delay(25);
                    callback(s as Uninstall);
                    frmUninstall.Finalise();
                });
                // When not multi-threaded, the worker thread uses a single-threaded apartment
                // instead of the default.
                if (!useMultiThreaded)
                    frmUninstall.WorkingThread.SetApartmentState(ApartmentState.STA);
                frmUninstall.WorkingThread.Start();
            };
            Application.Run(frmUninstall);
        }

        /// <summary>
        /// Both spellings are tried, and every match is killed. GetProcessesByName takes the name
        /// without ".exe".
        /// </summary>
        public static void EndDradeNiaProcess()
        {
            foreach (string processName in new string[] { "DradeNia", "DRADENIA" })
            {
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (Process process in processes)
                {
                    process.Kill();
                    process.Dispose();
                }
            }
        }

        /// <summary>
        /// Determines whether DradeNia is installed
        /// </summary>
        public static bool IsDradeNiaInstalled
        {
            get
            {
                // The result is cached after the first call, so later changes on disk are not seen
                // by this process.
                if (_IsDradeNiaInstalled.HasValue)
                    return _IsDradeNiaInstalled.Value;
                string installDir = SettingsConfig.PROGRAM_DIRECTORY;
                if (!Directory.Exists(installDir))
                {
                    _IsDradeNiaInstalled = false;
                    return _IsDradeNiaInstalled.Value;
                }
                else
                {
                    string executingFileName = Path.Combine(installDir, "DradeNia.exe");
                    if (!File.Exists(executingFileName))
                    {
                        _IsDradeNiaInstalled = false;
                        return _IsDradeNiaInstalled.Value;
                    }
                    _IsDradeNiaInstalled = true;
                    return _IsDradeNiaInstalled.Value;
                }
            }
        }

        private System.ComponentModel.IContainer components = null;
        public Uninstall(string text, string logFile, Image setupImage, Icon formIcon) : base(text, logFile, setupImage, formIcon)
        {
            InitializeComponent();
        }

        protected override void BtnFinish_Click(object s, EventArgs e)
        {
            // The program folder is removed by a separate hidden shell after a delay, so that this
            // process can exit and release its own files first. This happens on every Finish
            // click, including the close path.
            Program.DeleteMeAfter(SettingsConfig.PROGRAM_DIRECTORY, 2);
            Controls.Remove(btnFinish);

            if (DoClose)
            {
                Close();
                return;
            }

            Controls.Remove(btnNotes);

            // Run the Include method
            if (State == SetupForm.SetupForm.StateEnum.Success)
                OnInclude();

            // Send a signal to the other program that we've closed
            if (CalledPipe != null)
            {
                Misc.SendNamedPipeRequest("Closed", true, CalledPipe);
            }
        }

        #region Designer
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            Point panelPoint = new Point(ClientSize.Width / 4, 0);
            Size panelSize = new Size(ClientSize.Width * 3 / 4, ClientSize.Height * 7 / 8);
            pnlPageOne = new Panel();
            pnlPageOne.Location = panelPoint;
            pnlPageOne.Name = "pnlPageOne";
            pnlPageOne.Size = panelSize;
            pnlPageOne.Visible = true;

            lblHeader = new Label();
            lblHeader.Text = "Welcome to the DradeNia uninstaller.";
            lblHeader.Location = new Point(20, 20);
            lblHeader.AutoSize = true;
            lblHeader.Font = SetupForm.SetupForm.headerFont;

            lblKeepData = new Label();
            lblKeepData.Text = "Keep user data and settings files?";
            lblKeepData.Location = new Point(40, (ClientSize.Height / 2) - lblKeepData.Height);
            lblKeepData.AutoSize = true;
            lblKeepData.Font = SetupForm.SetupForm.headerFont;

            chkKeepData = new CheckBox();
            chkKeepData.Location = new Point(20, lblKeepData.Location.Y);
            chkKeepData.Text = null;
            chkKeepData.Checked = true;

            btnNext = new Button();
            btnNext.Location = new Point(ClientSize.Width - 180, ClientSize.Height - 30);
            btnNext.Size = new Size(75, 20);
            btnNext.Text = "Next";
            btnNext.Click += btnNext_Click;
            btnNext.TabIndex = 2;

            btnCancel = new Button();
            btnCancel.Location = new Point(ClientSize.Width - 85, ClientSize.Height - 30);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 20);
            btnCancel.Text = "Cancel";
            btnCancel.Click += btnCancel_Click;
            btnCancel.TabIndex = 1;

            Controls.Add(pnlPageOne);
            pnlPageOne.Controls.Add(lblHeader);
            pnlPageOne.Controls.Add(lblKeepData);
            pnlPageOne.Controls.Add(chkKeepData);
            Controls.Add(btnNext);
            Controls.Add(btnCancel);
        }
        #endregion
        private void btnNext_Click(object s, EventArgs e)
        {
            Program.keepData = chkKeepData.Checked;
            // Clearing the controls removes the first page, so the choice can't be changed after
            // the worker thread starts.
            Controls.Clear();
            Controls.Add(LogoPanel);
            // This releases the waiting worker thread. keepData has to be set before this, because
            // RunInstall reads it to choose its steps.
            SetupComplete = true;
        }

        private void btnCancel_Click(object s, EventArgs e)
        {
            Application.Exit();
        }
    }

}
