/*
 * Runs the main window and tray icon of a client that keeps selected hosts updated with this
 * machine's IP address. The constructor builds a client object from registry settings. OnLoad
 * registers it, through a login dialog if needed, starts a status timer and requests settings.
 * Each tick calls RefreshStatus, which redraws the status rows and calls UpdateIP when the
 * countdown reaches zero. UpdateIP fetches settings first if none have loaded, then starts an
 * asynchronous update whose callback, RefreshNowCallback, reports results and fetches notices once
 * a day has passed. Worker-thread callbacks re-enter through Invoke before touching controls, and
 * closing hides the window unless _shutdown is set.
 */
using App;
using DUC40.Forms;
using DUC40.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using ducapi;
using ducapi.Update;
using ClientSupport;

namespace DUC40
{
    /// <summary>
    /// Almost every handler wraps its body in try/catch and only logs. A failure in one step leaves
    /// the window running with whatever state was reached, rather than closing it.
    /// </summary>
    public class DUC40Form : Form
    {
        #region variables
        private IContainer components;
        private NotifyIcon notifyIcon1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem showToolStripMenuItem;
        private ToolStripMenuItem copyIPAdressToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem exitToolStripMenuItem;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripStatusLabel tslStatus;
        private ToolStripMenuItem preferencesToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem hideToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem exitToolStripMenuItem1;
        private ToolStripMenuItem editToolStripMenuItem;
        private ToolStripMenuItem copyIPAddressToolStripMenuItem;
        private ToolStripMenuItem copyClientIDToolStripMenuItem;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem logsToolStripMenuItem;
        private ToolStripMenuItem graphicalClientLogToolStripMenuItem;
        private ToolStripMenuItem backgroundServiceLogToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator5;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private Panel pnLogo;
        private GroupBox gbStatus;
        private VisualStateControl visualStateControl3;
        private VisualStateControl visualStateControl2;
        private VisualStateControl visualStateControl1;
        private Label lbRefreshStatus;
        private Label lbHostsStatus;
        private Label lbEditStatus;
        private Button btEdit;
        private Button btSelectHosts;
        private Button btRefreshNow;
        private PictureBox _pbRefreshStatus;
        private PictureBox _pbHostStatus;
        private PictureBox _pbEditStatus;
        private ToolTip toolTip1;
        private System.Windows.Forms.Timer tmrStatus;
        /// <summary>
        /// Latch for the install notice in MaybeOfferUpdateCheck. No code in this class clears it.
        /// </summary>
        private bool _announcedDuc;
        /// <summary>
        /// Starts null, so the first non-empty available version that differs from the installed
        /// one is announced. After that, only a different available version raises a new notice.
        /// </summary>
        private string _suggestedClientVersion;
        private ToolStripMenuItem flushLocalDNSToolStripMenuItem;
        private ToolStripMenuItem addRemoveHostsToolStripMenuItem;
        private ToolStripMenuItem _checkforUpdatesToolStripMenuItem;
        private ToolStripSplitButton tsbNotices;
        /// <summary>
        /// Read by OnClosing. While false, a close request is turned into a hide to the tray. It is
        /// set only by ShutdownApplication.
        /// </summary>
        private bool _shutdown;
        /// <summary>
        /// Created in OnLoad with a global name and closed in OnClosed.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// Backing field for StartHidden. OnLoad reads it to decide whether to hide the window
        /// after it first appears.
        /// </summary>
        private bool _startHidden;
        /// <summary>
        /// Set on the first OnLoad call, so the startup sequence cannot run a second time.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// True from the moment UpdateIP starts a request until RefreshNowCallback receives its
        /// results.
        /// </summary>
        private bool _updateIP;
        /// <summary>
        /// The single source of registration, hosts, IP address, notices and alerts for the UI. Its
        /// two events are subscribed in OnLoad and unsubscribed in Dispose.
        /// </summary>
        private DucClientInfo _client;
        /// <summary>
        /// Set by HandleUpdateFailure. It is cleared only in _client_OnClientRegistered after a
        /// successful registration. While set, RefreshStatus shows the check as disabled and never
        /// starts one.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// False until the first successful settings refresh. While it is false, UpdateIP fetches
        /// settings instead of updating. No code in this class sets it back to false.
        /// </summary>
        private bool _webui;
        #endregion

