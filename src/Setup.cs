/*
 * Installs one fixed release of the desktop app for the current user, or checks it again if its
 * folder already exists. Main builds the release in a staging folder from embedded, digest-checked
 * zip packages and a launcher, then moves it into place, so a release folder only appears once it
 * is complete. It then registers the mail handler and places shortcuts, and writes the version
 * pointer file last. A named mutex keeps one installer per session, and the exit code is 0 on
 * success and 1 on any error.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal class Setup
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string from, string to, int flags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetLongPathName(string name, StringBuilder buffer, uint size);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int change, uint flags, string item, IntPtr other);

    private static readonly Assembly Source = Assembly.GetExecutingAssembly();

    /// <summary>
    /// Reads the stream from its current position to the end and returns the SHA-256 hash as 64
    /// lowercase hex digits without dashes, the form the embedded digest literals use; callers must
    /// rewind before reading the stream again.
    /// </summary>
    private static string Digest(Stream stream)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Checks the whole embedded package against its expected digest before anything is written, so
    /// a missing or altered resource stops the install with no file extracted.
    /// </summary>
    private static void Extract(string resource, string sha, string root)
    {
        using (Stream input = Source.GetManifestResourceStream(resource))
        {
            if (input == null || Digest(input) != sha)
                throw new InvalidDataException("Die Prüfsumme des Installationspakets stimmt nicht.");
            // Hashing left the stream at its end, so it is rewound before the zip reader parses
            // it.
            input.Position = 0;
            using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                // The trailing separator keeps a sibling such as root "C:\r" from accepting
                // "C:\r2\x"; an entry named "../x" resolves to "C:\x" and is rejected.
                string prefix = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Ungültiger Paketpfad.");
                    // Zip directory entries end in "/" and have no content, so only the folder is
                    // created.
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // CreateNew throws if the file already exists, so a duplicate entry name or a
                    // non-empty target ends the install instead of overwriting.
                    using (Stream item = entry.Open())
                    using (FileStream file = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        item.CopyTo(file);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Resolves a path to its long form so that a short 8.3 name and the full name compare equal;
    /// throws if the path does not exist.
    /// </summary>
    private static string ExistingPath(string value)
    {
        StringBuilder b = new StringBuilder(32768);
        uint length = GetLongPathName(value, b, (uint)b.Capacity);
        // GetLongPathName returns 0 on failure and the required size when the buffer is too small,
        // so both cases count as failure.
        if (length == 0 || length >= b.Capacity)
            throw new IOException("Das Ziel der Verknüpfung konnte nicht aufgelöst werden.");
        return b.ToString();
    }

    private static void Shortcut(string folder, string exe, string icon)
    {
        // GetFolderPath returns an empty string when the special folder is unavailable, and then
        // no shortcut is made.
        if (String.IsNullOrEmpty(folder)) return;
        Directory.CreateDirectory(folder);
        string item = Path.Combine(folder, "EVNEVEX App-Zentrale.lnk");
        // The shortcut is first saved under a random temporary name, so an existing shortcut stays
        // untouched until the new one has been read back and checked.
        string tmp = Path.Combine(folder, ".evnevex-" + Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            dynamic link = shell.CreateShortcut(tmp);
            link.TargetPath = exe;
            link.Arguments = "";
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            link.IconLocation = icon + ",0";
            link.Description = "EVNEVEX-Arbeitsplatz im Echtbetrieb";
            link.Save();
            // Reopens the saved file so that the target and arguments are checked as stored on
            // disk, not as they were set in memory.
            dynamic saved = shell.CreateShortcut(tmp);
            bool invalid = !String.Equals(ExistingPath((string)saved.TargetPath), ExistingPath(exe), StringComparison.OrdinalIgnoreCase)
                || !String.IsNullOrEmpty((string)saved.Arguments);
            if (invalid)
                throw new IOException("Neue EVNEVEX-Verknüpfung konnte nicht geprüft werden.");
            // Flags 1 and 8 are MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH: the checked
            // file replaces any old shortcut, and the call returns after the move is flushed.
            if (!MoveFileEx(tmp, item, 1 | 8))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // SHCNE_UPDATEITEM with SHCNF_PATHW tells the shell that the shortcut path changed.
            SHChangeNotify(0x00002000, 5, item, IntPtr.Zero);
        }
        finally
        {
            // Runs on every path; after a successful move the temporary name no longer exists, and
            // after a failure the partial file is removed.
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }

    /// <summary>
    /// Compares each file entry of both packages with the file on disk, by length first and then by
    /// SHA-256, and then checks the launcher's digest; any missing file makes File.OpenRead throw.
    /// </summary>
    private static void VerifyExisting(string release)
    {
        foreach (string pkg in new[] { "runtime.zip", "program.zip" })
        {
            using (Stream input = Source.GetManifestResourceStream(pkg))
            using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith("/")) continue;
                    // Program package entries live under resources\app, and runtime entries live
                    // at the release root.
                    string path = Path.Combine(pkg == "program.zip" ? Path.Combine(release, "resources\\app") : release, entry.FullName);
                    if (pkg == "runtime.zip" && entry.FullName == "electron.exe")
                        path = Path.Combine(release, "electron.exe");
                    using (FileStream actual = File.OpenRead(path))
                    using (Stream expected = entry.Open())
                    {
                        if (actual.Length != entry.Length || Digest(actual) != Digest(expected))
                            throw new InvalidDataException("Vorhandener Programmstand ist unvollständig.");
                    }
                }
            }
        }
        using (FileStream file = File.OpenRead(Path.Combine(release, "EVNEVEXAppZentrale.exe")))
        {
            if (Digest(file) != "ac9c7316414085220a22e2a9bfc15a138746d867630d8b90f66e8285ce98abd1")
                throw new InvalidDataException("Programmstarter ungültig.");
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Test mode needs exactly two arguments, and it installs into the given folder without the
        // mail handler, shortcuts, cleanup or launch prompt.
        bool testMode = args.Length == 2 && args[0] == "--install-test";
        try
        {
            string root = testMode
                ? Path.GetFullPath(args[1])
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EVNEVEX App-Zentrale");
            // A test run must start from a folder that does not exist, so it always goes through a
            // fresh extraction.
            if (testMode && Directory.Exists(root))
                throw new IOException("Prüfordner muss neu sein.");
            Directory.CreateDirectory(root);

            string installed = null;
            bool retryCleanup = false;
            using (Mutex mutex = new Mutex(false, @"Local\EVNEVEXAppZentraleInstaller"))
            {
                bool locked;
                // A zero timeout makes a second installer fail at once rather than wait; an
                // abandoned mutex is still acquired, so a crashed earlier run does not block later
                // ones.
                try { locked = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { locked = true; }
                if (!locked)
                    throw new IOException("Eine Installation läuft bereits.");
                // The release folder name joins the version with the first 14 characters of the
                // program package digest, so a new program package gets a new folder.
                string release = Path.Combine(root, "0.3.31-" + "c4ec1d2ee74f83583f0f960a511efb77c6208162f441d969e18c3ad5b7346be3".Substring(0, 14));
                bool existingRelease = Directory.Exists(release);
                if (!existingRelease)
                {
                    string staging = Path.Combine(root, ".installation-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(staging);
                    Extract("runtime.zip", "20155c8b8aa5b1f575f3757bdf21490e0bac2f19a65a26ce9ba99bcf9f2c69bd", staging);
                    string app = Path.Combine(staging, "resources", "app");
                    Directory.CreateDirectory(app);
                    Extract("program.zip", "c4ec1d2ee74f83583f0f960a511efb77c6208162f441d969e18c3ad5b7346be3", app);
                    using (Stream starter = Source.GetManifestResourceStream("start.exe"))
                    using (FileStream output = new FileStream(Path.Combine(staging, "EVNEVEXAppZentrale.exe"), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The launcher is checked against the same digest that VerifyExisting uses
                        // later.
                        if (starter == null || Digest(starter) != "ac9c7316414085220a22e2a9bfc15a138746d867630d8b90f66e8285ce98abd1")
                            throw new InvalidDataException("Programmstarter ungültig.");
                        starter.Position = 0;
                        starter.CopyTo(output);
                    }
                    // Runs while the release is still in staging, before Directory.Move publishes
                    // the folder under its final name.
                    VersionCleanup.RecordInventory(staging);
                    Directory.Move(staging, release);
                }
                // Set before VerifyExisting, so the launch after the mutex block always uses the
                // folder that was installed or checked.
                installed = release;
                if (existingRelease) VerifyExisting(release);
                TaskbarLinks.InstallIcons(root, release);
                string exe = Path.Combine(release, "EVNEVEXAppZentrale.exe");
                if (!File.Exists(exe))
                    throw new FileNotFoundException("Programmdatei fehlt.");
                if (!testMode)
                {
                    string mailHandler = Path.Combine(release, "resources\\app\\PrireZo.exe");
                    var handlerInfo = new ProcessStartInfo(mailHandler, "--register-user")
                    {
                        UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = release
                    };
                    using (Process handler = Process.Start(handlerInfo))
                    {
                        // Waits at most 20 seconds; a timeout or a nonzero exit code stops the
                        // install before shortcuts or the version pointer are written.
                        if (!handler.WaitForExit(20000) || handler.ExitCode != 0)
                            throw new IOException("Windows-E-Mail-Zuordnung konnte nicht registriert werden.");
                    }
                    Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe, TaskbarLinks.InstalledIcon(root, ""));
                    Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe, TaskbarLinks.InstalledIcon(root, ""));
                    TaskbarLinks.RefreshDefault(root, release, false);
                }
                string pointer = Path.Combine(root, "installierte-version.txt");
                string tmp = Path.Combine(root, ".version-" + Guid.NewGuid().ToString("N"));
                // The previous selection is read before the pointer file is overwritten, so the
                // sweep knows which version was current before this run.
                string oldSelection = VersionCleanup.Selected(root);
                // The pointer is written to a temporary file and then swapped in with File.Replace
                // or File.Move, so readers see the old name or the new one and never a partial
                // file.
                File.WriteAllText(tmp, Path.GetFileName(release), new UTF8Encoding(false));
                if (File.Exists(pointer)) File.Replace(tmp, pointer, null);
                else File.Move(tmp, pointer);
                if (!testMode) retryCleanup = VersionCleanup.SweepAfterInstall(root, oldSelection);
                mutex.ReleaseMutex();
            }
            if (!testMode)
            {
                // Runs after the mutex is released, and only when the sweep reported a blocked
                // removal that the cleaner in the installed release should retry.
                if (retryCleanup) VersionCleanup.StartRetry(installed);
                string exe = Path.Combine(installed, "EVNEVEXAppZentrale.exe");
                // The launch prompt is skipped only when "--ohne-start" is the only argument.
                if (args.Length != 1 || args[0] != "--ohne-start")
                {
                    if (MessageBox.Show("EVNEVEX App-Zentrale ist installiert. Jetzt öffnen?", "EVNEVEX App-Zentrale", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        Process.Start(exe);
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            // The error dialog is suppressed in test mode and whenever "--ohne-start" appears
            // anywhere among the arguments; the exit code still reports the failure.
            if (!testMode && Array.IndexOf(args, "--ohne-start") < 0)
                MessageBox.Show(ex.Message, "EVNEVEX App-Zentrale", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
