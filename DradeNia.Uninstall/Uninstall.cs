/*
 * Runs the uninstaller's first page and hands the actual uninstall to a caller-supplied callback.
 * SetupSplash shows the form and, once it is shown, starts a worker thread that polls
 * SetupComplete every 25 ms. btnNext_Click stores the keep-data choice and then sets
 * SetupComplete, which releases the worker to run the callback and Finalise. The Finish button
 * schedules removal of the program directory, and helpers kill running DradeNia processes and
 * report whether the program is installed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Win32;
using System.IO;
using DradeNia.SetupForm;
using DradeNia.Logic;
using MiraRen;

namespace DradeNia.Uninstall
{
    public class Uninstall : SetupForm.SetupForm
    {
        /// <summary>
        /// Null until IsDradeNiaInstalled is first read; after that the cached answer is returned
        /// and never refreshed, even if the disk changes.
        /// </summary>
        static bool? _IsDradeNiaInstalled;

        public static void SetupSplash(string text, string logFile, Image setupImage, Action<Uninstall> callback, Action<bool> closed = null, Icon formIcon = null, bool useMultiThreaded = true)
        {
            Uninstall frmUninstall = new Uninstall(text, logFile, setupImage, formIcon) { OnFormClosedDelegate = closed };

            frmUninstall.Shown += delegate (object s, EventArgs e)
            {
                // The thread is created inside Shown, so it starts only after the form is on
                // screen and page one is visible.
                frmUninstall.WorkingThread = new Thread(() =>
                {
                    while (!frmUninstall.SetupComplete)
                    {
                        Thread.Sleep(25);
                    }

                    // The sender of Shown is the form itself, so the callback receives the same
                    // Uninstall instance.
                    callback((Uninstall)s);

                    frmUninstall.Finalise();
                });

                if (!useMultiThreaded)
                {
                    // With useMultiThreaded false the worker runs in a single-threaded apartment;
                    // this must be set before Start.
                    frmUninstall.WorkingThread.SetApartmentState(ApartmentState.STA);
                }

                frmUninstall.WorkingThread.Start();
            };

            // Blocks the calling thread until the form closes.
            Application.Run(frmUninstall);
        }

        public static void EndDradeNiaProcess()
        {
            foreach (string process in new string[] { "DradeNia", "DRADENIA" })
            {
                // Each name is looked up separately, and all matches for that name are killed in
                // turn.
                Process[] processes = Process.GetProcessesByName(process);

                for (int i = 0; i < processes.Length; i++)
                {
                    try
                    {
                        processes[i].Kill();
                    }
                    catch
                    {
                        // Disposes the failing process and the ones not yet reached before
                        // rethrowing; names later in the array are never looked up.
                        for (int j = i; j < processes.Length; j++) processes[j].Dispose();
                        throw;
                    }

                    processes[i].Dispose();
                }
            }
        }

        public static bool IsDradeNiaInstalled
        {
            get
            {
                if (_IsDradeNiaInstalled.HasValue)
                {
                    return _IsDradeNiaInstalled.Value;
                }

                // Counts as installed only when both the program folder and DradeNia.exe inside it
                // exist.
                string path = SettingsConfig.PROGRAM_DIRECTORY;

                if (!Directory.Exists(path))
                {
                    _IsDradeNiaInstalled = false;
                    return _IsDradeNiaInstalled.Value;
                }

                if (!File.Exists(Path.Combine(path, "DradeNia.exe")))
                {
                    _IsDradeNiaInstalled = false;
                    return _IsDradeNiaInstalled.Value;
                }

                _IsDradeNiaInstalled = true;
                return _IsDradeNiaInstalled.Value;
            }
        }

        public Uninstall(string text, string logFile, Image setupImage, Icon formIcon) : base(text, logFile, setupImage, formIcon)
        {
            InitializeComponent();
        }

        protected override void BtnFinish_Click(object s, EventArgs e)
        {
            // Called before the DoClose check, so deletion is scheduled whether the form closes or
            // stays open.
            Program.DeleteMeAfter(DradeNia.Logic.SettingsConfig.PROGRAM_DIRECTORY, 2);
            this.Controls.Remove(btnFinish);

            if (DoClose)
            {
                Close();
            }
            else
            {
                this.Controls.Remove(btnNotes);

                // OnInclude runs only when the uninstall finished with State Success.
                if (State == StateEnum.Success)
                {
                    OnInclude();
                }

                // Tells the process on CalledPipe that this window has closed, but only when a
                // pipe was given.
                if (CalledPipe != null)
                {
                    Misc.SendNamedPipeRequest("Closed", true, CalledPipe);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer Generated Code

        private System.Windows.Forms.Panel pnlPageOne;
        private System.Windows.Forms.Label lblHeader;
        private System.Windows.Forms.Label lblKeepData;
        private System.Windows.Forms.CheckBox chkKeepData;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Button btnCancel;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Layout follows ClientSize: for a 600×400 client the panel sits at x=150 and is 450×350,
        /// and both buttons are 30 px above the bottom edge, at x=420 and x=515.
        /// </summary>
        private void InitializeComponent()
        {
            Point pnlPageOneLocation = new Point(ClientSize.Width / 4, 0);
            Size pnlPageOneSize = new Size((ClientSize.Width * 3) / 4, (ClientSize.Height * 7) / 8);

            pnlPageOne = new Panel();
            pnlPageOne.Location = pnlPageOneLocation;
            pnlPageOne.Name = "pnlPageOne";
            pnlPageOne.Size = pnlPageOneSize;
            pnlPageOne.Visible = true;

            lblHeader = new Label();
            lblHeader.Text = "Welcome to the DradeNia uninstaller.";
            lblHeader.Location = new Point(20, 20);
            lblHeader.AutoSize = true;
            lblHeader.Font = headerFont;

            lblKeepData = new Label();
            lblKeepData.Text = "Keep user data and settings files?";
            lblKeepData.Location = new Point(40, (ClientSize.Height / 2) - lblKeepData.Height);
            lblKeepData.AutoSize = true;
            lblKeepData.Font = headerFont;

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

        /// <summary>
        /// Stores the choice before SetupComplete releases the worker thread, because RunUninstall
        /// reads keepData to pick its step list.
        /// </summary>
        private void btnNext_Click(object s, EventArgs e)
        {
            Program.keepData = chkKeepData.Checked;
            // Clearing removes page one and both buttons, so only the logo panel stays while the
            // worker runs.
            Controls.Clear();
            Controls.Add(LogoPanel);
            // Set last, because the worker starts as soon as it sees this flag.
            SetupComplete = true;
        }

        private void btnCancel_Click(object s, EventArgs e)
        {
            Application.Exit();
        }

        #endregion

    }
}