        #region properties
        public bool StartHidden
        {
            get { return _startHidden; }
            // Meant to be set before the form is shown. Setting it back to false only records the
            // value and does not restore the taskbar button or window state.
            set
            {
                // Only a change to true acts. It hides the taskbar button and minimises the window
                // before the form is shown.
                if (_startHidden != value)
                {
                    _startHidden = value;
                    if (value)
                    {
                        this.ShowInTaskbar = false;
                        this.WindowState = FormWindowState.Minimized;
                    }
                }
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Designer components are disposed only when disposing is true. The client event handlers
        /// are removed on both paths, so a client that outlives the form holds no delegates
        /// pointing at it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Unsubscribes from the client so its events no longer reach a disposed form.
            if (_client != null)
            {
                _client.OnClientRegistered -= _client_OnClientRegistered;
                _client.OnIPAddressUpdated -= _client_OnIPAddressUpdated;
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Creates every control and wires its handlers. Layout is suspended while properties are
        /// set and resumed once at the end. The tray icon, context menu, tooltip and status timer
        /// are created with the components container, so Dispose releases them together. The three
        /// help PictureBoxes are hidden by the constructor, and the timer is started only in OnLoad
        /// and after a re-registration. The tooltip is owner-drawn, which is why toolTip1_Draw and
        /// toolTip1_Popup must render and size its markup themselves.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DUC40Form));
            notifyIcon1 = new NotifyIcon(components);
            contextMenuStrip1 = new ContextMenuStrip(components);
            showToolStripMenuItem = new ToolStripMenuItem();
            copyIPAdressToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            exitToolStripMenuItem = new ToolStripMenuItem();
            menuStrip1 = new MenuStrip();
            fileToolStripMenuItem = new ToolStripMenuItem();
            preferencesToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            hideToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            exitToolStripMenuItem1 = new ToolStripMenuItem();
            editToolStripMenuItem = new ToolStripMenuItem();
            copyIPAddressToolStripMenuItem = new ToolStripMenuItem();
            copyClientIDToolStripMenuItem = new ToolStripMenuItem();
            toolsToolStripMenuItem = new ToolStripMenuItem();
            flushLocalDNSToolStripMenuItem = new ToolStripMenuItem();
            addRemoveHostsToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator4 = new ToolStripSeparator();
            logsToolStripMenuItem = new ToolStripMenuItem();
            graphicalClientLogToolStripMenuItem = new ToolStripMenuItem();
            backgroundServiceLogToolStripMenuItem = new ToolStripMenuItem();
            helpToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator5 = new ToolStripSeparator();
            _checkforUpdatesToolStripMenuItem = new ToolStripMenuItem();
            statusStrip1 = new StatusStrip();
            tslStatus = new ToolStripStatusLabel();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            tsbNotices = new ToolStripSplitButton();
            gbStatus = new GroupBox();
            lbRefreshStatus = new Label();
            lbHostsStatus = new Label();
            lbEditStatus = new Label();
            btEdit = new Button();
            btSelectHosts = new Button();
            btRefreshNow = new Button();
            visualStateControl3 = new VisualStateControl();
            visualStateControl2 = new VisualStateControl();
            visualStateControl1 = new VisualStateControl();
            _pbRefreshStatus = new PictureBox();
            _pbHostStatus = new PictureBox();
            _pbEditStatus = new PictureBox();
            pnLogo = new Panel();
            toolTip1 = new ToolTip(components);
            tmrStatus = new System.Windows.Forms.Timer(components);
            contextMenuStrip1.SuspendLayout();
            menuStrip1.SuspendLayout();
            statusStrip1.SuspendLayout();
            gbStatus.SuspendLayout();
            ((ISupportInitialize)_pbRefreshStatus).BeginInit();
            ((ISupportInitialize)_pbHostStatus).BeginInit();
            ((ISupportInitialize)_pbEditStatus).BeginInit();
            SuspendLayout();
            // 
            // notifyIcon1
            // 
            notifyIcon1.ContextMenuStrip = contextMenuStrip1;
            notifyIcon1.Visible = true;
            notifyIcon1.DoubleClick += notifyIcon1_DoubleClick;
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] { showToolStripMenuItem, copyIPAdressToolStripMenuItem, toolStripSeparator1, exitToolStripMenuItem });
            contextMenuStrip1.Name = "cmsNotify";
            contextMenuStrip1.Size = new Size(161, 76);
            // 
            // showToolStripMenuItem
            // 
            showToolStripMenuItem.Name = "showToolStripMenuItem";
            showToolStripMenuItem.Size = new Size(160, 22);
            showToolStripMenuItem.Text = "Show";
            showToolStripMenuItem.Click += showToolStripMenuItem_Click;
            // 
            // copyIPAdressToolStripMenuItem
            // 
            copyIPAdressToolStripMenuItem.Name = "copyIPAdressToolStripMenuItem";
            copyIPAdressToolStripMenuItem.Size = new Size(160, 22);
            copyIPAdressToolStripMenuItem.Text = "Copy IP Address";
            copyIPAdressToolStripMenuItem.Click += copyIPAdressToolStripMenuItem_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(157, 6);
            // 
            // exitToolStripMenuItem
            // 
            exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            exitToolStripMenuItem.Size = new Size(160, 22);
            exitToolStripMenuItem.Text = "Exit";
            exitToolStripMenuItem.Click += exitToolStripMenuItem_Click;
            // 
            // menuStrip1
            // 
            menuStrip1.Items.AddRange(new ToolStripItem[] { fileToolStripMenuItem, editToolStripMenuItem, toolsToolStripMenuItem, helpToolStripMenuItem });
            menuStrip1.Location = new Point(0, 0);
            menuStrip1.Name = "menuStrip1";
            menuStrip1.Size = new Size(457, 24);
            menuStrip1.TabIndex = 1;
            menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { preferencesToolStripMenuItem, toolStripSeparator2, hideToolStripMenuItem, toolStripSeparator3, exitToolStripMenuItem1 });
            fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            fileToolStripMenuItem.Size = new Size(37, 20);
            fileToolStripMenuItem.Text = "&File";
            // 
            // preferencesToolStripMenuItem
            // 
            preferencesToolStripMenuItem.Name = "preferencesToolStripMenuItem";
            preferencesToolStripMenuItem.Size = new Size(135, 22);
            preferencesToolStripMenuItem.Text = "Preferences";
            preferencesToolStripMenuItem.Click += preferencesToolStripMenuItem_Click;
            // 
            // toolStripSeparator2
            // 
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(132, 6);
            // 
            // hideToolStripMenuItem
            // 
            hideToolStripMenuItem.Name = "hideToolStripMenuItem";
            hideToolStripMenuItem.Size = new Size(135, 22);
            hideToolStripMenuItem.Text = "Hide";
            hideToolStripMenuItem.Click += hideToolStripMenuItem_Click;
            // 
            // toolStripSeparator3
            // 
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(132, 6);
            // 
            // exitToolStripMenuItem1
            // 
            exitToolStripMenuItem1.Name = "exitToolStripMenuItem1";
            exitToolStripMenuItem1.Size = new Size(135, 22);
            exitToolStripMenuItem1.Text = "Exit";
            exitToolStripMenuItem1.Click += exitToolStripMenuItem1_Click;
            // 
            // editToolStripMenuItem
            // 
            editToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { copyIPAddressToolStripMenuItem, copyClientIDToolStripMenuItem });
            editToolStripMenuItem.Name = "editToolStripMenuItem";
            editToolStripMenuItem.Size = new Size(39, 20);
            editToolStripMenuItem.Text = "&Edit";
            // 
            // copyIPAddressToolStripMenuItem
            // 
            copyIPAddressToolStripMenuItem.Name = "copyIPAddressToolStripMenuItem";
            copyIPAddressToolStripMenuItem.Size = new Size(160, 22);
            copyIPAddressToolStripMenuItem.Text = "Copy IP Address";
            copyIPAddressToolStripMenuItem.Click += copyIPAddressToolStripMenuItem_Click;
            // 
            // copyClientIDToolStripMenuItem
            // 
            copyClientIDToolStripMenuItem.Name = "copyClientIDToolStripMenuItem";
            copyClientIDToolStripMenuItem.Size = new Size(160, 22);
            copyClientIDToolStripMenuItem.Text = "Copy Client ID";
            copyClientIDToolStripMenuItem.Click += copyClientIDToolStripMenuItem_Click;
            // 
            // toolsToolStripMenuItem
            // 
            toolsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { addRemoveHostsToolStripMenuItem, flushLocalDNSToolStripMenuItem, toolStripSeparator4, logsToolStripMenuItem });
            toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            toolsToolStripMenuItem.Size = new Size(48, 20);
            toolsToolStripMenuItem.Text = "&Tools";
            // 
            // flushLocalDNSToolStripMenuItem
            // 
            flushLocalDNSToolStripMenuItem.Name = "flushLocalDNSToolStripMenuItem";
            flushLocalDNSToolStripMenuItem.Size = new Size(159, 22);
            flushLocalDNSToolStripMenuItem.Text = "Flush Local DNS";
            flushLocalDNSToolStripMenuItem.Click += flushLocalDNSToolStripMenuItem_Click;
            // 
            // addRemoveHostsToolStripMenuItem
            // 
            addRemoveHostsToolStripMenuItem.Name = "addRemoveHostsToolStripMenuItem";
            addRemoveHostsToolStripMenuItem.Size = new Size(159, 22);
            addRemoveHostsToolStripMenuItem.Text = "Add/Remove Hosts";
            addRemoveHostsToolStripMenuItem.Click += modifyHosts;
            // 
            // toolStripSeparator4
            // 
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(156, 6);
            // 
            // logsToolStripMenuItem
            // 
            logsToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { graphicalClientLogToolStripMenuItem, backgroundServiceLogToolStripMenuItem });
            logsToolStripMenuItem.Name = "logsToolStripMenuItem";
            logsToolStripMenuItem.Size = new Size(159, 22);
            logsToolStripMenuItem.Text = "Logs";
            // 
            // graphicalClientLogToolStripMenuItem
            // 
            graphicalClientLogToolStripMenuItem.Name = "graphicalClientLogToolStripMenuItem";
            graphicalClientLogToolStripMenuItem.Size = new Size(201, 22);
            graphicalClientLogToolStripMenuItem.Text = "Graphical Client Log";
            graphicalClientLogToolStripMenuItem.Click += graphicalClientLogToolStripMenuItem_Click;
            // 
            // backgroundServiceLogToolStripMenuItem
            // 
            backgroundServiceLogToolStripMenuItem.Name = "backgroundServiceLogToolStripMenuItem";
            backgroundServiceLogToolStripMenuItem.Size = new Size(201, 22);
            backgroundServiceLogToolStripMenuItem.Text = "Background Service Log";
            backgroundServiceLogToolStripMenuItem.Click += backgroundServiceLogToolStripMenuItem_Click;
            // 
            // helpToolStripMenuItem
            // 
            helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { _checkforUpdatesToolStripMenuItem, toolStripSeparator5 });
            helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            helpToolStripMenuItem.Size = new Size(44, 20);
            helpToolStripMenuItem.Text = "&Help";
            // 
            // toolStripSeparator5
            // 
            toolStripSeparator5.Name = "toolStripSeparator5";
            toolStripSeparator5.Size = new Size(149, 6);
            // 
            // _checkforUpdatesToolStripMenuItem
            // 
            _checkforUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
            _checkforUpdatesToolStripMenuItem.Size = new Size(176, 22);
            _checkforUpdatesToolStripMenuItem.Text = "Check for Updates";
            _checkforUpdatesToolStripMenuItem.Click += _checkforUpdatesToolStripMenuItem_Click;
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { tslStatus, toolStripStatusLabel1, tsbNotices });
            statusStrip1.Location = new Point(0, 180);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(457, 22);
            statusStrip1.SizingGrip = false;
            statusStrip1.TabIndex = 2;
            statusStrip1.Text = "statusStrip1";
            // 
            // tslStatus
            // 
            tslStatus.BackColor = SystemColors.Control;
            tslStatus.Name = "tslStatus";
            tslStatus.Size = new Size(0, 17);
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.BackColor = SystemColors.Control;
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new Size(370, 17);
            toolStripStatusLabel1.Spring = true;
            // 
            // tsbNotices
            // 
            tsbNotices.Alignment = ToolStripItemAlignment.Right;
            tsbNotices.DisplayStyle = ToolStripItemDisplayStyle.Text;
            tsbNotices.Enabled = false;
            tsbNotices.Image = (Image)resources.GetObject("tsbNotices.Image");
            tsbNotices.ImageTransparentColor = Color.Magenta;
            tsbNotices.Name = "tsbNotices";
            tsbNotices.Size = new Size(72, 20);
            tsbNotices.Text = "0 Notices";
            // 
            // gbStatus
            // 
            gbStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            gbStatus.Controls.Add(lbRefreshStatus);
            gbStatus.Controls.Add(lbHostsStatus);
            gbStatus.Controls.Add(lbEditStatus);
            gbStatus.Controls.Add(btEdit);
            gbStatus.Controls.Add(btSelectHosts);
            gbStatus.Controls.Add(btRefreshNow);
            gbStatus.Controls.Add(visualStateControl3);
            gbStatus.Controls.Add(visualStateControl2);
            gbStatus.Controls.Add(visualStateControl1);
            gbStatus.Controls.Add(_pbRefreshStatus);
            gbStatus.Controls.Add(_pbHostStatus);
            gbStatus.Controls.Add(_pbEditStatus);
            gbStatus.Location = new Point(127, 27);
            gbStatus.Name = "gbStatus";
            gbStatus.Size = new Size(327, 145);
            gbStatus.TabIndex = 4;
            gbStatus.TabStop = false;
            gbStatus.Text = "Status";
            // 
            // lbRefreshStatus
            // 
            lbRefreshStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbRefreshStatus.Location = new Point(36, 101);
            lbRefreshStatus.Name = "lbRefreshStatus";
            lbRefreshStatus.Size = new Size(180, 40);
            lbRefreshStatus.TabIndex = 9;
            lbRefreshStatus.Text = "label1";
            lbRefreshStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lbHostsStatus
            // 
            lbHostsStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbHostsStatus.Location = new Point(36, 58);
            lbHostsStatus.Name = "lbHostsStatus";
            lbHostsStatus.Size = new Size(180, 40);
            lbHostsStatus.TabIndex = 8;
            lbHostsStatus.Text = "label1";
            lbHostsStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lbEditStatus
            // 
            lbEditStatus.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lbEditStatus.AutoEllipsis = true;
            lbEditStatus.Location = new Point(36, 17);
            lbEditStatus.Name = "lbEditStatus";
            lbEditStatus.Size = new Size(180, 40);
            lbEditStatus.TabIndex = 7;
            lbEditStatus.Text = "label1";
            lbEditStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btEdit
            // 
            btEdit.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btEdit.Location = new Point(243, 24);
            btEdit.Margin = new Padding(1, 3, 3, 3);
            btEdit.Name = "btEdit";
            btEdit.Size = new Size(78, 23);
            btEdit.TabIndex = 0;
            btEdit.Text = "Edit";
            btEdit.UseVisualStyleBackColor = true;
            btEdit.Click += new EventHandler(btEdit_Click);
            // 
            // btSelectHosts
            // 
            btSelectHosts.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btSelectHosts.Location = new Point(243, 66);
            btSelectHosts.Margin = new Padding(1, 3, 3, 3);
            btSelectHosts.Name = "btSelectHosts";
            btSelectHosts.Size = new Size(78, 23);
            btSelectHosts.TabIndex = 1;
            btSelectHosts.Text = "Edit Hosts";
            btSelectHosts.UseVisualStyleBackColor = true;
            btSelectHosts.Click += new EventHandler(btSelectHosts_Click);
            // 
            // btRefreshNow
            // 
            btRefreshNow.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btRefreshNow.Location = new Point(243, 107);
            btRefreshNow.Margin = new Padding(1, 3, 3, 3);
            btRefreshNow.Name = "btRefreshNow";
            btRefreshNow.Size = new Size(78, 23);
            btRefreshNow.TabIndex = 2;
            btRefreshNow.Text = "Refresh Now";
            btRefreshNow.UseVisualStyleBackColor = true;
            btRefreshNow.Click += new EventHandler(btRefreshNow_Click);
            // 
            // visualStateControl3
            // 
            visualStateControl3.BackColor = Color.White;
            visualStateControl3.BackgroundImage = (Image)resources.GetObject("visualStateControl3.BackgroundImage");
            visualStateControl3.BackgroundImageLayout = ImageLayout.None;
            visualStateControl3.Location = new Point(6, 107);
            visualStateControl3.Name = "visualStateControl3";
            visualStateControl3.Size = new Size(30, 30);
            visualStateControl3.State = VisualStateEnum.Error;
            visualStateControl3.TabIndex = 2;
            visualStateControl3.TabStop = false;
            visualStateControl3.Text = "visualStateControl3";
            // 
            // visualStateControl2
            // 
            visualStateControl2.BackColor = Color.White;
            visualStateControl2.BackgroundImage = (Image)resources.GetObject("visualStateControl2.BackgroundImage");
            visualStateControl2.BackgroundImageLayout = ImageLayout.None;
            visualStateControl2.Location = new Point(6, 65);
            visualStateControl2.Name = "visualStateControl2";
            visualStateControl2.Size = new Size(30, 30);
            visualStateControl2.State = VisualStateEnum.Error;
            visualStateControl2.TabIndex = 1;
            visualStateControl2.TabStop = false;
            visualStateControl2.Text = "visualStateControl2";
            // 
            // visualStateControl1
            // 
            visualStateControl1.BackColor = Color.White;
            visualStateControl1.BackgroundImage = (Image)resources.GetObject("visualStateControl1.BackgroundImage");
            visualStateControl1.BackgroundImageLayout = ImageLayout.None;
            visualStateControl1.Location = new Point(6, 24);
            visualStateControl1.Name = "visualStateControl1";
            visualStateControl1.Size = new Size(30, 30);
            visualStateControl1.State = VisualStateEnum.Error;
            visualStateControl1.TabIndex = 0;
            visualStateControl1.TabStop = false;
            visualStateControl1.Text = "visualStateControl1";
            // 
            // _pbRefreshStatus
            // 
            _pbRefreshStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _pbRefreshStatus.BackgroundImage = Resources.QuestionMarkImage();
            _pbRefreshStatus.BackgroundImageLayout = ImageLayout.Center;
            _pbRefreshStatus.Location = new Point(222, 108);
            _pbRefreshStatus.Margin = new Padding(0);
            _pbRefreshStatus.Name = "_pbRefreshStatus";
            _pbRefreshStatus.Size = new Size(22, 23);
            _pbRefreshStatus.TabIndex = 12;
            _pbRefreshStatus.TabStop = false;
            _pbRefreshStatus.MouseLeave += new EventHandler(_pbRefreshStatus_MouseLeave);
            _pbRefreshStatus.MouseHover += new EventHandler(_pbRefreshStatus_MouseHover);
            // 
            // _pbHostStatus
            // 
            _pbHostStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _pbHostStatus.BackgroundImage = Resources.QuestionMarkImage();
            _pbHostStatus.BackgroundImageLayout = ImageLayout.Center;
            _pbHostStatus.Location = new Point(222, 66);
            _pbHostStatus.Margin = new Padding(0);
            _pbHostStatus.Name = "_pbHostStatus";
            _pbHostStatus.Size = new Size(22, 23);
            _pbHostStatus.TabIndex = 11;
            _pbHostStatus.TabStop = false;
            _pbHostStatus.MouseLeave += new EventHandler(_pbHostStatus_MouseLeave);
            _pbHostStatus.MouseHover += new EventHandler(_pbHostStatus_MouseHover);
            // 
            // _pbEditStatus
            // 
            _pbEditStatus.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _pbEditStatus.BackgroundImage = Resources.QuestionMarkImage();
            _pbEditStatus.BackgroundImageLayout = ImageLayout.Center;
            _pbEditStatus.Location = new Point(222, 24);
            _pbEditStatus.Margin = new Padding(0);
            _pbEditStatus.Name = "_pbEditStatus";
            _pbEditStatus.Size = new Size(22, 23);
            _pbEditStatus.TabIndex = 10;
            _pbEditStatus.TabStop = false;
            _pbEditStatus.MouseLeave += new EventHandler(_pbEditStatus_MouseLeave);
            _pbEditStatus.MouseHover += new EventHandler(_pbEditStatus_MouseHover);
            // 
            // pnLogo
            // 
            pnLogo.BackgroundImage = Resources.LoginLogoImage();
            pnLogo.BackgroundImageLayout = ImageLayout.None;
            pnLogo.Cursor = Cursors.Hand;
            pnLogo.Location = new Point(0, 41);
            pnLogo.Name = "pnLogo";
            pnLogo.Size = new Size(121, 122);
            pnLogo.TabIndex = 3;
            pnLogo.MouseClick += new MouseEventHandler(pnLogo_MouseClick);
            // 
            // toolTip1
            // 
            toolTip1.AutomaticDelay = 100;
            toolTip1.AutoPopDelay = 15000;
            toolTip1.BackColor = Color.White;
            toolTip1.InitialDelay = 50;
            toolTip1.OwnerDraw = true;
            toolTip1.ReshowDelay = 20;
            toolTip1.Draw += new DrawToolTipEventHandler(toolTip1_Draw);
            toolTip1.Popup += toolTip1_Popup;
            // 
            // tmrStatus
            // 
            tmrStatus.Interval = 1000;
            tmrStatus.Tick += tmrStatus_Tick;
            // 
            // DUC40Form
            // 
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoSize = true;
            BackColor = Color.White;
            ClientSize = new Size(457, 202);
            Controls.Add(gbStatus);
            Controls.Add(pnLogo);
            Controls.Add(statusStrip1);
            Controls.Add(menuStrip1);
            Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.Fixed3D;
            MainMenuStrip = menuStrip1;
            MaximizeBox = false;
            Name = "DUC40Form";
            Text = "DNSto.me DUC";
            contextMenuStrip1.ResumeLayout(false);
            menuStrip1.ResumeLayout(false);
            menuStrip1.PerformLayout();
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            gbStatus.ResumeLayout(false);
            ((ISupportInitialize)_pbRefreshStatus).EndInit();
            ((ISupportInitialize)_pbHostStatus).EndInit();
            ((ISupportInitialize)_pbEditStatus).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Compared against DateTime.UtcNow, so unlike the other DateTime fields here it must stay
        /// in UTC.
        /// </summary>
        private DateTime _nextUpdateStatusCheck = DateTime.MinValue;
        /// <summary>
        /// Local time of the last started or finished check. OnLoad, UpdateIP and
        /// RefreshNowCallback write it, and the countdown in RefreshStatus is measured from it.
        /// </summary>
        private DateTime _lastChecked = DateTime.MinValue;
        /// <summary>
        /// Local time of the last notice fetch. CheckVersion fetches again once this is a day or
        /// more in the past.
        /// </summary>
        private DateTime _lastNoticeCheck = DateTime.MinValue;
        /// <summary>
        /// Randomised deadline from ComputeNextUpdateTime. When a due check finds it already
        /// passed, a new one is chosen and HasUpdated is cleared.
        /// </summary>
        private DateTime _nextUpdate = DateTime.MinValue;
        /// <summary>
        /// True at startup and after each confirmed host selection. RefreshNowCallback clears it
        /// after handling one result set.
        /// </summary>
        private bool _firstrun = true;

        /// <summary>
        /// Builds the controls, loads catalog menu items and creates the client. Registration,
        /// event wiring and timers wait for OnLoad.
        /// </summary>
        public DUC40Form()
        {
            InitializeComponent();
            // Help icons start hidden.
            _pbEditStatus.Visible = false;
            _pbHostStatus.Visible = false;
            _pbRefreshStatus.Visible = false;
            try
            {
                this.Text = ServiceConstants.FullProductName;
                notifyIcon1.Icon = Resources.AppIcon();
                // Passing the form as sender (non-null) makes InitializeTools also start an
                // asynchronous menu refresh after filling the menus from what is currently loaded.
                InitializeTools(this, EventArgs.Empty);
                // Client construction is inside the try, so a settings failure is only logged.
                // _client can then stay null, and later handlers rely on their own try blocks.
                _client = new DucClientInfo(RegistrySettings.GetClientId(), RegistrySettings.GetClientKey(), ServiceConstants.FullProductName, "UI",
                    RegistrySettings.GetDetectIpRemotely(), RegistrySettings.GetUseAlternativeRemoteIPDetect());
                // The adapter preference is read again in OnLoad, so a value changed between
                // construction and load is still applied.
                _client.PreferredAdapterId = RegistrySettings.GetAdapter();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Merges catalog entries into the Tools and Help menus. Entries in any other category are
        /// skipped.
        /// </summary>
        private void InitializeTools(object sender, EventArgs e)
        {
            // The menu refresh callback can arrive on a worker thread, so the call is re-run on
            // the UI thread.
            if (this.InvokeRequired)
            {
                // Invoke blocks the calling thread until the UI thread has run the method, so the
                // menus are updated before the refresh callback returns.
                this.Invoke(new EventHandler(InitializeTools), new object[] { sender, e });
                return;
            }
            try
            {
                foreach (App.MenuItem action in MenuCatalog.GetItems)
                {
                    if (action.Category == MenuCatalog.ToolCategory)
                    {
                        ConfigureToolStripMenu(action, toolsToolStripMenuItem);
                    }
                    else if (action.Category == MenuCatalog.HelpCategory)
                    {
                        ConfigureToolStripMenu(action, helpToolStripMenuItem);
                    }
                }
                // A non-null sender requests a background menu refresh, and that refresh calls
                // back into this method on completion.
                if (sender != null)
                {
                    MenuCatalog.RefreshMenuAsync(new EventHandler(InitializeTools));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Finds or creates the menu item for one catalog entry, then copies the entry's title and
        /// the entry itself onto it. aBAction_Clicked later reads that Tag to open the entry's
        /// link.
        /// </summary>
        private void ConfigureToolStripMenu(App.MenuItem action, ToolStripMenuItem parent)
        {
            ToolStripMenuItem mi = null;
            try
            {
                // Existing items are matched by catalog Key. Re-running after a refresh updates
                // their text and tag instead of adding duplicates.
                foreach (ToolStripItem item in parent.DropDownItems)
                {
                    if (item is ToolStripMenuItem
                        && item.Tag is App.MenuItem
                        && (item.Tag as App.MenuItem).Key
                        == action.Key)
                    {
                        mi = item as ToolStripMenuItem;
                        break;
                    }
                }

                if (mi == null)
                {
                    mi = new ToolStripMenuItem(action.Title);
                    // The click handler is attached only when the item is created. Items found
                    // again on a refresh keep their single handler instead of gaining duplicates.
                    mi.Click +=
                        new EventHandler(aBAction_Clicked);
                    // Visible catalog items go to the top of the menu. Others are appended below
                    // the built-in entries.
                    if (action.IsVisible)
                    {
                        // Each visible entry is inserted at index 0, so visible entries appear
                        // above the built-in ones in reverse catalog order. For example, visible
                        // entries A then B end up as B, A, then the fixed items.
                        parent.DropDownItems.Insert(0, mi);
                    }
                    else
                    {
                        parent.DropDownItems.Add(mi);
                    }
                }

                // Tag and Text are reassigned for found items as well, so a refresh that changes
                // an entry's title or link takes effect on the existing menu item.
                mi.Tag = action;
                mi.Text = action.Title;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Shows the DUC window, restores it from the tray, and takes focus.
        /// </summary>
        public void ShowAndRemoveFromSystemTray()
        {
            try
            {
                // Visibility, taskbar button and window state are restored together, undoing each
                // step MinimizeToTray took.
                this.Visible = true;
                this.ShowInTaskbar = true;
                this.WindowState = FormWindowState.Normal;
                this.Activate();
                this.BringToFront();
                tmrStatus.Interval = 1000;
                // Redraws the status rows at once instead of waiting up to a second for the next
                // tick.
                RefreshStatus();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Hides the window and sends it to the system tray.
        /// </summary>
        private void MinimizeToTray()
        {
            try
            {
                // The taskbar button is removed before hiding, so the window leaves no taskbar
                // entry once it is gone.
                this.ShowInTaskbar = false;
                this.Visible = false;
                this.WindowState = FormWindowState.Minimized;
                this.Hide();
                // While hidden, the status timer ticks every 30 s instead of every second.
                // ShowAndRemoveFromSystemTray restores 1000 ms.
                this.tmrStatus.Interval = 30000;
                // Trimming the working set is only attempted when the window goes to the tray, not
                // while it is shown.
                this.ReduceWorkingSet();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void ReduceWorkingSet()
        {
            try
            {
                Process thisProcess = Process.GetCurrentProcess();
                if (thisProcess != null)
                {
                    // Working-set limits are in bytes, about 300 KB minimum and 750 KB maximum.
                    // Failures such as lacking rights are only logged.
                    thisProcess.MinWorkingSet = new IntPtr(300000);
                    // Min is set first. A minimum above the current maximum makes the setter
                    // throw, which the catch below would log.
                    thisProcess.MaxWorkingSet = new IntPtr(750000);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// _shutdown must be set before Close, because OnClosing reads it to decide between closing
        /// and hiding.
        /// </summary>
        public void ShutdownApplication()
        {
            _shutdown = true;
            Close();
        }

        /// <summary>
        /// Redraws all three status rows from the client and also acts as the scheduler. When the
        /// countdown reaches zero, it starts UpdateIP. It runs on every timer tick and after most
        /// client events.
        /// </summary>
        private void RefreshStatus()
        {
            int hosts = 0;
            // Until a first check has set _lastChecked, no countdown can be computed and the label
            // reads "Unknown".
            bool ipok = _lastChecked != DateTime.MinValue;
            string refreshIP = $"IP: Unknown{Environment.NewLine}";
            int groups = 0;

            try
            {
                // Row one shows the client id and the stored user name. Its indicator turns good
                // only when the client reports itself registered.
                lbEditStatus.Text = string.Format("Client ID: {0}{1}Registered as: {2}", _client.ClientId, Environment.NewLine, RegistrySettings.GetUserName());
                visualStateControl1.State = _client.IsRegistered ? VisualStateEnum.Good : VisualStateEnum.Error;

                hosts = _client.UpdatingHostsCount;
                groups = _client.UpdatingGroupsCount;
                // One selected group or host is enough for a good indicator. For example, 2 groups
                // and 0 hosts shows "Updating: 2 Groups & 0 hosts".
                if (hosts > 0 || groups > 0)
                {
                    visualStateControl2.State = VisualStateEnum.Good;
                    // The doubled ampersand is needed because a Label treats a single '&' as a
                    // mnemonic prefix, so "&&" displays as one '&'.
                    this.lbHostsStatus.Text = string.Format("Updating: {0} Groups && {1} hosts", groups, hosts);
                }
                else
                {
                    this.lbHostsStatus.Text = "There are no hosts selected, click the 'Edit Hosts' button.";
                    visualStateControl2.State = VisualStateEnum.Error;
                }

                // IPAddress.None is treated like null, so the tray text falls back to the bare
                // product label.
                if (_client.IpAddress != null && _client.IpAddress != System.Net.IPAddress.None)
                {
                    refreshIP = string.Format("IP: {0}", _client.IpAddress != null ? _client.IpAddress.ToString() : "Unknown") + Environment.NewLine;
                    notifyIcon1.Text = string.Format("DNSto.me: {0}", _client.IpAddress);
                }
                else
                {
                    notifyIcon1.Text = "DNSto.me";
                }
                // The checks are in priority order: stopped, then an update in flight, then a
                // running countdown, and finally no check yet.
                if (_stopped)
                {
                    this.lbRefreshStatus.Text = refreshIP + "Next Check: Disabled.";
                }
                else if (_updateIP)
                {
                    this.lbRefreshStatus.Text = refreshIP + "Next Check: Executing...";
                }
                else if (ipok)
                {
                    // The current time is read once and reused for both the countdown and the
                    // daily-deadline test below.
                    DateTime dtnow = DateTime.Now;
                    // Time left until the next scheduled check: last check plus the configured
                    // interval, minus now. For example, a 10-minute interval with the last check 7
                    // min 30 s ago gives 2 min 30 s.
                    TimeSpan ts = _lastChecked.AddMinutes(RegistrySettings.GetRemoteInterval()).Subtract(dtnow);
                    // These are the Minutes and Seconds components of the span, not its totals.
                    // Negative values (check overdue) are clamped to zero below for display and
                    // for the trigger test.
                    int minutes = ts.Minutes;
                    int seconds = ts.Seconds;
                    if (seconds < 0) seconds = 0;
                    if (minutes < 0) minutes = 0;
                    // This tests the unclamped component, so an overdue countdown also takes the
                    // seconds-only format and shows "0s".
                    if (ts.Minutes < 1)
                    {
                        this.lbRefreshStatus.Text = string.Format("{0}Next Check: {1}s", refreshIP, seconds);
                    }
                    else
                    {
                        this.lbRefreshStatus.Text = string.Format("{0}Next Check: {1}m {2}s", refreshIP, minutes, seconds);
                    }

                    // The countdown has reached zero, so a check starts now. UpdateIP resets
                    // _lastChecked, which restarts the countdown on the next tick.
                    if (seconds <= 0 && minutes <= 0)
                    {
                        // Once the randomised daily deadline has passed, a new one is chosen and
                        // HasUpdated is cleared so that this check is handled as a fresh update
                        // rather than an unchanged one.
                        if (_nextUpdate.Subtract(dtnow).TotalMilliseconds < 0)
                        {
                            this.ComputeNextUpdateTime();
                            _client.HasUpdated = false;
                        }
                        // UpdateIP sets _lastChecked at once, so the next tick computes a fresh
                        // full interval instead of firing again.
                        this.UpdateIP();
                    }
                }
                else
                {
                    // Reached before any check has been recorded, as during the first
                    // RefreshStatus call in OnLoad.
                    this.lbRefreshStatus.Text = refreshIP + "Next Check: Unknown.";
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private bool IsRegistered()
        {
            bool registered = false;
            try
            {
                if (_client.IsRegistered)
                {
                    string regkey = RegistrySettings.GetUserName();
                    if (!string.IsNullOrEmpty(regkey))
                    {
                        // A registration key counts only if it contains ':' or '#' after its first
                        // character. A separator at index 0 does not qualify.
                        if (regkey.IndexOf(':', 0) > 0 || regkey.IndexOf('#', 0) > 0)
                        {
                            registered = true;
                        }
                    }
                }
            }
            catch { }
            return registered;
        }

        /// <summary>
        /// Rebuilds the notices drop-down from the client's current alerts and notices and raises
        /// toasts for new ones. It is passed to RefreshNoticesAsync as the fetch callback and is
        /// also called from the Refresh menu item.
        /// </summary>
        private void VerifyAlerts(object refresh)
        {
            if (this.InvokeRequired)
            {
                // The fetch may complete on a worker thread, so the call is replayed on the UI
                // thread before touching the drop-down.
                this.Invoke(new WaitCallback(VerifyAlerts), new object[] { refresh });
                return;
            }
            // refresh arrives boxed as object because this method doubles as a WaitCallback for
            // RefreshNoticesAsync.
            bool update = (bool)refresh;
            List<DucNotice> notices = new List<DucNotice>();
            List<DucAlert> alerts = new List<DucAlert>();
            try
            {
                // The drop-down is rebuilt from scratch each time, with "Refresh" always first.
                // When update is false the lists stay empty and the label reads 0 and 0.
                tsbNotices.DropDownItems.Clear();
                tsbNotices.DropDownItems.Add(new ToolStripMenuItem("Refresh", null, new EventHandler(RefreshNoticesAndAlertsDropDown)));
                if (update)
                {
                    _lastNoticeCheck = DateTime.Now;
                    notices.AddRange(_client.Notices.Values);
                    alerts.AddRange(_client.Alerts.Values);

                    // Alerts are added before notices, so the drop-down lists Refresh, then every
                    // alert, then every notice.
                    foreach (DucAlert alert in alerts)
                    {
                        // An item is shown as a toast when its id is above the last one seen, or
                        // when it is flagged Ignore. Ignore items pop up on every refresh and
                        // never advance the stored id. The client's id moves on with the stored
                        // one, so a second fetch that was already under way shows none again.
                        if (alert.Id > _client.AlertId || alert.Ignore)
                        {
                            if (!alert.Ignore)
                            {
                                // The stored id follows the order in which items are visited. With
                                // a stored id of 5 and alerts visited as 4, 6, 7, the toasts show
                                // 6 and 7 and the stored id ends at 7. Visited as 7, 6, only 7 is
                                // shown, because 6 is no longer above the updated id.
                                RegistrySettings.SetLastAlert(alert.Id);
                                _client.AlertId = alert.Id;
                            }
                            // The toast stays for 20 seconds. Its tag is the alert itself, so
                            // notification_Click can open the alert's link.
                            NotificationHandler.AddNotification(alert.Title, alert.Text, ToolTipIcon.Info, 20000, alert, new EventHandler(notification_Click));
                        }

                        // Title and body are joined with a line break, so each drop-down entry
                        // shows both.
                        ToolStripMenuItem alertitem = new ToolStripMenuItem(alert.Title + Environment.NewLine + alert.Text, null, new EventHandler(alertPopupToolStripMenuItem_Click));
                        alertitem.Tag = alert;
                        tsbNotices.DropDownItems.Add(alertitem);
                    }
                    foreach (DucNotice notice in notices)
                    {
                        if (notice.Id > _client.NoticeId || notice.Ignore)
                        {
                            if (!notice.Ignore)
                            {
                                RegistrySettings.SetLastNotice(notice.Id);
                                _client.NoticeId = notice.Id;
                            }
                            NotificationHandler.AddNotification(notice.Title, notice.Text, ToolTipIcon.Info, 20000, notice, new EventHandler(notification_Click));
                        }
                        ToolStripMenuItem noticeitem = new ToolStripMenuItem(notice.Title + Environment.NewLine + notice.Text, null, new EventHandler(alertPopupToolStripMenuItem_Click));
                        noticeitem.Tag = notice;
                        tsbNotices.DropDownItems.Add(noticeitem);
                    }
                }
                // The button is enabled even when nothing was fetched, so the Refresh entry stays
                // reachable.
                tsbNotices.Enabled = true;
                tsbNotices.Text = $"{notices.Count} Notices, {alerts.Count} Alerts";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Re-reads the alerts and notices the client already holds. It starts no new fetch, but
        /// items flagged Ignore pop up again.
        /// </summary>
        private void RefreshNoticesAndAlertsDropDown(object sender, EventArgs e)
        {
            this.VerifyAlerts(true);
        }

        private void alertPopupToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
            DucNotice notice = null;
            DucAlert alert = null;
            try
            {
                // The Tag was set to the alert or notice when VerifyAlerts built this entry.
                if (tsmi != null)
                {
                    notice = tsmi.Tag as DucNotice;
                    alert = tsmi.Tag as DucAlert;
                    // A tag that is neither an alert nor a notice opens nothing.
                    if (notice != null)
                    {
                        ProcessStart.OpenWebsite(notice.Link);
                    }
                    if (alert != null)
                    {
                        ProcessStart.OpenWebsite(alert.Link);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Click handler for the toasts raised in VerifyAlerts. The toast's Tag carries the alert
        /// or notice whose link is opened.
        /// </summary>
        private void notification_Click(object sender, EventArgs e)
        {
            // Tags other than alerts and notices are ignored.
            Notification notification = sender as Notification;
            try
            {
                if (notification.Tag is DucAlert)
                {
                    ProcessStart.OpenWebsite((notification.Tag as DucAlert).Link);
                }
                else if (notification.Tag is DucNotice)
                {
                    ProcessStart.OpenWebsite((notification.Tag as DucNotice).Link);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Starts the asynchronous settings fetch. Both flags travel as the callback's state array
        /// and decide what happens after a successful result.
        /// </summary>
        private void RefreshSettings(bool editHosts, bool updateIP)
        {
            try
            {
                // Block out the select hosts button until the call has returned.
                btSelectHosts.Enabled = false;
                _client.RefreshSettingsAsync(new SettingsCallbackDelegate(RefreshSettingsCallback), new object[] { editHosts, updateIP });
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Handles the settings result. On success it applies the saved update list, redraws the
        /// status, and then optionally runs an update or the host dialog. On a bad password it
        /// stops automatic checks. On any other result it only shows an error.
        /// </summary>
        private void RefreshSettingsCallback(SettingsResult result, object args)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SettingsCallbackDelegate(RefreshSettingsCallback), new object[] { result, args });
                return;
            }
            // Argument order is { editHosts, updateIP }, matching the array built in
            // RefreshSettings. Both sides must change together.
            object[] arr = (object[])args;
            bool editHosts = (bool)arr[0];
            bool updateIP = (bool)arr[1];
            try
            {
                switch (result)
                {
                    case SettingsResult.Success:
                        // From now on UpdateIP sends updates directly instead of fetching settings
                        // first.
                        this._webui = true;
                        string localip = RegistrySettings.GetUpdateList();
                        if (localip != null)
                        {
                            // The saved update list, when present, is applied to the freshly
                            // fetched hosts and groups, so the selection survives a settings
                            // reload.
                            _client.UpdateHostAndGroupUpdateStatus(localip);
                        }
                        this.RefreshStatus();
                        // Pumps pending messages so the refreshed status paints before the update
                        // or the modal hosts dialog starts.
                        Application.DoEvents();
                        if (updateIP)
                        {
                            // _webui is already true here, so this call goes straight to the
                            // update and does not loop back into RefreshSettings.
                            this.UpdateIP();
                        }
                        if (editHosts)
                        {
                            // The dialog is modal and disposed on exit. Cancelling it leaves the
                            // host selection and status unchanged.
                            using (HostsForm hosts = new HostsForm(_client))
                            {
                                if (hosts.ShowDialog() == DialogResult.OK)
                                {
                                    RefreshStatus();
                                    // After a new host selection, the next result set is treated
                                    // as a first run so that Added and Deleted hosts are counted.
                                    // HasUpdated is cleared so the update is sent.
                                    _firstrun = true;
                                    _client.HasUpdated = false;
                                    UpdateIP();
                                }
                            }
                        }
                        break;
                    case SettingsResult.BadPassword:
                        // Same stopped state as banned or blocked update results, with the same
                        // message.
                        this.HandleUpdateFailure(DateTime.Now.ToShortTimeString() + ": Account has been disabled.");
                        break;
                    default:
                        // Other failures only colour the status line red. If no settings refresh
                        // has ever succeeded, _webui stays false and the next UpdateIP tries
                        // settings again.
                        this.tslStatus.Text = DateTime.Now.ToShortTimeString() + ": Error.";
                        this.tslStatus.ForeColor = Color.Red;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                // After BadPassword, HandleUpdateFailure has disabled the host button, and it
                // must stay disabled. For every other result, the button disabled in
                // RefreshSettings is re-enabled here.
                if (result != SettingsResult.BadPassword)
                {
                    btSelectHosts.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Puts the window into the stopped state after a bad password or a banned or blocked
        /// update result. It is undone only by a successful registration in
        /// _client_OnClientRegistered.
        /// </summary>
        private void HandleUpdateFailure(string msg)
        {
            try
            {
                // RefreshStatus checks this flag first, so the refresh row keeps reading disabled
                // on every later redraw.
                _stopped = true;
                // The timer stops, so no further automatic checks run until a new registration
                // restarts it.
                tmrStatus.Stop();
                tslStatus.Text = msg;
                tslStatus.ForeColor = Color.Red;
                lbRefreshStatus.Text = "Next Check: Disabled.";
                visualStateControl1.State = VisualStateEnum.Error;
                visualStateControl2.State = VisualStateEnum.Error;
                visualStateControl3.State = VisualStateEnum.Error;

                // Both buttons stay disabled: RefreshSettingsCallback skips re-enabling after
                // BadPassword, and RefreshNowCallback keeps Refresh Now disabled while _stopped is
                // true.
                btSelectHosts.Enabled = false;
                btRefreshNow.Enabled = false;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // System shutdown, Task Manager and Application.Exit must really close the form, so
            // they set _shutdown instead of minimising to the tray.
            if (e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.TaskManagerClosing ||
                e.CloseReason == CloseReason.ApplicationExitCall)
            {
                ShutdownApplication();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Closes the mutex handle taken in OnLoad. Setting the field to null keeps a second
        /// OnClosed from closing it again.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                if (_mutex != null)  _mutex.Close();
                _mutex = null;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            base.OnClosed(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                if (_shutdown)
                {
                    e.Cancel = false;
                    // Notifications are stopped only on a real exit, because hiding to the tray
                    // keeps them running.
                    NotificationHandler.Stop();
                }
                else
                {
                    // Closing the window normally hides it to the tray. Only a set _shutdown lets
                    // the form actually close.
                    e.Cancel = true;
                    MinimizeToTray();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // The base call raises the Closing event with the Cancel value chosen above, so
            // outside subscribers see the same decision.
            base.OnClosing(e);
        }

        /// <summary>
        /// Runs the one-time startup: status, tray, notifications, client events, first-run login,
        /// mutex, timer, and an immediate settings and update request. The client events are
        /// attached before the login dialog, so a registration event raised while the dialog is
        /// open reaches _client_OnClientRegistered.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Mono raises Load again whenever the handle is recreated, as when ShowInTaskbar
            // changes; .NET raises it once per form, and the work below is meant to run once.
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            System.Net.IPAddress newip = default;
            IPAddress currentIp = default;
            try
            {
                this.Icon = Resources.AppIcon();
                // At this point _lastChecked is still MinValue, so the refresh row reads "Next
                // Check: Unknown." until the first check.
                this.RefreshStatus();
                if (_startHidden)
                {
                    // Hidden once the form is shown, which would otherwise show it again.
                    BeginInvoke(new MethodInvoker(MinimizeToTray));
                }
                notifyIcon1.Visible = true;
                // Running before the first registration's dialog, whose callbacks already add
                // the fetched alerts and notices.
                NotificationHandler.Start(notifyIcon1, this);

                _client.OnClientRegistered += _client_OnClientRegistered;
                _client.OnIPAddressUpdated += _client_OnIPAddressUpdated;
                _client.PreferredAdapterId = RegistrySettings.GetAdapter();

                if (!_client.IsRegistered)
                {
                    using (LoginForm login = new LoginForm(_client, true))
                    {
                        // Cancelling the first login exits the application instead of running
                        // unregistered.
                        if (login.ShowDialog() == DialogResult.Cancel)
                        {
                            this.ShutdownApplication();
                            return;
                        }
                    }

                    // Captured after the login, so it is the address the client holds once
                    // registration has finished.
                    currentIp = _client.IpAddress;
                    // The IP is marked verified only if the multi-IP check succeeds and returns
                    // the address the client already held.
                    if (IpVerifier.CheckMultipleIps(_client, true, ref newip))
                    {
                        // object.Equals copes with either side being null, and IPAddress compares
                        // by address value rather than by reference.
                        if (object.Equals(newip, currentIp))
                        {
                            RegistrySettings.SetIpVerified(true);
                        }
                    }
                }

                try
                {
                    // initiallyOwned is true. Failure to create the mutex is logged and startup
                    // continues.
                    _mutex = new Mutex(true, @"Global\dnstomeducmutex");
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }

                // Starting the countdown now means the first timed check runs one interval after
                // load. The RefreshSettings call below performs the immediate one.
                _lastChecked = DateTime.Now;
                // The first daily deadline is chosen here, so it falls 20 to 24 hours after
                // startup.
                this.ComputeNextUpdateTime();
                // Starts the one-second ticks that drive the countdown. If the window starts
                // hidden, MinimizeToTray soon slows them to 30 seconds.
                tmrStatus.Start();

                // With _webui still false, a successful result sets it and, because updateIP is
                // true, the callback calls UpdateIP at once.
                this.RefreshSettings(false, true);
                // Backdating the last notice check by 25 h 59 m 30 s puts it more than a day in
                // the past. The first CheckVersion(false) after an update therefore passes its ">=
                // 1 day" test and fetches notices and alerts at once, instead of waiting a full
                // day after startup.
                _lastNoticeCheck = DateTime.Now.Subtract(new TimeSpan(25, 59, 30));
                this.RefreshStatus();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // The Load event is raised only after the startup work. It is skipped when the first
            // login is cancelled and the method returns early.
            base.OnLoad(e);
        }

        /// <summary>
        /// Raised by the client when it finds a remote IP. The address is shown in the status line
        /// before the rows are redrawn.
        /// </summary>
        private void _client_OnIPAddressUpdated(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(_client_OnIPAddressUpdated), new object[] { sender, e });
                return;
            }
            try
            {
                tslStatus.Text = $"{DateTime.Now.ToShortTimeString()}: Remote IP Found: {_client.IpAddress}";
                RefreshStatus();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Handles the client's registration event, whether it follows the first-run login or an
        /// Edit login.
        /// </summary>
        private void _client_OnClientRegistered(RegisterResult result)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new RegisterCallbackDelegate(_client_OnClientRegistered), new object[] { result });
                return;
            }
            try
            {
                // Unregistered results only fall through to the redraw below.
                if (_client.IsRegistered)
                {
                    // Same backdating as in OnLoad, so a new registration fetches notices on the
                    // next completed update rather than a day later.
                    _lastNoticeCheck = DateTime.Now.Subtract(new TimeSpan(25, 59, 30));
                    if (result == RegisterResult.Success)
                    {
                        if (_stopped)
                        {
                            _stopped = false;
                            tslStatus.ForeColor = Color.Black;
                            // Undoes HandleUpdateFailure: clears the stopped state, restores the
                            // buttons and restarts the timer.
                            this.btSelectHosts.Enabled = true;
                            btRefreshNow.Enabled = true;
                            tmrStatus.Start();
                        }
                        // Fetches settings and then updates, exactly as at startup, so a
                        // re-registered client resumes at once.
                        this.RefreshSettings(false, true);
                        if (_client.UpdatingGroupsCount == 0 && _client.UpdatingHostsCount == 0)
                        {
                            // A freshly registered client with no hosts or groups is taken
                            // straight to host selection.
                            btSelectHosts_Click(btSelectHosts, EventArgs.Empty);
                        }
                    }
                }
                // Runs for every result, so row one reflects the new registration state either
                // way.
                RefreshStatus();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShutdownApplication();
        }

        private void copyIPAdressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_client.IpAddress.ToString()))
                {
                    Clipboard.SetText(_client.IpAddress.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Modal host editor. Nothing here refreshes the status after it closes; the next timer
        /// tick redraws it.
        /// </summary>
        private void modifyHosts(object sender, EventArgs e)
        {
            using (ModifyHostsForm hosts = new ModifyHostsForm(_client))
            {
                hosts.ShowDialog();
            }
        }

        private void showToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowAndRemoveFromSystemTray();
        }

        private void hideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.MinimizeToTray();
        }

        /// <summary>
        /// The Tag holds the catalog entry placed by ConfigureToolStripMenu, which knows its own
        /// link.
        /// </summary>
        private void aBAction_Clicked(object sender, EventArgs e)
        {
            ((sender as ToolStripMenuItem).Tag as App.MenuItem).OpenLink();
        }

        private void graphicalClientLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Falls back to the per-user application data folder when the log path is unknown.
            string path = Logger.CurrentLogFilePath() ??
                          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                          @"\DNSto.me\DUC\logs";
            // Opens the log in the platform's text editor. When the fallback folder is used, the
            // editor is given a folder path rather than a file.
            ProcessStart.RunMe("notepad.exe", path);
        }

        private void backgroundServiceLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The invariant culture is not forced, but the pattern uses only digits, so the stamp
            // is eight digits.
            string todaysDate = DateTime.Now.ToString("yyyyMMdd");
            // The service writes one log per day, named with an eight-digit year-month-day stamp,
            // and only today's file is opened.
            string bsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "DNSto.me", "DUC", "logs", "TalroVexDUC-" + todaysDate + ".log");
            ProcessStart.RunMe("notepad.exe", bsPath);
        }

        private void copyIPAddressToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_client.IpAddress.ToString()))
                {
                    Clipboard.SetText(_client.IpAddress.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void copyClientIDToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_client.ClientId))
                {
                    Clipboard.SetText(_client.ClientId);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Opens the preferences dialog, telling it whether premium options apply.
        /// </summary>
        private void preferencesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool premium = false;
            try
            {
                // The loop stops at the first domain above Free, so premium keeps the value of the
                // last domain checked. For example, Free then a paid type ends true, and all-Free
                // ends false.
                foreach (DucDomain domain in _client.Domains)
                {
                    // Any single domain above Free makes the user premium. An enhanced client
                    // also counts, per the line below.
                    premium = domain.DomainType > DucDomainType.Free;
                    if (premium)
                    {
                        break;
                    }
                }
                using (PreferencesForm prefs = new PreferencesForm())
                {
                    prefs.ClientInfo = _client;
                    // The dialog gets the live client object, so settings it changes apply to the
                    // same client this window uses.
                    prefs.PremiumUser = premium || _client.IsEnhanced;
                    prefs.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void exitToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            ShutdownApplication();
        }

        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            ShowAndRemoveFromSystemTray();
        }

        /// <summary>
        /// Paints the owner-drawn tooltip by walking the tip text and drawing each run in its own
        /// font. toolTip1_Popup has already sized the tip from the same walk.
        /// </summary>
        private void toolTip1_Draw(object sender, DrawToolTipEventArgs e)
        {
            try
            {
                e.DrawBackground();
                e.DrawBorder();

                string tip = e.ToolTipText;
                string subTip = String.Empty;
                int totalHeight = 0;

                Rectangle pointer = new Rectangle(0, 0, 3, 3);
                Rectangle bounds = new Rectangle(0, 0, 3, 3);
                Size size = new Size();

                bool bold = false;
                bool italic = false;
                bool newline = false;
                // Minimal markup parser: <b>, <i> and their closing tags toggle the font and draw
                // nothing. <br> ends the line. Any other tag is dropped and draws nothing. Text
                // runs up to the next '<' are drawn one at a time.
                while (!string.IsNullOrEmpty(tip))
                {
                    if (tip.Substring(0, 1) == "<")
                    {
                        // The tag text includes its closing '>', for example "<b>". The remainder
                        // of the tip starts just after it.
                        string subString = tip.Substring(0, tip.IndexOf('>') + 1);
                        tip = tip.Remove(0, tip.IndexOf('>') + 1);
                        // The tag is lower-cased before comparing, so "<B>" and "<BR>" work the
                        // same as their lower-case forms.
                        if (subString.ToLower() == "<b>") { bold = true; continue; }
                        else if (subString.ToLower() == "<i>") { italic = true; continue; }
                        else if (subString.ToLower() == "</b>") { bold = false; continue; }
                        else if (subString.ToLower() == "</i>") { italic = false; continue; }
                        else if (subString.ToLower() == "<br>") { newline = true; }
                    }
                    else
                    {
                        int newStartIndex = tip.IndexOf('<');
                        // A result of -1 means no further tag, so everything left is one run. 0
                        // cannot occur here, because this branch runs only when the first
                        // character is not '<'.
                        if (newStartIndex > 0)
                        {
                            subTip = tip.Substring(0, newStartIndex);
                            tip = tip.Remove(0, newStartIndex);
                        }
                        else
                        {
                            subTip = tip;
                            tip = tip.Remove(0, tip.Length);
                        }
                    }
                    // Reached after text runs and after a <br> tag. For <br>, subTip is empty, so
                    // nothing is drawn and only the line bookkeeping below runs.
                    if (!string.IsNullOrEmpty(subTip))
                    {
                        using (StringFormat stringFormat = new StringFormat())
                        {
                            stringFormat.Alignment = StringAlignment.Near;
                            stringFormat.LineAlignment = StringAlignment.Near;
                            // Brushes.Black is a shared system brush, which is why it sits outside
                            // any using block.
                            System.Drawing.Brush brush = Brushes.Black;
                            // Each run starts at the right edge of the previous one. pointer
                            // starts 3 wide, so the first run is drawn at x = 3, and after a
                            // 50-pixel run the next starts at x = 53. y is the total height of the
                            // completed lines.
                            Point startingPoint = new Point(pointer.Right, bounds.Bottom);
                            if (bold && italic)
                            {
                                // Each run creates and disposes its own font. The four branches
                                // must match the four in toolTip1_Popup.
                                using (Font font = new Font("Tahoma", 8.25F, FontStyle.Bold | FontStyle.Italic))
                                {
                                    e.Graphics.DrawString(subTip, font, brush, startingPoint, stringFormat);
                                    // ToSize truncates fractions, so a run measuring 52.7 × 13.4
                                    // advances the pointer by 52 and counts 13 toward line height.
                                    size = e.Graphics.MeasureString(subTip, font).ToSize();
                                }
                            }
                            else if (bold)
                            {
                                using (Font font = new Font("Tahoma", 8.25F, FontStyle.Bold))
                                {
                                    e.Graphics.DrawString(subTip, font, brush, startingPoint, stringFormat);
                                    size = e.Graphics.MeasureString(subTip, font).ToSize();
                                }
                            }
                            else if (italic)
                            {
                                using (Font font = new Font("Tahoma", 8.25F, FontStyle.Italic))
                                {
                                    e.Graphics.DrawString(subTip, font, brush, startingPoint, stringFormat);
                                    size = e.Graphics.MeasureString(subTip, font).ToSize();
                                }
                            }
                            else
                            {
                                using (Font font = new Font("Tahoma", 8.25F))
                                {
                                    e.Graphics.DrawString(subTip, font, brush, startingPoint, stringFormat);
                                    size = e.Graphics.MeasureString(subTip, font).ToSize();
                                }
                            }
                        }
                    }

                    subTip = String.Empty;
                    // Move the initial "Starting Point" location over by Width of String
                    pointer.Width += size.Width;
                    // Change the Height of the ToolTip if this part of the tip is Larger than any above it.
                    pointer.Height = pointer.Height > size.Height ? pointer.Height : size.Height;
                    // Reset String Size
                    size = new Size();
                    if (newline)
                    {
                        // On <br>, the widest line so far becomes the width. The line's tallest
                        // run is added to the height, or the previous line's height if this line
                        // drew nothing, as with "<br><br>".
                        bounds.Width = bounds.Width > pointer.Width ? bounds.Width : pointer.Width;
                        bounds.Height = bounds.Height + (pointer.Height > 0 ? pointer.Height : totalHeight);
                        totalHeight = pointer.Height > 0 ? pointer.Height : totalHeight;
                        pointer = new Rectangle(0, 0, 3, 3);
                        newline = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Computes the tooltip's size before it appears by measuring every run the way
        /// toolTip1_Draw will draw it.
        /// </summary>
        private void toolTip1_Popup(object sender, PopupEventArgs e)
        {
            try
            {
                // Popup measures the tip with the same parser and fonts as Draw, so the two must
                // stay in step or text will be clipped.
                string tip = toolTip1.GetToolTip(e.AssociatedControl);
                string subTip = String.Empty;
                int totalHeight = 0;

                // Worked example: a tip with one run of 120 × 13 and no <br> leaves pointer at 123
                // × 13. bounds becomes 123 × 13, and the final padding gives 128 × 18.
                Rectangle pointer = new Rectangle(0, 0, 3, 3);
                Rectangle bounds = new Rectangle();
                Size size = new Size();
                bool bold = false;
                bool italic = false;
                bool newline = false;
                while (!string.IsNullOrEmpty(tip))
                {
                    if (tip.Substring(0, 1) == "<")
                    {
                        string subString = tip.Substring(0, tip.IndexOf('>') + 1);
                        tip = tip.Remove(0, tip.IndexOf('>') + 1);
                        if (subString.ToLower() == "<b>") { bold = true; continue; }
                        else if (subString.ToLower() == "<i>") { italic = true; continue; }
                        else if (subString.ToLower() == "</b>") { bold = false; continue; }
                        else if (subString.ToLower() == "</i>") { italic = false; continue; }
                        else if (subString.ToLower() == "<br>") { newline = true; }
                    }
                    else if (tip.IndexOf('<') > 0)
                    {
                        subTip = tip.Substring(0, tip.IndexOf('<'));
                        tip = tip.Remove(0, tip.IndexOf('<'));
                    }
                    else
                    {
                        subTip = tip;
                        tip = tip.Remove(0, tip.Length);
                    }
                    if (!string.IsNullOrEmpty(subTip))
                    {
                        // A Graphics is created on the associated control for each run and
                        // disposed after measuring.
                        using (Graphics g = e.AssociatedControl.CreateGraphics())
                        {
                            if (bold && italic)
                            {
                                using (Font font = new Font("Tahoma", 8.25F, FontStyle.Bold | FontStyle.Italic))
                                {
                                    size = g.MeasureString(subTip, font).ToSize();
                                }
                            }
                            else if (bold)
                            {
                                using (Font font = new Font("Tahoma", 8.25F, FontStyle.Bold))
                                {
                                    size = g.MeasureString(subTip, font).ToSize();
                                }
                            }
                            else if (italic)
                            {
                                using (Font font = new Font("Tahoma", 8.25F, FontStyle.Italic))
                                {
                                    size = g.MeasureString(subTip, font).ToSize();
                                }
                            }
                            else
                            {
                                using (Font font = new Font("Tahoma", 8.25F))
                                {
                                    size = g.MeasureString(subTip, font).ToSize();
                                }
                            }
                        }
                    }
                    subTip = String.Empty;
                    // Move the initial "Starting Point" location over by Width of String
                    pointer.Width += size.Width;
                    // Change the Height of the ToolTip if this part of the tip is Larger than any above it.
                    pointer.Height = pointer.Height > size.Height ? pointer.Height : size.Height;
                    // Reset String Size
                    size = new Size();
                    if (newline)
                    {
                        bounds.Width = bounds.Width > pointer.Width ? bounds.Width : pointer.Width;
                        bounds.Height = bounds.Height + (pointer.Height > 0 ? pointer.Height : totalHeight);
                        totalHeight = pointer.Height > 0 ? pointer.Height : totalHeight;
                        pointer = new Rectangle(0, 0, 3, 3);
                        newline = false;
                    }
                }
                // Ensure Tooltip Always expands appropriately
                bounds.Width = bounds.Width > pointer.Width ? bounds.Width : pointer.Width;
                // Ensure Tooltip Always expands appropriately
                bounds.Height = bounds.Height + (pointer.Height > 0 ? pointer.Height : totalHeight);
                // Widen Tooltip based on end of line
                bounds.Width += 5;
                // Heighten Tooltip based on end of line
                bounds.Height += 5;
                // Apply the measured size to the Tooltip
                e.ToolTipSize = bounds.Size;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Opens the same login dialog used at first run. Here a cancel only closes the dialog, and
        /// OK redraws the status rows.
        /// </summary>
        private void btEdit_Click(object sender, EventArgs e)
        {
            using (LoginForm login = new LoginForm(_client, false))
            {
                if (login.ShowDialog() == DialogResult.OK)
                {
                    RefreshStatus();
                }
            }
        }

        /// <summary>
        /// Also called directly after registration and from Refresh Now when nothing is selected,
        /// so the password gate applies on those paths too.
        /// </summary>
        private void btSelectHosts_Click(object sender, EventArgs e)
        {
            DialogResult res = DialogResult.OK;
            try
            {
                // When a settings password is set, host editing requires it. Any result other than
                // OK aborts.
                if (!string.IsNullOrEmpty(RegistrySettings.GetSettingsPassword()))
                {
                    using (PasswordVerifyForm password = new PasswordVerifyForm())
                    {
                        res = password.ShowDialog();
                    }
                }
                if (res == DialogResult.OK)
                {
                    // The host dialog is not opened here. It opens in RefreshSettingsCallback,
                    // after fresh settings have arrived.
                    this.RefreshSettings(true, false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void btRefreshNow_Click(object sender, EventArgs e)
        {
            try
            {
                // With nothing selected, a refresh would update no hosts, so host selection opens
                // instead.
                if (_client.IsRegistered && _client.UpdatingHostsCount == 0 && _client.UpdatingGroupsCount == 0)
                {
                    btSelectHosts_Click(btSelectHosts, EventArgs.Empty);
                    return;
                }
                if (_client != null)
                {
                    // HasUpdated is cleared here, as on the other manual update paths.
                    _client.HasUpdated = false;
                }
                UpdateIP();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void KillCachedAddress(string hostn)
        {
            try
            {
                // Only the first host whose full name matches, ignoring case, is switched off. The
                // resulting update string is then saved.
                foreach (DucHost host in _client.Hosts)
                {
                    if (string.Equals(host.FullName, hostn, StringComparison.OrdinalIgnoreCase))
                    {
                        host.Update = false;
                        break;
                    }
                }
                RegistrySettings.SetUpdateList(_client.HostsUpdateString);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Fetches notices and alerts when forced or when a day has passed. RefreshNowCallback
        /// calls it with false after every update. For example, 23 hours after the last fetch
        /// nothing happens, and at 24 hours or more a fetch starts.
        /// </summary>
        private void CheckVersion(bool force)
        {
            try
            {
                if (force || DateTime.Now.Subtract(_lastNoticeCheck).TotalDays >= 1)
                {
                    // Stored ids are loaded before the fetch, so VerifyAlerts compares incoming
                    // items against what was last shown, even across restarts.
                    _client.AlertId = RegistrySettings.GetLastAlert();
                    _client.NoticeId = RegistrySettings.GetLastNotice();
                    // VerifyAlerts receives the callback's state object and unboxes it to a bool,
                    // so the fetch must pass a bool.
                    _client.RefreshNoticesAsync(new WaitCallback(VerifyAlerts));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Receives one result per host or group from the update started in UpdateIP. It classifies
        /// them, picks one status message, and redraws the rows unless the account was flagged.
        /// </summary>
        private void RefreshNowCallback(List<DucUpdateResult> results, bool updated)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateCallbackDelegate(RefreshNowCallback), new object[] { results, updated });
                return;
            }
            bool compromised = false;
            int updates = 0;
            bool tooManyUpdates = false;

            bool ipSuccess = true;
            string disabledHost = null;
            string badHost = null;
            try
            {
                // Stop the update
                this._updateIP = false;
                // Reset Last Check Time.
                this._lastChecked = DateTime.Now;
                // Check to see if we need to refresh notices.
                this.CheckVersion(false);

                // Analyze the Results
                foreach (DucUpdateResult result in results)
                {
                    // Each NotResolved or Disabled result overwrites the stored name, so with
                    // several failing hosts the status names only the last one in the list.
                    switch (result.ResultCode)
                    {
                        case UpdateResult.NotResolved:
                            badHost = result.HostName;
                            break;
                        case UpdateResult.Disabled:
                            disabledHost = result.HostName;
                            break;
                        case UpdateResult.Updated:
                        case UpdateResult.NoChange:
                            // The incoming updated flag can only be raised here, never lowered. A
                            // true value from the client stays true even when no result says
                            // Updated.
                            updated = true;
                            updates++;
                            break;
                        case UpdateResult.Added:
                        case UpdateResult.Deleted:
                            // Added and Deleted results count toward the "Updated N items" message
                            // only on the first run after start or after a host selection change.
                            // Later runs still mark the update as successful.
                            if (_firstrun)
                            {
                                updates++;
                            }
                            updated = true;
                            break;
                        case UpdateResult.Banned:
                        case UpdateResult.AccountBlocked:
                        case UpdateResult.ClientBlocked:
                            // Any one banned or blocked result is enough to stop the client,
                            // whatever the other results say.
                            compromised = true;
                            break;
                        case UpdateResult.NoAddress:
                        case UpdateResult.Good:
                        case UpdateResult.ServerError:
                        case UpdateResult.ServerCryptError:
                        case UpdateResult.NoKeyExists:
                            // Ignore failures for now
                            break;
                        case UpdateResult.TooManyUpdates:
                            tooManyUpdates = true;
                            break;
                        case UpdateResult.UnableToReadIPAddress:
                            ipSuccess = false;
                            break;
                    }
                }

                // Update user status line
                if (compromised)
                {
                    // Revoked
                    this.HandleUpdateFailure(DateTime.Now.ToShortTimeString() + ": Account has been disabled.");
                }
                else if (tooManyUpdates)
                {
                    tslStatus.Text = $"{DateTime.Now.ToShortTimeString()}: There have been too many updates.";
                    tslStatus.ForeColor = Color.Red;
                }
                else if (!ipSuccess)
                {
                    tslStatus.Text = $"{DateTime.Now.ToShortTimeString()}: Failed to retrieve IP Address.";
                    // Unlike the other failure messages, this one is shown in black.
                    tslStatus.ForeColor = Color.Black;
                }
                else if (!string.IsNullOrEmpty(disabledHost))
                {
                    tslStatus.Text = $"{DateTime.Now.ToShortTimeString()}: '{disabledHost}' has been disabled.";
                    tslStatus.ForeColor = Color.Red;
                }
                else if (!string.IsNullOrEmpty(badHost))
                {
                    tslStatus.Text = $"{DateTime.Now.ToShortTimeString()}: '{badHost}' does not exist.";
                    tslStatus.ForeColor = Color.Red;
                }
                else
                {
                    // Success text appears only when no branch above matched. For example, two
                    // Updated results plus one NotResolved report the missing host, not "Updated 2
                    // items".
                    if (updates > 0)
                    {
                        tslStatus.Text = string.Format("{0}: Updated {1} items successfully.", DateTime.Now.ToShortTimeString(), updates);
                    }
                    else
                    {
                        // Covers runs where nothing counted as an update, such as only
                        // NoChange-free Good results, Added or Deleted after the first run, or an
                        // empty result list.
                        tslStatus.Text = string.Format("{0}: Remote IP Found: {1}.", DateTime.Now.ToShortTimeString(), _client.IpAddress);
                    }
                    tslStatus.ForeColor = Color.Black;
                }
                // Cleared after the first result set, so later Added and Deleted results stop
                // adding to the count.
                _firstrun = false;

                // Update the Refresh button and the refresh status icon
                btRefreshNow.Enabled = !_stopped;
                // Refresh indicator is good only when some result counted as updated and the
                // client has not been stopped by HandleUpdateFailure.
                visualStateControl3.State = updated && !_stopped ? VisualStateEnum.Good : VisualStateEnum.Error;

                // If the account has not been disabled, refresh user status.
                if (!compromised)
                {
                    // Skipped when compromised, so the error states set by HandleUpdateFailure
                    // stay on screen.
                    RefreshStatus();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Runs every second while the window is shown and every 30 seconds while it is in the
        /// tray. Both the countdown and the update-status check run at that rate.
        /// </summary>
        private void tmrStatus_Tick(object sender, EventArgs e)
        {
            try
            {
                RefreshStatus();
                MaybeOfferUpdateCheck();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Reads a stored update status at most every two minutes. It raises a toast for a recent
        /// install and another for a newly available version.
        /// </summary>
        private void MaybeOfferUpdateCheck()
        {
            try
            {
                // Throttles the status read to once every 120 seconds. The field holds the time of
                // the last read, and its MinValue start lets the first tick through.
                if ((DateTime.UtcNow - _nextUpdateStatusCheck).TotalSeconds < 120)
                    return;
                _nextUpdateStatusCheck = DateTime.UtcNow;

                // A null status means nothing to report. The throttle time is already recorded, so
                // the next read waits two minutes.
                UpdateStatus status = UpdateStatus.Read();
                if (status == null) return;

                // Recent install: announce it, and offer the release notes.
                DateTime updatedAt;
                // The install notice is shown at most once per process, and only when the recorded
                // install time is under 15 minutes old. A missing or unparseable timestamp skips
                // it.
                if (!_announcedDuc
                    && !string.IsNullOrEmpty(status.InstalledVersion)
                    && !string.IsNullOrEmpty(status.UpdatedUtc)
                    && DateTime.TryParse(status.UpdatedUtc, null,
                        DateTimeStyles.RoundtripKind, out updatedAt)
                    && (DateTime.UtcNow - updatedAt.ToUniversalTime()).TotalMinutes < 15)
                {
                    _announcedDuc = true;
                    // The toast's tag is the release-notes address, which updateNotes_Click opens
                    // when the toast is clicked.
                    NotificationHandler.AddNotification(
                        "DNSto.me DUC updated",
                        "Updated to " + status.InstalledVersion + ".",
                        ToolTipIcon.Info, 15000,
                        status.NotesUrl, new EventHandler(updateNotes_Click));
                }

                // An available version gets a nudge -- once per version.
                if (!string.IsNullOrEmpty(status.AvailableVersion)
                    && status.AvailableVersion != _suggestedClientVersion
                    && status.AvailableVersion != status.InstalledVersion)
                {
                    // Recorded before the toast is raised. If version X is announced, later reads
                    // that still report X are skipped, and a later Y is announced again.
                    _suggestedClientVersion = status.AvailableVersion;
                    NotificationHandler.AddNotification(
                        "DNSto.me DUC update available",
                        "Version " + status.AvailableVersion + " is available. Visit dnsto.me to update.",
                        ToolTipIcon.Info, 15000,
                        "https://dnsto.me/", new EventHandler(updateNotes_Click));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        // The toast's payload is the release-notes URL (or the download page).
        private void updateNotes_Click(object sender, EventArgs e)
        {
            // Click handler shared by both update toasts raised in MaybeOfferUpdateCheck.
            try
            {
                Notification notification = sender as Notification;
                if (notification != null)
                {
                    // The notification tag carries the URL to open. A tag that is not a string, or
                    // is empty, opens nothing.
                    string link = notification.Tag as string;
                    if (link != null && !string.IsNullOrEmpty(link))
                    {
                        ProcessStart.OpenWebsite(link);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void _pbEditStatus_MouseHover(object sender, EventArgs e)
        {
            try
            {
                // The markup uses only the tags handled by toolTip1_Draw. Line breaks must be
                // explicit <br> tags, because text drawn at a point does not wrap.
                toolTip1.Show("<b>Client ID:</b>The server-issued identity used for DNS updates.<br><br><b>Registered as:</b>The username or domain key name used to<br>register this installation. A domain key provides access to<br>assigned hostnames; it does not provide website account access.<br>Your account administrator manages hostnames and keys.", _pbEditStatus,
                    new Point(2, _pbEditStatus.Height + 2), 15000);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void _pbEditStatus_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                // Hides the tip at once instead of waiting out the 15-second display time.
                toolTip1.Hide(_pbEditStatus);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void _pbHostStatus_MouseHover(object sender, EventArgs e)
        {
            try
            {
                // Shown just below the icon for up to 15 seconds. The <i> tag italicises the
                // button name.
                toolTip1.Show("<b>Updating:</b> This is a count of the number of hosts or groups you have selected<br>for updates. Please click<i> Edit Hosts</i> to modify this selection.",
                    _pbHostStatus, new Point(2, _pbHostStatus.Height + 2), 15000);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void _pbHostStatus_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                toolTip1.Hide(_pbHostStatus);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void _pbRefreshStatus_MouseHover(object sender, EventArgs e)
        {
            try
            {
                // Two consecutive <br> tags leave a blank line. The draw code gives that empty
                // line the height of the previous one.
                toolTip1.Show("<b>IP:</b>This is the current IP detected by the update client. Either local<br>to this system, or external through a NAT, router, or proxy.<br><br><b>Next Check:</b>This is a countdown time to the next time a check<br>will be done for a change to the IP address of this system.", _pbRefreshStatus,
                    new Point(2, _pbRefreshStatus.Height + 2), 15000);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void _pbRefreshStatus_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                toolTip1.Hide(_pbRefreshStatus);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Opens the catalog entry keyed "home", the same catalog that fills the Tools and Help
        /// menus.
        /// </summary>
        private void pnLogo_MouseClick(object sender, MouseEventArgs e)
        {
            MenuCatalog.OpenItem("home");
        }

        private void flushLocalDNSToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Runs the platform's ipconfig with /flushdns to clear the local DNS resolver cache.
            ProcessStart.RunMe("ipconfig", "/flushdns");
        }

        private void _checkforUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.CheckForUpdatesManual();
        }

        /// <summary>
        /// Starts a manual update check on a background thread. The menu item is disabled first, so
        /// only one check runs at a time, and the worker re-enables it when done.
        /// </summary>
        private void CheckForUpdatesManual()
        {
            try
            {
                _checkforUpdatesToolStripMenuItem.Enabled = false;
                tslStatus.ForeColor = Color.Black;
                tslStatus.Text = "Checking for updates...";
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // The update check runs off the UI thread so the window stays responsive during the
            // downloads of up to 15 s each. IsBackground lets the program exit while it runs.
            Thread thread = new Thread(ManualUpdateCheckWorker);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Downloads one file fully into memory on the calling worker thread. An HTTP error status
        /// makes GetResponse throw a WebException, which ends up as a null return.
        /// </summary>
        private static byte[] DownloadBytes(string url)
        {
            try
            {
                // TLS 1.2 is added to the enabled protocols without removing others. An
                // unsupported platform error is ignored.
                try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
                catch { }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // Each download waits at most 15 seconds for a response. KeepAlive is off, so each
                // connection closes after its one request.
                req.Timeout = 15000;
                req.KeepAlive = false;
                req.UserAgent = ServiceConstants.FullProductName;
                // Bypasses the cache, so a stale manifest or signature is never reused.
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream stream = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The whole body is buffered before returning, so the verifier receives
                    // complete bytes.
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // Returns null on any failure. The caller treats a null from either download as
                // unreachable.
                return null;
            }
        }

        /// <summary>
        /// Downloads the signed manifest for the configured channel, verifies and checks it,
        /// compares versions, and then reports on the UI thread.
        /// </summary>
        private void ManualUpdateCheckWorker()
        {
            // These defaults are what gets reported if an exception escapes the steps below.
            string resultText = "Update check failed.";
            bool available = false;
            string targetUrl = "https://dnsto.me/download";
            try
            {
                // Without a configured channel, the "alpha" channel is checked.
                string channel = RegistrySettings.GetUpdateChannel() ?? "alpha";
                // The channel name becomes a path segment of the manifest location, so each
                // channel has its own manifest and signature.
                string baseUrl = string.Format("https://dnsto.me/duc/{0}", channel);
                byte[] manifestBytes = DownloadBytes(baseUrl + "/manifest.json");
                // The two downloads run one after the other, so an unreachable server can take up
                // to about 30 seconds before the failure message.
                byte[] sigBytes = DownloadBytes(baseUrl + "/manifest.json.sig");
                if (manifestBytes == null || sigBytes == null)
                {
                    resultText = "Could not reach update server. Check your connection.";
                }
                else
                {
                    // A null result means the signature did not verify or parsing failed. Nothing
                    // from the manifest is used then.
                    UpdateManifest manifest = ManifestVerifier.VerifyAndParse(manifestBytes, sigBytes);
                    if (manifest == null)
                    {
                        resultText = "Update check failed: manifest signature did not verify.";
                    }
                    else if (manifest.Product != "TalroVexDUC"
                        || !string.Equals(manifest.Channel, channel, StringComparison.OrdinalIgnoreCase))
                    {
                        resultText = "Update check failed: unexpected product or update channel.";
                    }
                    else
                    {
                        string current = ServiceConstants.Version;
                        // A newer version is reported only when the comparison returns a positive
                        // value. Equal or older versions read as up to date.
                        if (ManifestVerifier.CompareVersions(manifest.Version, current) > 0)
                        {
                            // The download page comes from the verified manifest and replaces the
                            // default page set at the top.
                            targetUrl = ManifestVerifier.GetDownloadPageUrl(manifest);
                            resultText = string.Format("Version {0} is available — opening the download page.", manifest.Version);
                            available = true;
                        }
                        else
                        {
                            resultText = string.Format("You are up to date ({0}).", current);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            // All UI changes run back on the UI thread. The menu item is re-enabled on every
            // outcome, including exceptions caught above. If the window was closed meanwhile,
            // Invoke throws, and that is only logged.
            try
            {
                this.Invoke(new Action(delegate
                {
                    try
                    {
                        tslStatus.Text = string.Format("{0}: {1}", DateTime.Now.ToShortTimeString(), resultText);
                        // A newer version is shown in the palette's border colour, and any other
                        // outcome in black.
                        tslStatus.ForeColor = available ? Palette.BorderColor : Color.Black;
                        _checkforUpdatesToolStripMenuItem.Enabled = true;
                        if (available)
                        {
                            // The browser opens automatically only when a newer version was found.
                            ProcessStart.OpenWebsite(targetUrl);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Picks a random moment 20 to 24 hours ahead as the next daily deadline. For example,
        /// draws of 21, 5 and 30 set the deadline 21 h 5 min 30 s from now.
        /// </summary>
        private void ComputeNextUpdateTime()
        {
            try
            {
                // A Guid hash seeds each Random, so instances created within the same clock tick
                // still get different sequences.
                Random rnd = new Random(Guid.NewGuid().GetHashCode());
                // Random.Next's upper bound is exclusive, so this adds 20–23 hours, 0–59 minutes
                // and 0–59 seconds. The next forced update falls between 20:00:00 and 23:59:59
                // from now.
                _nextUpdate = DateTime.Now.Add(new TimeSpan(rnd.Next(20, 24),
                    rnd.Next(0, 60), rnd.Next(0, 60)));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Starts one update, or fetches settings first if none have loaded yet. The result arrives
        /// in RefreshNowCallback.
        /// </summary>
        private void UpdateIP()
        {
            try
            {
                // Set before the branch, so even a redirected settings fetch restarts the
                // countdown. RefreshNowCallback sets it again when results arrive.
                this._lastChecked = DateTime.Now;
                // _webui becomes true only after a successful settings refresh. Until then an
                // update request fetches settings first, and that callback calls UpdateIP again
                // because updateIP is passed as true.
                if (!_webui)
                {
                    this.RefreshSettings(false, true);
                    return;
                }
                // _updateIP makes RefreshStatus show "Executing..." and suppresses its countdown
                // trigger until RefreshNowCallback clears it.
                _updateIP = true;
                // Refresh Now stays disabled until RefreshNowCallback runs, which blocks a second
                // manual update while one is running.
                btRefreshNow.Enabled = false;
                visualStateControl3.State = VisualStateEnum.Progress;
                // The remote-detection settings are read fresh from the registry on each call, so
                // changes made in Preferences apply to the next update.
                _client.UpdateAsync(RegistrySettings.GetDetectIpRemotely(), RegistrySettings.GetUseAlternativeRemoteIPDetect(), new UpdateCallbackDelegate(RefreshNowCallback));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }
    }
}
