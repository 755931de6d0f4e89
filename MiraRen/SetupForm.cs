/*
 * Shows a setup window on its own STA thread and lets worker threads drive it: a list of steps
 * with status images, an optional tree of check boxes the user confirms with Next, and a closing
 * Finish or Exit button. Most public methods marshal themselves onto the UI thread with Invoke.
 * SetInclusions and ConcludeAsync must instead be called off that thread, and they block or await
 * until the user acts. Three semaphores carry the hand-offs: the form has loaded, an inclusion
 * choice is confirmed, the form has closed. State records whether steps or check boxes are on
 * screen, so whichever is shown next can remove the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiraRen
{
    /// <summary>
    /// The constructor is protected, so outside code gets an instance only through SplashAsync or a
    /// derived class.
    /// </summary>
    public class SetupForm : Form, ISetup
    {
        #region Constants

        /// <summary>
        /// Gap between stacked controls, and between the buttons and the edges of the client area.
        /// </summary>
        const int padding = 5;
        /// <summary>
        /// Horizontal indent per Depth level for inclusion check boxes; a depth-2 box sits 30
        /// pixels right of LEFT_MARGIN.
        /// </summary>
        const int TAB_WIDTH = 15;

        #endregion

        #region Variables

        /// <summary>
        /// Starts at zero so SplashAsync blocks until OnLoad releases it, which means the window
        /// handle exists before any Invoke is made on the returned form.
        /// </summary>
        private readonly SemaphoreSlim WaitHandleSemaphore = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Starts at one, the free slot that SetInclusions takes; OnInclude on Next or OnFormClosed
        /// gives it back, which wakes the worker blocked in WaitForInclusions.
        /// </summary>
        private readonly SemaphoreSlim InclusionSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Created anew by each ConcludeAsync and released in OnFormClosed, so the awaiting caller
        /// resumes only once the window has closed.
        /// </summary>
        SemaphoreSlim OnFormClosedSemaphore;

        /// <summary>
        /// Volatile because worker threads read it in the public methods to refuse calls after
        /// OnFormClosed has set it on the UI thread.
        /// </summary>
        volatile bool _IsClosed = false;

        /// <summary>
        /// Cleared while a check box pushes its state to its descendants, so the handler that runs
        /// for each descendant does not cascade again.
        /// </summary>
        private bool _ChkInclusion_CheckChanged_Allow = true;

        protected Label imgSetup;
        /// <summary>
        /// Left edge for steps and check boxes: 20 without an image, otherwise the image's right
        /// edge plus the same gap it has on its left, e.g. Left 33 and Width 200 give 266.
        /// </summary>
        int LEFT_MARGIN
        {
            get
            {
                return imgSetup == null
                    ? 20
                    : imgSetup.Right + imgSetup.Left;
            }
        }
        
        Label lblDescription;
        List<Label> Steps;
        /// <summary>
        /// Top-level inclusions only; GetAllInclusions flattens them with their descendants in
        /// display order.
        /// </summary>
        List<SetupInclusion> Inclusions;
        /// <summary>
        /// Two-way maps between tree nodes and their check boxes, filled by _SetInclusions; a node
        /// object appearing twice in the tree makes Dictionary.Add throw.
        /// </summary>
        Dictionary<SetupInclusion, CheckBox> InclusionCheckBoxes;
        Dictionary<CheckBox, SetupInclusion> CheckBoxInclusions;

        RectangleButton btnInclude;
        protected Button btnNotes;
        protected Button btnFinish;

        /// <summary>
        /// Called with the top-level inclusions when Next is clicked, then cleared so a later
        /// confirmation does not call it again.
        /// </summary>
        public Action<List<SetupInclusion>> OnIncludeDelegate;

        static Image _UnfinishedItemImage;
        /// <summary>
        /// The public setter replaces the image for every form; the private getter falls back to a
        /// resource when unset, and this unfinished image shares the current-item resource.
        /// </summary>
        public static Image UnfinishedItemImage
        {
            private get { return _UnfinishedItemImage ?? MiraRen.Properties.Resources.CurrentItem; }
            set { _UnfinishedItemImage = value; }
        }
        static Image _FailureImage;
        public static Image FailureImage
        {
            private get { return _FailureImage ?? MiraRen.Properties.Resources.Failure; }
            set { _FailureImage = value; }
        }
        static Image _SuccessImage;
        public static Image SuccessImage
        {
            private get { return _SuccessImage ?? MiraRen.Properties.Resources.Success; }
            set { _SuccessImage = value; }
        }
        static Image _CurrentItemImage;
        public static Image CurrentItemImage
        {
            private get { return _CurrentItemImage ?? MiraRen.Properties.Resources.CurrentItem; }
            set { _CurrentItemImage = value; }
        }    

        /// <summary>
        /// Result of the latest UpdateStep; _Conclude shows Finish only when it is true, so a last
        /// update with null or false gives Exit.
        /// </summary>
        bool? IsSuccess = null;
        BasicLogger FormLogger;
        string LogFilePath;

        #endregion

        #region Properties

        #region Internal State

        /// <summary>
        /// None until steps or inclusions are first shown; OnFormClosed, _Conclude and UpdateStep
        /// branch on it.
        /// </summary>
        enum StateEnum : byte
        {
            None,
            Steps,
            Inclusions
        }

        private StateEnum State;

        #endregion

        /// <summary>
        /// Index written by UpdateStep(message, ...); FinishStep advances it by one after each
        /// finished step and SetSteps resets it to zero.
        /// </summary>
        public int CurrentStepIndex { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Pre-order flattening: each top-level inclusion followed by all its descendants, the same
        /// order used for layout, removal and the notes written on Next.
        /// </summary>
        private List<SetupInclusion> GetAllInclusions()
        {
            var returnValue = new List<SetupInclusion>();

            for (int i = 0; i < Inclusions.Count; i++)
            {
                returnValue.Add(Inclusions[i]);
                returnValue.AddRange(Inclusions[i].GetDescendants());
            }

            return returnValue;
        }
        /// <summary>
        /// Hands the choice to OnIncludeDelegate and then frees InclusionSemaphore, which wakes the
        /// worker blocked in WaitForInclusions.
        /// </summary>
        private void OnInclude(bool reportSemaphoreFullException)
        {
            if (InvokeRequired)
            {
                throw new InvalidOperationException("OnInclude should only be called on the UI thread.");
            }

            // ObjectDisposedException and InvalidOperationException from the delegate are
            // swallowed, so the semaphore below is still released.
            try
            {
                if (OnIncludeDelegate != null)
                {
                    OnIncludeDelegate(Inclusions);
                    OnIncludeDelegate = null;
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }

            // With the flag set, a release while the count is already one rethrows
            // SemaphoreFullException; with it clear, that case is ignored.
            try
            {
                InclusionSemaphore.Release();
            }
            catch (SemaphoreFullException)
            {
                if (reportSemaphoreFullException)
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Shows a modal box owned by the form; args are applied with String.Format, so
        /// placeholders in text must match them.
        /// </summary>
        public void ShowMessage(string text, params object[] args)
        {
            if (_IsClosed)
            { throw new ObjectDisposedException("ShowMessage cannot be run when window is closed"); }

            if (InvokeRequired)
            {
                // Invoke blocks the calling worker until the box is dismissed.
                Invoke(new Action<string, object[]>(ShowMessage), new object[] { text, args });
                return;
            }

            MessageBox.Show(this, String.Format(text, args), "Note", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Writes only when a log file was given; otherwise notes are dropped.
        /// </summary>
        public void AddNote(string note, params object[] args)
        {
            if (FormLogger != null)
            {
                FormLogger.AddNote(note, args);
            }
        }

        /// <summary>
        /// Order matters: the flag is set first so later worker calls throw, the inclusion slot is
        /// freed so a worker in WaitForInclusions wakes, notes are flushed, and then
        /// ConcludeAsync's waiter is released.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _IsClosed = true;
            if (State == StateEnum.Inclusions)
            {
                try
                {
                    // A full semaphore means Next already released it, so the exception is
                    // ignored.
                    InclusionSemaphore.Release();
                }
                catch (SemaphoreFullException) { }
            }
            if (FormLogger != null)
            {
                FormLogger.FlushNotes();
            }
            if (OnFormClosedSemaphore != null)
            {
                OnFormClosedSemaphore.Release();
            }
            base.OnFormClosed(e);
        }
        /// <summary>
        /// Queues _Conclude on the UI thread, awaits its completion, then waits for the user to
        /// close the window with Finish or Exit.
        /// </summary>
        public async Task ConcludeAsync()
        {
            if (_IsClosed)
            { throw new ObjectDisposedException("ConcludeAsync cannot be run when window is closed"); }

            if (!InvokeRequired)
            {
                throw new InvalidOperationException("ConcludeAsync should only be called OFF the UI thread.");
            }

            OnFormClosedSemaphore = new SemaphoreSlim(0, 1);

            try
            {
                //Hands off to the UI thread:
                await Task.Factory.FromAsync(
                BeginInvoke(new Action(_Conclude)),
                EndInvoke).ConfigureAwait(false);

                // Released in OnFormClosed, so this completes only after the window has closed.
                await OnFormClosedSemaphore.WaitAsync().ConfigureAwait(false);
            }
            finally
            {
                // The empty using block disposes the semaphore whether the wait completed or
                // threw.
                using (OnFormClosedSemaphore) { }
            }
        }
        /// <summary>
        /// Writes and flushes a note, places Finish at the bottom-right corner and Notes to its
        /// left, removes Next, and adds Notes only when there is a log file to open.
        /// </summary>
        private void _Conclude()
        {
            if (InvokeRequired)
            {
                throw new InvalidOperationException("_Conclude should only be called on the UI thread.");
            }

            AddNote("ConcludeAsync");
            if (FormLogger != null)
            {
                FormLogger.FlushNotes();
            }

            btnFinish.Text = IsSuccess.HasValue && IsSuccess.Value ? "Finish" : "Exit";
            // With a 799-pixel client width and an 80-pixel button, Left is 799 - 5 - 80 = 714.
            btnFinish.Left = ClientSize.Width - padding - btnFinish.Width;
            btnFinish.Top = ClientSize.Height - padding - btnFinish.Height;

            btnNotes.Left = btnFinish.Left - padding - btnNotes.Width;
            btnNotes.Top = ClientSize.Height - padding - btnNotes.Height;

            if (State == StateEnum.Inclusions)
            {
                Controls.Remove(btnInclude);
            }

            if (!string.IsNullOrWhiteSpace(LogFilePath))
            {
                Controls.Add(btnNotes);
            }

            Controls.Add(btnFinish);
        }

        /// <summary>
        /// The node's IsIncluded follows its box; a change made by the user also sets every
        /// descendant box to the same value, and those nested changes update their own nodes
        /// without cascading further while the flag is cleared.
        /// </summary>
        void ChkInclusion_CheckChanged(object sender, EventArgs e)
        {
            CheckBox senderBox = (CheckBox)sender;
            SetupInclusion changedInclusion = CheckBoxInclusions[senderBox];

            changedInclusion.IsIncluded = senderBox.Checked;
            if (_ChkInclusion_CheckChanged_Allow)
            {
                _ChkInclusion_CheckChanged_Allow = false;
                var myChildren = changedInclusion.GetDescendants();
                for (int i = 0; i < myChildren.Count; i++)
                {
                    InclusionCheckBoxes[myChildren[i]].Checked = senderBox.Checked;
                }
                _ChkInclusion_CheckChanged_Allow = true;
            }
        }

        /// <summary>
        /// Replaces the steps with the description and check boxes, centring the whole block
        /// vertically in the client area.
        /// </summary>
        private void ShowInclusions(string description)
        {
            HideSteps();
            State = StateEnum.Inclusions;

            lblDescription.Font = this.Font;
            lblDescription.Text = description;

            var allInclusions = GetAllInclusions();

            // Block height is n-1 gaps, every box height, the label height and one gap: three
            // 17-pixel boxes and a 13-pixel label give 10 + 51 + 13 + 5 = 79, so in 382 pixels the
            // label Top is (382 - 79) / 2 = 151.
            int startY = (allInclusions.Count - 1) * padding;
            for (int i = 0; i < allInclusions.Count; i++)
            {
                // The font is assigned before Height is summed, since the auto-sized boxes size to
                // their font.
                InclusionCheckBoxes[allInclusions[i]].Font = this.Font;
                startY += InclusionCheckBoxes[allInclusions[i]].Height;
            }
            startY += lblDescription.PreferredHeight + padding;

            lblDescription.Left = LEFT_MARGIN;
            lblDescription.Top = (ClientSize.Height - startY) / 2;
            Controls.Add(lblDescription);

            //Now to the actual CheckBoxes:
            startY = lblDescription.Top + lblDescription.PreferredHeight + padding;

            for (int i = 0; i < allInclusions.Count; i++)
            {
                CheckBox mychkBox = InclusionCheckBoxes[allInclusions[i]];
                // Each Depth level indents by TAB_WIDTH from the shared left margin.
                mychkBox.Left = LEFT_MARGIN + (allInclusions[i].Depth * TAB_WIDTH);
                mychkBox.Top = startY;
                startY = mychkBox.Bottom + padding;

                Controls.Add(mychkBox);
            }

            btnInclude.Left = ClientSize.Width - padding - btnInclude.Width;
            btnInclude.Top = ClientSize.Height - padding - btnInclude.Height;
            Controls.Add(btnInclude);
        }
        /// <summary>
        /// Looks the boxes up through the current Inclusions, so it must run before those are
        /// replaced.
        /// </summary>
        private void HideInclusions()
        {
            if (InvokeRequired)
            {
                throw new InvalidOperationException("HideInclusions should only be called on the UI thread.");
            }

            Controls.Remove(lblDescription);

            var allInclusions = GetAllInclusions();
            for (int i = 0; i < allInclusions.Count; i++)
            {
                Controls.Remove(InclusionCheckBoxes[allInclusions[i]]);
            }

            Controls.Remove(btnInclude);
        }
        /// <summary>
        /// Blocks the calling worker until Next is clicked or the form closes.
        /// </summary>
        public void SetInclusions(string text, params SetupInclusion[] inclusions)
        {
            if (_IsClosed)
            { throw new ObjectDisposedException("SetInclusions cannot be run when window is closed"); }

            if(!InvokeRequired)
            {
                throw new InvalidOperationException("SetInclusions should only be called OFF the UI thread.");
            }

            // Wait(0) fails at once, instead of queueing, when another SetInclusions still holds
            // the slot.
            if(!InclusionSemaphore.Wait(0))
            {
                throw new InvalidOperationException("Cannot call SetInclusions while InclusionSemaphore is unavailable.");
            }

            try
            {
                Invoke(new Action<string, SetupInclusion[]>(_SetInclusions), new object[] { text, inclusions });
            }
            catch 
            {
                // If building the controls throws, the slot is given back so a later call can take
                // it.
                InclusionSemaphore.Release();
                throw;
            }

            WaitForInclusions();
        }

        /// <summary>
        /// Old boxes are removed first; then one auto-sized box per node is made in pre-order with
        /// its checked and enabled state, and both maps are refilled before layout.
        /// </summary>
        private void _SetInclusions(string text, params SetupInclusion[] inclusions)
        {
            if (InvokeRequired)
            {
                throw new InvalidOperationException("_SetInclusions should only be called on the UI thread.");
            }

            // On the first call Inclusions is empty, so no lookup reaches the still-null maps.
            HideInclusions();

            Inclusions = new List<SetupInclusion>(inclusions);
            
            var allInclusions = GetAllInclusions();
            InclusionCheckBoxes = new Dictionary<SetupInclusion, CheckBox>();
            CheckBoxInclusions = new Dictionary<CheckBox, SetupInclusion>();

            for (int i = 0; i < allInclusions.Count; i++)
            {
                CheckBox mychkBox = new CheckBox()
                {
                    Text = allInclusions[i].Text,
                    AutoSize = true,
                    Checked = allInclusions[i].IsIncluded,
                    Enabled = allInclusions[i].IsEnabled
                };
                mychkBox.CheckedChanged += ChkInclusion_CheckChanged;

                CheckBoxInclusions.Add(mychkBox, allInclusions[i]);
                InclusionCheckBoxes.Add(allInclusions[i], mychkBox);
            }

            ShowInclusions(text);
        }
        /// <summary>
        /// Runs on the calling worker thread. Wait blocks until Next or close releases the
        /// semaphore, and the Release afterwards restores the count to 1 for the next
        /// SetInclusions. The check boxes are changed on the UI thread.
        /// </summary>
        private void WaitForInclusions()
        {
            //Note that Close() won't get called because the main form can't lock on a WaitForInclusions()
            // call while it's already closing...
            InclusionSemaphore.Wait();
            // A closed window has no check boxes left to freeze.
            if (!_IsClosed) Invoke(new Action(() =>
            {
                // Every box is disabled and its handler detached, so the nodes keep the confirmed
                // choice.
                foreach (var v in CheckBoxInclusions)
                {
                    v.Key.Enabled = false;
                    v.Key.CheckedChanged -= ChkInclusion_CheckChanged;
                }
            }));
            InclusionSemaphore.Release(); //and don't call WaitHandleSemaphore.Release, because this
            //... is run from this class's event handler on successful inclusion.
        }

        /// <summary>
        /// Labels leave the form but stay in Steps, so ShowSteps can put them back.
        /// </summary>
        private void HideSteps()
        {
            if (InvokeRequired)
            {
                throw new InvalidOperationException("HideSteps should only be called on the UI thread.");
            }

            for (int i = 0; i < Steps.Count; i++)
            {
                Controls.Remove(Steps[i]);
            }
        }
        /// <summary>
        /// Centres the labels: the block height n*h + (n-1)*padding is taken from the client height
        /// and halved, then label i is offset by i*(h + padding); three 32-pixel labels in 382
        /// pixels get tops 138, 175 and 212.
        /// </summary>
        private void ShowSteps()
        {
            if (InvokeRequired)
            {
                throw new InvalidOperationException("ShowSteps should only be called on the UI thread.");
            }

            HideInclusions();
            State = StateEnum.Steps;

            for (int i = 0; i < Steps.Count; i++)
            {
                Steps[i].Left = LEFT_MARGIN;
                Steps[i].Top = ((padding + Steps[i].Height) * i)
                                    + ((ClientSize.Height - (Steps[i].Height * Steps.Count) - (padding * (Steps.Count - 1))) / 2);
                Controls.Add(Steps[i]);
            }
        }
        /// <summary>
        /// The first step shows the current-item image and the rest the unfinished image.
        /// </summary>
        public void SetSteps(params string[] steps)
        {
            if (_IsClosed)
            { throw new ObjectDisposedException("SetSteps cannot be run when window is closed"); }

            if (InvokeRequired)
            {
                Invoke(new Action<string[]>(SetSteps), new object[] { steps });
                return;
            }

            HideSteps();

            Steps.Clear();
            CurrentStepIndex = 0;

            for (int i = 0; i < steps.Length; i++)
            {
                if (i == 0)
                {
                    Steps.Add(new ImageLabel(CurrentItemImage, steps[i], Font));
                }
                else
                {
                    Steps.Add(new ImageLabel(UnfinishedItemImage, steps[i], Font));
                }
            }

            ShowSteps();
        }
        /// <summary>
        /// Updates the step at CurrentStepIndex without advancing it.
        /// </summary>
        public void UpdateStep(string message, bool? wasSuccessful)
        {
            if (_IsClosed)
            { throw new ObjectDisposedException("UpdateStep cannot be run when window is closed"); }

            if (InvokeRequired)
            {
                Invoke(new Action<string, bool?>(UpdateStep), new object[] { message, wasSuccessful });
                return;
            }

            UpdateStep(CurrentStepIndex, message, wasSuccessful);
        }
        /// <summary>
        /// Updates the current step and then advances CurrentStepIndex, so consecutive calls walk
        /// through the steps in order.
        /// </summary>
        public void FinishStep(string message, bool wasSuccessful)
        {
            if (_IsClosed)
            { throw new ObjectDisposedException("FinishStep cannot be run when window is closed"); }

            if (InvokeRequired)
            {
                Invoke(new Action<string, bool>(FinishStep), new object[] { message, wasSuccessful });
                return;
            }

            // With no steps set, a single step is created from the message so the update below has
            // a label to write to.
            if (CurrentStepIndex == 0 && Steps.Count == 0)
            {
                SetSteps(new[] { message });
            }

            UpdateStep(CurrentStepIndex, message, wasSuccessful);
            CurrentStepIndex = CurrentStepIndex + 1;
        }


        #endregion

        #region Private Constructors/Methods

        /// <summary>
        /// Builds a fixed 799 by 382 white dialog, starts the log with a timestamped separator note
        /// when a path is given, and creates the buttons, which join Controls only when their phase
        /// begins.
        /// </summary>
        protected SetupForm(string text, string logFile, Image setupImage, Icon formIcon)
        {
            Text = text;
            if (formIcon != null)
            {
                Icon = formIcon;
            }

            FormBorderStyle = FormBorderStyle.FixedDialog;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            ClientSize = new Size(799, 382);

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            if (!string.IsNullOrWhiteSpace(logFile))
            {
                LogFilePath = logFile;
                FormLogger = new BasicLogger(logFile);
                AddNote("------------- {0:yyyy-MM-dd HH:mm:ss.fffffff}", DateTime.Now);
            }

            State = StateEnum.None;
            Inclusions = new List<SetupInclusion>();
            // imgSetup stays null without an image, which makes LEFT_MARGIN fall back to 20.
            if(setupImage != null) { imgSetup = new Label(); }
            Steps = new List<Label>();
            lblDescription = new Label() { AutoSize = true };
            btnInclude = new RectangleButton("Next", Color.Purple, Font, BtnInclude_Click);
            btnFinish = new RectangleButton("Finished", Color.Blue, Font, BtnFinish_Click);
            btnNotes = new RectangleButton("Notes", Color.Green, Font, BtnNotes_Click);

            if (imgSetup != null)
            {
                this.Controls.Add(this.imgSetup);

                // Thumbnail width is a quarter of the form width, with height scaled to keep the
                // aspect ratio; a width of 800 and a 400 by 300 image give 200 by 150.
                imgSetup.Image = setupImage.GetThumbnailImage(this.Width / 4, setupImage.Height * (this.Width / 4) / setupImage.Width, null, IntPtr.Zero);
                imgSetup.Size = imgSetup.Image.Size;

                // Centres the image horizontally in the left third and vertically in the form; a
                // width of 800 and a 200-wide image give Left (266 - 200) / 2 = 33.
                imgSetup.Left = (this.Width / 3 - imgSetup.Width) / 2;
                imgSetup.Top = (this.Height - imgSetup.Height) / 2;
            }
        }

        /// <summary>
        /// Removes Next so it cannot be clicked again, logs each included node indented by one tab
        /// per Depth, then hands off through OnInclude.
        /// </summary>
        void BtnInclude_Click(object s, EventArgs e)
        {
            Controls.Remove(btnInclude);

            var allInclusions = GetAllInclusions();
            for (int i = 0; i < allInclusions.Count; i++)
            {
                if (allInclusions[i].IsIncluded)
                {
                    AddNote("Selected: " + new string('\t', allInclusions[i].Depth) + allInclusions[i].Text);
                }
            }

            OnInclude(true);
        }
        /// <summary>
        /// Virtual so a derived form can change the button's action; Close runs OnFormClosed, which
        /// wakes ConcludeAsync.
        /// </summary>
        protected virtual void BtnFinish_Click(object s, EventArgs e)
        {
            Controls.Remove(btnFinish);

            Close();
        }
        /// <summary>
        /// Starts a process with the log path as its file name; disposing the Process object
        /// releases its handle and leaves the started program running.
        /// </summary>
        void BtnNotes_Click(object s, EventArgs e)
        {
            using (Process curr = new Process())
            {
                curr.StartInfo.FileName = LogFilePath;
                curr.Start();
            }
        }

        #endregion

        #region Public Factory

        /// <summary>
        /// Runs the message loop on a new STA thread, as WinForms requires, and blocks the caller
        /// until OnLoad signals, so the returned form can take Invoke calls at once.
        /// </summary>
        public static ISetup SplashAsync(string text, string logFile, Image setupImage, Icon formIcon = null)
        {
            var frmSetup = new SetupForm(text, logFile, setupImage, formIcon);

            Thread thSetupThread = new Thread(delegate () { Application.Run(frmSetup); });
            thSetupThread.SetApartmentState(ApartmentState.STA);
            thSetupThread.Start();

            frmSetup.WaitHandleSemaphore.Wait();

            return frmSetup;
        }

        #endregion

        #region Form Methods

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Released after base.OnLoad, so the Load event has run before SplashAsync returns.
            WaitHandleSemaphore.Release();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Makes the step current, sets its text and status image, and on success marks the next
        /// step, if any, as current; an index outside Steps throws from the list indexer, and
        /// showing check boxes are swapped back to steps first.
        /// </summary>
        public void UpdateStep(int stepIndex, string message, bool? wasSuccessful = null)
        {
            if (_IsClosed)
            { throw new ObjectDisposedException("UpdateStep cannot be run when window is closed"); }

            if (InvokeRequired)
            {
                Invoke(new Action<int, string, bool?>(UpdateStep), new object[] { stepIndex, message, wasSuccessful });
                return;
            }

            CurrentStepIndex = stepIndex;
            AddNote(message);

            if (State == StateEnum.Inclusions)
            {
                ShowSteps();
            }

            Steps[stepIndex].Text = message;
            if (wasSuccessful.HasValue)
            {
                Steps[stepIndex].Image = wasSuccessful.Value ? SuccessImage : FailureImage;
                if (wasSuccessful.Value && Steps.Count > stepIndex + 1) //then we need to update the next one.
                {
                    Steps[stepIndex + 1].Image = CurrentItemImage;
                }
            }

            IsSuccess = wasSuccessful;

            Refresh();
        }

        #endregion

        #region "Private Classes"

        /// <summary>
        /// Draws the status image at the left and the text at the right, resizing to fit both
        /// whenever the text changes.
        /// </summary>
        private sealed class ImageLabel : Label
        {
            public ImageLabel(Image image, string text, Font font)
                : base()
            {
                this.Font = font;

                // Image is set before Text because the Text setter reads Image.Width.
                Image = image;
                Text = text;

                TextAlign = ContentAlignment.MiddleRight;
                ImageAlign = ContentAlignment.MiddleLeft;

                _AdjustForChange();
            }

            public override string Text
            {
                get { return base.Text; }
                set
                {
                    base.Text = value;
                    _AdjustForChange();
                }
            }

            private void _AdjustForChange()
            {
                // Width is the text width plus a 10-pixel gap plus the image width; height is the
                // image height alone.
                Width = PreferredWidth + 10 + Image.Width;
                Height = Image.Height;
            }
        }
        /// <summary>
        /// Paints its own background and centred text, drawing silver text when disabled.
        /// </summary>
        private sealed class RectangleButton : Button
        {
            private readonly Color PreferredForeColor;

            /// <summary>
            /// Shared by the public constructors: wires the click handler when one is given and
            /// turns on user painting with double buffering, so OnPaint alone draws the button.
            /// </summary>
            private RectangleButton(string text, Color textColor, EventHandler handler)
            {
                if (handler != null)
                {
                    Click += handler;
                }

                PreferredForeColor = textColor;
                ForeColor = PreferredForeColor;
                Text = text;

                SetStyle(ControlStyles.UserPaint
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
            }
            protected override void OnPaint(PaintEventArgs pevent)
            {
                var graphics = pevent.Graphics;
                var stringSize = graphics.MeasureString(Text, Font);

                using SolidBrush backBrush = new SolidBrush(BackColor);
                graphics.FillRectangle(backBrush, 0, 0, Width, Height);

                SolidBrush foreBrush;
                if (Enabled)
                {
                    foreBrush = new SolidBrush(ForeColor);
                }
                else
                {
                    // The shared system brush is used for disabled text, which is why the brush is
                    // disposed only in the enabled case below.
                    foreBrush = (SolidBrush)Brushes.Silver;
                }
                // Text is centred: its origin is half the spare width and half the spare height.
                graphics.DrawString(Text, Font, foreBrush, (Width - stringSize.Width) / 2, (Height - stringSize.Height) / 2);
                if (Enabled) foreBrush.Dispose();
            }

            /// <summary>
            /// Sizes the button to its preferred size for the given font and text.
            /// </summary>
            public RectangleButton(string text, Color textColor, Font fontToUse, EventHandler handler)
                : this(text, textColor, handler)
            {
                Font = fontToUse;
                Width = PreferredSize.Width;
                Height = PreferredSize.Height;
            }
            public RectangleButton(string text, int width, int height, Color textColor, EventHandler handler)
                : this(text, textColor, handler)
            {
                Width = width;
                Height = height;
            }
            public RectangleButton(string text, int width, int height, EventHandler handler)
                : this(text, width, height, Color.Black, handler) { }

            protected override void OnEnabledChanged(EventArgs e)
            {
                base.OnEnabledChanged(e);
            }
        }

        #endregion

        #region Dispose

        int WasDisposed = 0;

        /// <summary>
        /// Interlocked.Exchange lets only the first call through, even when two threads dispose at
        /// once; pending notes are flushed before the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (System.Threading.Interlocked.Exchange(ref WasDisposed, 1) == 1)
            {
                return;
            }
            if (disposing)
            {
                if (FormLogger != null)
                {
                    FormLogger.FlushNotes();
                }

                WaitHandleSemaphore.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
