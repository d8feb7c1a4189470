/*
 * Keeps the main window's size, position, monitor and maximized state in a per-user XML file, and
 * keeps the minimize-to-tray answer in a small XML file of its own. Capture reads a form into a
 * SavedMainWindowPlacement and Write serializes it. Read loads it back or gives null, and Apply
 * puts it on a form before it is shown. Both writers build the new content in a temporary file and
 * swap it in only once it is complete.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ArcServer {

public sealed class SavedMainWindowPlacement {
	public int Version = 1;
	public Rectangle Bounds;
	public string Monitor;
	public bool Maximized;
}

/// <summary>
/// The main window's bounds, kept per user and per installation outside the install folder. The
/// other windows' preference files sit beside it under other extensions.
/// </summary>
internal static class MainWindowPlacement {
	internal static string SettingsPath(string installRoot) {
		using (SHA256 digest = SHA256.Create()) {
			// The full path is trimmed of a trailing backslash and upper-cased before hashing, so
			// C:\Arc\ and c:\arc give the same 64-hex-digit file name, while different
			// installations get separate files.
			string identity = BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(installRoot).TrimEnd('\\').ToUpperInvariant()))).Replace("-", "");
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AR-Cluster", "WindowPlacement", identity + ".xml");
		}
	}

	internal static SavedMainWindowPlacement Capture(Form form) {
		// While the form is minimized or maximized, Bounds describes that state, so RestoreBounds
		// supplies the normal rectangle that Apply later restores.
		Rectangle normal = form.WindowState==FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
		return new SavedMainWindowPlacement { Bounds=normal,Monitor=Screen.FromRectangle(normal).DeviceName,Maximized=form.WindowState==FormWindowState.Maximized };
	}

	internal static void Apply(Form form,SavedMainWindowPlacement saved) {
		// Returning to Normal first makes the Bounds assignment below set the restored rectangle,
		// and maximizing afterwards keeps that rectangle as the size to restore to.
		form.WindowState = FormWindowState.Normal;
		// If the saved monitor is no longer attached, the screen holding the largest part of the
		// saved rectangle is used instead.
		Screen monitor = Screen.AllScreens.FirstOrDefault(display => display.DeviceName==saved.Monitor) ?? Screen.FromRectangle(saved.Bounds);
		form.StartPosition = FormStartPosition.Manual;
		form.Bounds = SetupWindowPreference.Fit(saved.Bounds,monitor.WorkingArea,form.MinimumSize);
		if (saved.Maximized) form.WindowState = FormWindowState.Maximized;
	}

	internal static void Save(Form form,string path) {
		Write(path,Capture(form));
	}

	internal static void Write(string path,SavedMainWindowPlacement saved) {
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		// A unique temporary name beside the target keeps concurrent writers apart, and the
		// finally block removes it when serialization or the swap fails.
		var temporary = path+"."+Guid.NewGuid().ToString("N")+".tmp";
		try {
			using (var stream=File.Create(temporary)) new XmlSerializer(typeof(SavedMainWindowPlacement)).Serialize(stream,saved);
			// Replace swaps the finished file over an existing one with no backup, and Move is
			// used the first time.
			if (File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
		} finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}

	/// <summary>A missing, unreadable or out-of-range file gives null, and the form keeps its default bounds.</summary>
	internal static SavedMainWindowPlacement Read(string path) {
		try {
			if (!File.Exists(path)) return null;
			SavedMainWindowPlacement saved;
			// DTDs and external resolution are off and documents over 4096 characters are refused,
			// and such files end in one of the caught exceptions.
			using (var reader=XmlReader.Create(path,new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=0x1000 }))
				saved = (SavedMainWindowPlacement)new XmlSerializer(typeof(SavedMainWindowPlacement)).Deserialize(reader);
			// Sizes outside 200 to 30000 wide or 150 to 30000 high are refused; for example, a
			// width of 150 gives null.
			if (saved.Version!=1 || saved.Bounds.Width<200 || saved.Bounds.Height<150 || saved.Bounds.Width>30000 || saved.Bounds.Height>30000) return null;
			return saved;
		} catch (Exception exception) when(exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException || exception is XmlException) {
			return null;
		}
	}
}

/// <summary>
/// The minimize-to-tray choice. A missing file means the user has not been asked yet (null); a
/// wrong root element or version throws.
/// </summary>
internal static class TrayPreference {
	internal static void Write(string path,bool enabled) {
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		var temporary = path+"."+Guid.NewGuid().ToString("N")+".tmp";
		try {
			using (var writer = XmlWriter.Create(temporary,new XmlWriterSettings { Indent=true })) {
				// The file holds a MinimizeToTray root with a version attribute of 1 and the text
				// true or false, the shape Read checks.
				writer.WriteStartElement("MinimizeToTray"); writer.WriteAttributeString("version","1");
				writer.WriteString(XmlConvert.ToString(enabled)); writer.WriteEndElement();
			}
			if (File.Exists(path)) File.Replace(temporary,path,null); else File.Move(temporary,path);
		} finally { if (File.Exists(temporary)) File.Delete(temporary); }
	}

	internal static bool? Read(string path) {
		if (!File.Exists(path)) return null;
		var preference = new XmlDocument { XmlResolver = null };
		var settings = new XmlReaderSettings { DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=0x1000 };
		using (var reader = XmlReader.Create(path,settings)) preference.Load(reader);
		if (preference.DocumentElement.Name!="MinimizeToTray" || preference.DocumentElement.GetAttribute("version")!="1")
			throw new InvalidDataException("Unsupported tray preference.");
		// XmlConvert.ToBoolean accepts true, false, 1 or 0 and throws FormatException for anything
		// else; unlike the placement reader, no exception is caught here.
		return XmlConvert.ToBoolean(preference.DocumentElement.InnerText);
	}
}

}
