using DradeNia.Logic;
using MiraRen;
using GDTInterface;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Forms;
using BraraTix.BestPracticeInterface;

namespace DradeNia
{
    public class FloatingIcon : Form
    {
        // A floating icon will snap into place when the cursor is dragging the icon to move it to a position 
        // that is less than 20 pixels from the edge of the screen
        const int SNAP_TO_DISTANCE = 20;

        private DataSystemType DataSystem { get; }
        internal bool IsBestPracticeOpenLast { get; set; } = false;

        // The point where the mouse had been last spotted when clicking and dragging the logo.
        private Point LastMousePosition { get; set; }
        /// <summary>
        /// Guards against re-entering the click handler while a previous click is still being
        /// handled.
        /// </summary>
        private bool AlreadyClicked { get; set; } = false;

        private bool BeingDragged { get; set; } = false;

        // The original point at which the mouse button was depressed
        private Point InitialPreferredPosition { get; set; }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel Border;
        private System.Windows.Forms.PictureBox LogoPictureBox;
        private System.Windows.Forms.PictureBox SettingsPictureBox;
        private System.Windows.Forms.Timer PollingTimer;

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Starts false so the form stays hidden until polling finds the icon showable;
        /// SetVisibleCore blocks every show while this is false.
        /// </summary>
        private bool AllowVisible { get; set; } = false;


        public FloatingIcon(DataSystemType? dataSystem = null, bool isPolling = true)
        {
            this.InitializeComponent();

            // default to settings
            if (dataSystem == null)
            {
                // With no data system passed and none configured, the constructor returns early,
                // leaving DataSystem at its default and the timer not started.
                if (!SettingsConfig.Settings.TryGetValue(SettingsConfig.SettingsEnum.CubeOrMicroDerm, out object dataSystemString))
                    return;
                dataSystem = DataSystemExtension.FromString(dataSystemString.ToString());
            }
            
            this.DataSystem = dataSystem.Value;

            // Re-snaps after a resolution or monitor change so the icon does not end up off
            // screen.
            SystemEvents.DisplaySettingsChanged += this.OnDisplaySettingsChanged;

            // Without polling nothing would ever enable visibility, so it is allowed immediately.
            AllowVisible = !isPolling;
            if (isPolling)
            {
                PollingTimer.Start();
                // Polls once now so the icon can appear without waiting for the first timer
                // interval.
                Poll();
            }
        }

        private void PollingTimer_Tick(object sender, EventArgs e)
        {
            Poll();
        }

        private void Poll()
        {
            Logging.SendNote(false, "Poll started");
            UpdatePollingInterval();
            UpdateFloatingIcon();
        }

        /// <summary>
        ///     Increases the polling interval if Best Practice is open, else decreases polling interval.
        /// </summary>
        private void UpdatePollingInterval()
        {
            // The interval only changes on a transition, so an unchanged state leaves the timer
            // alone and logs nothing.
            bool isBestPracticeOpenNow = BestPractice.IsOpen();

            // no change in polling rate
            if (isBestPracticeOpenNow == IsBestPracticeOpenLast)
                return;

            // change in time rate, write textmessage
            if (isBestPracticeOpenNow)
            {
                Logging.SendNote(false, "Best Practice is detected as open. Polling frequency increased interval=2s");
                // Shorter interval while Best Practice is running, so the icon reacts within about
                // 2 seconds to window changes.
                this.PollingTimer.Interval = 2000;
            }
            else
            {
                Logging.SendNote(false, "Best Practice is detected as closed. Polling frequency decreased interval=5s");
                this.PollingTimer.Interval = 5000;
            }
            IsBestPracticeOpenLast = isBestPracticeOpenNow;
        }

        /// <summary>
        ///     It will check if icon is to be shown to user and if it is currently shown
        /// </summary>
        private void UpdateFloatingIcon()
        {
            // currently not visible
            if (!this.Visible)
            {
                if (IsFloatingIconShowable())
                {
                    // Visibility must be allowed before Show, or SetVisibleCore would suppress it.
                    AllowVisible = true;
                    this.Show();
                }
            }
            // currently visible
            else
            {
                if (!IsFloatingIconShowable())
                    this.Hide();
            }
        }

