using DradeNia.Logic;
using DradeNia.SetupForm;
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using static DradeNia.Logic.Helpers;

namespace DradeNia.Setup
{
	public partial class Setup : SetupForm.SetupForm
	{
		#region SETUP GUI CONSTRUCT

		// Page 1
		private Label lblWelcome;
		private Panel pnlRadioButtons;
		private Panel pnlPageOne;

		private Button btnBack;
		private Button btnNext;
		private Button btnCancel;

		private RadioButton btnBPCube;
		private RadioButton btnBPMicroDerm;

		private Label lblCheckingDevice;

		private CheckBox btnCompletedRegistration;
		private Label lblCompletedRegistration;

		private Label lblInternetWarning;
		private Label lblRegistering;

		// Page 2 
		private Panel pnlPageTwo;
		private Panel pnlPageTwoForm;

		private TextBox txtFirstName;
		private Label lblFirstName;
		private TextBox txtSurname;
		private Label lblSurname;
		private TextBox txtPhone;
		private Label lblPhone;
		private TextBox txtSiteName;
		private Label lblSiteName;
		private TextBox txtEmail;
		private Label lblEmail;

		private Label lblPageTwoHeader;

		#endregion

		private Setup(string text, string logFile, Image setupImage, Icon formIcon) : base(text, logFile, setupImage, formIcon)
		{
			InitializeComponent();
		}



