/*
 * Main checks its arguments and administrator rights, may ask for confirmation, then runs once per
 * registry view in Views. For each view, Subdir builds a chain of folders under the matching
 * Program Files root, checking each parent before the child is created. Extract then places the
 * helper and the view's DLL there, verifying SHA-256 against MailHashes both before and after
 * writing. Each view's paths go to RegisterAt, which writes them under the machine hive in that
 * view; nothing under the current user is touched.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Values must be 64 lowercase hex characters, because Hash produces that form and Extract compares
/// with plain string equality; Main also takes the first 12 characters of Helper for a folder name.
/// </summary>
internal static class MailHashes {
    public const string Helper = "a7c1ab563edc4751112185294af3192c234cff4781e2eca4330128273c025910";
    public const string X86 = "081cf7a0216120394196885bae1850fded65ec36da9b00b8857adad8dfacdb2a";
    public const string X64 = "c599d29d5884347c47120cf3a8dee125111c2adda03b8081e05d637d23f1d4cc";
}

internal static class MineVo
{
    const string Name = "EVNEVEX E-Mail";
    const string Channel = "prod";
    const string Mail = @"SOFTWARE\Clients\Mail";
    /// <summary>
    /// On a 64-bit OS both views run, 32-bit first, and each view registers its own paths.
    /// </summary>
    static readonly RegistryView[] Views = Environment.Is64BitOperatingSystem
        ? new[] { RegistryView.Registry32, RegistryView.Registry64 }
        : new[] { RegistryView.Registry32 };
    static readonly SecurityIdentifier Admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    static readonly SecurityIdentifier SystemUser = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
    static readonly SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

    /// <summary>
    /// Reads the stream from its current position to the end, so a caller that reads the stream
    /// again must rewind it first, as Extract does.
    /// </summary>
    static string Hash(Stream f)
    {
        using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Deny rules and inherit-only rules are skipped, since only allow rules that apply to the
    /// folder itself can grant write, delete, permission or ownership changes. Such a right held by
    /// any SID other than the three accepted ones throws.
    /// </summary>
    static void CheckDirectory(string dir)
    {
        DirectoryInfo info = new DirectoryInfo(dir);
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Unerwarteter Installationsordner.");
        DirectorySecurity security = info.GetAccessControl();
        string owner = security.GetOwner(typeof(SecurityIdentifier)).Value;
        if (owner != Admins.Value && owner != SystemUser.Value && owner != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") throw new IOException("Installationsordner ist nicht systemgeschützt.");
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier))) {
            if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 && (rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0) {
                string id = rule.IdentityReference.Value;
                if (id != Admins.Value && id != SystemUser.Value && id != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464") throw new IOException("Installationsordner ist beschreibbar.");
            }
        }
    }

    /// <summary>
    /// The parent is checked before the child is created, so a new folder is never placed inside
    /// one that others can write to. An existing child is left as it is, but it must still pass the
    /// check at the end or the call throws.
    /// </summary>
    static string Subdir(string parent, string child)
    {
        CheckDirectory(parent);
        string dir = Path.Combine(parent, child);
        if (!Directory.Exists(dir)) {
            DirectorySecurity sec = new DirectorySecurity();
            sec.SetOwner(Admins);
            // Protection with no copied rules drops everything inherited from the parent. Only the
            // three rules added below apply: full control for Admins and SYSTEM, read and execute
            // for Users, each inherited by subfolders and files.
            sec.SetAccessRuleProtection(true, false);
            InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (SecurityIdentifier sid in new[] { Admins, SystemUser, Users }) {
                sec.AddAccessRule(new FileSystemAccessRule(sid, sid == Users ? FileSystemRights.ReadAndExecute : FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
            }
            Directory.CreateDirectory(dir, sec);
        }
        CheckDirectory(dir);
        return dir;
    }

    static void Extract(string resource, string destination, string expected)
    {
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            // The embedded resource is verified before anything is written, so a mismatched
            // package leaves no file behind.
            if (source == null || Hash(source) != expected) throw new InvalidDataException("Integrationspaket stimmt nicht mit der Freigabe überein.");
            if (!File.Exists(destination)) {
                // The temporary name sits in the target folder, so the move stays a rename on the
                // same volume. CreateNew throws if that name already exists.
                string temporary = Path.Combine(Path.GetDirectoryName(destination), Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    source.Position = 0;
                    using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { source.CopyTo(output); output.Flush(true); }
                    File.Move(temporary, destination);
                } finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            // An existing destination is never overwritten. It is rehashed instead, so a file with
            // other content stops the install.
            if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
            using (FileStream input = File.OpenRead(destination)) { if (Hash(input) != expected) throw new InvalidDataException("Vorhandene Datei ist abweichend."); }
        }
    }

    internal static void RegisterAt(RegistryKey machine, string dll, string helper)
    {
        // The caller chooses the registry view through the base key it passes in. The subkey name
        // is fixed and does not follow Name.
        using (var k = machine.CreateSubKey(Mail + "\\EVNEVEX E-Mail")) {
            k.SetValue("", Name); k.SetValue("DLLPath", dll, RegistryValueKind.String); k.SetValue("EVNEVEXIntegrationVersion", "4");
            using (var icon = k.CreateSubKey("DefaultIcon")) icon.SetValue("", helper + ",0");
            // The client's own open command passes a bare scheme, while the protocol command below
            // passes the clicked URL through %1.
            using (var command = k.CreateSubKey("shell\\open\\command")) command.SetValue("", "\"" + helper + "\" --open \"mailto:\"");
            using (var protocol = k.CreateSubKey("Protocols\\mailto")) {
                protocol.SetValue("", "URL:MailTo Protocol"); protocol.SetValue("URL Protocol", "");
                using (var command = protocol.CreateSubKey("shell\\open\\command")) command.SetValue("", "\"" + helper + "\" --open \"%1\"");
            }
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Any exception shows an error box, even in silent mode, and returns 1. Other codes: 0 for
        // success or declined, 2 for bad arguments, 5 for no administrator rights.
        try {
            // Only the exact single argument "--register" suppresses the dialogs.
            bool silent = args.Length == 1 && args[0] == "--register";
            if (args.Length != 0 && !silent) return 2;
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) return 5;
            // The default button is No, so pressing Enter declines.
            if (!silent && MessageBox.Show("EVNEVEX E-Mail als MAPI-Anwendung auf diesem PC registrieren? Die Standardauswahl anderer Benutzer bleibt erhalten.", "EVNEVEX E-Mail · Programme mit MAPI", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return 0;
            foreach (RegistryView view in Views) {
                string root = Environment.GetFolderPath(Environment.Is64BitOperatingSystem && view == RegistryView.Registry32 ? Environment.SpecialFolder.ProgramFilesX86 : Environment.SpecialFolder.ProgramFiles);
                // Each level is created or checked in turn. The last folder name embeds the start
                // of the helper hash, so a new helper lands in a new folder and does not collide
                // with the old file in Extract.
                string integration = Subdir(Subdir(Subdir(root, "EVNEVEX Mail Integration"), Channel), "0.3.24-" + MailHashes.Helper.Substring(0, 12));
                string native = Subdir(integration, "native");
                Extract("PrireZo.exe", Path.Combine(integration, "PrireZo.exe"), MailHashes.Helper);
                string path = Path.Combine(native, "EvnevexSimpleMapi.dll");
                Extract(view == RegistryView.Registry32 ? "Simple32.dll" : "Simple64.dll", path, view == RegistryView.Registry32 ? MailHashes.X86 : MailHashes.X64);
                using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)) RegisterAt(machine, path, Path.Combine(integration, "PrireZo.exe"));
            }
            if (!silent) MessageBox.Show("EVNEVEX ist als MAPI-Anwendung registriert. Die persönliche Auswahl erfolgt in EVNEVEX unter Windows-E-Mail-Einstellungen.", Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        } catch (Exception ex) { MessageBox.Show(ex.Message, Name, MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }
}
