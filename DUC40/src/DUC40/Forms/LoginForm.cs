/*
 * Collects a username or key name and a password or secret, passes them to the client object's
 * asynchronous registration, and on the reply either stores the client's identity in
 * RegistrySettings and closes or shows an error status. A button click or Enter in either field or
 * on the button starts a request. IsBusy rejects a second start until the callback clears it, and
 * UpdateUI turns IsBusy and ShowError into control state. The callback is moved onto the UI thread
 * before it touches controls, and closing asks for confirmation while loginRequired is set.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using ducapi;

using App;
using ClientSupport;

namespace DUC40.Forms
{
  /// <summary>
  /// Sign-in dialog that registers the client through DucClientInfo.RegisterAsync and saves the
  /// result to RegistrySettings. DialogResult is OK only after a successful registration.
  /// </summary>
  public class LoginForm : Form
  {
    private System.ComponentModel.IContainer components;
    private CutomLoginTextbox tbEmail;
    private CutomLoginTextbox tbPass;
    private CustomLoginButton btOK;
    private CircleProgressAnimControl circleProgressAnimControl1;
    private System.Windows.Forms.Label lbLoginStatus;
    private System.Windows.Forms.Panel pnLogo;
    private System.Windows.Forms.Label lbVersion;
    private System.Windows.Forms.LinkLabel llSignUp;
    private System.Windows.Forms.LinkLabel llForgotPass;
    private System.Windows.Forms.Panel pnError;

    /// <summary>
    /// Shared with the caller: registration runs on it, and its ClientId and key are read back
    /// after a success. Dispose only drops this reference.
    /// </summary>
    private ducapi.DucClientInfo clientInfo;
    public ducapi.DucClientInfo ClientInfo
    {
      get { return clientInfo; }
      set {
        if (clientInfo != value)
        {
          clientInfo = value;
        }
      }
    }

    protected override void Dispose(bool disposing)
    {
      if(disposing && (components != null))
        components.Dispose();

      ClientInfo = null;
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.lbLoginStatus = new System.Windows.Forms.Label();
      this.tbEmail = new CutomLoginTextbox();
      this.tbPass = new CutomLoginTextbox();
      this.pnLogo = new System.Windows.Forms.Panel();
      this.lbVersion = new System.Windows.Forms.Label();
      this.llSignUp = new System.Windows.Forms.LinkLabel();
      this.llForgotPass = new System.Windows.Forms.LinkLabel();
      this.pnError = new System.Windows.Forms.Panel();
      this.circleProgressAnimControl1 = new CircleProgressAnimControl();
      this.btOK = new CustomLoginButton();
      this.SuspendLayout();
      // 
      // lbLoginStatus
      // 
      this.lbLoginStatus.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.lbLoginStatus.BackColor = System.Drawing.Color.Transparent;
      this.lbLoginStatus.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.lbLoginStatus.ForeColor = System.Drawing.Color.DarkGray;
      this.lbLoginStatus.Location = new System.Drawing.Point(3, 325);
      this.lbLoginStatus.Name = "lbLoginStatus";
      this.lbLoginStatus.Size = new System.Drawing.Size(341, 20);
      this.lbLoginStatus.TabIndex = 5;
      this.lbLoginStatus.Text = "Authorizing DUC...";
      this.lbLoginStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      this.lbLoginStatus.Visible = false;
      // 
      // tbEmail
      // 
      this.tbEmail.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.tbEmail.BackColor = System.Drawing.Color.Transparent;
      this.tbEmail.Cursor = System.Windows.Forms.Cursors.IBeam;
      this.tbEmail.EmptyText = "Username";
      this.tbEmail.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.tbEmail.ForeColor = System.Drawing.Color.DarkGray;
      this.tbEmail.IsPassword = false;
      this.tbEmail.Location = new System.Drawing.Point(37, 129);
      this.tbEmail.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
      this.tbEmail.Name = "tbEmail";
      this.tbEmail.Size = new System.Drawing.Size(270, 30);
      this.tbEmail.TabIndex = 1;
      this.tbEmail.TabStop = true;
      // 
      // tbPass
      // 
      this.tbPass.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.tbPass.BackColor = System.Drawing.Color.Transparent;
      this.tbPass.Cursor = System.Windows.Forms.Cursors.IBeam;
      this.tbPass.EmptyText = "Username";
      this.tbPass.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.tbPass.ForeColor = System.Drawing.Color.DarkGray;
      this.tbPass.IsPassword = false;
      this.tbPass.Location = new System.Drawing.Point(37, 170);
      this.tbPass.Name = "tbPass";
      this.tbPass.Size = new System.Drawing.Size(270, 30);
      this.tbPass.TabIndex = 2;
      this.tbPass.TabStop = true;
      // 
      // pnLogo
      // 
      this.pnLogo.BackColor = System.Drawing.Color.Transparent;
      this.pnLogo.BackgroundImage = global::DUC40.Properties.Resources.LogoLogin1Image();
      this.pnLogo.BackgroundImageLayout = ImageLayout.None;
      this.pnLogo.Location = new System.Drawing.Point(37, 49);
      this.pnLogo.Name = "pnLogo";
      this.pnLogo.Size = new System.Drawing.Size(270, 47);
      this.pnLogo.TabIndex = 7;
      // 
      // lbVersion
      // 
      this.lbVersion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.lbVersion.BackColor = System.Drawing.Color.Transparent;
      this.lbVersion.ForeColor = System.Drawing.Color.DarkGray;
      this.lbVersion.Location = new System.Drawing.Point(278, 8);
      this.lbVersion.Name = "lbVersion";
      this.lbVersion.Size = new System.Drawing.Size(66, 13);
      this.lbVersion.TabIndex = 0;
      this.lbVersion.Text = "v4.1";
      this.lbVersion.TextAlign = System.Drawing.ContentAlignment.TopRight;
      // 
      // llSignUp
      // 
      this.llSignUp.ActiveLinkColor = Palette.BorderColor;
      this.llSignUp.AutoSize = true;
      this.llSignUp.BackColor = System.Drawing.Color.Transparent;
      this.llSignUp.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.llSignUp.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
      this.llSignUp.LinkColor = System.Drawing.Color.Silver;
      this.llSignUp.Location = new System.Drawing.Point(37, 249);
      this.llSignUp.Name = "llSignUp";
      this.llSignUp.Size = new System.Drawing.Size(49, 14);
      this.llSignUp.TabIndex = 4;
      this.llSignUp.TabStop = true;
      this.llSignUp.Text = "Sign Up";
      this.llSignUp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llSignUp_VisitUrl);
      this.llSignUp.MouseEnter += new System.EventHandler(this.lbSignUp_MouseEnter);
      this.llSignUp.MouseLeave += new System.EventHandler(this.lbSignUp_MouseLeave);
      // 
      // llForgotPass
      // 
      this.llForgotPass.ActiveLinkColor = Palette.BorderColor;
      this.llForgotPass.AutoSize = true;
      this.llForgotPass.BackColor = System.Drawing.Color.Transparent;
      this.llForgotPass.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.llForgotPass.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
      this.llForgotPass.LinkColor = System.Drawing.Color.Silver;
      this.llForgotPass.Location = new System.Drawing.Point(200, 249);
      this.llForgotPass.Name = "llForgotPass";
      this.llForgotPass.Size = new System.Drawing.Size(104, 14);
      this.llForgotPass.TabIndex = 5;
      this.llForgotPass.TabStop = true;
      this.llForgotPass.Text = "Forgot Password?";
      this.llForgotPass.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.llForgotPass_VisitUrl);
      this.llForgotPass.MouseEnter += new System.EventHandler(this.lbForgot_MouseEnter);
      this.llForgotPass.MouseLeave += new System.EventHandler(this.lbForgot_MouseLeave);
      // 
      // pnError
      // 
      this.pnError.BackColor = System.Drawing.Color.Transparent;
      this.pnError.BackgroundImage = global::DUC40.Properties.Resources.WarningImage();
      this.pnError.BackgroundImageLayout = ImageLayout.Center;
      this.pnError.Location = new System.Drawing.Point(153, 306);
      this.pnError.Name = "pnError";
      this.pnError.Size = new System.Drawing.Size(22, 19);
      this.pnError.TabIndex = 11;
      this.pnError.Visible = false;
      // 
      // circleProgressAnimControl1
      // 
      this.circleProgressAnimControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.circleProgressAnimControl1.BackColor = System.Drawing.Color.Transparent;
      this.circleProgressAnimControl1.Enabled = false;
      this.circleProgressAnimControl1.Location = new System.Drawing.Point(152, 300);
      this.circleProgressAnimControl1.Name = "circleProgressAnimControl1";
      this.circleProgressAnimControl1.Size = new System.Drawing.Size(22, 22);
      this.circleProgressAnimControl1.TabIndex = 4;
      this.circleProgressAnimControl1.Text = "circleProgressAnimControl1";
      // 
      // btOK
      // 
      this.btOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
      this.btOK.BackColor = System.Drawing.Color.Transparent;
      this.btOK.Enabled = false;
      this.btOK.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.btOK.ForeColor = System.Drawing.Color.White;
      this.btOK.Location = new System.Drawing.Point(37, 211);
      this.btOK.Name = "btOK";
      this.btOK.Size = new System.Drawing.Size(270, 30);
      this.btOK.TabIndex = 3;
      this.btOK.TabStop = true;
      this.btOK.Text = "Register Client";
      this.btOK.Click += new System.EventHandler(this.btOK_Click);
      // 
      // LoginForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.AutoSize = true;
      this.BackgroundImage = global::DUC40.Properties.Resources.LoginBackImage();
      this.ClientSize = new System.Drawing.Size(348, 375);
      this.Controls.Add(this.pnError);
      this.Controls.Add(this.llForgotPass);
      this.Controls.Add(this.llSignUp);
      this.Controls.Add(this.lbVersion);
      this.Controls.Add(this.pnLogo);
      this.Controls.Add(this.circleProgressAnimControl1);
      this.Controls.Add(this.lbLoginStatus);
      this.Controls.Add(this.btOK);
      this.Controls.Add(this.tbPass);
      this.Controls.Add(this.tbEmail);
      this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "LoginForm";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "DNSto.me DUC";
      this.Load += new System.EventHandler(this.LoginForm_Load);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    /// <summary>
    /// Placeholder texts that the constructor assigns to the two fields, replacing the designer's
    /// placeholder.
    /// </summary>
    private readonly string EmailEmptyText = "Username or domain key name";
    private readonly string PassEmptyText = "Password or key secret";

    /// <summary>
    /// Colour each link takes while the pointer is over it; it is also used as both links' pressed
    /// colour.
    /// </summary>
    private Color _linkHoverColor = Palette.BorderColor;

    // When true to display the error icon.
    private bool ShowError = false;

    // When true to display the connection animation and disable inputs.
    private bool IsBusy = false;

    // If true, ask for confirmation before the login is canceled.
    private bool loginRequired = false;
    private LoginForm()
    {
    }

    public LoginForm(ducapi.DucClientInfo clientInfo, bool loginRequired)
    {
      this.clientInfo = clientInfo;
      this.loginRequired = loginRequired;
      // Must run first, because every line below changes controls that it creates.
      this.InitializeComponent();
      // The picture box and two labels added below take the place of the designer's background
      // image.
      this.pnLogo.BackgroundImage = null;
      this.pnLogo.Controls.Add(new PictureBox() { 
        Image = global::DUC40.Properties.Resources.LoginLogoImage(), 
        SizeMode = PictureBoxSizeMode.Zoom, 
        Location = new Point(0, 0), 
        Size = new Size(40, 40), 
        BackColor = Color.Transparent, 
        TabStop = false });

      var highlightFont = new Font("Tahoma", 14.0f, FontStyle.Bold);
      var dns = new Label() { AutoSize = true, Text = "DNS", Font = highlightFont, ForeColor = Color.White, BackColor = Color.Transparent, Location = new Point(47, 10) };
      this.pnLogo.Controls.Add(dns);
      // Positioned from the first label's current right edge minus 4, so the two words sit close
      // together; if "DNS" ends at x 90, "to.me" starts at x 86.
      this.pnLogo.Controls.Add(new Label() { AutoSize = true, Text = "to.me", Font = highlightFont, ForeColor = Color.FromArgb(126, 174, 72), BackColor = Color.Transparent, Location = new Point(dns.Right - 4, 10) });

      var noteLabel = new Label()
      {
        Location = new Point(24, 269),
        Size = new Size(300, 29),
        BackColor = Color.Transparent,
        ForeColor = Color.Silver,
        Font = new Font("Tahoma", 8.0f),
        TextAlign = ContentAlignment.MiddleCenter,
        Text = "Use a domain key or account credentials.\nWebsite sign-in is not needed to download updates."
      };
      this.Controls.Add(noteLabel);

      this.Text = "DNSto.me DUC — Register Client";

      this.tbEmail.EmptyText = this.EmailEmptyText;

      this.tbPass.EmptyText = this.PassEmptyText;
      // Overrides the designer's false value, so the second field masks its input.
      this.tbPass.IsPassword = true;

      // Enter in either field or on the button runs the same path as a click, through
      // OnEnterPressed.
      this.tbEmail.EnterPressed += OnEnterPressed;
      this.tbPass.EnterPressed += OnEnterPressed;
      this.btOK.EnterPressed += OnEnterPressed;

      this.lbVersion.Text = ServiceConstants.Version;

      // The status label starts empty but visible, so later messages appear without a visibility
      // change.
      this.lbLoginStatus.Text = string.Empty;
      this.lbLoginStatus.Visible = true;

      this.circleProgressAnimControl1.Spokes = 24;
      this.circleProgressAnimControl1.Speed = 45;
      this.circleProgressAnimControl1.ProgressWheelColor = Color.White;
      this.circleProgressAnimControl1.OuterCircleRadius = 7;
      this.circleProgressAnimControl1.InnerCircleRadius = 6;

      // LoginForm_Load also makes this label the active control, so neither input starts with
      // focus.
      lbVersion.Focus();
      // Applies the initial state. With IsBusy and ShowError both false, the button (disabled in
      // the designer) and both fields are enabled, and the spinner and error icon are hidden.
      this.UpdateUI();
    }

    /// <summary>
    /// Changes the visibility and enable state of UI controls depending on the current settings.
    /// </summary>
    private void UpdateUI()
    {
      // The button and both fields are disabled exactly while the spinner runs. The error icon
      // follows ShowError alone.
      this.btOK.Enabled = !this.IsBusy;
      this.circleProgressAnimControl1.Visible = this.IsBusy;
      this.circleProgressAnimControl1.Enabled = this.IsBusy;
      this.tbPass.Enabled = !this.IsBusy;
      this.tbEmail.Enabled = !this.IsBusy;
      this.pnError.Visible = this.ShowError;
    }

    protected override void OnLoad(EventArgs e)
    {
      // If the icon fails to load, the failure is logged and the form still loads.
      try
      {
        Icon = DUC40.Properties.Resources.AppIcon();
      }
      catch(Exception ex)
      {
        Logger.LogException(ex);
      }

      base.OnLoad(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      try
      {
        // The form is hidden and queued messages are processed before the question appears. Any
        // answer other than Yes shows the form again and cancels the close. No is the default
        // button, so pressing Enter keeps the form open.
        this.Visible = false;
        Application.DoEvents();

        // Ask user to confirm canceling if login is required.
        if(this.loginRequired 
            && MessageBox.Show(
                this,
                "It is required that you fill out the previous entries to continue. Are you sure you wish to cancel?",
                "DNSto.me DUC",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
          this.Visible = true;
          e.Cancel = true;
        }
        else
        {
          e.Cancel = false;
        }
      }
      catch(Exception ex)
      {
        Logger.LogException(ex);
      }

      // Runs after e.Cancel is decided, including when an exception was logged.
      base.OnClosing(e);
    }

    private void btOK_Click(object sender, EventArgs e)
    {
      // Clicks or Enter presses while a request is pending are ignored, with no message.
      if(this.IsBusy)
        return;

      try
      {
        // Both fields need non-empty text and UserEnteredText set; otherwise the error branch
        // runs.
        if(string.IsNullOrEmpty(this.tbEmail.Text) == false
            && string.IsNullOrEmpty(this.tbPass.Text) == false
            && this.tbEmail.UserEnteredText
            && this.tbPass.UserEnteredText)
        {
          this.ShowError = false;
          // IsBusy is set and the controls are locked before the request starts. Only the callback
          // clears IsBusy again.
          this.IsBusy = true;
          this.lbLoginStatus.Text = "Registering client...";
          this.UpdateUI();
          // The two remote IP detection settings are read from RegistrySettings at the moment of
          // the click.
          this.clientInfo.RegisterAsync(
              this.tbEmail.Text,
              this.tbPass.Text,
              RegistrySettings.GetDetectIpRemotely(),
              RegistrySettings.GetUseAlternativeRemoteIPDetect(),
              RegisterResultCallback);
        }
        else
        {
          this.ShowError = true;
          this.lbLoginStatus.Text = "Enter a username/key name and password/secret.";
          this.UpdateUI();
          tbPass.Focus();
        }
      }
      catch(Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    private void RegisterResultCallback(ducapi.RegisterResult result)
    {
      // RegisterAsync may call back on another thread. Invoke re-enters this method on the UI
      // thread and blocks until it returns, so the code below always runs on the UI thread.
      if(this.InvokeRequired)
      {
        this.Invoke(new RegisterCallbackDelegate(RegisterResultCallback), new object[] { result });
        return;
      }
      // Cleared for every result. The error cases call UpdateUI to unlock the inputs, while
      // Success closes the form.
      this.IsBusy = false;

      try
      {
        switch(result)
        {
          case RegisterResult.Success:
          {
            // A different user name empties the stored update list and clears the client before
            // the new identity is saved. The comparison ignores case, so stored "user1" and typed
            // "USER1" count as the same user and keep both.
            if(!string.Equals(RegistrySettings.GetUserName(), this.tbEmail.Text, StringComparison.OrdinalIgnoreCase))
            {
              RegistrySettings.SetUpdateList(string.Empty);
              this.clientInfo.Clear();
            }
            RegistrySettings.SetUserName(this.tbEmail.Text);
            RegistrySettings.SetClientId(this.clientInfo.ClientId);
            RegistrySettings.SetClientKey(this.clientInfo.GetClientKey());

            // Each successful registration empties the settings password and sets the last notice
            // and last alert values to 0.
            RegistrySettings.SetSettingsPassword(string.Empty);
            RegistrySettings.SetLastNotice(0);

            RegistrySettings.SetLastAlert(0);

            // Cleared before Close so that OnClosing does not ask for confirmation.
            this.loginRequired = false;
            this.DialogResult = DialogResult.OK;
            Close();
            break;
          }

          case RegisterResult.Banned:
          {
            this.ShowError = true;
            this.lbLoginStatus.Text = "These registration credentials are disabled.";
            this.UpdateUI();
            tbPass.Focus();
            break;
          }

          case RegisterResult.TimedOut:
          {
            this.ShowError = true;
            this.lbLoginStatus.Text = "Request timed out";
            this.UpdateUI();
            tbPass.Focus();
            break;
          }

          // Any result other than Success, Banned or TimedOut is reported as bad credentials.
          default:
          {
            this.ShowError = true;
            this.lbLoginStatus.Text = "Invalid username/key name or password/secret.";
            this.UpdateUI();
            tbPass.Focus();
            break;
          }
        }
      }
      catch(Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    private void llSignUp_VisitUrl(object sender, LinkLabelLinkClickedEventArgs e)
    {
      // The link target is looked up by key in MenuCatalog on each click.
      ProcessStart.OpenWebsite(MenuCatalog.FindItem("newuser").Link);
    }

    private void llForgotPass_VisitUrl(object sender, LinkLabelLinkClickedEventArgs e)
    {
      ProcessStart.OpenWebsite(MenuCatalog.FindItem("forgotuser").Link);
    }

    private void LoginForm_Load(object sender, EventArgs e)
    {
      this.ActiveControl = this.lbVersion;    // to set focus and remove default focus
    }

    private void lbSignUp_MouseEnter(object sender, EventArgs e)
    {
      // While hovered, a link takes the hover colour. MouseLeave restores Silver, the designer's
      // colour, and the pressed colour stays the hover colour in both handlers.
      this.llSignUp.ActiveLinkColor = _linkHoverColor;
      this.llSignUp.LinkColor = _linkHoverColor;
    }

    private void lbSignUp_MouseLeave(object sender, EventArgs e)
    {
      this.llSignUp.ActiveLinkColor = _linkHoverColor;
      this.llSignUp.LinkColor = Color.Silver;
    }

    private void lbForgot_MouseEnter(object sender, EventArgs e)
    {
      this.llForgotPass.ActiveLinkColor = _linkHoverColor;
      this.llForgotPass.LinkColor = _linkHoverColor;
    }

    private void lbForgot_MouseLeave(object sender, EventArgs e)
    {
      this.llForgotPass.ActiveLinkColor = _linkHoverColor;
      this.llForgotPass.LinkColor = Color.Silver;
    }

    /// <summary>
    /// Acts as if pressing the OK button when the enter key is pressed.
    /// </summary>
    private void OnEnterPressed(object sender, EventArgs e)
    {
      // btOK_Click ignores its sender, so Enter passes through the same IsBusy guard and field
      // checks as a click.
      this.btOK_Click(this.btOK, EventArgs.Empty);
    }
  }
}