        /// <summary>
        ///     Check if the program process is the same as the BP process or is the program's process.
        ///     This ensures that it doesn't appear when Best Practice is not being used or is minimized.
        /// </summary>
        static private bool IsFloatingIconShowable()
        {
            Logging.SendNote(false, "IsFloatingIconShowable: started");
            using (Process bpProc = BestPractice.GetProcess())
            {
                if (bpProc == null)
                {
                    Logging.SendNote(false, "IsFloatingIconShowable: no bp process detected, about to return false");
                    return false;
                }

                IntPtr hwnd = Win32.GetForegroundWindow();
                if (hwnd == IntPtr.Zero)
                {
                    Logging.SendNote(false, "IsFloatingIconShowable: no active window detected, about to return false");
                    return false;
                }

                GetWindowThreadProcessId(hwnd, out uint procId);
                int ourPID = Process.GetCurrentProcess().Id;

                // The icon itself counts as a match, so clicking it, which makes this process
                // foreground, does not hide it.
                bool match = (procId == ourPID) || (procId == bpProc.Id);
                if (!match)
                {
                    Logging.SendNote(false, "IsFloatingIconShowable: active process {0} is not Best Practice or current, about to return false", procId);
                    return false;
                }

                AutomationElement bpPatientWindow = BestPractice.GetPatientWindowFromProcess(bpProc);
                if (bpPatientWindow == null)
                {
                    Logging.SendNote(false, "IsFloatingIconShowable: Best Practice main patient window not found, about to return false");
                    return false;
                }
                if (bpPatientWindow.IsMinimized())
                {
                    Logging.SendNote(false, "IsFloatingIconShowable: Best Practice main patient window is minimized, about to return false");
                    return false;
                }
            }
            Logging.SendNote(false, "IsFloatingIconShowable: about to return true");

            return true;
        }

        protected override void SetVisibleCore(bool value)
        {
            // Every show request passes through here, including the first one from
            // Application.Run, which is why the form starts hidden.
            base.SetVisibleCore(AllowVisible && value);
        }


        private void ResizeFromLogo(Bitmap logo)
        {
            //Resizes the components to be able to fit the logo into it.
            LogoPictureBox.Image = logo;
            int logoWidth = LogoPictureBox.Image.Width;
            int logoHeight = LogoPictureBox.Image.Height;

            LogoPictureBox.Width = logoWidth;
            LogoPictureBox.Height = logoHeight;
            Border.Width = logoWidth;
            Border.Height = logoHeight;
            Width = logoWidth;
            Height = logoHeight;

            // Keeps the settings icon in the top-right corner with a 2 pixel margin; for a
            // 100-pixel-wide logo and 15-pixel icon, Left is 83.
            SettingsPictureBox.Left = logoWidth - Properties.Resources.SettingsIcon.Width - 2;
        }

        private void SetPreferredPosition(Point pos)
        {
            SettingsConfig.PreferredPosition = pos;
            this.Location = pos;
        }

        private void SetPreferredPosition(int x, int y)
        {
            SetPreferredPosition(new Point(x, y));
        }

        private void SnapToEdge()
        {
            // snap the icon to the edge if its position in less than 20 pixels from the edge
            Screen current = Screen.FromControl(this);
            Rectangle bounds = current.Bounds;

            // Check if point is within SnapDist pixels of left edge
            if (Left < bounds.Left + SNAP_TO_DISTANCE)
            {
                Left = bounds.Left;
            }
            // Check if point is within SnapDist pixels of right edge
            else if (Right > bounds.Right - SNAP_TO_DISTANCE)
            {
                Left = bounds.Right - Width;
            }
            // Check if point is within SnapDist pixels of top edge
            if (Top < bounds.Top + SNAP_TO_DISTANCE)
            {
                Top = bounds.Top;
            }
            // Check if point is within SnapDist pixels of bottom edge
            else if (Bottom > bounds.Bottom - SNAP_TO_DISTANCE)
            {
                Top = bounds.Bottom - Height;
            }

            SetPreferredPosition(Left, Top);
            // Persisted only after snapping, so a mid-drag position is never saved.
            SettingsConfig.SavePreferredPosition(Left, Top);
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (DataSystem == DataSystemType.HeineCube)
            {
                ResizeFromLogo(Properties.Resources.Logo_HEINE);
            }
            else if (DataSystem == DataSystemType.Microderm)
            {
                ResizeFromLogo(Properties.Resources.Logo_VISIOMED);
                // Microderm has no settings form, so its settings button is hidden.
                SettingsPictureBox.Visible = false;
            }
            this.Location = SettingsConfig.PreferredPosition;
            // Snapping on load also pulls a saved position back onto the current screen if the
            // layout changed.
            SnapToEdge();
        }

