/*
 * Loads stored settings and live system state (the per-user Run key, the installed service, and up
 * IPv4 network adapters) into the controls, then writes each later user change back through
 * RegistrySettings or the matching system call. The isBusy flag is held while values are loaded
 * and while a service toggle runs, so the change handlers skip their writes during that time.
 * Turning the service on installs it, either directly when elevated or through an elevated copy of
 * this executable, then starts a background thread that waits for the service to run and publishes
 * the stored settings to it through ServiceMessenger. The logging controls store a level and apply
 * it to Logger at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

using ducapi;

using DUC40.Properties;
using ClientSupport;

namespace DUC40.Forms
{
	/// <summary>
	/// ClientInfo must be set before the user changes adapter, because the adapter handler writes
	/// to it before it writes the registry.
	/// </summary>
	public class PreferencesForm : Form
	{
		/// <summary>
		/// A value under this per-user key makes Windows launch the stored command line when that
		/// user logs on.
		/// </summary>
		private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		/// <summary>
		/// SetAutoStart writes and deletes this value and IsAutoStartEnabled reads it, so all three
		/// must use the same name.
		/// </summary>
		private const string ValueName = "TalroVexDUCv1";
		/// <summary>
		/// True while PopulateData loads controls and while a service toggle runs; the handlers
		/// that check it return without writing.
		/// </summary>
		private bool isBusy;
		/// <summary>
		/// Read only in OnLoad, so a value set after the form is shown has no effect on gbPremium.
		/// </summary>
		private bool premiumUser;
		private IContainer components;

		private CheckBox cbEnableService;
		private CheckBox cbAppAutoStart;
		private CheckBox cbUseAlternativeIpDetect;
		private GroupBox groupBox1;
		private GroupBox groupBox2;
		private Label label1;
		private ComboBox cbRefreshTime;
		private Label label2;
		private ComboBox cbNetworkAdapter;
		private GroupBox groupBox3;
		private RadioButton rbDetectLocally;
		private RadioButton rbDetectRemotely;
		private GroupBox gbPremium;
		private CheckBox cbEnableLogging;
		private ComboBox cbLogLevel;

		/// <summary>
		/// Order matters: positions 0 to 3 map to 5, 10, 30 and 60 minutes, both in PopulateData
		/// and in RefreshTime_SelectedIndexChanged.
		/// </summary>
		private readonly string[] cbRefreshTime_items = { "5 minutes", "10 minutes", "30 minutes", "1 hour" };
		private GroupBox gbLogging;

		public DucClientInfo ClientInfo { get; set; }
		public bool PremiumUser
		{
			get { return premiumUser; }
			set { premiumUser = value; }
		}

		/// <summary>
		/// Stored values are read here, at construction, not each time the form is shown.
		/// </summary>
		public PreferencesForm ()
		{
			InitializeComponent();
			PopulateData();
		}

		/// <summary>
		/// True when either check passes.
		/// </summary>
		private bool CheckIfRunningAsAdmin ()
		{
			return Utils.IsElevated() || Utils.IsAdministrator();
		}

		/// <summary>
		/// Errors from either branch are logged and not rethrown, so the checkbox can show a state
		/// the system did not reach. Turning the service off sends no settings.
		/// </summary>
		private void SetServiceEnabled (bool enable)
		{
			try
			{
				Logger.Debug(string.Format("UpdateServiceEnabled: {0}", enable));
				if (enable)
				{
					if (Utils.IsElevated())
					{
						Logger.Debug("ServiceUtility.InstallAndStart: " + Assembly.GetExecutingAssembly().Location);
						// The service executable is expected in the same directory as this
						// assembly.
						ServiceUtility.InstallAndStart(
							ServiceConstants.ServiceName,
							ServiceConstants.ServiceDescription,
							Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + ServiceConstants.ExecutableFileName,
							ServiceConstants.DisplayName);
					}
					else
					{
						Logger.Debug("Shell32.RunAdminElevated: " + Assembly.GetExecutingAssembly().Location);
						// Without elevation the install is handed to a new elevated copy of this
						// executable, so its success or failure is not seen here.
						Utils.RunAsAdmin(Assembly.GetExecutingAssembly().Location, "/serviceinstall");
					}
					// Called in both branches because the install may finish in a separate
					// elevated process, so the settings thread polls until the service appears
					// rather than assuming it exists now.
					SendSettingsToService();
				}
				else
				{
					if (Utils.IsElevated())
					{
						ServiceUtility.StopAndUninstall(ServiceConstants.ServiceName);
					}
					else
					{
						Utils.RunAsAdmin(Assembly.GetExecutingAssembly().Location, "/serviceuninstall");
					}
				}
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// Returns at once; the settings reach the service later, from the new thread.
		/// </summary>
		private void SendSettingsToService ()
		{
			Logger.Debug("SendSettingsToService");

			// Runs off the UI thread because the wait below can last indefinitely; IsBackground
			// lets the process exit while it is still waiting.
			var thread = new Thread(SendSettingsToServiceThreaded);
			thread.IsBackground = true;
			thread.Name = "SUpdate";
			thread.Start();
		}

		/// <summary>
		/// The seven values are read from RegistrySettings when the service is seen running, not
		/// from the form controls. A change stored after that point is not sent by this path.
		/// </summary>
		private void SendSettingsToServiceThreaded()
		{
			ServiceController svc = null;
			try
			{
				Logger.Debug("SendSettingsToServiceThreaded");

				// Loops until the service reports Running, with no overall timeout or cancel; a
				// service that is never installed keeps this background thread polling every 200
				// ms, and one that never starts keeps it waiting 8 seconds per pass.
				while (true)
				{
					try
					{
						svc = GetService();
						if (svc != null)
						{
							// WaitForStatus throws on timeout, so the Status check below is
							// reached only once Running is seen; the empty catch turns the throw
							// into another pass.
							svc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 8));
							if (svc.Status == ServiceControllerStatus.Running)
								break;
						}
						else
						{
							Thread.Sleep(200);
						}

						Logger.Debug("SendSettingsToServiceThreaded: waiting...");
					}
					catch (Exception)
					{
					}
				}

				// If the loop above exits, the status check at the break has just passed, so this
				// else branch is reached only if that invariant changes.
				if (svc.Status == ServiceControllerStatus.Running)
				{
					Logger.Debug("SendSettingsToServiceThreaded: Running!");
					// CID, CKey and UpdateList are built with the extra true argument; the other
					// four use the two-argument form.
					ServiceMessenger.PublishApiMessage(new DucSettingMessage("CID", RegistrySettings.GetClientId(), true));
					ServiceMessenger.PublishApiMessage(new DucSettingMessage("CKey", RegistrySettings.GetClientKey(), true));
					ServiceMessenger.PublishApiMessage(new DucSettingMessage("RemoteInterval", RegistrySettings.GetRemoteInterval()));
					ServiceMessenger.PublishApiMessage(new DucSettingMessage("UpdateList", RegistrySettings.GetUpdateList(), true));
					ServiceMessenger.PublishApiMessage(new DucSettingMessage("UseAlternativeRemoteIPDetect", RegistrySettings.GetUseAlternativeRemoteIPDetect()));
					ServiceMessenger.PublishApiMessage(new DucSettingMessage("Adapter", RegistrySettings.GetAdapter()));
					ServiceMessenger.PublishApiMessage(new DucSettingMessage("DetectIpRemotely", RegistrySettings.GetDetectIpRemotely()));
				}
				else
				{
					Logger.Debug("ERROR: Failed waiting for service to start...");
				}
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// If the Run key cannot be opened, OpenSubKey returns null and nothing is written.
		/// </summary>
		private void SetAutoStart (bool enable)
		{
			RegistryKey rkApp = null;
			string newValue = null;
			try
			{
				rkApp = Registry.CurrentUser.OpenSubKey(PreferencesForm.RunKey, RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (rkApp != null)
				{
					if (enable)
					{
						// Quoted so a path with spaces stays one argument; /minimize is passed on
						// logon start.
						newValue = "\"" + Assembly.GetExecutingAssembly().Location + "\" /minimize";
						rkApp.SetValue(PreferencesForm.ValueName, newValue, RegistryValueKind.String);
					}
					else
					{
						// DeleteValue throws when the value is absent; the catch below logs it.
						rkApp.DeleteValue(PreferencesForm.ValueName);
					}
				}
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
			finally
			{
				rkApp?.Close();
				rkApp = null;
			}
		}

		/// <summary>
		/// Each control is filled and given its stored value. An exception part way through leaves
		/// the later controls at their designer defaults, and the finally block still clears
		/// isBusy.
		/// </summary>
		private void PopulateData ()
		{
			// Setting controls below fires their change handlers; isBusy makes them return early
			// so loading values does not write them straight back to settings.
			isBusy = true;
			int selectedAdapterIndex = 0;
			// Starts at 1 because index 0 is the "Windows default" entry, which stays selected
			// when no listed adapter matches the stored id.
			int listIndex = 1;
			try
			{
				//Populate Network Adapter List
				cbNetworkAdapter.Items.Add("Windows default");
				foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (ni.OperationalStatus == OperationalStatus.Up &&
						ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					{
						foreach (var ip in ni.GetIPProperties().UnicastAddresses)
						{
							if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
							{
								// The stored adapter id is read again for each listed adapter and
								// compared case-insensitively. Example: up adapters A and C with
								// IPv4 and a loopback B give the list default, A, C; if C is
								// stored, selectedAdapterIndex becomes 2.
								if (string.Equals(RegistrySettings.GetAdapter(), ni.Id, StringComparison.OrdinalIgnoreCase))
								{
									selectedAdapterIndex = listIndex;
								}

								// The NetworkInterface goes in as the item's tag, which
								// NetworkAdapter_SelectedIndexChanged reads back to get the id.
								cbNetworkAdapter.Items.Add(new ComboboxItemContainer(ip.Address.ToString() + " | " + ni.Description, ni));
								listIndex++;
								// Only the first IPv4 address of each adapter is listed, so each
								// adapter appears once.
								break;
							}
						}
					}
				}
				// Assigning the index raises SelectedIndexChanged, which returns early because
				// isBusy is still true.
				cbNetworkAdapter.SelectedIndex = selectedAdapterIndex;

				//Populate time to refresh remote IP
				foreach (string s in cbRefreshTime_items)
				{
					cbRefreshTime.Items.Add(s);
				}
				var remoteInterval = RegistrySettings.GetRemoteInterval();
				// Any stored interval other than 5, 10, 30 or 60 leaves no item selected.
				switch (remoteInterval)
				{
					case 5: cbRefreshTime.SelectedIndex = 0; break;
					case 10: cbRefreshTime.SelectedIndex = 1; break;
					case 30: cbRefreshTime.SelectedIndex = 2; break;
					case 60: cbRefreshTime.SelectedIndex = 3; break;
				}

				cbAppAutoStart.Checked = IsAutoStartEnabled();
				// Reflects whether a service with the expected name exists, not whether it is
				// running.
				cbEnableService.Checked = IsSvcInstalled();
				// The service can be switched only when running as administrator; the current
				// install state is still shown either way.
				cbEnableService.Enabled = CheckIfRunningAsAdmin();
				cbUseAlternativeIpDetect.Checked = RegistrySettings.GetUseAlternativeRemoteIPDetect();
				// Both buttons are set from the same stored flag, so exactly one ends up checked.
				rbDetectLocally.Checked = !RegistrySettings.GetDetectIpRemotely();
				rbDetectRemotely.Checked = RegistrySettings.GetDetectIpRemotely();

				//Populate the Logging Levels
				cbLogLevel.Items.Clear();
				cbLogLevel.Items.Add("Errors only");
				cbLogLevel.Items.Add("Normal");
				cbLogLevel.Items.Add("Verbose (debug)");
				// Example: stored level 2 checks the box and selects "Normal"; UpdateLogging maps
				// that index back to 2, so the value survives a reload unchanged.
				var ll = RegistrySettings.GetLoggingLevel();
				cbEnableLogging.Checked = ll > 0;
				// Maps stored level to list index: 0 or 1 gives "Errors only", 2 gives "Normal",
				// anything higher gives "Verbose (debug)". Level 0 only clears the checkbox.
				cbLogLevel.SelectedIndex = ll <= 1 ? 0 : ll == 2 ? 1 : 2;
				cbLogLevel.Enabled = cbEnableLogging.Checked;
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
			finally
			{
				isBusy = false;
			}
		}

		/// <summary>
		/// Opens the key read-only. Returns false when the key or value is missing, when the value
		/// is not a string, or when reading fails.
		/// </summary>
		private bool IsAutoStartEnabled ()
		{
			RegistryKey rkApp = null;
			var enabled = false;
			try
			{
				rkApp = Registry.CurrentUser.OpenSubKey(PreferencesForm.RunKey, false);
				if (rkApp != null)
				{
					var tmp = rkApp.GetValue(PreferencesForm.ValueName) as string;
					if (tmp != null)
					{
						// A present but empty value counts as disabled.
						enabled = !string.IsNullOrEmpty(tmp);
					}
				}
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
			finally
			{
				rkApp?.Close();
				rkApp = null;
			}
			return enabled;
		}

		/// <summary>
		/// Scans all installed services, matching the name case-insensitively. Returns null when
		/// none matches or when the enumeration throws, which is logged.
		/// </summary>
		private ServiceController GetService ()
		{
			ServiceController svc = null;
			try
			{
				foreach (var item in ServiceController.GetServices())
				{
					if (string.Equals(item.ServiceName, ServiceConstants.ServiceName, StringComparison.OrdinalIgnoreCase))
					{
						svc = item;
						break;
					}
				}
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
			return svc;
		}

		/// <summary>
		/// Absence and a failed lookup both report false.
		/// </summary>
		private bool IsSvcInstalled ()
		{
			var installed = false;
			try
			{
				if (GetService() != null)
					installed = true;
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}

			return installed;
		}

		protected override void OnLoad (EventArgs e)
		{
			Icon = Resources.AppIcon();
			// Applied on load rather than in the constructor so PremiumUser can be set after
			// construction and before the form is shown.
			gbPremium.Enabled = premiumUser;
			base.OnLoad(e);
		}

		private void AutoStart_CheckedChanged (object sender, EventArgs e)
		{
			if (isBusy) return;
			try
			{
				SetAutoStart(cbAppAutoStart.Checked);
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// Setting isBusy here also makes the other isBusy-checking handlers skip their writes
		/// until the install or uninstall call returns.
		/// </summary>
		private void EnableService_CheckedChanged (object sender, EventArgs e)
		{
			if (isBusy) return;
			isBusy = true;
			try
			{
				// Disabled while the install or uninstall runs so repeated clicks cannot queue
				// more; DoEvents repaints the disabled state before the blocking call.
				cbEnableService.Enabled = false; //Can take a while, don't want to spam the uninstall/install.
				Application.DoEvents();
				SetServiceEnabled(cbEnableService.Checked);
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
			finally
			{
				cbEnableService.Enabled = true;
				isBusy = false;
			}
		}

		private void UseAlternativeIpDetect_CheckedChanged (object sender, EventArgs e)
		{
			if (isBusy) return;
			try
			{
				RegistrySettings.SetUseAlternativeRemoteIPDetect(cbUseAlternativeIpDetect.Checked);
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// Uses the same index-to-minutes table that PopulateData applies in reverse.
		/// </summary>
		private void RefreshTime_SelectedIndexChanged (object sender, EventArgs e)
		{
			if (isBusy) return;
			try
			{
				int interval;
				switch (cbRefreshTime.SelectedIndex)
				{
					// An out-of-range index falls back to 5 minutes.
					default: interval = 5; break;
					case 0: interval = 5; break;
					case 1: interval = 10; break;
					case 2: interval = 30; break;
					case 3: interval = 60; break;
				}

				RegistrySettings.SetRemoteInterval(interval);
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// The "Windows default" entry is a plain string, so the as-cast leaves selectedItem null
		/// for it.
		/// </summary>
		private void NetworkAdapter_SelectedIndexChanged (object sender, EventArgs e)
		{
			if (isBusy) return;
			var id = string.Empty;
			try
			{
				var selectedItem = cbNetworkAdapter.SelectedItem as ComboboxItemContainer;
				if (selectedItem != null)
				{
					var ni = selectedItem.Tag as NetworkInterface;
					id = ni.Id;
				}
				// Choosing "Windows default" has no container item, so the id stays empty and both
				// targets are cleared.
				ClientInfo.PreferredAdapterId = id;
				RegistrySettings.SetAdapter(id);
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// Switching the option raises this event on both radio buttons; only the one that became
		/// checked writes, so the flag is stored once.
		/// </summary>
		private void RbDetectLocally_CheckedChanged (object sender, EventArgs e)
		{
			try
			{
				// These handlers do not check isBusy; the Visible test stops writes while the form
				// is still loading.
				if (Visible && rbDetectLocally.Checked)
				{
					RegistrySettings.SetDetectIpRemotely(false);
				}
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		private void RbDetectRemotely_CheckedChanged (object sender, EventArgs e)
		{
			try
			{
				if (Visible && rbDetectRemotely.Checked)
				{
					RegistrySettings.SetDetectIpRemotely(true);
				}
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// Both logging handlers go through UpdateLogging, so the stored level always reflects the
		/// checkbox and the list together.
		/// </summary>
		private void EnableLogging_CheckedChanged (object sender, EventArgs e)
		{
			if (isBusy) return;
			UpdateLogging();
		}

		private void LogLevel_SelectedIndexChanged (object sender, EventArgs e)
		{
			if (isBusy) return;
			UpdateLogging();
		}

		/// <summary>
		/// The same integer is stored in the registry and cast to LogLevel for the running Logger,
		/// so both get the same number. Example: box checked and "Verbose (debug)" selected gives
		/// index 2, level 3.
		/// </summary>
		private void UpdateLogging()
		{
			try
			{
				int level = 0;
				if (cbEnableLogging.Checked)
				{
					switch (cbLogLevel.SelectedIndex)
					{
						// Index 0, 1, 2 become levels 1, 2, 3; with no selection the level falls
						// back to 2, and an unchecked box always stores 0.
						default: level = 2; break;
						case 0: level = 1; break;
						case 1: level = 2; break;
						case 2: level = 3; break;
					}
				}
				RegistrySettings.SetLoggingLevel(level);
				Logger.SetLevel((LogLevel)level);
				// The level list can be changed only while logging is on; unchecking keeps its
				// selection for the next time logging is enabled.
				cbLogLevel.Enabled = cbEnableLogging.Checked;
			}
			catch (Exception exc)
			{
				Logger.LogException(exc);
			}
		}

		/// <summary>
		/// Disposing components also releases the designer-created controls it tracks before base
		/// cleanup runs.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the layout and attaches the change handlers, so they are already wired when the
		/// constructor calls PopulateData. rbDetectRemotely is checked before its handler is
		/// attached, which gives the group a default without raising the event; PopulateData then
		/// overrides it from the stored setting.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cbEnableService = new System.Windows.Forms.CheckBox();
			this.cbAppAutoStart = new System.Windows.Forms.CheckBox();
			this.cbUseAlternativeIpDetect = new System.Windows.Forms.CheckBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.rbDetectRemotely = new System.Windows.Forms.RadioButton();
			this.rbDetectLocally = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.cbNetworkAdapter = new System.Windows.Forms.ComboBox();
			this.gbPremium = new System.Windows.Forms.GroupBox();
			this.label1 = new System.Windows.Forms.Label();
			this.cbRefreshTime = new System.Windows.Forms.ComboBox();
			this.gbLogging = new System.Windows.Forms.GroupBox();
			this.cbEnableLogging = new System.Windows.Forms.CheckBox();
			this.cbLogLevel = new System.Windows.Forms.ComboBox();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.gbPremium.SuspendLayout();
			this.gbLogging.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.cbEnableService);
			this.groupBox1.Controls.Add(this.cbAppAutoStart);
			this.groupBox1.Location = new System.Drawing.Point(12, 12);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(412, 80);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Startup";
			// 
			// cbEnableService
			// 
			this.cbEnableService.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cbEnableService.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.cbEnableService.Location = new System.Drawing.Point(17, 42);
			this.cbEnableService.Name = "cbEnableService";
			this.cbEnableService.Size = new System.Drawing.Size(384, 32);
			this.cbEnableService.TabIndex = 1;
			this.cbEnableService.Text = "Enable a system service, which will be run when windows starts. This option will " +
    "require administrator rights.";
			this.cbEnableService.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.cbEnableService.UseVisualStyleBackColor = true;
			this.cbEnableService.CheckedChanged += new System.EventHandler(this.EnableService_CheckedChanged);
			// 
			// cbAppAutoStart
			// 
			this.cbAppAutoStart.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cbAppAutoStart.AutoSize = true;
			this.cbAppAutoStart.Location = new System.Drawing.Point(17, 19);
			this.cbAppAutoStart.Name = "cbAppAutoStart";
			this.cbAppAutoStart.Size = new System.Drawing.Size(304, 17);
			this.cbAppAutoStart.TabIndex = 0;
			this.cbAppAutoStart.Text = "Start this application automatically when this user logs on.";
			this.cbAppAutoStart.UseVisualStyleBackColor = true;
			this.cbAppAutoStart.CheckedChanged += new System.EventHandler(this.AutoStart_CheckedChanged);
			// 
			// cbUseAlternativeIpDetect
			// 
			this.cbUseAlternativeIpDetect.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cbUseAlternativeIpDetect.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.cbUseAlternativeIpDetect.Location = new System.Drawing.Point(25, 43);
			this.cbUseAlternativeIpDetect.Name = "cbUseAlternativeIpDetect";
			this.cbUseAlternativeIpDetect.Size = new System.Drawing.Size(332, 49);
			this.cbUseAlternativeIpDetect.TabIndex = 4;
			this.cbUseAlternativeIpDetect.Text = "Use alternative IP detection method. Select this if your IP was not detected prop" +
    "erly.";
			this.cbUseAlternativeIpDetect.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.cbUseAlternativeIpDetect.UseVisualStyleBackColor = true;
			this.cbUseAlternativeIpDetect.CheckedChanged += new System.EventHandler(this.UseAlternativeIpDetect_CheckedChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox2.Controls.Add(this.groupBox3);
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Controls.Add(this.cbNetworkAdapter);
			this.groupBox2.Location = new System.Drawing.Point(12, 98);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(412, 208);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Network options";
			// 
			// groupBox3
			// 
			this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox3.Controls.Add(this.cbUseAlternativeIpDetect);
			this.groupBox3.Controls.Add(this.rbDetectLocally);
			this.groupBox3.Controls.Add(this.rbDetectRemotely);
			this.groupBox3.Location = new System.Drawing.Point(14, 77);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(384, 125);
			this.groupBox3.TabIndex = 7;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "IP Detection Method";
			// 
			// rbDetectRemotely
			// 
			this.rbDetectRemotely.AutoSize = true;
			this.rbDetectRemotely.Checked = true;
			this.rbDetectRemotely.Location = new System.Drawing.Point(6, 20);
			this.rbDetectRemotely.Name = "rbDetectRemotely";
			this.rbDetectRemotely.Size = new System.Drawing.Size(200, 17);
			this.rbDetectRemotely.TabIndex = 3;
			this.rbDetectRemotely.TabStop = true;
			this.rbDetectRemotely.Text = "Detect my IP using remote methods.";
			this.rbDetectRemotely.UseVisualStyleBackColor = true;
			this.rbDetectRemotely.CheckedChanged += new System.EventHandler(this.RbDetectRemotely_CheckedChanged);
			// 
			// rbDetectLocally
			// 
			this.rbDetectLocally.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.rbDetectLocally.AutoSize = true;
			this.rbDetectLocally.Location = new System.Drawing.Point(6, 102);
			this.rbDetectLocally.Name = "rbDetectLocally";
			this.rbDetectLocally.Size = new System.Drawing.Size(216, 17);
			this.rbDetectLocally.TabIndex = 5;
			this.rbDetectLocally.Text = "Use the IP of my local network adapter.";
			this.rbDetectLocally.UseVisualStyleBackColor = true;
			this.rbDetectLocally.CheckedChanged += new System.EventHandler(this.RbDetectLocally_CheckedChanged);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(11, 23);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(89, 13);
			this.label2.TabIndex = 4;
			this.label2.Text = "Network Adapter";
			// 
			// cbNetworkAdapter
			// 
			this.cbNetworkAdapter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.cbNetworkAdapter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbNetworkAdapter.FormattingEnabled = true;
			this.cbNetworkAdapter.Location = new System.Drawing.Point(14, 47);
			this.cbNetworkAdapter.Name = "cbNetworkAdapter";
			this.cbNetworkAdapter.Size = new System.Drawing.Size(384, 21);
			this.cbNetworkAdapter.TabIndex = 2;
			this.cbNetworkAdapter.SelectedIndexChanged += new System.EventHandler(this.NetworkAdapter_SelectedIndexChanged);
			// 
			// gbPremium
			// 
			this.gbPremium.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.gbPremium.Controls.Add(this.label1);
			this.gbPremium.Controls.Add(this.cbRefreshTime);
			this.gbPremium.Location = new System.Drawing.Point(12, 312);
			this.gbPremium.Name = "gbPremium";
			this.gbPremium.Size = new System.Drawing.Size(412, 51);
			this.gbPremium.TabIndex = 2;
			this.gbPremium.TabStop = false;
			this.gbPremium.Text = "Enhanced features";
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(131, 23);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(270, 13);
			this.label1.TabIndex = 1;
			this.label1.Text = "Select the interval to check for an updated IP address.";
			// 
			// cbRefreshTime
			// 
			this.cbRefreshTime.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbRefreshTime.FormattingEnabled = true;
			this.cbRefreshTime.Location = new System.Drawing.Point(17, 20);
			this.cbRefreshTime.Name = "cbRefreshTime";
			this.cbRefreshTime.Size = new System.Drawing.Size(108, 21);
			this.cbRefreshTime.TabIndex = 6;
			this.cbRefreshTime.SelectedIndexChanged += new System.EventHandler(this.RefreshTime_SelectedIndexChanged);
			// 
			// gbLogging
			// 
			this.gbLogging.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.gbLogging.Controls.Add(this.cbEnableLogging);
			this.gbLogging.Controls.Add(this.cbLogLevel);
			this.gbLogging.Location = new System.Drawing.Point(12, 369);
			this.gbLogging.Name = "gbLogging";
			this.gbLogging.Size = new System.Drawing.Size(412, 56);
			this.gbLogging.TabIndex = 3;
			this.gbLogging.TabStop = false;
			this.gbLogging.Text = "Troubleshooting";
			// 
			// cbEnableLogging
			// 
			this.cbEnableLogging.AutoSize = true;
			this.cbEnableLogging.Location = new System.Drawing.Point(17, 24);
			this.cbEnableLogging.Name = "cbEnableLogging";
			this.cbEnableLogging.Size = new System.Drawing.Size(190, 17);
			this.cbEnableLogging.TabIndex = 0;
			this.cbEnableLogging.Text = "Enable logging for troubleshooting";
			this.cbEnableLogging.UseVisualStyleBackColor = true;
			this.cbEnableLogging.CheckedChanged += new System.EventHandler(this.EnableLogging_CheckedChanged);
			// 
			// cbLogLevel
			// 
			this.cbLogLevel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbLogLevel.FormattingEnabled = true;
			this.cbLogLevel.Location = new System.Drawing.Point(268, 22);
			this.cbLogLevel.Name = "cbLogLevel";
			this.cbLogLevel.Size = new System.Drawing.Size(130, 21);
			this.cbLogLevel.TabIndex = 1;
			this.cbLogLevel.SelectedIndexChanged += new System.EventHandler(this.LogLevel_SelectedIndexChanged);
			// 
			// PreferencesForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(430, 437);
			this.Controls.Add(this.gbLogging);
			this.Controls.Add(this.gbPremium);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PreferencesForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Preferences";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.groupBox2.ResumeLayout(false);
			this.groupBox2.PerformLayout();
			this.groupBox3.ResumeLayout(false);
			this.groupBox3.PerformLayout();
			this.gbPremium.ResumeLayout(false);
			this.gbPremium.PerformLayout();
			this.gbLogging.ResumeLayout(false);
			this.gbLogging.PerformLayout();
			this.ResumeLayout(false);

		}
	}
}
