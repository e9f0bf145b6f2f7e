/*
 * Copies three window icons from a release folder's resources\app into a fixed folder under the
 * install root, then rewrites pinned shortcuts whose target is a launcher inside any release
 * folder of that root. Both steps canonicalize root and release and require the release to be a
 * direct child of root. Each rewrite goes to a temporary copy, which is re-read and verified; the
 * original is re-checked against its earlier digest before the copy is moved over it and the shell
 * is notified. InstallIcons must run before Refresh, which throws when an icon file is missing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

public static class TaskbarLinks
{
    public const string IconFolder = "EVNEVEX-Fenstersymbole";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string from, string to, int flags);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int change, uint flags, string item, IntPtr other);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetLongPathName(string name, StringBuilder buffer, uint size);
    private static string Canonical(string path)
    {
        // Trimming the trailing separator lets Equal match "C:\root\" with "C:\root"; only
        // existing paths go to GetLongPathName, which expands short 8.3 names, and on a zero or
        // oversized result the full path is kept.
        string result = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (File.Exists(result) || Directory.Exists(result))
        {
            StringBuilder builder = new StringBuilder(32768);
            uint written = GetLongPathName(result, builder, (uint)builder.Capacity);
            if (written > 0 && written < builder.Capacity)
            {
                result = builder.ToString().TrimEnd(Path.DirectorySeparatorChar);
            }
        }
        return result;
    }
    /// <summary>
    /// SHA-256 of the file content as Base64, used to skip identical icons and to detect a shortcut
    /// changed between reading and replacing it.
    /// </summary>
    private static string Digest(string file)
    {
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(stream));
    }
    private static bool Equal(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    /// <summary>
    /// Rejects reparse points such as symbolic links and junctions, so writes land only in the real
    /// folders; File.GetAttributes throws for a missing path.
    /// </summary>
    private static bool Plain(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0; }
    private static string IconName(string option)
    {
        // Any other option, including the empty string Refresh passes for a shortcut without
        // arguments, maps to the main icon.
        return option == "--evnevex-open=kalender" ? "kalender-icon.ico"
            : option == "--evnevex-open=email" ? "email-icon.ico" : "app-icon.ico";
    }
    public static string InstalledIcon(string root, string option) { return Path.Combine(root, IconFolder, IconName(option)); }
    public static void InstallIcons(string root, string release)
    {
        root = Canonical(root);
        release = Canonical(release);
        // Example: root C:\A accepts release C:\A\1.0.0-abc but not C:\A\x\1.0.0-abc or a linked
        // release folder.
        if (!Equal(Path.GetDirectoryName(release), root) || !Plain(release))
            throw new IOException("Unerwarteter EVNEVEX-Programmstand.");
        string directory = Path.Combine(root, IconFolder);
        Directory.CreateDirectory(directory);
        if (!Plain(directory)) throw new IOException("Der Symbolordner verweist auf einen anderen Speicherort.");
        foreach (string name in new[] { "app-icon.ico", "email-icon.ico", "kalender-icon.ico" })
        {
            string source = Path.Combine(release, "resources", "app", name);
            string target = Path.Combine(directory, name);
            // An existing icon with the same digest is left alone, so a rerun rewrites nothing; a
            // linked icon throws instead of being overwritten.
            if (File.Exists(target))
            {
                if (!Plain(target)) throw new IOException("Unerwarteter Symbolverweis.");
                if (Digest(source) == Digest(target)) continue;
            }
            // The copy is written beside the target and then moved over it, so the target is never
            // half-written; the finally block removes the temporary only when the move did not
            // consume it.
            string temporary = Path.Combine(directory, ".evnevex-" + Guid.NewGuid().ToString("N") + ".ico");
            try
            {
                File.Copy(source, temporary, false);
                if (!MoveFileEx(temporary, target, 1 | 8))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                SHChangeNotify(0x00002000, 0x0005, target, IntPtr.Zero);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    public static int RefreshShellFolders(string pinned, string root, string release, bool test)
    {
        // A missing or linked pinned folder yields 0 rather than an error; the count sums TaskBar
        // and every subfolder named by exactly 16 hex digits.
        if (!Directory.Exists(pinned) || !Plain(pinned)) return 0;
        int count = Refresh(Path.Combine(pinned, "TaskBar"), root, release, test);
        string implicitFolder = Path.Combine(pinned, "ImplicitAppShortcuts");
        if (Directory.Exists(implicitFolder) && Plain(implicitFolder))
            foreach (string folder in Directory.GetDirectories(implicitFolder))
                if (Plain(folder) && Regex.IsMatch(Path.GetFileName(folder), @"^[a-fA-F0-9]{16}$"))
                    count += Refresh(folder, root, release, test);
        return count;
    }
    public static int RefreshDefault(string root, string release, bool test)
    {
        string pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned");
        return RefreshShellFolders(pinned, root, release, test);
    }
    public static int Refresh(string pinFolder, string root, string release, bool test)
    {
        if (!Directory.Exists(pinFolder) || !Plain(pinFolder)) return 0;
        root = Canonical(root); release = Canonical(release);
        // Example of an accepted name: 1.2.3-beta.1-0123456789abcd, a three-part version, an
        // optional suffix and 14 lowercase hex digits.
        if (!Equal(Path.GetDirectoryName(release), root) || !Regex.IsMatch(Path.GetFileName(release),
            @"^\d+\.\d+\.\d+(?:-[a-zA-Z0-9.]+)?-[a-f0-9]{14}$"))
            throw new IOException("Ungültiger EVNEVEX-Installationsordner.");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        int refreshed = 0;
        foreach (string link in Directory.GetFiles(pinFolder, "*.lnk"))
        {
            // Names with the temporary prefix are skipped, so leftovers from an interrupted run
            // are never treated as pins.
            if (!Plain(link) || Path.GetFileName(link).StartsWith(".evnevex-", StringComparison.OrdinalIgnoreCase)) continue;
            string before = Digest(link);
            dynamic shortcut = shell.CreateShortcut(link);
            string targetText = (string)shortcut.TargetPath, arguments = (string)shortcut.Arguments;
            // Empty or relative targets are skipped, and malformed paths that make Canonical throw
            // skip the shortcut too.
            if (string.IsNullOrEmpty(targetText) || !Path.IsPathRooted(targetText)) continue;
            string target, parent, file;
            try { target = Canonical(targetText); parent = Path.GetDirectoryName(target); file = Path.GetFileName(target); }
            catch (ArgumentException) { continue; }
            catch (NotSupportedException) { continue; }
            // The target's folder must itself be a release-shaped folder directly under root, so
            // shortcuts to any older version qualify and all others are ignored.
            if (!Equal(Path.GetDirectoryName(parent), root) || !Regex.IsMatch(Path.GetFileName(parent),
                @"^\d+\.\d+\.\d+(?:-[a-zA-Z0-9.]+)?-[a-f0-9]{14}$"))
                continue;
            if (test ? !Equal(file, "EVNEVEXDesktopTEST.exe") : (!Equal(file, "EVNEVEXAppZentrale.exe") && !Equal(file, "electron.exe")))
                continue;
            string text = (arguments ?? "").Trim();
            if (text != "" && text != "--evnevex-open=kalender" && text != "--evnevex-open=email") continue;
            // Outside test mode, a shortcut carrying an open option is always pointed at
            // electron.exe, even when it targeted the other launcher.
            if (!test && text != "") file = "electron.exe";
            string replacement = Path.Combine(release, file);
            if (!File.Exists(replacement)) throw new IOException("Der neue EVNEVEX-Programmstarter fehlt.");
            string icon = InstalledIcon(root, text);
            if (!File.Exists(icon)) throw new IOException("Das EVNEVEX-Fenstersymbol fehlt.");
            string desiredIcon = icon + ",0";
            // Shortcuts already matching target, icon and working directory are skipped, so the
            // count covers real changes only.
            if (Equal(target, replacement) && Equal((string)shortcut.IconLocation, desiredIcon) && Equal((string)shortcut.WorkingDirectory, release))
                continue;
            string temporary = Path.Combine(pinFolder, ".evnevex-" + Guid.NewGuid().ToString("N") + ".lnk");
            try
            {
                // Copying keeps arguments and every other shortcut field; only target, working
                // directory and icon are then set.
                File.Copy(link, temporary, false);
                dynamic replacementLink = shell.CreateShortcut(temporary);
                replacementLink.TargetPath = replacement;
                replacementLink.WorkingDirectory = release;
                replacementLink.IconLocation = desiredIcon;
                replacementLink.Save();
                // Re-reading the saved copy confirms the target, icon and unchanged arguments
                // before it can replace the original.
                dynamic verification = shell.CreateShortcut(temporary);
                if (!Equal(Canonical((string)verification.TargetPath), replacement)
                    || (string)verification.Arguments != arguments || !Equal((string)verification.IconLocation, desiredIcon))
                    throw new IOException("EVNEVEX-Taskleisten-Verknüpfung konnte nicht geprüft werden.");
                // If the original's target, arguments or bytes differ from the first read, another
                // writer changed it; throwing leaves it untouched and the finally block deletes
                // the copy.
                dynamic current = shell.CreateShortcut(link);
                if (!Equal((string)current.TargetPath, targetText) || (string)current.Arguments != arguments
                    || Digest(link) != before)
                    throw new IOException("Die EVNEVEX-Verknüpfung wurde gleichzeitig geändert.");
                if (!MoveFileEx(temporary, link, 1 | 8))
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                SHChangeNotify(0x00002000, 0x0005, link, IntPtr.Zero);
                // Counted only after the move succeeded.
                refreshed += 1;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        return refreshed;
    }
}