        /// <summary>
        ///     Once the settings button has been initiated, it will launch the respective window.
        /// </summary>
        private void SettingsPictureBox_Click(object sender, EventArgs e) => SettingsClicked();

        private void SettingsClicked()
        {
            if (DataSystem == DataSystemType.HeineCube)
            {
                new CubeSettingsForm().ShowDialog(this);
            }
        }


        private void OnDisplaySettingsChanged(object sender, EventArgs e)
        {
            SnapToEdge();
        }
        /// <summary>
        ///     When the logo icon is depressed, record its previous location to drag move the window.
        /// </summary>
        private void Logo_MouseDown(object sender, MouseEventArgs e)
        {
            this.LastMousePosition = Cursor.Position;
            // Kept so MouseUp can tell a click from a drag by comparing with this start.
            this.InitialPreferredPosition = SettingsConfig.PreferredPosition;
            this.BeingDragged = true;
        }

        /// <summary>
        ///     When the mouse is dragging the icon, it will capture the change in position and adjust the icon accordingly.
        /// </summary>
        private void Logo_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.BeingDragged)
            {
                Point currentMousePos = Cursor.Position;

                Point diff = new Point(currentMousePos.X - this.LastMousePosition.X, currentMousePos.Y - this.LastMousePosition.Y);

                // Moves by the cursor delta since the last event rather than to the cursor itself,
                // so the grab offset within the icon is kept.
                SetPreferredPosition(SettingsConfig.PreferredPosition.X + diff.X, SettingsConfig.PreferredPosition.Y + diff.Y);

                this.LastMousePosition = currentMousePos;
            }
        }

        /// <summary>
        ///     When the mouse is released, it will capture that it is no longer allowed to drag the icon and continue on
        ///     regular duties.
        /// </summary>
        private void Logo_MouseUp(object sender, MouseEventArgs e)
        {
            // only a click, not a moved or drag interaction
            if (BeingDragged
                && Math.Abs(SettingsConfig.PreferredPosition.X - this.InitialPreferredPosition.X) < 2 
                && Math.Abs(SettingsConfig.PreferredPosition.Y - this.InitialPreferredPosition.Y) < 2)
            {
                // The exception is logged and swallowed so a failing click does not reach the
                // thread exception handler, and finally clears the guard even then.
                this.BeingDragged = false;
                if (AlreadyClicked) return;
                AlreadyClicked = true;
                try
                {
                    if (sender == this.LogoPictureBox) Logo_Click();
                    else if (sender == this.SettingsPictureBox) SettingsClicked();
                }
                catch (Exception exception)
                {
                    Logging.SendNote(exception.ToString());
                }
                finally { this.AlreadyClicked = false; }
            }
            // always write out on mouse up
            else if (BeingDragged)
            {
                SnapToEdge();
                this.BeingDragged = false;
            }
        }

        /// <summary>
        ///     When the logo is clicked, it will either show the patient in Cube, or if settings are not valid, open up the settings page.
        /// </summary>
        private void Logo_Click()
        {
            Logging.SendNote(false, "Logo_Click started");

            //- check Cube-specific stuff
            if (DataSystem == DataSystemType.HeineCube)
            {
                // First check if settings have been filled in.
                // either settings have nulls
                bool success = Cube.VerifySettings();
                if (!success)
                {
                    Logging.SendNote(false, "Logo_Click causes VerifySettings to fail due to incomplete settings");
                    SettingsClicked();
                    return;
                }
            }

            //- check common stuff
            // Verify data
            // settings has changed
            SettingsConfig.CheckSettings();
            if (SettingsConfig.SettingsChanged == true)
            {
                SettingsConfig.LoadSettings(false);
            }

            // get the current patient
            BestPracticePatient currentPatient = BestPractice.GetOpenPatient();

            if (currentPatient is null)
            {
                Logging.SendNote(false, "Logo_Click stopped as patient is null");
                return;
            }

            // verify setting data for both Microderm and Cube
            if (!SettingsConfig.Verify(this.DataSystem.ToCode(), currentPatient)) return;

            // verify date of birth of patient
            if (currentPatient.BirthDate == null)
            {
                Misc.Note("The current patient does not have a date of birth listed. You will need to enter the date of birth into Best Practice before the patient can be opened by Cube.");
                Logging.SendNote(false, "Logo_Click ended because patient needs a date of birth");
                return;
            }

            // require first name for both systems
            if (currentPatient.FirstName == null)
            {
                Misc.Note("The current patient does not have a first name listed. You will need to enter the first name into Best Practice before the patient can be opened by Cube.");
                Logging.SendNote(false, "Logo_Click ended because patient needs a first name");
                return;
            }

            // An unrecognised or missing gender falls back to the default Sex value instead of
            // stopping the send.
            if (!Enum.TryParse(currentPatient.Gender, out Sex currentPatientSex))
                currentPatientSex = default(Sex);
            // create patient byt using read data
            GDTPatient patient = new GDTPatient(
                currentPatient.ID.ToString(), 
                currentPatient.FirstName, 
                currentPatient.LastName, 
                currentPatient.BirthDate.Value, 
                currentPatientSex);

            if (SettingsConfig.IsDiagnostic)
            {
                string msg = string.Format("ID: {0}\nName: {1} {2}\nDOB: {3}\n",
                                    patient.ID, patient.FirstName, patient.LastName, patient.BirthDate);
                Logging.SendNote(false, msg);
            }

            //- actually send the patient to the respective data system
            if (DataSystem == DataSystemType.HeineCube)
            {
                Cube.SendGDTCube(patient);
            }
            else if (DataSystem == DataSystemType.Microderm)
            {

                Microderm.SendGDTMicroDerm(patient);
            }        
        }

        protected override void Dispose(bool disposing)
        {
            SystemEvents.DisplaySettingsChanged -= this.OnDisplaySettingsChanged;
            if (disposing && (components != null))
            {
                Logging.SendNote(false, "Dispose");
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.Border = new System.Windows.Forms.Panel();
            this.SettingsPictureBox = new System.Windows.Forms.PictureBox();
            this.LogoPictureBox = new System.Windows.Forms.PictureBox();
            this.PollingTimer = new System.Windows.Forms.Timer(this.components);
            this.Border.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.SettingsPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // Border
            // 
            this.Border.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Border.Controls.Add(this.SettingsPictureBox);
            this.Border.Controls.Add(this.LogoPictureBox);
            this.Border.Location = new System.Drawing.Point(0, 0);
            this.Border.Name = "Border";
            this.Border.Size = new System.Drawing.Size(59, 50);
            this.Border.TabIndex = 0;
            // 
            // SettingsPictureBox
            // 
            this.SettingsPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.SettingsPictureBox.Image = global::DradeNia.Properties.Resources.SettingsIcon;
            this.SettingsPictureBox.Location = new System.Drawing.Point(42, 2);
            this.SettingsPictureBox.Name = "SettingsPictureBox";
            this.SettingsPictureBox.Size = new System.Drawing.Size(15, 15);
            this.SettingsPictureBox.TabIndex = 1;
            this.SettingsPictureBox.TabStop = false;
            this.SettingsPictureBox.Click += new System.EventHandler(this.SettingsPictureBox_Click);
            // 
            // LogoPictureBox
            // 
            this.LogoPictureBox.Image = global::DradeNia.Properties.Resources.Logo_HEINE;
            this.LogoPictureBox.Location = new System.Drawing.Point(0, 0);
            this.LogoPictureBox.Name = "LogoPictureBox";
            this.LogoPictureBox.Size = new System.Drawing.Size(59, 50);
            this.LogoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.LogoPictureBox.TabIndex = 0;
            this.LogoPictureBox.TabStop = false;
            this.LogoPictureBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Logo_MouseDown);
            this.LogoPictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Logo_MouseMove);
            this.LogoPictureBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Logo_MouseUp);
            // 
            // PollingTimer
            // 
            this.PollingTimer.Interval = 5000;
            this.PollingTimer.Tick += new System.EventHandler(this.PollingTimer_Tick);
            // 
            // FloatingIcon
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(59, 50);
            this.Controls.Add(this.Border);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FloatingIcon";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            this.Border.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.SettingsPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
