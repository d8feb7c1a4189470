/*
 * Hosts the client's main window: a dock panel holding DX, announce, weather and WWV windows, a
 * menu bar that opens dialogs and filtered windows, and a connect combo bound to the configured
 * connection list. The constructor takes the shared ArcClientObjMgr singleton, and the handlers
 * read configuration, caches and I/O from it. A 200 ms timer runs housekeeping with the combo
 * text, refreshes the connection LED, and scrolls windows whose cache flagged new rows before
 * clearing those flags. On closing, the window bounds go to user settings, DX grids save their
 * state, and the object manager is shut down last.
 */
using System.Windows.Forms;
using ArcClientEngine.ArcForms;
using ArcClientEngine.ArcObjs;
using ArcClientUi.ArcForms;
using ArcShared;
using ArcShared.Forms;
using ArcShared.Logging;
using ArcShared.ArcUtils;
using log4net;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using WeifenLuo.WinFormsUI.Docking;

namespace ArcClientUi
{
    public class ArcClientMain : DockContent
    {
        /// <summary>
        /// One logger for the class, named after the declaring type through reflection.
        /// </summary>
        private static readonly ILog _log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Assigned once in the constructor from the singleton. It is public, so other code can
        /// reach the same manager through the form.
        /// </summary>
        public readonly ArcClientObjMgr ArcClientObjMgr;
        private DateTime startDts = DateTime.Now;
        /// <summary>
        /// True while the constructor binds the combo's DataSource, which can raise
        /// SelectedIndexChanged. The combo handler returns early while this is set, so startup
        /// never triggers a disconnect or connect.
        /// </summary>
        private bool _SplashActive = true;

        /// <summary>
        /// InitializeComponent must run first because every line after it uses controls it creates.
        /// The culture is forced to en-US on this thread, so number and date formatting here does
        /// not follow the machine locale.
        /// </summary>
        public ArcClientMain()
        {
            InitializeComponent();
            ArcShared.Forms.DesktopTypography.Apply(this);
            dockPanel.Theme = new WeifenLuo.WinFormsUI.Docking.VS2015LightTheme();
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

            try
            {
                // The combo shows each connection's Call and carries its Url as the value. The
                // combo handler later casts the selected item to ArcClientConnectDat. Any
                // exception here is only logged as fatal, and construction still finishes.
                ArcClientObjMgr = ArcClientObjMgr.Instance;
                toolStripConnectCboBox.ComboBox.DataSource = ArcClientObjMgr.Caches.ArcConnects.List;
                toolStripConnectCboBox.ComboBox.DisplayMember = "Call";
                toolStripConnectCboBox.ComboBox.ValueMember = "Url";
            }
            catch (Exception argg)
            {
                _log.Fatal(argg.Message);
            }

            // Cleared only after binding, so from here on a user's selection in the combo reaches
            // the connect logic.
            _SplashActive = false;
        }
        /// <summary>
        /// Write-only. It sets the combo text, which timer1_Tick passes to Housekeeping on its next
        /// tick.
        /// </summary>
        public string Connect
        {
            set { toolStripConnectCboBox.Text = value; }
        }

        /// <summary>
        /// Syncs the two multimedia check marks from config, then opens one DX window with the
        /// default filter. The app therefore starts with a DX window already docked.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            mnuMultimediaFullAnnounce.Checked = ArcClientObjMgr.Cfg.Multimedia.FullAnnounce;
            mnuMultimediaAlert.Checked = ArcClientObjMgr.Cfg.Multimedia.Alert;
            mnuViewDxDefaultFilter_Click(null, null);
        }

        private void mnuFileExit_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Uses RestoreBounds when the form is maximized or minimized, so the saved size and
        /// location are those of the normal window state. Settings are saved first, then DX grids,
        /// and ShutDown runs only after the grids have saved.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            //---------------------------------------------------------------------------
            // save our window size/position

            var rect = (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds);
            var prop = Properties.Settings.Default;

            prop.MainFormSize = rect.Size;
            prop.MainFormLocation = rect.Location;
            prop.Save();

            //------------------------------------------------------------------------------------
            // we have DX grids to save

