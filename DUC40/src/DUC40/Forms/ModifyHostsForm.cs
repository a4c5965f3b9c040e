/*
 * Lets the user add a host under one of the account's domains or remove an existing host, each
 * through a BackgroundWorker so the server round trip runs off the UI thread. The constructor
 * fills both lists from the client object once. Afterwards only the remove list changes, and it is
 * updated locally from each request's outcome. A click records the entry concerned, shows the
 * spinner and starts a worker. DoWork blocks in WaitForHostAction until the client calls back, and
 * the completion handler reports errors or updates the list, then hides the spinner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.ComponentModel;
using ducapi;

namespace DUC40.Forms
{
  public class ModifyHostsForm : Form
  {
    /// <summary>
    /// Supplied by the caller and called from worker threads through AddHostAsync and
    /// RemoveHostAsync. Dispose only drops the reference.
    /// </summary>
    DucClientInfo ClientInfo;
    // The entries a running add and removal were asked for; the lists change by these, whatever
    // is typed or selected by the time the request ends.
    string _hostBeingAdded;
    /// <summary>
    /// Holds the selected item object itself, so Items.Remove takes out that exact entry.
    /// </summary>
    object _hostBeingRemoved;

    public ModifyHostsForm(DucClientInfo ducClientInfo)
    {
      InitializeComponent();
      ClientInfo = ducClientInfo;
      ClientInfo.RefreshAvailableDomains();
      this._cboAddHost.Items.AddRange(ClientInfo.AvailableDomains.ToArray());
      // The first item is selected where a list has one; an account may have no hosts yet.
      if (this._cboAddHost.Items.Count > 0)
        this._cboAddHost.SelectedIndex = 0;

      // Both lists are sorted, so index 0 is the alphabetically first entry.
      this._cboRemoveHost.Items.AddRange(ClientInfo.Hosts.ToArray());
      if (this._cboRemoveHost.Items.Count > 0)
        this._cboRemoveHost.SelectedIndex = 0;
      // Clears the designer's placeholder text. DisableUI hides the spinner until a request
      // starts.
      _lblStatus.Text = string.Empty;
      DisableUI();
    }

    private void EnableUI()
    {
      _circleProgressAnimControl.Visible = true;
      _circleProgressAnimControl.Enabled = true;
    }

    private void backgroundWorkerAdd_DoWork(object sender, DoWorkEventArgs e)
    {
      // Runs on a worker thread. The argument is the dictionary built in the click handler, and
      // the returned error list reaches the completion handler as e.Result.
      e.Result = WaitForHostAction(ClientInfo.AddHostAsync, (Dictionary<string, string>)e.Argument);
    }

    /// <summary>
    /// Runs an add or a removal through the client and waits for the server's error list; the
    /// client refreshes its settings after a success.
    /// </summary>
    private static List<string> WaitForHostAction(Action<string, string, AddOrRemoveHostsCallbackDelegate> action, Dictionary<string, string> args)
    {
      List<string> errors = null;
      using (var done = new ManualResetEvent(false))
      {
        // The callback may run on any thread. It stores the list and sets the event, which
        // releases WaitOne. If it fires before WaitOne, the event is already set and WaitOne
        // returns at once. A missing "host" or "domain" key throws, and the worker reports that
        // through e.Error.
        action(args["host"], args["domain"], delegate (List<string> result) { errors = result; done.Set(); });
        done.WaitOne();
      }
      return errors;
    }

    /// <summary>
    /// Wired to backgroundWorkerAdd's completion. Messages returned by the worker are shown as an
    /// error, and an empty list means the host was added. The new entry was built as host.domain
    /// when the add started, so the remove list keeps the same format.
    /// </summary>
    private void backgroundWorkerAdd_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // A worker that failed, or gave no list, is reported as an error.
      var results = e.Error != null ? new List<string> { e.Error.Message } : e.Result as List<string> ?? new List<string> { "No answer was received." };
      // Any message at all means failure and only an empty list means success. A null result
      // becomes the single message "No answer was received." and so counts as failure.
      if (results.Count > 0)
      {
        var sb = new StringBuilder();
        sb.AppendLine("There was a problem attempting to add the new host: " + Environment.NewLine);
        foreach (var s in results)
        {
          sb.AppendLine(s);
        }
        MessageBox.Show(this, sb.ToString(), "Error Adding Host", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      else
      {
        _cboRemoveHost.Items.Add(_hostBeingAdded);
      }
      // The spinner is hidden and the status cleared on both outcomes.
      DisableUI();
      _lblStatus.Text = string.Empty;
    }

    private void _btAddHost_Click(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(this._txtAddHost.Text) != true)
      {
        // A click while an add is still running does nothing and shows no message.
        if (backgroundWorkerAdd.IsBusy != true)
        {
          var args = new Dictionary<string, string>();
          args.Add("host", this._txtAddHost.Text);
          // With a drop-down list style, Text is the selected domain, or empty when the account
          // has no domains.
          args.Add("domain", this._cboAddHost.Text);
          _hostBeingAdded = this._txtAddHost.Text + "." + this._cboAddHost.Text;
          EnableUI();
          _lblStatus.Text = "Adding new host...";
          backgroundWorkerAdd.RunWorkerAsync(args);
        }
      }
      else
      {
        MessageBox.Show(this, "Please enter a host name to add to the selected domain.", "Missing Host Name", MessageBoxButtons.OK, MessageBoxIcon.Stop);
      }
    }
    private void _btRemoveHost_Click(object sender, EventArgs e)
    {
      if (string.IsNullOrEmpty(this._cboRemoveHost.Text))
      {
        MessageBox.Show(this, "Please select a host to delete.", "Host Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Stop);
        return;
      }

      var argHost = this._cboRemoveHost.Text.Substring(0, this._cboRemoveHost.Text.IndexOf("."));
      var argDomain = this._cboRemoveHost.Text.Substring(this._cboRemoveHost.Text.IndexOf(".") + 1);

      if (MessageBox.Show(this, "Are you sure you wish to remove " + this._cboRemoveHost.Text + "?", "Remove?", MessageBoxButtons.OKCancel) == DialogResult.OK)
      {
        // Checked only after the user confirms, so a confirmed removal is dropped while an earlier
        // removal is still running.
        if (backgroundWorkerRemove.IsBusy != true)
        {
          var args = new Dictionary<string, string>();
          args.Add("host", argHost);
          args.Add("domain", argDomain);
          _hostBeingRemoved = this._cboRemoveHost.SelectedItem;
          EnableUI();
          _lblStatus.Text = "Removing host...";
          backgroundWorkerRemove.RunWorkerAsync(args);
        }
      }
    }

    private void backgroundWorkerRemove_DoWork(object sender, DoWorkEventArgs e)
    {
      e.Result = WaitForHostAction(ClientInfo.RemoveHostAsync, (Dictionary<string, string>)e.Argument);
    }

    /// <summary>
    /// Completion of backgroundWorkerRemove. On success, the entry the removal was asked for is
    /// removed and the selection moves back to the first item, if any.
    /// </summary>
    private void backgroundWorkerRemove_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // A worker that failed, or gave no list, is reported as an error.
      var results = e.Error != null ? new List<string> { e.Error.Message } : e.Result as List<string> ?? new List<string> { "No answer was received." };
      if (results.Count > 0)
      {
        var sb = new StringBuilder();
        sb.AppendLine("There was a problem attempting to remove the host: " + Environment.NewLine);
        foreach (var s in results)
        {
          sb.AppendLine(s);
        }
        MessageBox.Show(this, sb.ToString(), "Error Removing Host", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
      else
      {
        _cboRemoveHost.Items.Remove(_hostBeingRemoved);
        // When the list becomes empty, -1 clears the selection and Text becomes empty, so the next
        // Remove click shows the host-not-selected message.
        _cboRemoveHost.SelectedIndex = _cboRemoveHost.Items.Count > 0 ? 0 : -1;
      }
      DisableUI();
      _lblStatus.Text = string.Empty;
    }

    private void DisableUI()
    {
      // Called from the constructor and after each completion. EnableUI reverses it when a request
      // starts.
      _circleProgressAnimControl.Visible = false;
      _circleProgressAnimControl.Enabled = false;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      ClientInfo = null;
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ModifyHostsForm));
      this._txtAddHost = new System.Windows.Forms.TextBox();
      this._cboAddHost = new System.Windows.Forms.ComboBox();
      this._btAddHost = new System.Windows.Forms.Button();
      this._cboRemoveHost = new System.Windows.Forms.ComboBox();
      this._btRemoveHost = new System.Windows.Forms.Button();
      this.backgroundWorkerAdd = new System.ComponentModel.BackgroundWorker();
      this.backgroundWorkerRemove = new System.ComponentModel.BackgroundWorker();
      this._lblStatus = new System.Windows.Forms.Label();
      this._circleProgressAnimControl = new CircleProgressAnimControl();
      this.SuspendLayout();
      // 
      // _txtAddHost
      // 
      this._txtAddHost.Location = new System.Drawing.Point(12, 12);
      this._txtAddHost.Name = "_txtAddHost";
      this._txtAddHost.Size = new System.Drawing.Size(75, 21);
      this._txtAddHost.TabIndex = 0;
      // 
      // _cboAddHost
      // 
      this._cboAddHost.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this._cboAddHost.FormattingEnabled = true;
      this._cboAddHost.Location = new System.Drawing.Point(93, 12);
      this._cboAddHost.Name = "_cboAddHost";
      this._cboAddHost.Size = new System.Drawing.Size(246, 21);
      this._cboAddHost.Sorted = true;
      this._cboAddHost.TabIndex = 1;
      // 
      // _btAddHost
      // 
      this._btAddHost.Location = new System.Drawing.Point(345, 10);
      this._btAddHost.Name = "_btAddHost";
      this._btAddHost.Size = new System.Drawing.Size(65, 23);
      this._btAddHost.TabIndex = 2;
      this._btAddHost.Text = "&Add";
      this._btAddHost.UseVisualStyleBackColor = true;
      this._btAddHost.Click += new System.EventHandler(this._btAddHost_Click);
      // 
      // _cboRemoveHost
      // 
      this._cboRemoveHost.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this._cboRemoveHost.FormattingEnabled = true;
      this._cboRemoveHost.Location = new System.Drawing.Point(12, 41);
      this._cboRemoveHost.Name = "_cboRemoveHost";
      this._cboRemoveHost.Size = new System.Drawing.Size(327, 21);
      this._cboRemoveHost.Sorted = true;
      this._cboRemoveHost.TabIndex = 3;
      // 
      // _btRemoveHost
      // 
      this._btRemoveHost.Location = new System.Drawing.Point(345, 39);
      this._btRemoveHost.Name = "_btRemoveHost";
      this._btRemoveHost.Size = new System.Drawing.Size(65, 23);
      this._btRemoveHost.TabIndex = 4;
      this._btRemoveHost.Text = "&Remove";
      this._btRemoveHost.UseVisualStyleBackColor = true;
      this._btRemoveHost.Click += new System.EventHandler(this._btRemoveHost_Click);
      // 
      // backgroundWorkerAdd
      // 
      this.backgroundWorkerAdd.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerAdd_DoWork);
      this.backgroundWorkerAdd.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerAdd_RunWorkerCompleted);
      // 
      // backgroundWorkerRemove
      // 
      this.backgroundWorkerRemove.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerRemove_DoWork);
      this.backgroundWorkerRemove.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerRemove_RunWorkerCompleted);
      // 
      // _lblStatus
      // 
      this._lblStatus.AutoSize = true;
      this._lblStatus.Location = new System.Drawing.Point(46, 76);
      this._lblStatus.Name = "_lblStatus";
      this._lblStatus.Size = new System.Drawing.Size(46, 13);
      this._lblStatus.TabIndex = 6;
      this._lblStatus.Text = "[Status]";
      // 
      // _circleProgressAnimControl
      // 
      this._circleProgressAnimControl.Enabled = false;
      this._circleProgressAnimControl.Location = new System.Drawing.Point(12, 68);
      this._circleProgressAnimControl.Name = "_circleProgressAnimControl";
      this._circleProgressAnimControl.Size = new System.Drawing.Size(27, 30);
      this._circleProgressAnimControl.TabIndex = 5;
      this._circleProgressAnimControl.Text = "circleProgressAnimControl1";
      // 
      // ModifyHostsForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
      this.AutoSize = true;
      this.ClientSize = new System.Drawing.Size(422, 100);
      this.Controls.Add(this._circleProgressAnimControl);
      this.Controls.Add(this._lblStatus);
      this.Controls.Add(this._btRemoveHost);
      this.Controls.Add(this._cboRemoveHost);
      this.Controls.Add(this._btAddHost);
      this.Controls.Add(this._cboAddHost);
      this.Controls.Add(this._txtAddHost);
      this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "ModifyHostsForm";
      this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Add/Remove Hosts";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TextBox _txtAddHost;
    private System.Windows.Forms.ComboBox _cboAddHost;
    private System.Windows.Forms.Button _btAddHost;
    private System.Windows.Forms.ComboBox _cboRemoveHost;
    private System.Windows.Forms.Button _btRemoveHost;
    /// <summary>
    /// Separate workers, so an add and a removal can run at the same time. Each IsBusy check blocks
    /// only a repeat of its own kind.
    /// </summary>
    private System.ComponentModel.BackgroundWorker backgroundWorkerAdd;
    private System.ComponentModel.BackgroundWorker backgroundWorkerRemove;
    private CircleProgressAnimControl _circleProgressAnimControl;
    private System.Windows.Forms.Label _lblStatus;
  }
}
