/*
 * Collects the choices for a clean node installation over four pages (callsign and Windows
 * account, up to two peers, optional RBN feeds, and a review) and exposes them as a
 * CleanInstallPlan plus a text summary. Each press of Next runs Advance, which rebuilds the plan
 * from the current controls and checks it before moving forward. Any exception keeps the current
 * page and shows its message. The page index is the only navigation state, and ShowPage derives
 * visibility, heading and button text from it. SetupOwnerWindow turns a numeric window handle
 * passed as text into an owner for dialogs.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.IO;
using System.Windows.Forms;
using ArcEngine.ArcServerConfig;
using ArcEngine.ArcServerConfig.Io;
using ArcServer.ArcForms;

namespace Arc6Upgrade {
sealed class SetupOwnerWindow : IWin32Window {
 public IntPtr Handle { get; private set; }
 internal SetupOwnerWindow(string value) {
  // Text that is not a whole number in invariant culture is rejected, and so is zero, so a missing
  // or "0" handle fails with the setup message instead of producing an empty owner.
  long v; if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v == 0) throw new ArgumentException("Run the configuration wizard from " + CleanInstallHost.Series + " Setup.");
  Handle = new IntPtr(v);
 }
}

sealed class CleanInstallWizard : Form {
 readonly string installation, callbookCache;
 readonly NodeIdentityEntry identity;
 readonly TextBox account;
 readonly CheckBox[] peers;
 readonly CheckBox cw, ft;
 readonly Panel[] pages;
 readonly Label heading = new Label { Dock = DockStyle.Top, Height = 38 };
 readonly TextBox review = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
 readonly Button next = new Button { Text = "Next" }, back = new Button { Text = "Back" };
 /// <summary>
 /// Index of the visible panel, 0 through 3; Back lowers it, and only Advance raises it, after its
 /// checks pass.
 /// </summary>
 int page;
 /// <summary>
 /// Replaced on every successful Advance, so after OK it reflects the controls as they were at the
 /// final Continue.
 /// </summary>
 internal CleanInstallPlan Plan { get; private set; }
 internal string Summary { get; private set; }
 internal CleanInstallWizard(string installation, string defaults, string callbookCache) {
  this.installation = installation; this.callbookCache = callbookCache;
  Text = "AR-Cluster - Clean Installation"; Width = 700; Height = 540; StartPosition = FormStartPosition.CenterParent; MinimumSize = new Size(650, 450);
  // Callbook data comes from the prepared subfolder of the cache when a cache was supplied,
  // otherwise from the defaults tree.
  var callbook = new NodeIdentityLookup(Path.Combine(defaults, "Cfg/Setup"), callbookCache == null ? Path.Combine(defaults, "Cfg/UsVeCallbook") : Path.Combine(callbookCache, "prepared"));
  identity = new NodeIdentityEntry("", callbook.Preview) { Dock = DockStyle.Top };
  account = new TextBox { Dock = DockStyle.Top, Text = WindowsIdentity.GetCurrent().Name };
  // One box per known peer, tagged with its call; the two suggested calls start checked, which
  // stays within the two-peer limit enforced below.
  peers = CleanInstallConnections.Peers.Select(p => new CheckBox { Text = p.Call + " - " + p.Host + ":3607", Tag = p.Call, AutoSize = true, Checked = p.Call == "XX1AA" || p.Call == "XX2BB" }).ToArray();
  cw = new CheckBox { Text = "Enable RBN CW/RTTY (port 7000)", AutoSize = true }; ft = new CheckBox { Text = "Enable RBN FT Modes (port 7001)", AutoSize = true };
  pages = Enumerable.Range(0, 4).Select(i => new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) }).ToArray();
  var identityPage = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 4 };
  identityPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));
  for (int i=0;i<4;i++) identityPage.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  Label identityHelp = new Label { AutoSize = true, MaximumSize = new Size(620,0), Margin = new Padding(3,10,3,14), Text = "Enter your assigned callsign, with an optional numeric SSID, such as NODECALLSIGN or NODECALLSIGN-1. Replace the placeholder with your own assigned callsign. This identity is used to connect to peers and RBN feeds. Lookup results are informational; a missing callbook record does not prevent installation." };
  Label accountLabel = new Label { AutoSize = true, MaximumSize = new Size(620,0), Text = "Windows account allowed to run this instance (COMPUTER\\user or DOMAIN\\user)" };
  identityPage.Controls.Add(identity,0,0); identityPage.Controls.Add(identityHelp,0,1); identityPage.Controls.Add(accountLabel,0,2); identityPage.Controls.Add(account,0,3);
  pages[0].AutoScroll = true;
  pages[0].Controls.Add(identityPage);
  // Keeps wrapped labels inside the scrollable page: a 600-pixel client width gives the labels a
  // 556-pixel limit, and the limit never drops below 150.
  pages[0].SizeChanged += delegate { int width = Math.Max(150, pages[0].ClientSize.Width - 44); identityHelp.MaximumSize = accountLabel.MaximumSize = new Size(width, 0); };
  var p1=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false}; p1.Controls.Add(new Label{Width=620,Height=62,Text="Choose up to two DX-Cluster nodes running AR-Cluster v" + typeof(ArcServerCfg).Assembly.GetName().Version.ToString(2) + " or later. XX1AA and XX2BB are suggested. All four connection definitions are retained; unselected connections remain disabled."});
  // Checking a third box raises the count to 3, so the handler unchecks that same box and warns;
  // unchecking a box never triggers the limit.
  foreach (CheckBox peer in peers) { peer.CheckedChanged += delegate { if (peer.Checked && peers.Count(p => p.Checked) > 2) { peer.Checked = false; MessageBox.Show(this, "Select up to two peers.", Text); } }; p1.Controls.Add(peer); }
  pages[1].Controls.Add(p1);
  var p2=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false}; p2.Controls.Add(new Label{Width=620,Height=62,Text="RBN feeds are optional and read-only. Skimmer spots are delivered only to local users whose filters permit them. New Telnet users default to human spots only."}); p2.Controls.Add(cw); p2.Controls.Add(ft); p2.Controls.Add(new Label{Width=620,Height=55,Text="Incoming Telnet (7373) and " + CleanInstallHost.Series + " Node (3607) listeners will be created disabled. After installation, choose ports and enable them in Setup > Connections > Incoming Listeners."});
  pages[2].Controls.Add(p2);
  pages[3].Controls.Add(review);
  var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(8)}; var cancel=new Button{Text="Cancel",DialogResult=DialogResult.Cancel,Width=110}; bar.Controls.Add(cancel); bar.Controls.Add(next); bar.Controls.Add(back); next.Width=back.Width=110;
  foreach (var panel in pages) Controls.Add(panel); Controls.Add(heading); Controls.Add(bar); CancelButton=cancel; AcceptButton=next;
  next.Click+=delegate{Advance();}; back.Click+=delegate{if(page>0){page--;ShowPage();}}; ShowPage();
 }
 static string State(bool enabled){return enabled ? "Enabled" : "Disabled";}
 void Advance() { try {
  string call = identity.ValidatedCall;
  // Once the callsign is known, the peer whose call matches it, ignoring case, is disabled and
  // unchecked so the node cannot pick itself; every other peer is re-enabled.
  if (page == 0) foreach (CheckBox peer in peers) { peer.Enabled = !string.Equals((string)peer.Tag, call, StringComparison.OrdinalIgnoreCase); if (!peer.Enabled) peer.Checked = false; }
  // The Id is created once and carried over on later rebuilds, so going Back and Next keeps one
  // identity for the whole wizard run.
  CleanInstallPlan plan = new CleanInstallPlan { Installation = installation, Call = call, Id = Plan==null?Guid.NewGuid():Plan.Id, Peers = peers.Where(p => p.Checked).Select(p => (string)p.Tag).ToArray(), CwRtty = cw.Checked, FtModes = ft.Checked, OperatorAccount = account.Text.Trim() };
  plan.Draft();
  if (page == 0) {
   // The translation throws when the account does not resolve to a SID, which blocks the wizard on
   // page 0. Account names map to SIDs only on Windows; Install skips the SID elsewhere too.
   if (Environment.OSVersion.Platform == PlatformID.Win32NT) new NTAccount(plan.OperatorAccount).Translate(typeof(SecurityIdentifier));
   // Checked against the ProgramData instance location derived from the installation and callsign;
   // a throw here leaves the wizard on page 0.
   CleanInstallHost.RequireAvailableData(ArcShared.ArcUtils.ServerDataPaths.ProgramData(installation, ArcShared.ArcUtils.ServerDataPaths.DefaultProgramDataRoot(), call));
  }
  plan.CallbookCacheDirectory = callbookCache;
  // Plan is replaced only after drafting and the page-0 checks have passed.
  Plan = plan;
  if (page == 2) {
    // Built when leaving page 2 so the review page shows the final choices; the listener lines are
    // fixed text because this wizard never enables incoming listeners.
    Summary="Installation: "+installation+"\r\nNode identity: "+call+"\r\nWindows account: "+plan.OperatorAccount+"\r\nData: "+ArcShared.ArcUtils.ServerDataPaths.ProgramData(installation,ArcShared.ArcUtils.ServerDataPaths.DefaultProgramDataRoot(),call).InstanceRoot+"\r\n\r\nEnabled peers ("+CleanInstallHost.Series+" Node): "+(plan.Peers.Length==0?"None":string.Join(", ",plan.Peers))+"\r\nConnect As: "+call+"\r\nRBN CW/RTTY: "+State(cw.Checked)+"\r\nRBN FT Modes: "+State(ft.Checked)+"\r\nIncoming Telnet users / 7373: Disabled\r\nIncoming "+CleanInstallHost.Series+" nodes / 3607: Disabled\r\nUS / Canadian callsign data: "+(callbookCache==null?"Skipped; automatic downloads disabled":"Prepared cache; automatic updates enabled")+"\r\n\r\nAll four peer definitions are retained. Welcome files and editable starter lists will be installed. Both operational databases will be empty. Writable data uses a separate ProgramData instance folder. No server starts while these choices are being collected.";
    review.Text=Summary;
  }
  // Continue on the review page sets the dialog result, which closes a modal form instead of
  // advancing past the last index.
  if (page==3) {DialogResult=DialogResult.OK;return;}
  page++;ShowPage();
 } catch (Exception ex) { MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
 /// <summary>
 /// Headings are indexed by page, so this array must have the same length as pages.
 /// </summary>
 void ShowPage(){for(int i=0;i<pages.Length;i++)pages[i].Visible=i==page;heading.Text=new[]{"Set Node Callsign","Select Peer Connections","Select RBN Feeds","Review Clean Installation"}[page];back.Enabled=page>0;next.Text=page==3?"Continue":"Next";}
}
}