		private void InitializeComponent()
		{
			// BUTTONS
			btnBPCube = new RadioButton();
			btnBPMicroDerm = new RadioButton();

			// LABELS
			lblWelcome = new Label();
			
			// PANELS
			pnlRadioButtons = new Panel();
			pnlPageOne = new Panel();
			pnlPageTwo = new Panel();

			// BUTTONS
			btnBack = new Button();
			btnNext = new Button();
			btnCancel = new Button();

			// CHECKBOX
			btnCompletedRegistration = new CheckBox();

			// LABELS
			lblCompletedRegistration = new Label();
			lblInternetWarning = new Label();
			lblRegistering = new Label();

			lblCheckingDevice = new Label();

			lblPageTwoHeader = new Label();

			pnlPageTwoForm = new Panel();

			txtFirstName = new TextBox();
			lblFirstName = new Label();

			txtSurname = new TextBox();
			lblSurname = new Label();

			txtEmail = new TextBox();
			lblEmail = new Label();

			txtSiteName = new TextBox();
			lblSiteName = new Label();

			txtPhone = new TextBox();
			lblPhone = new Label();


			// PAGE ONE
			Point panelLocation = new Point(ClientSize.Width / 4, 0);
			Size panelSize = new Size(ClientSize.Width * 3 / 4, ClientSize.Height * 7 / 8);

			pnlPageOne.Location = panelLocation;
			pnlPageOne.Name = "PageOnePanel";
			pnlPageOne.Size = panelSize;
			pnlPageOne.BackColor = BGColor;
			pnlPageOne.Visible = true;

			btnCompletedRegistration.Location = new Point(0, 77);
			btnCompletedRegistration.Checked = false;
			btnCompletedRegistration.CheckedChanged += btnCompletedRegistration_Checked;
			btnCompletedRegistration.TabIndex = 0;

			lblCompletedRegistration.Location = new Point(16, 80);
			lblCompletedRegistration.Text = "I have already registered this installation site";
			lblCompletedRegistration.AutoSize = true;
			lblCompletedRegistration.Font = labelFont;

			lblWelcome.Text = "Welcome to the DradeNia installer. \nPlease select which version of the software you would like to install.";
			lblWelcome.Location = new Point(20, 20);
			lblWelcome.AutoSize = true;
			lblWelcome.Font = headerFont;

			lblInternetWarning.Text = "Warning: an internet connection is required to install the DradeNia software.";
			lblInternetWarning.Location = new Point(20, ClientSize.Height - 100);
			lblInternetWarning.AutoSize = true;
			lblInternetWarning.Font = labelFont;

			lblCheckingDevice.Text = "Checking if your device is registered.. Please wait.";
			lblCheckingDevice.AutoSize = true;
			lblCheckingDevice.Location = new Point(ClientSize.Width - 500, ClientSize.Height - 30);
			lblCheckingDevice.Font = labelFont;
			lblCheckingDevice.Visible = false;

			pnlRadioButtons.Size = new Size(ClientSize.Width * 3 / 4 - 100, 100);
			pnlRadioButtons.Location = new Point(20, ClientSize.Height / 2 - pnlRadioButtons.Height / 2);
			pnlRadioButtons.Name = "RadioButtons";
			pnlRadioButtons.TabIndex = 0;

			btnBPCube.Name = "BPCubeButton";
			btnBPCube.Text = "BP Cube (Heine Cube)";
			btnBPCube.Location = new Point(0, 30);
			btnBPCube.AutoSize = true;
			btnBPCube.TabIndex = 0;
			btnBPCube.CheckedChanged += pnlRadioButtons_Checked;
			btnBPCube.CheckedChanged += btnCube_Checked;
			btnBPCube.Font = labelFont;

			btnBPMicroDerm.Name = "BPMicroDerm";
			btnBPMicroDerm.Text = "BP MicroDerm (VISIOMED microDERM)";
			btnBPMicroDerm.Location = new Point(0, 50);
			btnBPMicroDerm.AutoSize = true;
			btnBPMicroDerm.TabIndex = 0;
			btnBPMicroDerm.CheckedChanged += pnlRadioButtons_Checked;
			btnBPMicroDerm.CheckedChanged += btnMicroDerm_Checked;
			btnBPMicroDerm.Font = labelFont;

			// PAGE TWO
			pnlPageTwo.Location = panelLocation;
			pnlPageTwo.Name = "PageThreePanel";
			pnlPageTwo.Size = panelSize;
			pnlPageTwo.BackColor = BGColor;
			pnlPageTwo.Visible = false;

			pnlPageTwoForm.Size = new Size(pnlPageTwo.Width, pnlPageTwo.Height/2);
			pnlPageTwoForm.Location = new Point(0, pnlPageTwo.Height / 2 - pnlPageTwoForm.Height / 2);
			pnlPageTwoForm.BackColor = BGColor;

			lblPageTwoHeader.Text = "Registration Information \nPlease enter your contact details to register the product.";
			lblPageTwoHeader.Location = new Point(20, 20);
			lblPageTwoHeader.AutoSize = true;
			lblPageTwoHeader.Font = headerFont;

			lblRegistering.Text = "Registering your installation.. Please wait.";
			lblRegistering.AutoSize = true;
			lblRegistering.Location = new Point(pnlPageTwo.Width - lblRegistering.Width - 230, ClientSize.Height - 30);
			lblRegistering.Font = labelFont;
			lblRegistering.Visible = false;

			lblSiteName.Location = new Point(20, 50);
			lblSiteName.Text = "Name of installation site:";
			lblSiteName.AutoSize = true;
			lblSiteName.Font = labelFont;

			txtSiteName.Location = new Point(180, 50);
			txtSiteName.TabIndex = 1;
			txtSiteName.Size = new Size(320, textBoxHeight);
			txtSiteName.AcceptsTab = false;
			txtSiteName.Name = "SiteName";
			txtSiteName.MaxLength = 256;

			lblFirstName.Location = new Point(20, lblSiteName.Location.Y + lblSiteName.Height + 10);
			lblFirstName.Text = "First name:";
			lblFirstName.TabIndex = 0;
			lblFirstName.AutoSize = true;
			lblFirstName.Font = labelFont;

			txtFirstName.Location = new Point(lblFirstName.Size.Width, lblFirstName.Location.Y);
			txtFirstName.TabIndex = 2;
			txtFirstName.Size = new Size(160, textBoxHeight);
			txtFirstName.AcceptsTab = false;
			txtFirstName.Name = "FirstName";
			txtFirstName.MaxLength = 50;

			lblSurname.Location = new Point(lblFirstName.Size.Width + txtFirstName.Size.Width + 10, 
				lblFirstName.Location.Y);
			lblSurname.Text = "Surname:";
			lblSurname.TabIndex = 0;
			lblSurname.AutoSize = true;
			lblSurname.Font = labelFont;

			txtSurname.Location = new Point(lblFirstName.Size.Width + txtFirstName.Size.Width + lblSurname.Size.Width - 20, 
				lblFirstName.Location.Y);
			txtSurname.TabIndex = 3;
			txtSurname.Size = new Size(160, textBoxHeight);
			txtSurname.AcceptsTab = false;
			txtSurname.Name = "Surname";
			txtSurname.MaxLength = 50;

			lblEmail.Location = new Point(20, lblFirstName.Height + txtFirstName.Location.Y + 10);
			lblEmail.Text = "Email:";
			lblEmail.TabIndex = 0;
			lblEmail.AutoSize = true;
			lblEmail.Font = labelFont;

			txtEmail.Location = new Point(lblEmail.Width, lblEmail.Location.Y);
			txtEmail.TabIndex = 4;
			txtEmail.Size = new Size(400, textBoxHeight);
			txtEmail.AcceptsTab = false;
			txtEmail.Name = "Email";
			txtEmail.MaxLength = 256;

			lblPhone.Location = new Point(20, lblEmail.Height + lblEmail.Location.Y + 10);
			lblPhone.Text = "Phone:";
			lblPhone.TabIndex = 0;
			lblPhone.AutoSize = true;
			lblPhone.Font = labelFont;

			txtPhone.Location = new Point(lblPhone.Width, lblPhone.Location.Y);
			txtPhone.TabIndex = 5;
			txtPhone.Size = new Size(400, textBoxHeight);
			txtPhone.AcceptsTab = false;
			txtPhone.Name = "Phone";
			txtPhone.MaxLength = 20;

			btnNext.Location = new Point(ClientSize.Width - 180, ClientSize.Height - 30);
			btnNext.Name = "ButtonNext";
			btnNext.Size = new Size(75, 20);
			btnNext.Text = "Next";
			btnNext.UseVisualStyleBackColor = true;
			btnNext.Click += btnNext_Click;
			btnNext.Visible = false;
			btnNext.TabIndex = 1;

			btnBack.Location = new Point(btnNext.Location.X - 85, btnNext.Location.Y);
			btnBack.Name = "ButtonBack";
			btnBack.Size = new Size(75, 20);
			btnBack.Text = "Back";
			btnBack.UseVisualStyleBackColor = true;
			btnBack.Click += btnBack_Click;
			btnBack.Visible = false;
			btnBack.TabIndex = 1;
			
			btnCancel.Location = new Point(ClientSize.Width - 85, ClientSize.Height - 30);
			btnCancel.Name = "ButtonCancel";
			btnCancel.Size = new Size(75, 20);
			btnCancel.Text = "Cancel";
			btnCancel.UseVisualStyleBackColor = true;
			btnCancel.Click += btnCancel_Click;
			btnCancel.TabIndex = 1;

			Controls.Add(pnlPageOne);
			Controls.Add(pnlPageTwo);
			Controls.Add(btnBack);

			pnlPageOne.Controls.Add(pnlRadioButtons);
			pnlRadioButtons.Controls.Add(btnBPCube);
			pnlRadioButtons.Controls.Add(btnBPMicroDerm);
			
			pnlPageOne.Controls.Add(lblInternetWarning);
			pnlPageOne.Controls.Add(lblWelcome);
			
			pnlRadioButtons.Controls.Add(lblCompletedRegistration);
			pnlRadioButtons.Controls.Add(btnCompletedRegistration);

			Controls.Add(lblCheckingDevice);
			Controls.Add(lblRegistering);
			Controls.Add(btnNext);

			Controls.Add(btnCancel);


			pnlPageTwo.Controls.Add(lblPageTwoHeader);
			
			pnlPageTwo.Controls.Add(pnlPageTwoForm);

			pnlPageTwoForm.Controls.Add(txtFirstName);
			pnlPageTwoForm.Controls.Add(lblFirstName);

			pnlPageTwoForm.Controls.Add(txtSurname);
			pnlPageTwoForm.Controls.Add(lblSurname);

			pnlPageTwoForm.Controls.Add(txtEmail);
			pnlPageTwoForm.Controls.Add(lblEmail);

			pnlPageTwoForm.Controls.Add(txtPhone);
			pnlPageTwoForm.Controls.Add(lblPhone);

			pnlPageTwoForm.Controls.Add(txtSiteName);
			pnlPageTwoForm.Controls.Add(lblSiteName);

		}
		public static void SetupSplash(string text, string logFile, Image setupImage, Action<SetupForm.SetupForm> callback, Action<bool> closed = null, 
			Icon formIcon = null, bool useMultiThreaded = true)
		{
			Setup frmSetup = new Setup(text, logFile, setupImage, formIcon)
			{
				OnFormClosedDelegate = closed
			};

			frmSetup.Shown += (s, e) =>
			{
				frmSetup.WorkingThread = new Thread(new ThreadStart(() =>
				{
					// Putting a quick buffer in here. Sometimes form closes and it messes stuff up

					while (!frmSetup.SetupComplete)
					{
						Thread.Sleep(25);
					}

					callback.Invoke((Setup)s);
					frmSetup.Finalise();
				}));

				if (!useMultiThreaded)
				{
					frmSetup.WorkingThread.SetApartmentState(ApartmentState.STA);
				}

				frmSetup.WorkingThread.Start();
			};


			Application.Run(frmSetup);
		}
	}
}