            foreach (var dc in dockPanel.Documents)
            {
                // Only documents whose tab text is exactly "DX" are saved. The cast assumes every
                // document with that tab text is a DxWindow.
                if (dc.DockHandler.TabText == "DX")
                {
                    ((DxWindow)dc).SaveGridState();
                }
            }
            // shut it down
            ArcClientObjMgr.ShutDown();
        }

        /// <summary>
        /// Returns the filter of the first document whose tab text starts with "DX", in
        /// dockPanel.Documents order. Returns an empty string when no such window is open, so
        /// callers never get null.
        /// </summary>
        public string GetDxWindowFilter()
        {
            var wnd = GetDxWindow();
            return wnd != null ? wnd.Filter : string.Empty;
        }

        private DxWindow GetDxWindow()
        {
            foreach (var dc in dockPanel.Documents)
            {
                if (dc.DockHandler.TabText.StartsWith("DX"))
                    return (DxWindow)dc;
            }
            return null;
        }

        /// <summary>
        /// Runs every 200 ms, the interval set in InitializeComponent. An exception is logged at
        /// Error level and swallowed, so the timer keeps ticking.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                // flush cache and connect new 
                ArcClientObjMgr.Housekeeping(toolStripConnectCboBox.Text);
                // A green LED means the manager reports a connection and a red LED means it does
                // not. The LED is refreshed on every tick, whatever the button's own checked state
                // is.
                toolStripConnectButton.Image = ArcClientObjMgr.IsConnected ? Properties.Resources.LedGrn : Properties.Resources.LedRed;
                AutoScrollWindows();
            }
            catch (Exception e1)
            {
                _log.Error(e1.Message);
            }
        }

        /// <summary>
        /// A window scrolls only when two things hold: its Auto-Scroll menu item is checked and its
        /// cache has ScrollNeeded set. With two DX windows open, one DX flag scrolls both of them,
        /// because the flags are cleared only after the loop.
        /// </summary>
        private void AutoScrollWindows()
        {
            foreach (var dc in dockPanel.Documents)
            {
                if (dc is DxWindow)
                {
                    if (mnuAutoScrollDx.Checked && ArcClientObjMgr.Caches.Dx.ScrollNeeded)
                        ((DxWindow)dc).AutoScrollGrid();
                }
                else if (dc is AnnWindow)
                {
                    if (mnuAutoScrollAnn.Checked && ArcClientObjMgr.Caches.Ann.ScrollNeeded)
                        ((AnnWindow)dc).AutoScrollGrid();
                }
                else if (dc is WxWindow)
                {
                    if (mnuAutoScrollWx.Checked && ArcClientObjMgr.Caches.Wx.ScrollNeeded)
                        ((WxWindow)dc).AutoScrollGrid();
                }
            }

            // Flags are cleared on every tick whether or not any window scrolled. A flag raised
            // while auto-scroll is unchecked is dropped and is not applied when the item is
            // checked again.
            ArcClientObjMgr.Caches.Dx.ScrollNeeded = false;
            ArcClientObjMgr.Caches.Ann.ScrollNeeded = false;
            ArcClientObjMgr.Caches.Wx.ScrollNeeded = false;
        }


        #region menu handlers

        /// <summary>
        /// Each click opens a new WWV window. Init receives the manager before Show docks the
        /// window, the same order the Launch* helpers use.
        /// </summary>
        private void mnuViewWwv_Click(object sender, EventArgs e)
        {
            var wnd = new WwvWindow();
            wnd.Init(ArcClientObjMgr);
            wnd.Show(dockPanel);
        }

        #endregion

        #region auto scroll menu

        /// <summary>
        /// These handlers only flip the check mark. AutoScrollWindows reads the mark on each tick,
        /// and all three start checked.
        /// </summary>
        private void mnuAutoScrollDx_Click(object sender, EventArgs e)
        {
            mnuAutoScrollDx.Checked = !mnuAutoScrollDx.Checked;
        }

        private void mnuAutoScrollAnn_Click(object sender, EventArgs e)
        {
            mnuAutoScrollAnn.Checked = !mnuAutoScrollAnn.Checked;
        }

        private void mnuAutoScrollWx_Click(object sender, EventArgs e)
        {
            mnuAutoScrollWx.Checked = !mnuAutoScrollWx.Checked;
        }

        #endregion

        #region tools menu

        /// <summary>
        /// Passes the configured country-file URL to the update dialog and blocks until the dialog
        /// closes.
        /// </summary>
        private void mnuToolsUpdateCty_Click(object sender, EventArgs e)
        {
            var frm = new FrmUpdateCty(ArcClientObjMgr.Cfg.Cty.Url);
            frm.ShowDialog();
        }

        private void mnuToolsSettings_Click(object sender, EventArgs e)
        {
            var frm = new FrmSettings(ArcClientObjMgr);
            frm.ShowDialog();
        }

        #endregion

        #region connect combo handler

        /// <summary>
        /// Any selection first drops the current connection. It then connects only when the entry
        /// is a real ArcClientConnectDat and not the "(select)" placeholder.
        /// </summary>
        private void toolStripConnectCboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // do nothing if we are initializing the app
            if (_SplashActive)
                return;

            // make user go back to the settings form to fix
            if (!UtilsCallsign.IsValidCall(ArcClientObjMgr.Cfg.Call))
            {
                // A connection is refused until the configured callsign passes validation. The
                // combo goes back to the first entry so that no connect happens.
                MessageBox.Show(@"Please set your callsign in the Tools>Settings menu.", @"Invalid Callsign",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                toolStripConnectCboBox.SelectedIndex = 0;
                return;
            }

            // Disconnect always comes first, so picking "(select)" only disconnects and picking
            // another entry switches connections.
            ArcClientObjMgr.Io.Disconnect();

            if (toolStripConnectCboBox.Text != @"(select)")
            {
                if (toolStripConnectCboBox.SelectedItem is ArcClientEngine.ArcCaches.ArcClientConnectDat item)
                {
                    ArcClientObjMgr.Io.Connect(item);
                }
            }
        }

        #endregion


        /// <summary>
        /// Launches the external Telnet program against localhost on the configured telnet server
        /// port. An exception from starting the process is shown in a message box instead of being
        /// thrown.
        /// </summary>
        private void mnuViewTelnet_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("Telnet", "localhost " + ArcClientObjMgr.Cfg.TelnetServer.Port);
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, @"Operation error");
            }
        }

        private void mnuGraphDxSpotRates_Click(object sender, EventArgs e)
        {
            var frm = new DxSpotRateGraph(ArcClientObjMgr);
            frm.ShowDialog();
        }

        private void mnuGraphSkimSpotRates_Click(object sender, EventArgs e)
        {
            var frm = new SkimmerSpotRateGraph(ArcClientObjMgr);
            frm.ShowDialog();
        }

        /// <summary>
        /// The three filter viewers share one dialog, and the FilterType argument picks the DX,
        /// announce or weather set.
        /// </summary>
        private void mnuFiltersDx_Click(object sender, EventArgs e)
        {
            var frm = new FilterViewer(ArcClientObjMgr, FilterType.Dx);
            frm.ShowDialog();
        }

        private void mnuFiltersAnn_Click(object sender, EventArgs e)
        {
            var frm = new FilterViewer(ArcClientObjMgr, FilterType.Ann);
            frm.ShowDialog();
        }

        private void mnuFiltersWx_Click(object sender, EventArgs e)
        {
            var frm = new FilterViewer(ArcClientObjMgr, FilterType.Wx);
            frm.ShowDialog();
        }

        /// <summary>
        /// Uses the filter name and filter text configured as the DX default. MainForm_Load calls
        /// this with null arguments, which the method never reads.
        /// </summary>
        private void mnuViewDxDefaultFilter_Click(object sender, EventArgs e)
        {
            LaunchDxWindow(ArcClientObjMgr.Cfg.Filters.Dx.DefaultFilterName, ArcClientObjMgr.Cfg.Filters.Dx.DefaultFilter);
        }

        /// <summary>
        /// Empty name and filter give a DX window with no filter set.
        /// </summary>
        private void mnuViewDxOpenFilter_Click(object sender, EventArgs e)
        {
            // show an empty window
            LaunchDxWindow(string.Empty, string.Empty);
        }

        /// <summary>
        /// The picker is modal, and a DX window opens only when it closes with OK, using the name
        /// and filter chosen in it.
        /// </summary>
        private void mnuViewDxFilterList_Click(object sender, EventArgs e)
        {
            var frm = new FilterPicker(ArcClientObjMgr, FilterType.Dx);
            frm.ShowDialog();

            if (frm.DialogResult == DialogResult.OK)
                LaunchDxWindow(frm.FilterName, frm.Filter);
        }

        /// <summary>
        /// FilterName and Filter are set in the initializer, before Init, so Init already sees
        /// them. Show then docks the window into the panel as a document.
        /// </summary>
        private void LaunchDxWindow(string filterName, string filter)
        {
            var wnd = new DxWindow { FilterName = filterName, Filter = filter };
            wnd.Init(ArcClientObjMgr);
            wnd.Show(dockPanel);
        }

        /// <summary>
        /// Announce windows follow the same three entry points as DX: the configured default, an
        /// empty filter, or a picker result.
        /// </summary>
        private void mnuViewAnnDefaultFilter_Click(object sender, EventArgs e)
        {
            LaunchAnnWindow(ArcClientObjMgr.Cfg.Filters.Ann.DefaultFilterName,
                            ArcClientObjMgr.Cfg.Filters.Ann.DefaultFilter);
        }

        private void mnuViewAnnOpenFilter_Click(object sender, EventArgs e)
        {
            // show an empty window
            LaunchAnnWindow(string.Empty, string.Empty);
        }

        private void mnuViewAnnFilterList_Click(object sender, EventArgs e)
        {
            var frm = new FilterPicker(ArcClientObjMgr, FilterType.Ann);
            frm.ShowDialog();

            if (frm.DialogResult == DialogResult.OK)
                LaunchAnnWindow(frm.FilterName, frm.Filter);
        }

        /// <summary>
        /// Same order as LaunchDxWindow: set the filter properties, then Init with the manager,
        /// then Show in the dock panel.
        /// </summary>
        private void LaunchAnnWindow(string filterName, string filter)
        {
            var wnd = new AnnWindow { FilterName = filterName, Filter = filter };
            wnd.Init(ArcClientObjMgr);
            wnd.Show(dockPanel);
        }

        /// <summary>
        /// Weather windows use the weather default filter name and filter from config.
        /// </summary>
        private void mnuViewWxDefaultFilter_Click(object sender, EventArgs e)
        {
            LaunchWxWindow(ArcClientObjMgr.Cfg.Filters.Wx.DefaultFilterName, 
                           ArcClientObjMgr.Cfg.Filters.Wx.DefaultFilter);
        }

        private void mnuViewWxOpenFilter_Click(object sender, EventArgs e)
        {
            // show an empty window
            LaunchWxWindow(string.Empty, string.Empty);
        }

        private void mnuViewWxFilterList_Click(object sender, EventArgs e)
        {
            var frm = new FilterPicker(ArcClientObjMgr, FilterType.Wx);
            frm.ShowDialog();

            if (frm.DialogResult == DialogResult.OK)
                LaunchWxWindow(frm.FilterName, frm.Filter);
        }

        /// <summary>
        /// Same construction order as the DX and announce launchers.
        /// </summary>
        private void LaunchWxWindow(string filterName, string filter)
        {
            var wnd = new WxWindow { FilterName = filterName, Filter = filter };
            wnd.Init(ArcClientObjMgr);
            wnd.Show(dockPanel);
        }

        #region Multimedia menu

        private void mnuMultimediaSetup_Click(object sender, EventArgs e)
        {
            var frm = new CfgMultimedia(ArcClientObjMgr);
            frm.ShowDialog();
        }

        /// <summary>
        /// The config value is the source of truth. It is toggled first, and the check mark is then
        /// copied from it, so the menu and config cannot drift apart.
        /// </summary>
        private void mnuMultimediaFullAnnounce_Click(object sender, EventArgs e)
        {
            ArcClientObjMgr.Cfg.Multimedia.FullAnnounce = !ArcClientObjMgr.Cfg.Multimedia.FullAnnounce;
            mnuMultimediaFullAnnounce.Checked = ArcClientObjMgr.Cfg.Multimedia.FullAnnounce;
        }

        private void mnuMultimediaAlert_Click(object sender, EventArgs e)
        {
            ArcClientObjMgr.Cfg.Multimedia.Alert = !ArcClientObjMgr.Cfg.Multimedia.Alert;
            mnuMultimediaAlert.Checked = ArcClientObjMgr.Cfg.Multimedia.Alert;
        }

        #endregion

        /// <summary>
        /// Opens the shared log viewer on ArcClient.log in client mode (isServer false). The
        /// optional callbacks and tips are left null.
        /// </summary>
        private void mnuHelpLogFile_Click(object sender, EventArgs e)
        {
            var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            LogViewer.ShowWindow(
                owner: this,
                logFilePrimary: "ArcClient.log",
                isServer: false,
                titleInfix: "Combined",
                nodeCallsignProvider: null,
                transcriptFilenameTemplate: null,
                showListenerStats: null,
                tips: null,
                openTranscriptsFolder: null);
        }

        /// <summary>
        /// UseShellExecute lets the shell open the address in the default browser. Without it,
        /// Process.Start would try to run the address as an executable.
        /// </summary>
        private void mnuHelpWwwWelvonex_Click(object sender, EventArgs e)
        {
            var startInfo = new ProcessStartInfo("https://arc-project.example") { UseShellExecute = true };
            Process.Start(startInfo);
        }
        
        /// <summary>
        /// The About dialog shows the configured callsign and the long version string with bitness.
        /// </summary>
        private void mnuHelpAbout_Click(object sender, EventArgs e)
        {
            var frm = new HelpAboutClient();
            frm.Init(ArcClientObjMgr.Cfg.Call, UtilsVersion.LongVersionAndBits);
            frm.ShowDialog();
        }

        private void mnuFiltersDxWizard_Click(object sender, EventArgs e)
        {
            var frm = new DxFilterWizard(ArcClientObjMgr);
            frm.ShowDialog();
        }
        /// <summary>
        /// Sending a spot needs the first client in Io.ArxClients to be connected. Otherwise only a
        /// warning is shown and no dialog opens.
        /// </summary>
        private void mnuSpotDx_Click(object sender, EventArgs e)
        {
            //----- verify connection
            if (ArcClientObjMgr.Io.ArxClients[0].IsConnected)
            {
                var frm = new SpotDx(ArcClientObjMgr);
                frm.ShowDialog();
            }
            else
                MessageBox.Show("There is currently no connection to send a spot to.", "No Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        private void mnuSpotAnn_Click(object sender, EventArgs e)
        {
            //----- verify connection
            if (ArcClientObjMgr.Io.ArxClients[0].IsConnected)
            {
                // The same dialog serves announce and weather spots: true comes from the Announce
                // menu and false from Weather.
                var frm = new SpotAnnWx(ArcClientObjMgr, true);
                frm.ShowDialog();
            }
            else
                MessageBox.Show("There is currently no connection to send a spot to.", "No Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void mnuSpotWx_Click(object sender, EventArgs e)
        {
            //----- verify connection
            if (ArcClientObjMgr.Io.ArxClients[0].IsConnected)
            {
                var frm = new SpotAnnWx(ArcClientObjMgr, false);
                frm.ShowDialog();
            }
            else
                MessageBox.Show("There is currently no connection to send a spot to.", "No Connection", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        }

        private void mnuHelp_Click(object sender, EventArgs e)
        {

        }

        private void mnuViewNetworkWorldWide_Click(object sender, EventArgs e)
        {
            var frm = new DxClusterNetwork(ArcClientObjMgr);
            frm.ShowDialog();
        }

        /// <summary>
        /// The document path is built from the executable's folder plus Cfg\Docs and is handed to
        /// Process.Start.
        /// </summary>
        private void mnuHelpLogDocs_Click(object sender, EventArgs e)
        {
            var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Process.Start(exePath + @"\Cfg\Docs\AR-ClusterClient.doc");
        }

        /// <summary>
        /// Greys out Help &gt; Log File for callers that must not offer log viewing.
        /// </summary>
        public void DisableLogViewing()
        {
            mnuHelpLogFile.Enabled = false;
        }
        /// <summary>
        /// Replaces the callsign only while it is still the placeholder "MyCall". A callsign the
        /// user has already set is kept.
        /// </summary>
        public void CheckCall(string nodeCall)
        {
            if (ArcClientObjMgr.Cfg.Call == @"MyCall")
                ArcClientObjMgr.Cfg.Call = nodeCall;
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Owns timer1, so the Dispose override releases the timer together with the form.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private StatusStrip statusStrip1;
        private DockPanel dockPanel;
        private MenuStrip menuStrip;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuFileExit;
        private ToolStripMenuItem mnuView;
        private ToolStripMenuItem mnuViewDx;
        private ToolStripMenuItem mnuViewAnn;
        private ToolStripMenuItem mnuViewWx;
        private ToolStripMenuItem mnuViewWwv;
        private System.Windows.Forms.Timer timer1;
        private ToolStrip toolStrip1;
        private ToolStripLabel toolStripLabel1;
        private ToolStripComboBox toolStripConnectCboBox;
        private ToolStripButton toolStripConnectButton;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem mnuAutoScroll;
        private ToolStripMenuItem mnuAutoScrollDx;
        private ToolStripMenuItem mnuAutoScrollAnn;
        private ToolStripMenuItem mnuAutoScrollWx;
        private ToolStripMenuItem mnuTools;
        private ToolStripMenuItem mnuToolsUpdateCty;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem mnuToolsSettings;
        private ToolStripMenuItem mnuHelp;
        private ToolStripMenuItem mnuHelpWwwWelvonex;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem mnuHelpAbout;
        private ToolStripMenuItem mnuViewTelnet;
        private ToolStripSeparator toolStripMenuItem3;
        private ToolStripMenuItem mnuGraph;
        private ToolStripMenuItem mnuGraphDxSpotRates;
        private ToolStripMenuItem mnuGraphSkimSpotRates;
        private ToolStripMenuItem mnuFilters;
        private ToolStripMenuItem mnuFiltersDx;
        private ToolStripMenuItem mnuFiltersAnn;
        private ToolStripMenuItem mnuFiltersWx;
        private ToolStripMenuItem mnuViewDxDefaultFilter;
        private ToolStripMenuItem mnuViewDxOpenFilter;
        private ToolStripMenuItem mnuViewDxFilterList;
        private ToolStripMenuItem mnuViewAnnDefaultFilter;
        private ToolStripMenuItem mnuViewAnnOpenFilter;
        private ToolStripMenuItem mnuViewAnnFilterList;
        private ToolStripMenuItem mnuViewWxDefaultFilter;
        private ToolStripMenuItem mnuViewWxOpenFilter;
        private ToolStripMenuItem mnuViewWxFilterList;
        private ToolStripMenuItem mnuMultimedia;
        private ToolStripMenuItem mnuMultimediaSetup;
        private ToolStripSeparator toolStripMenuItem4;
        private ToolStripMenuItem mnuMultimediaFullAnnounce;
        private ToolStripMenuItem mnuMultimediaAlert;
        private ToolStripMenuItem mnuHelpLogFile;
        private ToolStripSeparator toolStripMenuItem6;
        private ToolStripSeparator toolStripMenuItem5;
        private ToolStripMenuItem mnuFiltersDxWizard;
        private ToolStripMenuItem mnuSpot;
        private ToolStripMenuItem mnuSpotDx;
        private ToolStripMenuItem mnuSpotAnn;
        private ToolStripMenuItem mnuSpotWx;
        private ToolStripMenuItem mnuViewNetwork;
        private ToolStripMenuItem mnuViewNetworkWorldWide;
        private ToolStripSeparator toolStripMenuItem7;
        private ToolStripContainer toolStripContainer1;
        private ToolStripMenuItem mnuHelpLogDocs;
        private ToolStripSeparator toolStripMenuItem8;

        /// <summary>
        /// Disposes the designer container only for an explicit dispose, then lets the base class
        /// release the rest.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls, the menu tree and the toolbar, and wires each Click to the handlers
        /// above. It also enables the 200 ms timer. Ticks arrive through the message loop, so none
        /// runs before the constructor returns.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var dockPanelSkin1 = new DockPanelSkin();
            var autoHideStripSkin1 = new AutoHideStripSkin();
            var dockPanelGradient1 = new DockPanelGradient();
            var tabGradient1 = new TabGradient();
            var dockPaneStripSkin1 = new DockPaneStripSkin();
            var dockPaneStripGradient1 = new DockPaneStripGradient();
            var tabGradient2 = new TabGradient();
            var dockPanelGradient2 = new DockPanelGradient();
            var tabGradient3 = new TabGradient();
            var dockPaneStripToolWindowGradient1 = new DockPaneStripToolWindowGradient();
            var tabGradient4 = new TabGradient();
            var tabGradient5 = new TabGradient();
            var dockPanelGradient3 = new DockPanelGradient();
            var tabGradient6 = new TabGradient();
            var tabGradient7 = new TabGradient();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(ArcClientMain));
            statusStrip1 = new StatusStrip();
            dockPanel = new DockPanel();
            menuStrip = new MenuStrip();
            mnuFile = new ToolStripMenuItem();
            mnuFileExit = new ToolStripMenuItem();
            mnuView = new ToolStripMenuItem();
            mnuViewNetwork = new ToolStripMenuItem();
            mnuViewNetworkWorldWide = new ToolStripMenuItem();
            toolStripMenuItem7 = new ToolStripSeparator();
            mnuViewTelnet = new ToolStripMenuItem();
            toolStripMenuItem3 = new ToolStripSeparator();
            mnuViewDx = new ToolStripMenuItem();
            mnuViewDxDefaultFilter = new ToolStripMenuItem();
            mnuViewDxOpenFilter = new ToolStripMenuItem();
            mnuViewDxFilterList = new ToolStripMenuItem();
            mnuViewAnn = new ToolStripMenuItem();
            mnuViewAnnDefaultFilter = new ToolStripMenuItem();
            mnuViewAnnOpenFilter = new ToolStripMenuItem();
            mnuViewAnnFilterList = new ToolStripMenuItem();
            mnuViewWx = new ToolStripMenuItem();
            mnuViewWxDefaultFilter = new ToolStripMenuItem();
            mnuViewWxOpenFilter = new ToolStripMenuItem();
            mnuViewWxFilterList = new ToolStripMenuItem();
            mnuViewWwv = new ToolStripMenuItem();
            mnuFilters = new ToolStripMenuItem();
            mnuFiltersDx = new ToolStripMenuItem();
            mnuFiltersAnn = new ToolStripMenuItem();
            mnuFiltersWx = new ToolStripMenuItem();
            toolStripMenuItem5 = new ToolStripSeparator();
            mnuFiltersDxWizard = new ToolStripMenuItem();
            mnuAutoScroll = new ToolStripMenuItem();
            mnuAutoScrollDx = new ToolStripMenuItem();
            mnuAutoScrollAnn = new ToolStripMenuItem();
            mnuAutoScrollWx = new ToolStripMenuItem();
            mnuSpot = new ToolStripMenuItem();
            mnuSpotDx = new ToolStripMenuItem();
            mnuSpotAnn = new ToolStripMenuItem();
            mnuSpotWx = new ToolStripMenuItem();
            mnuGraph = new ToolStripMenuItem();
            mnuGraphDxSpotRates = new ToolStripMenuItem();
            mnuGraphSkimSpotRates = new ToolStripMenuItem();
            mnuMultimedia = new ToolStripMenuItem();
            mnuMultimediaSetup = new ToolStripMenuItem();
            toolStripMenuItem4 = new ToolStripSeparator();
            mnuMultimediaFullAnnounce = new ToolStripMenuItem();
            mnuMultimediaAlert = new ToolStripMenuItem();
            mnuTools = new ToolStripMenuItem();
            mnuToolsUpdateCty = new ToolStripMenuItem();
            toolStripMenuItem2 = new ToolStripSeparator();
            mnuToolsSettings = new ToolStripMenuItem();
            mnuHelp = new ToolStripMenuItem();
            mnuHelpLogDocs = new ToolStripMenuItem();
            toolStripMenuItem8 = new ToolStripSeparator();
            mnuHelpLogFile = new ToolStripMenuItem();
            toolStripMenuItem6 = new ToolStripSeparator();
            mnuHelpWwwWelvonex = new ToolStripMenuItem();
            toolStripMenuItem1 = new ToolStripSeparator();
            mnuHelpAbout = new ToolStripMenuItem();
            timer1 = new System.Windows.Forms.Timer(components);
            toolStrip1 = new ToolStrip();
            toolStripLabel1 = new ToolStripLabel();
            toolStripConnectCboBox = new ToolStripComboBox();
            toolStripConnectButton = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            toolStripContainer1 = new ToolStripContainer();
            menuStrip.SuspendLayout();
            toolStrip1.SuspendLayout();
            toolStripContainer1.BottomToolStripPanel.SuspendLayout();
            toolStripContainer1.ContentPanel.SuspendLayout();
            toolStripContainer1.TopToolStripPanel.SuspendLayout();
            toolStripContainer1.SuspendLayout();
            SuspendLayout();
            // 
            // statusStrip1
            // 
            statusStrip1.Dock = DockStyle.None;
            statusStrip1.Location = new Point(0, 0);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(868, 22);
            statusStrip1.TabIndex = 1;
            statusStrip1.Text = "statusStrip1";
            // 
            // dockPanel
            // 
            dockPanel.ActiveAutoHideContent = null;
            dockPanel.Dock = DockStyle.Fill;
            dockPanel.DockBackColor = SystemColors.AppWorkspace;
            dockPanel.DockBottomPortion = 150D;
            dockPanel.DockLeftPortion = 200D;
            dockPanel.DockRightPortion = 200D;
            dockPanel.DockTopPortion = 150D;
            dockPanel.DocumentStyle = DocumentStyle.DockingSdi;
            dockPanel.Location = new Point(0, 0);
            dockPanel.Name = "dockPanel";
            dockPanel.Size = new Size(868, 438);
            dockPanelGradient1.EndColor = SystemColors.ControlLight;
            dockPanelGradient1.StartColor = SystemColors.ControlLight;
            autoHideStripSkin1.DockStripGradient = dockPanelGradient1;
            tabGradient1.EndColor = SystemColors.Control;
            tabGradient1.StartColor = SystemColors.Control;
            tabGradient1.TextColor = SystemColors.ControlDarkDark;
            autoHideStripSkin1.TabGradient = tabGradient1;
            autoHideStripSkin1.TextFont = new Font("Tahoma", 8.25F);
            dockPanelSkin1.AutoHideStripSkin = autoHideStripSkin1;
            tabGradient2.EndColor = SystemColors.ControlLightLight;
            tabGradient2.StartColor = SystemColors.ControlLightLight;
            tabGradient2.TextColor = SystemColors.ControlText;
            dockPaneStripGradient1.ActiveTabGradient = tabGradient2;
            dockPanelGradient2.EndColor = SystemColors.Control;
            dockPanelGradient2.StartColor = SystemColors.Control;
            dockPaneStripGradient1.DockStripGradient = dockPanelGradient2;
            tabGradient3.EndColor = SystemColors.ControlLight;
            tabGradient3.StartColor = SystemColors.ControlLight;
            tabGradient3.TextColor = SystemColors.ControlText;
            dockPaneStripGradient1.InactiveTabGradient = tabGradient3;
            dockPaneStripSkin1.DocumentGradient = dockPaneStripGradient1;
            dockPaneStripSkin1.TextFont = new Font("Tahoma", 8.25F);
            tabGradient4.EndColor = SystemColors.ActiveCaption;
            tabGradient4.LinearGradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            tabGradient4.StartColor = SystemColors.GradientActiveCaption;
            tabGradient4.TextColor = SystemColors.ActiveCaptionText;
            dockPaneStripToolWindowGradient1.ActiveCaptionGradient = tabGradient4;
            tabGradient5.EndColor = SystemColors.Control;
            tabGradient5.StartColor = SystemColors.Control;
            tabGradient5.TextColor = SystemColors.ControlText;
            dockPaneStripToolWindowGradient1.ActiveTabGradient = tabGradient5;
            dockPanelGradient3.EndColor = SystemColors.ControlLight;
            dockPanelGradient3.StartColor = SystemColors.ControlLight;
            dockPaneStripToolWindowGradient1.DockStripGradient = dockPanelGradient3;
            tabGradient6.EndColor = SystemColors.InactiveCaption;
            tabGradient6.LinearGradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            tabGradient6.StartColor = SystemColors.GradientInactiveCaption;
            tabGradient6.TextColor = SystemColors.InactiveCaptionText;
            dockPaneStripToolWindowGradient1.InactiveCaptionGradient = tabGradient6;
            tabGradient7.EndColor = Color.Transparent;
            tabGradient7.StartColor = Color.Transparent;
            tabGradient7.TextColor = SystemColors.ControlDarkDark;
            dockPaneStripToolWindowGradient1.InactiveTabGradient = tabGradient7;
            dockPaneStripSkin1.ToolWindowGradient = dockPaneStripToolWindowGradient1;
            dockPanelSkin1.DockPaneStripSkin = dockPaneStripSkin1;
            dockPanel.TabIndex = 2;
            // 
            // menuStrip
            // 
            menuStrip.Dock = DockStyle.None;
            menuStrip.GripStyle = ToolStripGripStyle.Visible;
            menuStrip.Items.AddRange(new ToolStripItem[] {
                mnuFile, mnuView, mnuFilters, mnuAutoScroll, mnuSpot, mnuGraph, mnuMultimedia, mnuTools, mnuHelp});
            menuStrip.Location = new Point(3, 25);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(447, 24);
            menuStrip.Stretch = false;
            menuStrip.TabIndex = 4;
            menuStrip.Text = "menuStrip1";
            // 
            // mnuFile
            // 
            mnuFile.DropDownItems.AddRange(new ToolStripItem[] { mnuFileExit });
            mnuFile.Name = "mnuFile";
            mnuFile.Size = new Size(35, 20);
            mnuFile.Text = "File";
            // 
            // mnuFileExit
            // 
            mnuFileExit.Name = "mnuFileExit";
            mnuFileExit.Size = new Size(103, 22);
            mnuFileExit.Text = "Exit";
            mnuFileExit.Click += mnuFileExit_Click;
            // 
            // mnuView
            // 
            mnuView.DropDownItems.AddRange(new ToolStripItem[] {
                mnuViewNetwork, toolStripMenuItem7, mnuViewTelnet, toolStripMenuItem3, mnuViewDx, mnuViewAnn, mnuViewWx, mnuViewWwv});
            mnuView.Name = "mnuView";
            mnuView.Size = new Size(41, 20);
            mnuView.Text = "View";
            // 
            // mnuViewNetwork
            // 
            mnuViewNetwork.DropDownItems.AddRange(new ToolStripItem[] { mnuViewNetworkWorldWide });
            mnuViewNetwork.Name = "mnuViewNetwork";
            mnuViewNetwork.Size = new Size(178, 22);
            mnuViewNetwork.Text = "DX Cluster Network";
            // 
            // mnuViewNetworkWorldWide
            // 
            mnuViewNetworkWorldWide.Name = "mnuViewNetworkWorldWide";
            mnuViewNetworkWorldWide.Size = new Size(140, 22);
            mnuViewNetworkWorldWide.Text = "World Wide";
            mnuViewNetworkWorldWide.Click += mnuViewNetworkWorldWide_Click;
            // 
            // toolStripMenuItem7
            // 
            toolStripMenuItem7.Name = "toolStripMenuItem7";
            toolStripMenuItem7.Size = new Size(175, 6);
            // 
            // mnuViewTelnet
            // 
            mnuViewTelnet.Name = "mnuViewTelnet";
            mnuViewTelnet.Size = new Size(178, 22);
            mnuViewTelnet.Text = "Telnet (localhost)";
            mnuViewTelnet.Click += mnuViewTelnet_Click;
            // 
            // toolStripMenuItem3
            // 
            toolStripMenuItem3.Name = "toolStripMenuItem3";
            toolStripMenuItem3.Size = new Size(175, 6);
            // 
            // mnuViewDx
            // 
            mnuViewDx.DropDownItems.AddRange(new ToolStripItem[] {
                mnuViewDxDefaultFilter, mnuViewDxOpenFilter, mnuViewDxFilterList});
            mnuViewDx.Name = "mnuViewDx";
            mnuViewDx.Size = new Size(178, 22);
            mnuViewDx.Text = "DX";
            // 
            // mnuViewDxDefaultFilter
            // 
            mnuViewDxDefaultFilter.Name = "mnuViewDxDefaultFilter";
            mnuViewDxDefaultFilter.Size = new Size(147, 22);
            mnuViewDxDefaultFilter.Text = "Default Filter";
            mnuViewDxDefaultFilter.Click += mnuViewDxDefaultFilter_Click;
            // 
            // mnuViewDxOpenFilter
            // 
            mnuViewDxOpenFilter.Name = "mnuViewDxOpenFilter";
            mnuViewDxOpenFilter.Size = new Size(147, 22);
            mnuViewDxOpenFilter.Text = "Open Filter";
            mnuViewDxOpenFilter.Click += mnuViewDxOpenFilter_Click;
            // 
            // mnuViewDxFilterList
            // 
            mnuViewDxFilterList.Name = "mnuViewDxFilterList";
            mnuViewDxFilterList.Size = new Size(147, 22);
            mnuViewDxFilterList.Text = "Filter List";
            mnuViewDxFilterList.Click += mnuViewDxFilterList_Click;
            // 
            // mnuViewAnn
            // 
            mnuViewAnn.DropDownItems.AddRange(new ToolStripItem[] {
                mnuViewAnnDefaultFilter, mnuViewAnnOpenFilter, mnuViewAnnFilterList});
            mnuViewAnn.Name = "mnuViewAnn";
            mnuViewAnn.Size = new Size(178, 22);
            mnuViewAnn.Text = "Announce";
            // 
            // mnuViewAnnDefaultFilter
            // 
            mnuViewAnnDefaultFilter.Name = "mnuViewAnnDefaultFilter";
            mnuViewAnnDefaultFilter.Size = new Size(147, 22);
            mnuViewAnnDefaultFilter.Text = "Default Filter";
            mnuViewAnnDefaultFilter.Click += mnuViewAnnDefaultFilter_Click;
            // 
            // mnuViewAnnOpenFilter
            // 
            mnuViewAnnOpenFilter.Name = "mnuViewAnnOpenFilter";
            mnuViewAnnOpenFilter.Size = new Size(147, 22);
            mnuViewAnnOpenFilter.Text = "Open Filter";
            mnuViewAnnOpenFilter.Click += mnuViewAnnOpenFilter_Click;
            // 
            // mnuViewAnnFilterList
            // 
            mnuViewAnnFilterList.Name = "mnuViewAnnFilterList";
            mnuViewAnnFilterList.Size = new Size(147, 22);
            mnuViewAnnFilterList.Text = "Filter List";
            mnuViewAnnFilterList.Click += mnuViewAnnFilterList_Click;
            // 
            // mnuViewWx
            // 
            mnuViewWx.DropDownItems.AddRange(new ToolStripItem[] {
                mnuViewWxDefaultFilter, mnuViewWxOpenFilter, mnuViewWxFilterList});
            mnuViewWx.Name = "mnuViewWx";
            mnuViewWx.Size = new Size(178, 22);
            mnuViewWx.Text = "Weather";
            // 
            // mnuViewWxDefaultFilter
            // 
            mnuViewWxDefaultFilter.Name = "mnuViewWxDefaultFilter";
            mnuViewWxDefaultFilter.Size = new Size(147, 22);
            mnuViewWxDefaultFilter.Text = "Default Filter";
            mnuViewWxDefaultFilter.Click += mnuViewWxDefaultFilter_Click;
            // 
            // mnuViewWxOpenFilter
            // 
            mnuViewWxOpenFilter.Name = "mnuViewWxOpenFilter";
            mnuViewWxOpenFilter.Size = new Size(147, 22);
            mnuViewWxOpenFilter.Text = "Open Filter";
            mnuViewWxOpenFilter.Click += mnuViewWxOpenFilter_Click;
            // 
            // mnuViewWxFilterList
            // 
            mnuViewWxFilterList.Name = "mnuViewWxFilterList";
            mnuViewWxFilterList.Size = new Size(147, 22);
            mnuViewWxFilterList.Text = "Filter List";
            mnuViewWxFilterList.Click += mnuViewWxFilterList_Click;
            // 
            // mnuViewWwv
            // 
            mnuViewWwv.Name = "mnuViewWwv";
            mnuViewWwv.Size = new Size(178, 22);
            mnuViewWwv.Text = "WWV";
            mnuViewWwv.Click += mnuViewWwv_Click;
            // 
            // mnuFilters
            // 
            mnuFilters.DropDownItems.AddRange(new ToolStripItem[] {
                mnuFiltersDx, mnuFiltersAnn, mnuFiltersWx, toolStripMenuItem5, mnuFiltersDxWizard});
            mnuFilters.Name = "mnuFilters";
            mnuFilters.Size = new Size(48, 20);
            mnuFilters.Text = "Filters";
            // 
            // mnuFiltersDx
            // 
            mnuFiltersDx.Name = "mnuFiltersDx";
            mnuFiltersDx.Size = new Size(195, 22);
            mnuFiltersDx.Text = "DX FilterViewer";
            mnuFiltersDx.Click += mnuFiltersDx_Click;
            // 
            // mnuFiltersAnn
            // 
            mnuFiltersAnn.Name = "mnuFiltersAnn";
            mnuFiltersAnn.Size = new Size(195, 22);
            mnuFiltersAnn.Text = "Announce Filter Viewer";
            mnuFiltersAnn.Click += mnuFiltersAnn_Click;
            // 
            // mnuFiltersWx
            // 
            mnuFiltersWx.Name = "mnuFiltersWx";
            mnuFiltersWx.Size = new Size(195, 22);
            mnuFiltersWx.Text = "Weather Filter Viewer";
            mnuFiltersWx.Click += mnuFiltersWx_Click;
            // 
            // toolStripMenuItem5
            // 
            toolStripMenuItem5.Name = "toolStripMenuItem5";
            toolStripMenuItem5.Size = new Size(192, 6);
            // 
            // mnuFiltersDxWizard
            // 
            mnuFiltersDxWizard.Name = "mnuFiltersDxWizard";
            mnuFiltersDxWizard.Size = new Size(195, 22);
            mnuFiltersDxWizard.Text = "DX Filter Wizard";
            mnuFiltersDxWizard.Click += mnuFiltersDxWizard_Click;
            // 
            // mnuAutoScroll
            // 
            mnuAutoScroll.DropDownItems.AddRange(new ToolStripItem[] {
                mnuAutoScrollDx, mnuAutoScrollAnn, mnuAutoScrollWx});
            mnuAutoScroll.Name = "mnuAutoScroll";
            mnuAutoScroll.Size = new Size(71, 20);
            mnuAutoScroll.Text = "Auto-Scroll";
            // 
            // mnuAutoScrollDx
            // 
            mnuAutoScrollDx.Checked = true;
            mnuAutoScrollDx.CheckState = CheckState.Checked;
            mnuAutoScrollDx.Name = "mnuAutoScrollDx";
            mnuAutoScrollDx.Size = new Size(138, 22);
            mnuAutoScrollDx.Text = "DX";
            mnuAutoScrollDx.Click += mnuAutoScrollDx_Click;
            // 
            // mnuAutoScrollAnn
            // 
            mnuAutoScrollAnn.Checked = true;
            mnuAutoScrollAnn.CheckState = CheckState.Checked;
            mnuAutoScrollAnn.Name = "mnuAutoScrollAnn";
            mnuAutoScrollAnn.Size = new Size(138, 22);
            mnuAutoScrollAnn.Text = "Announces";
            mnuAutoScrollAnn.Click += mnuAutoScrollAnn_Click;
            // 
            // mnuAutoScrollWx
            // 
            mnuAutoScrollWx.Checked = true;
            mnuAutoScrollWx.CheckState = CheckState.Checked;
            mnuAutoScrollWx.Name = "mnuAutoScrollWx";
            mnuAutoScrollWx.Size = new Size(138, 22);
            mnuAutoScrollWx.Text = "Weather";
            mnuAutoScrollWx.Click += mnuAutoScrollWx_Click;
            // 
            // mnuSpot
            // 
            mnuSpot.DropDownItems.AddRange(new ToolStripItem[] {
                mnuSpotDx, mnuSpotAnn, mnuSpotWx});
            mnuSpot.Name = "mnuSpot";
            mnuSpot.Size = new Size(41, 20);
            mnuSpot.Text = "Spot";
            // 
            // mnuSpotDx
            // 
            mnuSpotDx.Name = "mnuSpotDx";
            mnuSpotDx.Size = new Size(133, 22);
            mnuSpotDx.Text = "DX";
            mnuSpotDx.Click += mnuSpotDx_Click;
            // 
            // mnuSpotAnn
            // 
            mnuSpotAnn.Name = "mnuSpotAnn";
            mnuSpotAnn.Size = new Size(133, 22);
            mnuSpotAnn.Text = "Announce";
            mnuSpotAnn.Click += mnuSpotAnn_Click;
            // 
            // mnuSpotWx
            // 
            mnuSpotWx.Name = "mnuSpotWx";
            mnuSpotWx.Size = new Size(133, 22);
            mnuSpotWx.Text = "Weather";
            mnuSpotWx.Click += mnuSpotWx_Click;
            // 
            // mnuGraph
            // 
            mnuGraph.DropDownItems.AddRange(new ToolStripItem[] {
                mnuGraphDxSpotRates, mnuGraphSkimSpotRates});
            mnuGraph.Name = "mnuGraph";
            mnuGraph.Size = new Size(48, 20);
            mnuGraph.Text = "Graph";
            // 
            // mnuGraphDxSpotRates
            // 
            mnuGraphDxSpotRates.Name = "mnuGraphDxSpotRates";
            mnuGraphDxSpotRates.Size = new Size(180, 22);
            mnuGraphDxSpotRates.Text = "DX Spot Rates";
            mnuGraphDxSpotRates.Click += mnuGraphDxSpotRates_Click;
            // 
            // mnuGraphSkimSpotRates
            // 
            mnuGraphSkimSpotRates.Name = "mnuGraphSkimSpotRates";
            mnuGraphSkimSpotRates.Size = new Size(180, 22);
            mnuGraphSkimSpotRates.Text = "Skimmer Spot Rates";
            mnuGraphSkimSpotRates.Click += mnuGraphSkimSpotRates_Click;
            // 
            // mnuMultimedia
            // 
            mnuMultimedia.DropDownItems.AddRange(new ToolStripItem[] {
                mnuMultimediaSetup, toolStripMenuItem4, mnuMultimediaFullAnnounce, mnuMultimediaAlert});
            mnuMultimedia.Name = "mnuMultimedia";
            mnuMultimedia.Size = new Size(69, 20);
            mnuMultimedia.Text = "Multimedia";
            // 
            // mnuMultimediaSetup
            // 
            mnuMultimediaSetup.Name = "mnuMultimediaSetup";
            mnuMultimediaSetup.Size = new Size(152, 22);
            mnuMultimediaSetup.Text = "Setup";
            mnuMultimediaSetup.Click += mnuMultimediaSetup_Click;
            // 
            // toolStripMenuItem4
            // 
            toolStripMenuItem4.Name = "toolStripMenuItem4";
            toolStripMenuItem4.Size = new Size(149, 6);
            // 
            // mnuMultimediaFullAnnounce
            // 
            mnuMultimediaFullAnnounce.Name = "mnuMultimediaFullAnnounce";
            mnuMultimediaFullAnnounce.Size = new Size(152, 22);
            mnuMultimediaFullAnnounce.Text = "Full Announce";
            mnuMultimediaFullAnnounce.Click += mnuMultimediaFullAnnounce_Click;
            // 
            // mnuMultimediaAlert
            // 
            mnuMultimediaAlert.Name = "mnuMultimediaAlert";
            mnuMultimediaAlert.Size = new Size(152, 22);
            mnuMultimediaAlert.Text = "Alert";
            mnuMultimediaAlert.Click += mnuMultimediaAlert_Click;
            // 
            // mnuTools
            // 
            mnuTools.DropDownItems.AddRange(new ToolStripItem[] {
                mnuToolsUpdateCty, toolStripMenuItem2, mnuToolsSettings});
            mnuTools.Name = "mnuTools";
            mnuTools.Size = new Size(44, 20);
            mnuTools.Text = "Tools";
            // 
            // mnuToolsUpdateCty
            // 
            mnuToolsUpdateCty.Name = "mnuToolsUpdateCty";
            mnuToolsUpdateCty.Size = new Size(185, 22);
            mnuToolsUpdateCty.Text = "Update Country Info";
            mnuToolsUpdateCty.Click += mnuToolsUpdateCty_Click;
            // 
            // toolStripMenuItem2
            // 
            toolStripMenuItem2.Name = "toolStripMenuItem2";
            toolStripMenuItem2.Size = new Size(182, 6);
            // 
            // mnuToolsSettings
            // 
            mnuToolsSettings.Name = "mnuToolsSettings";
            mnuToolsSettings.Size = new Size(185, 22);
            mnuToolsSettings.Text = "Settings";
            mnuToolsSettings.Click += mnuToolsSettings_Click;
            // 
            // mnuHelp
            // 
            mnuHelp.DropDownItems.AddRange(new ToolStripItem[] {
                mnuHelpLogDocs, toolStripMenuItem8, mnuHelpLogFile, toolStripMenuItem6, mnuHelpWwwWelvonex, toolStripMenuItem1, mnuHelpAbout});
            mnuHelp.Name = "mnuHelp";
            mnuHelp.Size = new Size(40, 20);
            mnuHelp.Text = "Help";
            mnuHelp.Click += mnuHelp_Click;
            // 
            // mnuHelpLogDocs
            // 
            mnuHelpLogDocs.Name = "mnuHelpLogDocs";
            mnuHelpLogDocs.Size = new Size(156, 22);
            mnuHelpLogDocs.Text = "Docs";
            mnuHelpLogDocs.Click += mnuHelpLogDocs_Click;
            // 
            // toolStripMenuItem8
            // 
            toolStripMenuItem8.Name = "toolStripMenuItem8";
            toolStripMenuItem8.Size = new Size(153, 6);
            // 
            // mnuHelpLogFile
            // 
            mnuHelpLogFile.Name = "mnuHelpLogFile";
            mnuHelpLogFile.Size = new Size(156, 22);
            mnuHelpLogFile.Text = "Log File";
            mnuHelpLogFile.Click += mnuHelpLogFile_Click;
            // 
            // toolStripMenuItem6
            // 
            toolStripMenuItem6.Name = "toolStripMenuItem6";
            toolStripMenuItem6.Size = new Size(153, 6);
            // 
            // mnuHelpWwwWelvonex
            // 
            mnuHelpWwwWelvonex.Name = "mnuHelpWwwWelvonex";
            mnuHelpWwwWelvonex.Size = new Size(156, 22);
            mnuHelpWwwWelvonex.Text = "ARC6 project website";
            mnuHelpWwwWelvonex.Click += mnuHelpWwwWelvonex_Click;
            // 
            // toolStripMenuItem1
            // 
            toolStripMenuItem1.Name = "toolStripMenuItem1";
            toolStripMenuItem1.Size = new Size(153, 6);
            // 
            // mnuHelpAbout
            // 
            mnuHelpAbout.Name = "mnuHelpAbout";
            mnuHelpAbout.Size = new Size(156, 22);
            mnuHelpAbout.Text = "About";
            mnuHelpAbout.Click += mnuHelpAbout_Click;
            // 
            // timer1
            // 
            timer1.Enabled = true;
            timer1.Interval = 200;
            timer1.Tick += timer1_Tick;
            // 
            // toolStrip1
            // 
            toolStrip1.Dock = DockStyle.None;
            toolStrip1.Items.AddRange(new ToolStripItem[] {
                toolStripLabel1, toolStripConnectCboBox, toolStripConnectButton, toolStripSeparator1});
            toolStrip1.Location = new Point(3, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.Size = new Size(180, 25);
            toolStrip1.TabIndex = 12;
            toolStrip1.Text = "toolStrip1";
            // 
            // toolStripLabel1
            // 
            toolStripLabel1.Name = "toolStripLabel1";
            toolStripLabel1.Size = new Size(47, 22);
            toolStripLabel1.Text = "Connect";
            // 
            // toolStripConnectCboBox
            // 
            toolStripConnectCboBox.Name = "toolStripConnectCboBox";
            toolStripConnectCboBox.Size = new Size(92, 25);
            toolStripConnectCboBox.SelectedIndexChanged += toolStripConnectCboBox_SelectedIndexChanged;
            // 
            // toolStripConnectButton
            // 
            toolStripConnectButton.CheckOnClick = true;
            toolStripConnectButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
            toolStripConnectButton.Image = Properties.Resources.LedRed;
            toolStripConnectButton.ImageTransparentColor = Color.Magenta;
            toolStripConnectButton.Name = "toolStripConnectButton";
            toolStripConnectButton.Size = new Size(23, 22);
            toolStripConnectButton.Text = "Connect";
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 25);
            // 
            // toolStripContainer1
            // 
            toolStripContainer1.BottomToolStripPanel.Controls.Add(statusStrip1);
            toolStripContainer1.BottomToolStripPanelVisible = false;
            toolStripContainer1.ContentPanel.AutoScroll = true;
            toolStripContainer1.ContentPanel.Controls.Add(dockPanel);
            toolStripContainer1.ContentPanel.Size = new Size(868, 438);
            toolStripContainer1.Dock = DockStyle.Fill;
            toolStripContainer1.LeftToolStripPanelVisible = false;
            toolStripContainer1.Location = new Point(0, 0);
            toolStripContainer1.Name = "toolStripContainer1";
            toolStripContainer1.RightToolStripPanelVisible = false;
            toolStripContainer1.Size = new Size(868, 487);
            toolStripContainer1.TabIndex = 13;
            toolStripContainer1.Text = "toolStripContainer1";
            toolStripContainer1.TopToolStripPanel.Controls.Add(toolStrip1);
            toolStripContainer1.TopToolStripPanel.Controls.Add(menuStrip);
            // 
            // ArcClientMain
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(868, 487);
            Controls.Add(toolStripContainer1);
            this.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            MainMenuStrip = menuStrip;
            Name = "ArcClientMain";
            this.Text = "AR-Cluster Client";
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;
            menuStrip.ResumeLayout(false);
            menuStrip.PerformLayout();
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            toolStripContainer1.BottomToolStripPanel.ResumeLayout(false);
            toolStripContainer1.BottomToolStripPanel.PerformLayout();
            toolStripContainer1.ContentPanel.ResumeLayout(false);
            toolStripContainer1.TopToolStripPanel.ResumeLayout(false);
            toolStripContainer1.TopToolStripPanel.PerformLayout();
            toolStripContainer1.ResumeLayout(false);
            toolStripContainer1.PerformLayout();
            ResumeLayout(false);
        }

        #endregion
    }
}
