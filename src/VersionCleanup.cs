/*
 * Decides which release folders under a per-user install root may go, and deletes them in place.
 * Main runs only from the active release. It holds a leader mutex and the shared installer mutex,
 * and repeats Sweep until nothing is blocked or the selection changes. Sweep validates folders
 * with Identify, picks one older reserve, and passes each candidate to Retire. Retire renames the
 * folder with the Retired prefix, checks every entry against an inventory, and deletes bottom-up.
 * A pending file carries the active name and reserve from one pass to the next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class VersionCleanup {
  internal const string Product = "EVNEVEX App-Zentrale";
  internal const string Package = "evnevex-appzentrale-desktop";
  internal const string Exe = "electron.exe";
  internal const string InstallMutex = @"Local\EVNEVEXAppZentraleInstaller";
  internal const string Marker = "installierte-version.txt";
  internal const string Pending = "versionsbereinigung.offen";
  private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;
  /// <summary>
  /// Group 1 captures the version: three dot-separated parts, each up to four digits with no
  /// leading zeros. A 14-character lowercase hex suffix follows. "1.20.3-0a1b2c3d4e5f60" matches
  /// with group 1 "1.20.3"; "01.2.3-…" and an uppercase suffix do not.
  /// </summary>
  private static readonly Regex ReleaseName = new Regex(
    @"^((?:0|[1-9]\d{0,3})(?:\.(?:0|[1-9]\d{0,3})){2})-[a-f0-9]{14}$",
    RegexOptions.CultureInvariant);
  private const string Inventory = "evnevex-programmdateien.txt";
  private const string Tag = ".evnevex-bereinigung";
  private const string Retired = ".evnevex-alt-";

  internal static string InstalledRoot() {
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      @"Programs\" + Product);
  }

  /// <summary>
  /// Rejects symbolic links and junctions; File.GetAttributes throws an IOException subtype for a
  /// missing path.
  /// </summary>
  private static bool Plain(string path) {
    return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
  }

  /// <summary>
  /// Every ancestor up to the drive root must exist and be plain, so a link higher up cannot move
  /// where deletes land.
  /// </summary>
  private static bool PlainParents(string path) {
    for (DirectoryInfo i = new DirectoryInfo(Path.GetFullPath(path)); i != null; i = i.Parent) {
      if (!i.Exists || !Plain(i.FullName)) return false;
    }
    return true;
  }

  /// <summary>
  /// Compares parents without case, so root must have no trailing separator. For root C:\R, C:\R\X
  /// is direct and C:\R\a\X is not.
  /// </summary>
  private static bool Direct(string root, string path) {
    return Names.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), root);
  }

  /// <summary>
  /// A missing, oversized or reparse-point file gives the empty string, so callers treat all three
  /// as no content.
  /// </summary>
  private static string ReadSmall(string file, int maximum) {
    FileInfo info = new FileInfo(file);
    return !info.Exists || info.Length > maximum || !Plain(file)
      ? "" : File.ReadAllText(file);
  }

  /// <summary>
  /// An absent or oversized marker gives the empty string, which never matches ReleaseName.
  /// </summary>
  internal static string Selected(string root) {
    return ReadSmall(Path.Combine(root, Marker), 160).Trim();
  }

  private static string ReadInventory() {
    using (Stream stream = typeof(VersionCleanup).Assembly.GetManifestResourceStream("evnevex.files"))
    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
  }

  /// <summary>
  /// Writes the embedded list, without a byte order mark, into a staged release, so later passes
  /// judge that release by its own list.
  /// </summary>
  internal static void RecordInventory(string stage) {
    File.WriteAllText(Path.Combine(stage, Inventory), ReadInventory(), new UTF8Encoding(false));
  }

  /// <summary>
  /// The inventory recorded in dir wins, and the embedded list is used only when none is recorded.
  /// An empty or oversized recorded file gives null, so CanRemove refuses. The inventory and tag
  /// names are added because Retire leaves those files in the folder. Entries are slash-separated
  /// relative paths, matching what GetFiles builds.
  /// </summary>
  private static HashSet<string> Allowed(string dir) {
    string recorded = Path.Combine(dir, Inventory);
    string text = File.Exists(recorded) ? ReadSmall(recorded, 512 * 1024) : ReadInventory();
    if (text.Length == 0) return null;
    HashSet<string> result = new HashSet<string>(
      text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries), Names);
    result.Add(Inventory);
    result.Add(Tag);
    return result;
  }

  /// <summary>
  /// Returns a version only when all of these hold: the name matches, the folder is a direct child
  /// of root, and the resources\app chain is plain. The four probe files must also be non-empty and
  /// plain. package.json, at most 32 KiB, must name Package with exactly the folder's version
  /// string, so "2.1.0-…" needs "2.1.0".
  /// </summary>
  private static Version Identify(string root, string dir) {
    Match match = ReleaseName.Match(Path.GetFileName(dir));
    if (!match.Success || !Direct(root, dir) || !PlainParents(Path.Combine(dir, @"resources\app")))
      return null;
    foreach (string probe in new[] { Exe, "resources.pak", "icudtl.dat", @"resources\app\main.cjs" }) {
      FileInfo info = new FileInfo(Path.Combine(dir, probe));
      if (!info.Exists || info.Length == 0 || !Plain(info.FullName)) return null;
    }
    try {
      Dictionary<string, object> item = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
        ReadSmall(Path.Combine(dir, @"resources\app\package.json"), 32 * 1024));
      object name;
      object version;
      if (item == null || !item.TryGetValue("name", out name) || !item.TryGetValue("version", out version)
        || !Equals(name, Package) || !Equals(version, match.Groups[1].Value)) return null;
      return Version.Parse((string)version);
    } catch (ArgumentException) {
      return null;
    } catch (InvalidOperationException) {
      return null;
    }
  }

  /// <summary>
  /// Fails on the first reparse point, on a file whose relative path is not listed, or on a
  /// directory that no entry lies beneath. With "resources/app/main.cjs" allowed, "resources"
  /// passes as prefix "resources/". Directories are added after their contents, so the list runs
  /// deepest first.
  /// </summary>
  private static bool GetFiles(string dir, string prefix, HashSet<string> allowed,
      List<string> files, List<string> directories) {
    foreach (string path in Directory.EnumerateFileSystemEntries(dir)) {
      FileAttributes attributes = File.GetAttributes(path);
      if ((attributes & FileAttributes.ReparsePoint) != 0) return false;
      string relative = prefix + Path.GetFileName(path);
      if ((attributes & FileAttributes.Directory) == 0) {
        if (!allowed.Contains(relative)) return false;
        files.Add(path);
      } else {
        string child = relative + "/";
        if (!allowed.Any(delegate(string s) {
          return s.StartsWith(child, StringComparison.OrdinalIgnoreCase);
        }) || !GetFiles(path, child, allowed, files, directories)) return false;
        directories.Add(path);
      }
    }
    return true;
  }

  /// <summary>
  /// Gives the first path segment under root for each process whose main module lies there, whether
  /// a release or a retired folder. Processes whose module cannot be read are skipped.
  /// </summary>
  private static HashSet<string> RunningReleases(string root) {
    HashSet<string> result = new HashSet<string>(Names);
    foreach (Process process in Process.GetProcesses()) {
      using (process) {
        try {
          string file = process.MainModule.FileName;
          if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            continue;
          string[] parts = file.Substring(root.Length + 1).Split(Path.DirectorySeparatorChar);
          result.Add(parts[0]);
        } catch (Win32Exception) {
        } catch (InvalidOperationException) {
        } catch (NotSupportedException) {
        }
      }
    }
    return result;
  }

  private static bool CanRemove(string path, List<string> files, List<string> dirs) {
    HashSet<string> allowed = Allowed(path);
    if (allowed == null || !GetFiles(path, "", allowed, files, dirs)) return false;
    foreach (string file in files) {
      // An exclusive open throws IOException if any other handle is open, and Sweep counts that as
      // blocked.
      using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None)) {}
    }
    return true;
  }

  /// <summary>
  /// Returns true only for a later retry: the release or its retired copy is running, or a retired
  /// folder with that name already exists. Refusals and finished removals both return false.
  /// </summary>
  private static bool Retire(string root, string leaf, bool alreadyRetired,
      string active, HashSet<string> running) {
    string source = Path.Combine(root, leaf);
    string retired = Path.Combine(root, Retired + leaf);
    string release = alreadyRetired ? retired : source;
    // Reading the selection again means a release that became active during the sweep is never
    // touched.
    if (!Direct(root, release) || !Direct(root, retired) || !PlainParents(release) || !Names.Equals(Selected(root), active)) {
      return false;
    }
    if (running.Contains(leaf) || running.Contains(Retired + leaf)) return true;

    List<string> files = new List<string>();
    List<string> dirs = new List<string>();
    // The tag binds the folder to this package and exact name; a retired folder is resumed only
    // while its tag still holds this text.
    string marker = Package + "\n" + leaf;
    string tag = Path.Combine(release, Tag);
    if (alreadyRetired && ReadSmall(tag, 256) != marker) return false;
    if (!CanRemove(release, files, dirs)) return false;
    if (!alreadyRetired) {
      if (Directory.Exists(retired)) return true;
      if (!File.Exists(tag)) {
        using (FileStream stream = new FileStream(tag, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false))) writer.Write(marker);
      } else if (ReadSmall(tag, 256) != marker) return false;
      // After the rename, the folder is listed again under its new path; if that check fails, the
      // rename is undone.
      Directory.Move(source, retired);
      files.Clear(); dirs.Clear();
      if (!CanRemove(retired, files, dirs)) {
        Directory.Move(retired, source);
        return false;
      }
    }
    // Tag and inventory are deleted last, so an interrupted pass leaves a retired folder the next
    // pass can still verify and list.
    tag = Path.Combine(retired, Tag);
    string inventory = Path.Combine(retired, Inventory);
    foreach (string file in files.Where(delegate(string f) {
      return !Names.Equals(f, tag) && !Names.Equals(f, inventory);
    })) {
      if (!PlainParents(Path.GetDirectoryName(file)) || !Plain(file)) return false;
      File.Delete(file);
    }
    foreach (string dir in dirs) {
      if (!PlainParents(dir)) return false;
      // Deepest-first order means each non-recursive delete finds its folder empty; a leftover
      // throws IOException.
      Directory.Delete(dir, false);
    }
    if (File.Exists(inventory) && Plain(inventory)) File.Delete(inventory);
    if (!PlainParents(retired) || ReadSmall(tag, 256) != marker) return false;
    File.Delete(tag);
    Directory.Delete(retired, false);
    return false;
  }

  /// <summary>
  /// Returns true when a removal should be retried. When preferred is empty, it is read from the
  /// pending file, but only if that file names the same active release.
  /// </summary>
  internal static bool Sweep(string path, string preferred) {
    string root = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
    if (!PlainParents(root)) return false;
    string active = Selected(root);
    if (!ReleaseName.IsMatch(active)) return false;
    Version activeVersion = Identify(root, Path.Combine(root, active));
    if (activeVersion == null) return false;

    Dictionary<string, Version> releases = new Dictionary<string, Version>(Names);
    List<string> retired = new List<string>();
    foreach (string dir in Directory.GetDirectories(root)) {
      string leaf = Path.GetFileName(dir);
      // This prefix check is case-sensitive. Retired folders skip Identify, because Retire checks
      // them through their tag.
      if (leaf.StartsWith(Retired, StringComparison.Ordinal)
        && ReleaseName.IsMatch(leaf.Substring(Retired.Length))) {
        retired.Add(leaf.Substring(Retired.Length));
        continue;
      }
      if (!ReleaseName.IsMatch(leaf)) continue;
      Version version = Identify(root, dir);
      if (version != null) releases.Add(leaf, version);
    }
    string pending = Path.Combine(root, Pending);
    if (string.IsNullOrEmpty(preferred)) {
      // Pending holds "active\nreserve"; any other shape is ignored.
      string[] saved = ReadSmall(pending, 340).Split('\n');
      if (saved.Length == 2 && Names.Equals(saved[0], active)) preferred = saved[1];
    }
    // Picks the newest release older than active. Ties on version go to preferred, then to the
    // lowest name. With active 2.0.0, two 1.9.0 builds and a 1.5.0 build, the preferred 1.9.0
    // build wins. Null when nothing older exists.
    string reserve = releases
      .Where(delegate(KeyValuePair<string, Version> p) { return p.Value.CompareTo(activeVersion) < 0; })
      .OrderByDescending(delegate(KeyValuePair<string, Version> p) { return p.Value; })
      .ThenByDescending(delegate(KeyValuePair<string, Version> p) { return Names.Equals(p.Key, preferred); })
      .ThenBy(delegate(KeyValuePair<string, Version> p) { return p.Key; }, Names)
      .Select(delegate(KeyValuePair<string, Version> p) { return p.Key; })
      .FirstOrDefault();
    // Builds with the same version as active but a different suffix are removable; newer releases
    // are kept.
    string[] removable = releases
      .Where(delegate(KeyValuePair<string, Version> p) {
        return !Names.Equals(p.Key, active) && !Names.Equals(p.Key, reserve)
          && !(p.Value.CompareTo(activeVersion) > 0);
      })
      .Select(delegate(KeyValuePair<string, Version> p) { return p.Key; })
      .ToArray();
    bool blocked = false;
    if (removable.Length > 0 || retired.Count > 0) {
      HashSet<string> running = RunningReleases(root);
      // Retired folders come first, so interrupted removals finish before new ones start.
      foreach (var item in retired.Select(delegate(string leaf) { return new { leaf = leaf, moved = true }; })
        .Concat(removable.Select(delegate(string leaf) { return new { leaf = leaf, moved = false }; }))) {
        try {
          blocked |= Retire(root, item.leaf, item.moved, active, running);
        } catch (IOException) {
          blocked = true;
        } catch (UnauthorizedAccessException) {
          blocked = true;
        }
      }
    }
    // A null reserve leaves an empty second line. A reparse-point pending file is neither written
    // nor deleted.
    if (blocked && (!File.Exists(pending) || Plain(pending)))
      File.WriteAllText(pending, active + "\n" + reserve, new UTF8Encoding(false));
    else if (!blocked && File.Exists(pending) && Plain(pending)) File.Delete(pending);
    return blocked;
  }

  internal static bool SweepAfterInstall(string root, string previous) {
    // IO and access failures count as blocked, so Main keeps retrying.
    try { return Sweep(root, previous); } catch (IOException) { return true; } catch (UnauthorizedAccessException) { return true; }
  }

  /// <summary>
  /// Starts the cleaner inside that release with no window and does not wait; launch failures are
  /// ignored.
  /// </summary>
  internal static void StartRetry(string release) {
    try {
      string exe = Path.Combine(release, @"resources\app\SolvoRa.exe");
      ProcessStartInfo psi = new ProcessStartInfo(exe);
      psi.UseShellExecute = false;
      psi.CreateNoWindow = true;
      psi.WorkingDirectory = release;
      using (Process.Start(psi)) {}
    } catch (Win32Exception) {
    } catch (IOException) {
    }
  }

  private static bool Acquire(Mutex mutex, int timeout) {
    // With an abandoned mutex, WaitOne still hands ownership to the caller, so it counts as
    // acquired.
    try { return mutex.WaitOne(timeout); } catch (AbandonedMutexException) { return true; }
  }

  /// <summary>
  /// Returns 2 for any argument and 1 on IO or access errors. Returns 0 when there is nothing to
  /// do, the run is declined, or the work is finished.
  /// </summary>
  public static int Main(string[] args) {
    if (args.Length != 0) return 2;
    try {
      string root = InstalledRoot();
      string active = Selected(root);
      if (!ReleaseName.IsMatch(active)) return 0;
      string cleaner = Path.Combine(root, active, @"resources\app\SolvoRa.exe");
      // Only the copy inside the active release continues.
      if (!Names.Equals(Path.GetFullPath(cleaner), Assembly.GetExecutingAssembly().Location)) return 0;
      using (Mutex leader = new Mutex(false, InstallMutex + ".Bereinigung." + active)) {
        // Tried without waiting, so only one cleaner loops for each selection.
        if (!Acquire(leader, 0)) return 0;
        try {
          for (int attempt = 0; ; attempt++) {
            // Waits 3 seconds before attempts 1 to 3 and 60 seconds after that. There is no
            // attempt limit.
            if (attempt > 0) Thread.Sleep(attempt < 4 ? 3000 : 60000);
            if (!Names.Equals(active, Selected(root))) return 0;
            using (Mutex installer = new Mutex(false, InstallMutex)) {
              // If the installer mutex is not free within 2 seconds, the loop moves on to the next
              // attempt.
              if (!Acquire(installer, 2000)) continue;
              try {
                // Ends as soon as a pass reports nothing blocked.
                if (!Names.Equals(active, Selected(root)) || !SweepAfterInstall(root, null)) return 0;
              } finally {
                installer.ReleaseMutex();
              }
            }
          }
        } finally {
          leader.ReleaseMutex();
        }
      }
    } catch (IOException) {
      return 1;
    } catch (UnauthorizedAccessException) {
      return 1;
    }
  }
}
