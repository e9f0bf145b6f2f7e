/*
 * Registers this program per user as the handler for mail links, .eml files and a Send to
 * shortcut, reports which of these are currently the default, and lets the user select or restore
 * it as the MAPI mail client for other programs. Main picks the action from its arguments:
 * --status, --configure-mapi and --register-user only touch the registry, while --open, --attach
 * and --from-mapi build a Request. A Request creates a private folder named by a random token
 * under BridgeRoot and copies the message or attachments into it. It writes request.json through a
 * temp file and rename, then starts the installed app with the token. Only MAPI requests wait for
 * the app's result file, and Dispose removes the folder's known files unless the app still owns
 * them.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class PrireZo {
  internal const string Channel = "prod";
  internal const string Display = "EVNEVEX E-Mail";
  internal const string Product = "EVNEVEX App-Zentrale";
  internal const string Id = "EVNEVEX.App.Mail";
  internal const string Program = "electron.exe";
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  /// <summary>
  /// On 64-bit Windows every MAPI check and selection runs against both the 32-bit and 64-bit
  /// registry views, so Views.All demands agreement in both.
  /// </summary>
  private static readonly RegistryView[] Views = Environment.Is64BitOperatingSystem
    ? new[] { RegistryView.Registry32, RegistryView.Registry64 }
    : new[] { RegistryView.Registry32 };
  /// <summary>
  /// 18 × 1024 × 1024 bytes, the limit for the sum of all attachment sizes in one request.
  /// </summary>
  private const int MaxTotal = 18874368;
  private const string MailKey = "SOFTWARE\\Clients\\Mail";
  private static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
  private static string Config { get { return "Software\\EVNEVEX\\Mailintegration\\" + Channel; } }
  private static string BridgeRoot { get { return Path.Combine(Local, "EVNEVEX", "Mailuebergabe", Channel); } }

  [DllImport("Shlwapi.dll", CharSet = CharSet.Unicode)]
  private static extern int AssocQueryString(uint flags, uint type, string association, string verb, StringBuilder result, ref uint size);
  [DllImport("shell32.dll")]
  private static extern void SHChangeNotify(uint change, uint flags, IntPtr item, IntPtr other);

  /// <summary>
  /// Calls AssocQueryString twice: first with a null buffer to learn the needed size, then to fill
  /// a buffer of that size. It returns an empty string when the size is zero, above 2048, or the
  /// second call fails; the flags differ for the mailto scheme and file extensions.
  /// </summary>
  private static string DefaultId(string association) {
    uint flags = association == "mailto" ? 0x1000u : 0u;
    uint size = 0;
    AssocQueryString(flags, 20, association, null, null, ref size);
    if (size == 0 || size > 2048) { return ""; }
    StringBuilder value = new StringBuilder((int)size);
    return AssocQueryString(flags, 20, association, null, value, ref size) == 0 ? value.ToString() : "";
  }

  private static void Set(RegistryKey parent, string branch, string name, string value) {
    using (var key = parent.CreateSubKey(branch)) {
      key.SetValue(name, value, RegistryValueKind.String);
    }
  }

  /// <summary>
  /// Writes a ProgID under the user's Classes branch; for a protocol it adds the empty "URL
  /// Protocol" value so the ProgID acts as a URL scheme handler.
  /// </summary>
  private static void Associate(RegistryKey user, string prog, string description, string command, string icon, bool protocol) {
    string branch = "Software\\Classes\\" + prog;
    Set(user, branch, "", description);
    Set(user, branch, "FriendlyTypeName", description);
    if (protocol) { Set(user, branch, "URL Protocol", ""); }
    Set(user, branch + "\\DefaultIcon", "", icon);
    Set(user, branch + "\\shell\\open\\command", "", command);
  }

  /// <summary>
  /// Deletes the old Capabilities subtree only when all three subkeys exist and hold exactly the
  /// values written for this app; any other content is left untouched.
  /// </summary>
  private static void RemoveLegacyCapabilities(RegistryKey user) {
    // Diese frühere, gemeinsame Darstellung konnte dritten Anwendungen einen
    // falschen Mail-Client anzeigen.
    const string Root = "Software\\Clients\\Mail\\EVNEVEX E-Mail";
    using (var root = user.OpenSubKey(Root, true)) {
      if (root == null) { return; }
      bool owned;
      using (var capabilities = root.OpenSubKey("Capabilities"))
      using (var urls = root.OpenSubKey("Capabilities\\URLAssociations"))
      using (var files = root.OpenSubKey("Capabilities\\FileAssociations")) {
        owned = capabilities != null && urls != null && files != null
          && Convert.ToString(capabilities.GetValue("ApplicationName")) == Display
          && Convert.ToString(urls.GetValue("mailto")) == "EVNEVEX.App.Mail.Mailto"
          && Convert.ToString(files.GetValue(".eml")) == "EVNEVEX.App.Mail.Eml";
      }
      if (!owned) { return; }
      root.DeleteSubKeyTree("Capabilities");
    }
    // The key is reopened after the writable handle is closed so the counts reflect the deletion,
    // and the root goes only if nothing else remains in it.
    using (var root = user.OpenSubKey(Root)) {
      if (root == null || root.ValueCount != 0 || root.SubKeyCount != 0) { return; }
    }
    user.DeleteSubKey(Root, false);
  }

  /// <summary>
  /// Both ProgIDs share one command, so mail links and .eml files both reach Main as --open with
  /// exactly one argument. The Capabilities key under Config is listed in RegisteredApplications,
  /// and the legacy entry is removed only after the new one is written.
  /// </summary>
  internal static void Register(RegistryKey user, string release, bool shortcuts) {
    string exe = Path.Combine(release, "resources\\app\\PrireZo.exe");
    string icon = Path.Combine(release, "resources\\app\\email-icon.ico");
    string command = "\"" + exe + "\" --open \"%1\"";
    string capabilities = Config + "\\Capabilities";
    Set(user, Config, "InstallDir", release);
    Associate(user, Id + ".Mailto", Display, command, icon, true);
    Associate(user, Id + ".Eml", "E-Mail-Nachricht · " + Display, command, icon, false);
    Set(user, capabilities, "ApplicationName", Display);
    Set(user, capabilities, "ApplicationDescription", "E-Mail-Adressen, Nachrichten und Entwürfe mit EVNEVEX öffnen");
    Set(user, capabilities, "ApplicationIcon", icon);
    Set(user, capabilities + "\\URLAssociations", "mailto", Id + ".Mailto");
    Set(user, capabilities + "\\FileAssociations", ".eml", Id + ".Eml");
    Set(user, "Software\\RegisteredApplications", Display, capabilities);
    RemoveLegacyCapabilities(user);
    // An empty-valued entry in OpenWithProgids offers the ProgID for .eml files without changing
    // their default handler.
    using (var key = user.CreateSubKey("Software\\Classes\\.eml\\OpenWithProgids")) {
      key.SetValue(Id + ".Eml", new byte[0], RegistryValueKind.None);
    }
    // The shell appends the chosen files after --attach, and Main accepts 1 to 30 of them.
    if (shortcuts) {
      string sendTo = Environment.GetFolderPath(Environment.SpecialFolder.SendTo);
      if (!String.IsNullOrEmpty(sendTo)) {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        dynamic link = shell.CreateShortcut(Path.Combine(sendTo, Display + ".lnk"));
        link.TargetPath = exe;
        link.Arguments = "--attach";
        link.WorkingDirectory = release;
        link.IconLocation = icon + ",0";
        link.Save();
      }
      SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }
  }

  private static bool IsMailtoDefault(string value) {
    return String.Equals(value, Id + ".Mailto", StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// A non-empty per-user default under Clients\Mail wins; otherwise the machine-wide default is
  /// used, and an empty string results when neither exists.
  /// </summary>
  internal static string SelectedMapiAt(RegistryKey user, RegistryKey machine) {
    using (var userMail = user.OpenSubKey(MailKey)) {
      string current = userMail == null ? "" : Convert.ToString(userMail.GetValue(""));
      if (!String.IsNullOrEmpty(current)) { return current; }
    }
    using (var machineMail = machine.OpenSubKey(MailKey)) {
      return machineMail == null ? "" : Convert.ToString(machineMail.GetValue(""));
    }
  }

  /// <summary>
  /// Replaces %PROCESSOR_ARCHITECTURE% with the name matching the given view, not the running
  /// process, then expands the remaining variables. For the 32-bit view on 64-bit Windows, a path
  /// under the System folder is moved under SystemX86 with the same relative remainder.
  /// </summary>
  internal static string ProviderPath(string template, RegistryView view) {
    string expanded = Environment.ExpandEnvironmentVariables(
      template.Replace("%PROCESSOR_ARCHITECTURE%", view == RegistryView.Registry32 ? "x86" : "AMD64"));
    string normal = Environment.GetFolderPath(Environment.SpecialFolder.System).TrimEnd('\\') + "\\";
    if (Environment.Is64BitOperatingSystem && view == RegistryView.Registry32 &&
        expanded.StartsWith(normal, StringComparison.OrdinalIgnoreCase)) {
      expanded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), expanded.Substring(normal.Length));
    }
    return expanded;
  }

  /// <summary>
  /// Reads a two-byte signature, then a 32-bit header offset stored at position 60, then a
  /// four-byte signature at that offset and a two-byte machine field compared with the constant for
  /// the view. Any read or open error yields false.
  /// </summary>
  internal static bool CorrectMachine(string file, RegistryView view) {
    try {
      using (var stream = File.OpenRead(file)) using (var reader = new BinaryReader(stream)) {
        if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) { return false; }
        stream.Position = 60;
        int offset = reader.ReadInt32();
        // The offset must lie past the first 64 bytes and leave at least 24 bytes, so the
        // signature and machine field read next are inside the file.
        if (offset < 64 || offset > stream.Length - 24) { return false; }
        stream.Position = offset;
        if (reader.ReadUInt32() != 0x00004550) { return false; }
        return reader.ReadUInt16() == (view == RegistryView.Registry32 ? 0x014c : 0x8664);
      }
    } catch {
      return false;
    }
  }

  /// <summary>
  /// The machine-wide entry named Display must exist in this view with integration version "4". Its
  /// unexpanded DLLPath, resolved by ProviderPath, must pass CorrectMachine for the same view.
  /// </summary>
  private static bool InstalledMapi(RegistryView view) {
    using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) {
      using (var key = machine.OpenSubKey("SOFTWARE\\Clients\\Mail\\" + Display)) {
        string file = key == null ? "" : ProviderPath(Convert.ToString(key.GetValue("DLLPath", "", RegistryValueOptions.DoNotExpandEnvironmentNames)), view);
        return key != null && Convert.ToString(key.GetValue("EVNEVEXIntegrationVersion")) == "4" && CorrectMachine(file, view);
      }
    }
  }

  private static bool SelectedMapi(RegistryView view) {
    using (var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
    using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) {
      return InstalledMapi(view) &&
        String.Equals(SelectedMapiAt(user, machine), Display, StringComparison.OrdinalIgnoreCase);
    }
  }

  /// <summary>
  /// Restoring is possible only while the user-level selection is Display and a saved PriorWasSet
  /// marker exists.
  /// </summary>
  internal static bool CanRestoreMapiAt(RegistryKey user) {
    using (var mail = user.OpenSubKey(MailKey))
    using (var selection = user.OpenSubKey(Config + "\\UserMapiSelection")) {
      return mail != null && String.Equals(Convert.ToString(mail.GetValue("")), Display, StringComparison.OrdinalIgnoreCase) &&
        selection != null && selection.GetValue("PriorWasSet") != null;
    }
  }

  /// <summary>
  /// Selecting saves whether a user-level default existed (1) or not (0) and its text, then writes
  /// Display. Restoring writes the saved text back, or deletes the value when it was 0 so the
  /// machine-wide choice applies again, then clears both markers. Each mode returns early when
  /// already in its target state, so a repeated select never overwrites the saved prior choice.
  /// </summary>
  internal static void SelectMapiAt(RegistryKey user, bool restore) {
    using (var mail = user.CreateSubKey(MailKey))
    using (var selection = user.CreateSubKey(Config + "\\UserMapiSelection")) {
      string current = Convert.ToString(mail.GetValue(""));
      if (restore) {
        if (!String.Equals(current, Display, StringComparison.OrdinalIgnoreCase) || selection.GetValue("PriorWasSet") == null) { return; }
        if (Convert.ToInt32(selection.GetValue("PriorWasSet")) == 1) {
          mail.SetValue("", Convert.ToString(selection.GetValue("PriorMail")));
        } else {
          mail.DeleteValue("", false);
        }
        selection.DeleteValue("PriorWasSet", false);
        selection.DeleteValue("PriorMail", false);
      } else {
        if (String.Equals(current, Display, StringComparison.OrdinalIgnoreCase)) { return; }
        // GetValue returns null only for a missing value, so a present but empty default is stored
        // as 1 and restored as an empty string.
        selection.SetValue("PriorWasSet", mail.GetValue("") == null ? 0 : 1, RegistryValueKind.DWord);
        selection.SetValue("PriorMail", current);
        mail.SetValue("", Display);
      }
    }
  }

  /// <summary>
  /// Acts as a toggle: it restores when every view already has the selection, otherwise it selects.
  /// It refuses to run non-interactively or elevated.
  /// </summary>
  private static int ConfigureMapi() {
    if (!Environment.UserInteractive || Elevated()) { throw new IOException("Bitte die MAPI-Auswahl aus der normal gestarteten EVNEVEX-App öffnen."); }
    bool restore = Views.All(SelectedMapi);
    // Selected everywhere but with no saved prior choice in any view means there is nothing to
    // restore, so it only informs the user.
    if (restore && !Views.Any(view => { using (var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view)) { return CanRestoreMapiAt(user); } })) {
      MessageBox.Show("EVNEVEX ist bereits für Drittprogramme ausgewählt. Eine vorherige persönliche Auswahl ist nicht gespeichert.", Display, MessageBoxButtons.OK, MessageBoxIcon.Information);
      return 0;
    }
    string question = restore
      ? "Die vorherige E-Mail-Auswahl für Drittprogramme für Ihren Windows-Benutzer wiederherstellen? EVNEVEX bleibt als MAPI-Anwendung verfügbar."
      : "EVNEVEX für E-Mails mit Anhängen aus Drittprogrammen wie WISO auswählen? Die Auswahl gilt für Ihren Windows-Benutzer. Falls die MAPI-Anbindung noch fehlt, fragt Windows einmalig nach Administratorrechten für deren Registrierung auf diesem PC.";
    // The default button is No, and any answer other than Yes returns 0 with nothing changed.
    if (MessageBox.Show(question, Display + " · Drittprogramme", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { return 0; }
    // The setup helper runs elevated through runas and is awaited. A nonzero exit code returns 2,
    // error code 1223 returns 0 silently, and other errors reach Main's handler. Installation is
    // then rechecked in every view before anything is selected.
    if (!restore && !Views.All(InstalledMapi)) {
      var info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MineVo.exe"), "--register") {
        UseShellExecute = true, Verb = "runas"
      };
      try {
        using (var process = Process.Start(info)) {
          process.WaitForExit();
          if (process.ExitCode != 0) { return 2; }
        }
      } catch (Win32Exception failure) {
        if (failure.NativeErrorCode == 1223) { return 0; }
        throw;
      }
      if (!Views.All(InstalledMapi)) { throw new IOException("Die MAPI-Anbindung wurde noch nicht vollständig registriert."); }
    }
    foreach (var view in Views)
    using (var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view)) {
      SelectMapiAt(user, restore);
    }
    SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    MessageBox.Show(restore
      ? "Die vorherige Auswahl ist wiederhergestellt."
      : "EVNEVEX E-Mail ist für Drittprogramme ausgewählt. Bitte WISO vollständig schließen und erneut öffnen. Dort EVNEVEX E-Mail (MAPI) beziehungsweise das Standard-E-Mail-Verfahren auswählen.", Display, MessageBoxButtons.OK, MessageBoxIcon.Information);
    return 0;
  }

  /// <summary>
  /// Writes the JSON as UTF-8 bytes straight to the raw standard output stream, independent of the
  /// console's encoding.
  /// </summary>
  private static void Output(object data) {
    byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(data));
    using (var stream = Console.OpenStandardOutput()) { stream.Write(bytes, 0, bytes.Length); }
  }

  private static bool Elevated() {
    var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
    return principal.IsInRole(WindowsBuiltInRole.Administrator);
  }

  /// <summary>
  /// Throws when the path is a reparse point such as a junction or symbolic link, so the handoff
  /// folders are never followed through a link.
  /// </summary>
  private static void RefuseReparse(string path) {
    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Unerwartete Verknüpfung im Übergabeordner."); }
  }

  /// <summary>
  /// Normalizes slashes to backslashes and keeps only the last segment, so "a/b/report.pdf" becomes
  /// "report.pdf". It rejects blank names, names over 255 characters, and control or invalid
  /// file-name characters. The result is only recorded in the JSON; on disk attachments use
  /// generated slot names.
  /// </summary>
  private static string CleanName(string name) {
    name = Path.GetFileName((name ?? "").Replace('/', '\\'));
    if (String.IsNullOrWhiteSpace(name) || name.Length > 255 || name.Any(Char.IsControl) ||
        name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
      throw new InvalidDataException("Ungültiger Anhangsname.");
    }
    return name;
  }

  /// <summary>
  /// Requires a rooted path without the \\?\ or \\.\ prefixes and with no colon after the first two
  /// characters, so only a drive colon is allowed. The full path must name an existing file, not a
  /// directory.
  /// </summary>
  private static string OrdinaryFile(string raw) {
    if (String.IsNullOrEmpty(raw) || !Path.IsPathRooted(raw) ||
        raw.StartsWith("\\\\?\\") || raw.StartsWith("\\\\.\\") || raw.Skip(2).Contains(':')) {
      throw new IOException("Ungültiger Dateipfad.");
    }
    string path = Path.GetFullPath(raw);
    if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.Directory) != 0) {
      throw new FileNotFoundException("Datei nicht gefunden.");
    }
    return path;
  }

  /// <summary>
  /// Accepts the InstallDir written by Register only when its parent folder is
  /// Local\Programs\Product and Program exists inside it.
  /// </summary>
  private static string InstalledProgram() {
    string release = Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\" + Config, "InstallDir", null));
    if (String.IsNullOrEmpty(release)) { throw new IOException("Bitte EVNEVEX E-Mail zuerst für diesen Windows-Benutzer installieren."); }
    string local = Path.Combine(Local, "Programs", Product);
    if (!String.Equals(Path.GetDirectoryName(Path.GetFullPath(release)), local, StringComparison.OrdinalIgnoreCase)) { throw new IOException("Ungültiger EVNEVEX-Installationspfad."); }
    string program = Path.Combine(release, Program);
    if (!File.Exists(program)) { throw new FileNotFoundException("EVNEVEX-Desktop-App fehlt."); }
    return program;
  }

  /// <summary>
  /// The UInt32 prefix counts bytes, must be even, and may not exceed twice the character maximum,
  /// so 998 allows up to 1996 bytes. Decoding is UTF-16 little-endian with invalid sequences
  /// throwing, and embedded NUL characters are rejected.
  /// </summary>
  internal static string ReadField(BinaryReader reader, int maximum) {
    uint bytes = reader.ReadUInt32();
    if (bytes > (uint)maximum * 2 || bytes % 2 != 0) { throw new InvalidDataException("Ungültiges Nachrichtenfeld."); }
    byte[] data = reader.ReadBytes((int)bytes);
    if (data.Length != bytes) { throw new EndOfStreamException(); }
    string value = new UnicodeEncoding(false, false, true).GetString(data);
    if (value.Contains("\0")) { throw new InvalidDataException("Ungültiges Nachrichtenfeld."); }
    return value;
  }

  /// <summary>
  /// Copies exactly length bytes in 64 KiB chunks; input that ends early throws
  /// EndOfStreamException instead of leaving a short file, and a zero length copies nothing.
  /// </summary>
  private static void CopyBytes(Stream input, Stream output, int length) {
    byte[] buffer = new byte[64 * 1024];
    while (length > 0) {
      int read = input.Read(buffer, 0, Math.Min(length, buffer.Length));
      if (read == 0) { throw new EndOfStreamException(); }
      output.Write(buffer, 0, read);
      length -= read;
    }
  }

  /// <summary>
  /// Used in this order: construct, fill through exactly one of FromMAPI, FromOpen or FromFiles,
  /// call Open, then Dispose. The submitted flag tells Dispose that the folder now belongs to the
  /// started app.
  /// </summary>
  internal sealed class Request : IDisposable {
    internal readonly string Token;
    internal readonly string Dir;
    internal readonly Dictionary<string, object> Data = new Dictionary<string, object>();
    private readonly List<object> files = new List<object>();
    /// <summary>
    /// Running sum of attachment bytes, checked against MaxTotal.
    /// </summary>
    private int total;
    private bool submitted;

    /// <summary>
    /// The token is the GUID as 32 hex digits and also names the folder. The folder's ACL is
    /// protected, so nothing is inherited from the parent. It grants full control, inherited by
    /// children, only to the current user and LocalSystem, and the folder is created with it in one
    /// call.
    /// </summary>
    internal Request(string root) {
      Token = Guid.NewGuid().ToString("N");
      Directory.CreateDirectory(root);
      RefuseReparse(root);
      Dir = Path.Combine(root, Token);
      var security = new DirectorySecurity();
      security.SetAccessRuleProtection(true, false);
      const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
      foreach (SecurityIdentifier sid in new[] { WindowsIdentity.GetCurrent().User, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) }) {
        security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
      }
      Directory.CreateDirectory(Dir, security);
      RefuseReparse(Dir);
    }

    /// <summary>
    /// The subtraction form of the check avoids overflowing total + size. After 10 MiB, a 9 MiB
    /// attachment fails because 18874368 − 10485760 = 8388608 is below 9437184. CreateNew refuses
    /// an existing slot, and the slot names attachment-0.bin to attachment-29.bin match Dispose's
    /// pattern.
    /// </summary>
    internal void Attachment(string name, Stream stream, int size) {
      if (files.Count >= 30 || size < 0 || size > MaxTotal - total) {
        throw new IOException("Anhänge sind größer als 18 MiB oder es wurden mehr als 30 gewählt.");
      }
      name = CleanName(name);
      string generated = "attachment-" + files.Count + ".bin";
      using (var output = new FileStream(Path.Combine(Dir, generated), FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
        CopyBytes(stream, output, size);
      }
      files.Add(new { name, slot = generated, size });
      total += size;
    }

    /// <summary>
    /// Expects "BZTMAPI1", then the subject (at most 998 characters, no line breaks), the text, a
    /// recipient count of at most 100, an attachment count of at most 30, and finally "END1". Each
    /// attachment is a name and an Int32 size, followed by that many raw bytes read from the same
    /// stream.
    /// </summary>
    internal void FromMAPI(Stream stream) {
      using (var reader = new BinaryReader(stream, Encoding.Unicode, true)) {
        if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "BZTMAPI1") { throw new InvalidDataException(); }
        Data["kind"] = "mapi";
        string subject = ReadField(reader, 998);
        if (subject.Contains("\r") || subject.Contains("\n")) { throw new InvalidDataException(); }
        Data["subject"] = subject;
        Data["text"] = ReadField(reader, 1048576);
        var groups = new List<string>[] { new List<string>(), new List<string>(), new List<string>(), new List<string>() };
        uint recipients = reader.ReadUInt32();
        if (recipients > 100) { throw new InvalidDataException(); }
        for (int i = 0; i < recipients; i++) {
          // Both strings are read before the kind is checked, so every record is consumed. Kind 0
          // is skipped, 1 to 3 fill to, cc and bcc, and larger kinds are rejected.
          uint kind = reader.ReadUInt32();
          string address = ReadField(reader, 2048);
          string resolved = ReadField(reader, 1024);
          if (kind > 3) { throw new InvalidDataException(); }
          if (kind != 0) {
            // An "SMTP:" prefix is dropped, a blank address falls back to the resolved name, and a
            // result that is still blank is ignored.
            if (address.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase)) { address = address.Substring(5); }
            if (String.IsNullOrWhiteSpace(address)) { address = resolved; }
            if (address.Contains("\r") || address.Contains("\n")) { throw new InvalidDataException(); }
            if (!String.IsNullOrWhiteSpace(address)) { groups[kind].Add(address); }
          }
        }
        Data["to"] = groups[1]; Data["cc"] = groups[2]; Data["bcc"] = groups[3];
        uint count = reader.ReadUInt32();
        if (count > 30) { throw new InvalidDataException(); }
        for (int i = 0; i < count; i++) {
          string name = ReadField(reader, 255);
          int size = reader.ReadInt32();
          Attachment(name, stream, size);
        }
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "END1") { throw new InvalidDataException(); }
      }
    }

    /// <summary>
    /// A mailto URL is passed through unchanged if it is at most 24000 characters and free of
    /// control characters. Anything else must be an ordinary .eml file of at most 25 MiB, copied to
    /// message.eml; the limit keeps the cast to int in range.
    /// </summary>
    internal void FromOpen(string value) {
      if (value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) {
        if (value.Length > 24000 || value.Any(Char.IsControl)) { throw new InvalidDataException("Ungültige E-Mail-Adresse."); }
        Data["kind"] = "mailto"; Data["value"] = value;
      } else {
        string path = OrdinaryFile(value);
        if (!String.Equals(Path.GetExtension(path), ".eml", StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Diese Datei ist keine E-Mail-Nachricht."); }
        using (var source = File.OpenRead(path)) {
          if (source.Length > 25 * 1024 * 1024) { throw new IOException("Die Nachricht ist größer als 25 MiB."); }
          using (var target = new FileStream(Path.Combine(Dir, "message.eml"), FileMode.CreateNew)) { CopyBytes(source, target, (int)source.Length); }
        }
        Data["kind"] = "eml";
        Data["name"] = CleanName(Path.GetFileName(path));
      }
    }

    /// <summary>
    /// Each file is checked against MaxTotal before its length is cast to int, and Attachment then
    /// enforces the combined size and count limits.
    /// </summary>
    internal void FromFiles(IEnumerable<string> paths) {
      Data["kind"] = "attachments";
      foreach (string raw in paths) {
        string path = OrdinaryFile(raw);
        using (var stream = File.OpenRead(path)) {
          if (stream.Length > MaxTotal) { throw new IOException("Anhang ist größer als 18 MiB."); }
          Attachment(Path.GetFileName(path), stream, (int)stream.Length);
        }
      }
    }

    /// <summary>
    /// Writing to a .tmp file and renaming it means request.json appears only once complete;
    /// File.Move throws if the target already exists.
    /// </summary>
    internal void Persist() {
      Data["attachments"] = files;
      string target = Path.Combine(Dir, "request.json");
      File.WriteAllText(target + ".tmp", Json.Serialize(Data), new UTF8Encoding(false));
      File.Move(target + ".tmp", target);
    }

    /// <summary>
    /// Passes the token, which names the request folder under BridgeRoot. submitted is set only
    /// after a successful start, so a failed start still lets Dispose clean up. With wait it polls
    /// every 250 ms for up to 60 minutes: "sent" gives 0, "cancel" gives 1, any other content gives
    /// 2, and a timeout gives 1. Waiting clears submitted so the folder is removed afterward.
    /// </summary>
    internal int Open(string exe, bool wait) {
      Persist();
      var info = new ProcessStartInfo(exe, "--evnevex-mail-request=" + Token) {
        UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)
      };
      using (var process = Process.Start(info)) {
        if (process == null) { throw new IOException("EVNEVEX E-Mail konnte nicht geöffnet werden."); }
      }
      submitted = true;
      if (!wait) { return 0; }
      DateTime deadline = DateTime.UtcNow.AddMinutes(60);
      string result = Path.Combine(Dir, "result");
      while (DateTime.UtcNow < deadline) {
        if (File.Exists(result)) {
          string value = File.ReadAllText(result);
          submitted = false;
          return value == "sent" ? 0 : value == "cancel" ? 1 : 2;
        }
        System.Threading.Thread.Sleep(250);
      }
      submitted = false;
      return 1;
    }

    /// <summary>
    /// Deletes only the known request and result file names, then removes the folder only if it is
    /// empty, so any other entry keeps it.
    /// </summary>
    public void Dispose() {
      if (submitted || !Directory.Exists(Dir)) { return; }
      RefuseReparse(Dir);
      foreach (string file in Directory.GetFiles(Dir)) {
        string fileName = Path.GetFileName(file);
        if (fileName == "request.json" || fileName == "request.json.tmp" || fileName == "message.eml" ||
            fileName == "result" || fileName == "result.tmp" || Regex.IsMatch(fileName, @"^attachment-[0-9]{1,2}\.bin$")) {
          File.Delete(file);
        }
      }
      if (!Directory.EnumerateFileSystemEntries(Dir).Any()) { Directory.Delete(Dir); }
    }
  }

  /// <summary>
  /// Exit codes are 0 for success, 1 for a cancel or timeout in a MAPI request, and 2 for failures
  /// and unrecognized arguments.
  /// </summary>
  [STAThread]
  public static int Main(string[] args) {
    bool fromMapi = args.Length == 1 && args[0] == "--from-mapi";
    try {
      if (args.Length == 1 && args[0] == "--status") {
        Output(new {
          mailto = IsMailtoDefault(DefaultId("mailto")),
          eml = DefaultId(".eml") == Id + ".Eml",
          mapi = Views.All(SelectedMapi)
        });
        return 0;
      }
      if (args.Length == 1 && args[0] == "--configure-mapi") { return ConfigureMapi(); }
      if (args.Length == 1 && args[0] == "--register-user") {
        // The release folder is two levels above this executable, matching the resources\app
        // layout that Register writes.
        string release = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\.."));
        if (!File.Exists(Path.Combine(release, Program)) ||
             !String.Equals(Path.GetDirectoryName(release), Path.Combine(Local, "Programs", Product), StringComparison.OrdinalIgnoreCase)) {
          return 2;
        }
        Register(Registry.CurrentUser, release, true);
        return 0;
      }
      // Accepted shapes are exactly --from-mapi, --open with one value, or --attach with 1 to 30
      // paths.
      if (!fromMapi && !(args.Length == 2 && args[0] == "--open") && !(args.Length >= 2 && args.Length <= 31 && args[0] == "--attach")) { return 2; }
      if (fromMapi && (!Environment.UserInteractive || Elevated())) { return 2; }
      string program = InstalledProgram();
      using (var request = new Request(BridgeRoot)) {
        if (fromMapi) { request.FromMAPI(Console.OpenStandardInput()); }
        else if (args[0] == "--open") { request.FromOpen(args[1]); }
        else { request.FromFiles(args.Skip(1)); }
        // Only MAPI requests wait, so their exit code carries the app's result back to the caller.
        return request.Open(program, fromMapi);
      }
    } catch (Exception error) {
      // Error dialogs appear only for the interactive --open, --attach and --configure-mapi
      // actions; MAPI and other failures just return 2.
      if (!fromMapi && args.Length > 0 && (args[0] == "--open" || args[0] == "--attach" || args[0] == "--configure-mapi")) {
        MessageBox.Show(error.Message, Display, MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      return 2;
    }
  }
}
