using System;
using System.Drawing;
using System.Windows.Forms;
using ClientSupport;
using ducapi;

namespace DUC40.Forms
{
  /// <summary>
  /// The "Edit Hosts" dialog: the account's groups and the hosts that belong to no group, each
  /// checked when it is updated. OK applies the checks and saves the selection.
  /// </summary>
  public class HostsForm : Form
  {
    DucClientInfo ClientInfo;
    private CheckedListBox _clbHosts;
    private Button _btOk;
    private Button _btCancel;

    public HostsForm(DucClientInfo ducClientInfo)
    {
      InitializeComponent();
      ClientInfo = ducClientInfo;
      foreach (DucGroup group in ClientInfo.Groups)
      {
        // Groups come first, each labelled "Group: " plus its name; every entry starts checked or
        // not from its current Update flag.
        _clbHosts.Items.Add(new ComboboxItemContainer("Group: " + group.Name, group), group.Update);
      }
      foreach (DucHost host in ClientInfo.Hosts)
      {
        // Hosts that belong to a group get no entry of their own.
        if (host.Group == null)
          _clbHosts.Items.Add(new ComboboxItemContainer(host.FullName, host), host.Update);
      }
    }

    private void _btOk_Click(object sender, EventArgs e)
    {
      // A settings refresh may have replaced the hosts while the dialog was open, so the checks go
      // to the client's current groups and hosts, found by name.
      for (int i = 0; i < _clbHosts.Items.Count; i++)
      {
        object item = ((ComboboxItemContainer)_clbHosts.Items[i]).Tag;
        bool update = _clbHosts.GetItemChecked(i);
        // The Tag's type tells a group entry from a host entry. Every current group or host with
        // that name takes the check, and a name that is no longer there takes none.
        if (item is DucGroup)
        {
          foreach (DucGroup group in ClientInfo.Groups)
            if (group.Name == ((DucGroup)item).Name)
              group.Update = update;
        }
        else
        {
          foreach (DucHost host in ClientInfo.Hosts)
            if (host.FullName == ((DucHost)item).FullName)
              host.Update = update;
        }
      }
      // Saved only after every flag is set, so the stored list carries all the checks at once.
      RegistrySettings.SetUpdateList(ClientInfo.HostsUpdateString);
      DialogResult = DialogResult.OK;
    }

    private void InitializeComponent()
    {
      this._clbHosts = new CheckedListBox();
      this._btOk = new Button();
      this._btCancel = new Button();
      this.SuspendLayout();
      this._clbHosts.CheckOnClick = true;
      this._clbHosts.Location = new Point(12, 12);
      this._clbHosts.Name = "_clbHosts";
      this._clbHosts.Size = new Size(300, 244);
      this._clbHosts.TabIndex = 0;
      this._btOk.Location = new Point(156, 266);
      this._btOk.Name = "_btOk";
      this._btOk.Size = new Size(75, 23);
      this._btOk.TabIndex = 1;
      this._btOk.Text = "OK";
      this._btOk.Click += new EventHandler(this._btOk_Click);
      this._btCancel.DialogResult = DialogResult.Cancel;
      this._btCancel.Location = new Point(237, 266);
      this._btCancel.Name = "_btCancel";
      this._btCancel.Size = new Size(75, 23);
      this._btCancel.TabIndex = 2;
      this._btCancel.Text = "Cancel";
      this.AcceptButton = this._btOk;
      this.CancelButton = this._btCancel;
      this.ClientSize = new Size(324, 301);
      this.Controls.Add(this._clbHosts);
      this.Controls.Add(this._btOk);
      this.Controls.Add(this._btCancel);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "HostsForm";
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "Edit Hosts";
      this.ResumeLayout(false);
    }
  }
}
