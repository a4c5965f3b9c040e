using System;
using System.Drawing;
using System.Windows.Forms;
using ClientSupport;

namespace DUC40.Forms
{
  /// <summary>
  /// Asks for the settings password; the result is OK only when it matches the stored one.
  /// </summary>
  public class PasswordVerifyForm : Form
  {
    private Label _lblPassword;
    private TextBox _txtPassword;
    private Button _btOk;
    private Button _btCancel;

    public PasswordVerifyForm()
    {
      InitializeComponent();
    }

    private void _btOk_Click(object sender, EventArgs e)
    {
      // A wrong password closes the dialog with Cancel, so callers see it the same as the Cancel
      // button.
      DialogResult = _txtPassword.Text == RegistrySettings.GetSettingsPassword() ? DialogResult.OK : DialogResult.Cancel;
    }

    private void InitializeComponent()
    {
      this._lblPassword = new Label();
      this._txtPassword = new TextBox();
      this._btOk = new Button();
      this._btCancel = new Button();
      this.SuspendLayout();
      this._lblPassword.AutoSize = true;
      this._lblPassword.Location = new Point(12, 15);
      this._lblPassword.Name = "_lblPassword";
      this._lblPassword.Text = "Settings password:";
      this._txtPassword.Location = new Point(12, 35);
      this._txtPassword.Name = "_txtPassword";
      this._txtPassword.Size = new Size(240, 20);
      this._txtPassword.TabIndex = 0;
      this._txtPassword.UseSystemPasswordChar = true;
      this._btOk.Location = new Point(96, 66);
      this._btOk.Name = "_btOk";
      this._btOk.Size = new Size(75, 23);
      this._btOk.TabIndex = 1;
      this._btOk.Text = "OK";
      this._btOk.Click += new EventHandler(this._btOk_Click);
      this._btCancel.DialogResult = DialogResult.Cancel;
      this._btCancel.Location = new Point(177, 66);
      this._btCancel.Name = "_btCancel";
      this._btCancel.Size = new Size(75, 23);
      this._btCancel.TabIndex = 2;
      this._btCancel.Text = "Cancel";
      this.AcceptButton = this._btOk;
      this.CancelButton = this._btCancel;
      this.ClientSize = new Size(264, 101);
      this.Controls.Add(this._lblPassword);
      this.Controls.Add(this._txtPassword);
      this.Controls.Add(this._btOk);
      this.Controls.Add(this._btCancel);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "PasswordVerifyForm";
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "Settings Password";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
