/*
 * Keeps a WinForms main window's preferences: hiding it in the system tray, confirming exit, a
 * dock layout record, and a setup window's size and position. MinimizeToTray listens to the form's
 * Shown, Resize and Disposed events and swaps the taskbar button for a tray icon when the form is
 * minimized. The first minimize with no saved choice asks the user once. ExitConfirmation adds a
 * menu toggle and a modal prompt whose answer the caller uses to decide whether to close. Each
 * preference is a small XML file, written to a unique temporary file and then swapped in with
 * File.Replace or File.Move.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using log4net;
using System.Xml;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace ArcServer {

/// <summary>
/// The flags keep event handling ordered: ready ignores resizes until the form is shown, changing
/// ignores Resize events raised by this class's own Show, Hide and WindowState changes, pending
/// merges several Resize events into one posted callback, and disposed stops all work after
/// teardown.
/// </summary>
internal sealed class MinimizeToTray : IDisposable {
	[DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
	readonly Form form;
	readonly NotifyIcon icon;
	readonly ContextMenuStrip menu;
	readonly ToolStripMenuItem option;
	readonly string path;
	/// <summary>
	/// A null value means no choice has been saved, so the next minimize asks. A read failure sets
	/// false, so that case never asks.
	/// </summary>
	bool? enabled;
	bool ready, pending, changing, disposed;
	/// <summary>
	/// Holds the placement captured just before hiding. While the form is hidden it is used instead
	/// of the form's own state, and Restore clears it.
	/// </summary>
	SavedMainWindowPlacement minimizedPlacement;

	internal MinimizeToTray(Form form,ToolStripMenuItem configuration) {
		this.form = form;
		// The file takes the main window settings path with its extension changed to .tray.xml, so
		// it sits beside that file.
		path = Path.ChangeExtension(MainWindowPlacement.SettingsPath(ArcShared.ArcUtils.ServerDataRuntime.InstallRoot),".tray.xml");
		try { enabled = TrayPreference.Read(path); } catch { enabled = false; }
		option = new ToolStripMenuItem("Minimize to System Tray") { Checked=enabled==true };
		option.Click += (sender,args) => SetPreference(!option.Checked);
		configuration.DropDownItems.Add(option);
		menu = new ContextMenuStrip();
		var restore = new ToolStripMenuItem("Restore AR-Cluster") { Font=new Font(menu.Font,FontStyle.Bold) };
		restore.Click += (sender,args) => Restore();
		menu.Items.Add(restore);
		menu.Items.Add(new ToolStripSeparator());
		// If Close leaves the form undisposed, for example because a FormClosing handler cancelled
		// it, the window comes back from the tray so the user can see it.
		menu.Items.Add("Exit AR-Cluster",null,(sender,args) => {
			form.Close();
			if (!form.IsDisposed) Restore();
		});
		// Falls back to the stock application icon when the form has none.
		icon = new NotifyIcon { Icon=form.Icon ?? SystemIcons.Application,ContextMenuStrip=menu,Text="AR-Cluster Server" };
		icon.MouseDoubleClick += (sender,args) => { if (args.Button==MouseButtons.Left) Restore(); };
		form.Resize += OnResize;
		form.Shown += OnShown;
		form.Disposed += (sender,args) => Dispose();
	}

	/// <summary>
	/// The file is written first, so a failed write leaves enabled and the checkmark unchanged.
	/// Turning the option off while the form is hidden restores it rather than leaving it stuck in
	/// the tray.
	/// </summary>
	void SetPreference(bool selected) {
		try { TrayPreference.Write(path,selected); } catch (Exception exception) {
			MessageBox.Show(form,"Unable to save the tray preference: "+exception.Message,"AR-Cluster",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; }
		enabled = selected; option.Checked = selected;
		if (!selected && icon.Visible) Restore();
	}

	/// <summary>
	/// Covers a form that is already minimized when first shown. It checks only for true, so an
	/// unknown preference does not prompt at startup.
	/// </summary>
	void OnShown(object sender,EventArgs args) {
		ready = true;
		if (form.WindowState==FormWindowState.Minimized && enabled==true) HideInTray();
	}

	void OnResize(object sender,EventArgs args) {
		if (!ready || changing || pending || disposed || form.WindowState!=FormWindowState.Minimized) return;
		pending = true;
		// BeginInvoke runs the work on a later message-loop pass, after the minimize has finished.
		form.BeginInvoke(new Action(() => {
			pending = false;
			// Checked again because the form may have been restored or disposed between posting
			// and running.
			if (disposed || form.IsDisposed || form.WindowState!=FormWindowState.Minimized) return;
			// The window is restored first so the question has a visible owner. If saving the
			// answer fails, enabled stays null and the next minimize asks again.
			if (enabled==null) {
				Restore();
				var result = MessageBox.Show(form,"When minimized, should AR-Cluster move to the system tray instead of the taskbar?\r\n\r\nThe server keeps running. Double-click its tray icon or use Restore AR-Cluster to reopen it. Windows may put the icon under the hidden-icons arrow.\r\n\r\nYour choice is remembered and can be changed under Tools > Configuration > Minimize to System Tray.","Minimize AR-Cluster to System Tray?",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2);
				SetPreference(result==DialogResult.Yes);
				// changing is set so this re-minimize does not post another pass.
				changing = true; try { form.WindowState=FormWindowState.Minimized; } finally { changing = false; }
			}
			// After a Yes, enabled is now true, so the window that was just minimized again goes
			// straight to the tray.
			if (enabled==true) HideInTray();
		}));
	}

	/// <summary>
	/// The menu items are found by position (first is Restore, last is Exit), so their order in the
	/// menu must stay the same.
	/// </summary>
	void HideInTray() {
		changing = true;
		try {
			minimizedPlacement = MainWindowPlacement.Capture(form);
			string call = ArcShared.ArcUtils.ServerIdentityRuntime.Current==null ? "" : ArcShared.ArcUtils.ServerIdentityRuntime.Current.Call;
			menu.Items[0].Text = "Restore AR-Cluster "+call;
			menu.Items[menu.Items.Count-1].Text = "Exit AR-Cluster "+call;
			var title = "AR-Cluster Server "+ArcShared.ArcUtils.UtilsVersion.ShortVersion+" "+call+" — running";
			// NotifyIcon rejects tooltip text longer than 63 characters, so longer titles are cut
			// to that length.
			icon.Text = title.Length>63 ? title.Substring(0,63) : title;
			icon.Visible = true;
			// ShowInTaskbar is cleared before Hide so no taskbar button is left behind.
			form.ShowInTaskbar = false; form.Hide();
		} finally { changing = false; }
	}

	/// <summary>
	/// The form is shown before the saved placement is applied. On Win32NT, ShowWindow with command
	/// 9 (SW_RESTORE) brings it out of the minimized state. Elsewhere, WindowState is set to Normal
	/// instead.
	/// </summary>
	void Restore() {
		changing = true;
		try {
			form.ShowInTaskbar = true; form.Show();
			if (minimizedPlacement != null) MainWindowPlacement.Apply(form,minimizedPlacement);
			if (Environment.OSVersion.Platform!=PlatformID.Win32NT) { if (form.WindowState==FormWindowState.Minimized) form.WindowState=FormWindowState.Normal; }
			else ShowWindow(form.Handle,9);
			form.Activate();
			// Clearing the placement makes later SavePlacement calls read the live form.
			icon.Visible = false; minimizedPlacement = null;
		} finally { changing = false; }
	}

	/// <summary>
	/// Calling this again does nothing. The icon is hidden before it is disposed.
	/// </summary>
	public void Dispose() {
		if (disposed) return; disposed = true;
		form.Resize -= OnResize; form.Shown -= OnShown;
		icon.Visible = false; icon.Dispose(); menu.Dispose();
	}

	/// <summary>
	/// While the form is in the tray it is both hidden and minimized, so the placement captured at
	/// hide time is written instead.
	/// </summary>
	internal void SavePlacement(string placementPath) {
		if (icon.Visible && minimizedPlacement != null) MainWindowPlacement.Write(placementPath,minimizedPlacement);
		else MainWindowPlacement.Save(form,placementPath);
	}
}

/// <summary>
/// The file holds an ExitConfirmation root with version 1 and text true or false. Errors go to the
/// caller.
/// </summary>
internal static class ExitConfirmationPreference {
	internal static void Write(string path,bool enabled) {
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// The temporary file sits beside the target. Replace or Move swaps it in, and finally
		// removes it if that step was never reached.
		var temporary = path+"."+Guid.NewGuid().ToString("N")+".tmp";
		try {
			using (var writer = XmlWriter.Create(temporary,new System.Xml.XmlWriterSettings { Indent=true })) {
				writer.WriteStartElement("ExitConfirmation"); writer.WriteAttributeString("version","1");
				writer.WriteString(XmlConvert.ToString(enabled)); writer.WriteEndElement();
			}
			if (File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
		} finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}

	internal static bool Read(string path) {
		// A missing file means confirmation is on.
		if (!File.Exists(path)) return true;
		var preference = new XmlDocument { XmlResolver = null };
		// DTDs are prohibited, external resolution is off, and files over 0x1000 characters throw.
		var settings = new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=0x1000 };
		using (var reader = XmlReader.Create(path,settings)) preference.Load(reader);
		if (preference.DocumentElement.Name!="ExitConfirmation" || preference.DocumentElement.GetAttribute("version")!="1")
			throw new InvalidDataException("Unsupported exit confirmation preference.");
		// Text that XmlConvert cannot parse throws FormatException. The constructor below treats
		// that as true.
		return XmlConvert.ToBoolean(preference.DocumentElement.InnerText);
	}
}

internal sealed class ExitConfirmation {
	readonly Form owner;
	readonly string path;
	readonly ToolStripMenuItem option;

	internal ExitConfirmation(Form owner,ToolStripMenuItem configuration,string path) {
		this.owner = owner; this.path = path;
		// Any read failure falls back to asking.
		bool selected; try { selected = ExitConfirmationPreference.Read(path); } catch { selected = true; }
		option = new ToolStripMenuItem("Confirm Application Exit") { Checked=selected };
		option.Click += (sender,args) => Save(!option.Checked);
		configuration.DropDownItems.Add(option);
	}

	/// <summary>
	/// The checkmark changes only after the write succeeds. A failure shows a warning and leaves it
	/// as it was.
	/// </summary>
	void Save(bool enabled) {
		try { ExitConfirmationPreference.Write(path,enabled); option.Checked=enabled; }
		catch (Exception exception) { MessageBox.Show(owner,"Unable to save the exit confirmation preference: "+exception.Message,"AR-Cluster",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
	}

	/// <summary>
	/// Returns true when the exit should go ahead. With the option off it returns true without
	/// showing anything.
	/// </summary>
	internal bool Confirm() {
		if (!option.Checked) return true;
		string call = ArcShared.ArcUtils.ServerIdentityRuntime.Current==null ? "" : ArcShared.ArcUtils.ServerIdentityRuntime.Current.Call;
		// Centers on the owner when it is visible, otherwise on the screen, as when the form is in
		// the tray. TopMost keeps the prompt in front even then.
		using (var dialog = new Form { Text="Exit AR-Cluster "+call+"?",Font=ArcShared.Forms.DesktopTypography.Regular,AutoScaleMode=AutoScaleMode.Font,ClientSize=new Size(500,195),StartPosition=owner.Visible?FormStartPosition.CenterParent:FormStartPosition.CenterScreen,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,MaximizeBox=false,ShowInTaskbar=false,TopMost=true }) {
			var layout = new TableLayoutPanel { Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=1,RowCount=3 };
			layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			layout.Controls.Add(new Label { Dock=DockStyle.Fill,Text="Exit AR-Cluster "+call+" and stop this server?\r\n\r\nConnected users and peers will be disconnected. To keep the server running, cancel and minimize it."},0,0);
			var check = new CheckBox { Text="Don't ask again",AutoSize=true,Margin=new Padding(0,8,0,12) };
			layout.Controls.Add(check,0,1);
			var buttons = new FlowLayoutPanel { AutoSize=true,Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft };
			var cancel = new Button { Text="Cancel",AutoSize=true,DialogResult=DialogResult.Cancel };
			var exit = new Button { Text="Exit",AutoSize=true,DialogResult=DialogResult.OK };
			buttons.Controls.Add(cancel); buttons.Controls.Add(exit);
			layout.Controls.Add(buttons,0,2);
			// Enter and Escape both cancel, so only a click on Exit returns OK.
			dialog.Controls.Add(layout); dialog.AcceptButton=cancel; dialog.CancelButton=cancel;
			dialog.Shown += (sender,args) => { dialog.BringToFront(); dialog.Activate(); };
			if (dialog.ShowDialog(owner)!=DialogResult.OK) return false;
			// "Don't ask again" is applied only when the user chose Exit. Save(false) persists the
			// choice and unticks the menu option.
			if (check.Checked) Save(false);
			return true;
		}
	}
}

/// <summary>
/// The fields are public so XmlSerializer can read and write them.
/// </summary>
public sealed class HealthDockPreference {
    public int Version = 1;
    public string Side;
    public int Width;
    public int Height;
    public bool Pinned;
    public bool Closed;

    /// <summary>
    /// True only for version 1, pinned, one of the four dock sides, and a positive width and
    /// height.
    /// </summary>
    internal bool IsPinned {
        get { return Version==1 && Pinned && (Side=="DockLeft" || Side=="DockRight" || Side=="DockTop" || Side=="DockBottom") && Width>0 && Height>0; }
    }

    /// <summary>
    /// Keeps a size between 160 and two thirds of the available space, with the upper limit
    /// winning. For example, available 900 gives at most 600: a request of 100 becomes 160 and 800
    /// becomes 600. Available 150 gives 100 whatever is requested.
    /// </summary>
    internal static int Fit(int requested,int available) {
        int maximum = Math.Max(1,available*2/3);
        return Math.Min(maximum,Math.Max(Math.Min(160,maximum),requested));
    }

    /// <summary>
    /// A missing file yields default values, which are not pinned. Read and parse errors go to the
    /// caller.
    /// </summary>
    internal static HealthDockPreference Read(string path) {
        if (!File.Exists(path)) return new HealthDockPreference();
        using (var reader=XmlReader.Create(path,new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=0x1000 }))
            return (HealthDockPreference)new XmlSerializer(typeof(HealthDockPreference)).Deserialize(reader);
    }

    internal static void Write(string path,HealthDockPreference saved) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temporary = path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            using (var stream=File.Create(temporary)) new XmlSerializer(typeof(HealthDockPreference)).Serialize(stream,saved);
            if (File.Exists(path)) File.Replace(temporary,path,null);
            else File.Move(temporary,path);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// HelpHeight is stored at 96 DPI. Dpi records the scale at which Bounds were saved.
/// </summary>
public sealed class SavedSetupWindow {
    public int Version = 1;
    public Rectangle Bounds;
    public string Monitor;
    public bool Maximized;
    public int Dpi = 96;
    public int HelpHeight = 105;
}

internal static class SetupWindowPreference {
    internal static string PathForInstance {
        get { return Path.ChangeExtension(MainWindowPlacement.SettingsPath(ArcShared.ArcUtils.ServerDataRuntime.InstallRoot),".setup.xml"); }
    }

    /// <summary>
    /// Clamps the size between minimum and the work area, the work area winning, then moves the
    /// rectangle inside it. With work 0,0,1920,1040 and bounds 1800,100,400,300, the left edge
    /// becomes 1520.
    /// </summary>
    internal static Rectangle Fit(Rectangle bounds,Rectangle work,Size minimum) {
        int width = Math.Min(work.Width,Math.Max(minimum.Width,bounds.Width));
        int height = Math.Min(work.Height,Math.Max(minimum.Height,bounds.Height));
        return new Rectangle(Math.Max(work.Left,Math.Min(bounds.Left,work.Right-width)),
            Math.Max(work.Top,Math.Min(bounds.Top,work.Bottom-height)),width,height);
    }

    internal static int Restore(Form form) {
        return Restore(form,PathForInstance);
    }

    /// <summary>
    /// Leaves bounds that touch any working area unchanged. Otherwise it keeps the size and centers
    /// it on the primary area: 800x600 on 1920x1040 lands at 560,220.
    /// </summary>
    internal static Rectangle PrimaryFallback(Rectangle bounds,Rectangle[] screens,Rectangle primary) {
        if (screens.Any(work => work.IntersectsWith(bounds))) return bounds;
        return new Rectangle(primary.Left+(primary.Width-Math.Min(bounds.Width,primary.Width))/2,
            primary.Top+(primary.Height-Math.Min(bounds.Height,primary.Height))/2,
            bounds.Width,bounds.Height);
    }

    internal static int Restore(Form form,string path,bool primaryWhenOffscreen=false) {
        SavedSetupWindow saved = null;
        try {
            if (File.Exists(path)) {
                using (var reader=XmlReader.Create(path,new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=0x8000 }))
                    saved = (SavedSetupWindow)new XmlSerializer(typeof(SavedSetupWindow)).Deserialize(reader);
            }
        } catch (Exception exception) when(exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException || exception is XmlException) {
            LogManager.GetLogger(typeof(SetupWindowPreference)).Warn("Could not read "+form.Text+" window preferences; using defaults.",exception);
        }
        // Rejects implausible saved values. The casts to long keep Math.Abs from overflowing on
        // int.MinValue.
        if (saved != null && (saved.Version!=1 || saved.Bounds.Width<300 || saved.Bounds.Height<200 ||
            saved.Bounds.Width>30000 || saved.Bounds.Height>30000 || Math.Abs((long)saved.Bounds.X)>1000000 || Math.Abs((long)saved.Bounds.Y)>1000000))
            saved = null;
        Rectangle bounds = saved==null ? form.Bounds : saved.Bounds;
        // Only when the caller opts in, a saved window that touches no screen is moved to the
        // primary monitor.
        if (primaryWhenOffscreen && saved != null && !Screen.AllScreens.Any(display => display.WorkingArea.IntersectsWith(bounds))) {
            var primaryWork = Screen.PrimaryScreen.WorkingArea;
            bounds = PrimaryFallback(bounds,Screen.AllScreens.Select(display => display.WorkingArea).ToArray(),primaryWork);
            saved.Monitor = Screen.PrimaryScreen.DeviceName;
        }
        // A saved monitor is looked up by device name. If it is gone, the screen containing the
        // bounds is used.
        Screen monitor = saved==null ? Screen.FromControl(form) : Screen.AllScreens.FirstOrDefault(display => display.DeviceName==saved.Monitor);
        if (monitor==null) monitor = Screen.FromRectangle(bounds);
        // Rescales only the size to the current DPI: saved at 96 and now at 144, 800x600 becomes
        // 1200x900. A Dpi outside 48 to 768 is ignored.
        if (saved != null && saved.Dpi>=48 && saved.Dpi<=768) {
            double scale = (double)ControlDpi.Of(form)/saved.Dpi;
            bounds.Size = new Size((int)Math.Round(bounds.Width*scale),(int)Math.Round(bounds.Height*scale));
        }
        Rectangle work = monitor.WorkingArea;
        // MinimumSize is shrunk to the work area so Fit never keeps the form larger than the
        // monitor.
        form.MinimumSize = new Size(Math.Min(form.MinimumSize.Width,work.Width),Math.Min(form.MinimumSize.Height,work.Height));
        form.StartPosition = FormStartPosition.Manual;
        form.Bounds = Fit(bounds,work,form.MinimumSize);
        // Maximized is applied after Bounds, so the normal-state bounds are the ones restored.
        if (saved != null && saved.Maximized) form.WindowState = FormWindowState.Maximized;
        // The saved height is returned in its stored 96-DPI units, or 105 when absent or out of
        // range.
        if (saved != null && saved.HelpHeight>=1 && saved.HelpHeight<=30000) return saved.HelpHeight;
        return 105;
    }

    internal static void Save(Form form,int helpHeight) {
        Save(form,helpHeight,PathForInstance);
    }

    internal static void Save(Form form,string path) {
        Save(form,105,path);
    }

    /// <summary>
    /// RestoreBounds is saved when the form is not in the normal state. HelpHeight is converted to
    /// 96 DPI: 210 at 192 DPI is stored as 105, never below 1.
    /// </summary>
    internal static void Save(Form form,int helpHeight,string path) {
        string temporary = path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            Rectangle normal = form.WindowState==FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            var saved = new SavedSetupWindow { Bounds=normal,Monitor=Screen.FromRectangle(normal).DeviceName,
                Maximized=form.WindowState==FormWindowState.Maximized,Dpi=ControlDpi.Of(form),
                HelpHeight=Math.Max(1,(int)Math.Round(helpHeight*96.0/ControlDpi.Of(form))) };
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream=File.Create(temporary)) new XmlSerializer(typeof(SavedSetupWindow)).Serialize(stream,saved);
            if (File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
        } catch (Exception exception) when(exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException) {
            LogManager.GetLogger(typeof(SetupWindowPreference)).Warn("Could not save "+form.Text+" window preferences.",exception);
        } finally {
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
        }
    }
}

}
