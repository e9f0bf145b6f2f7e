// The jobs, each through the built programs started as the README starts them, each in its own
// HOME and temporary folders.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Four levels above the test output folder; RuleTests also loads the two provider libraries
    /// from here.
    /// </summary>
    internal static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../build"));
    /// <summary>
    /// Every file an installed release must hold. The first test compares this list with the
    /// release's inventory, and the cleaner test copies these files into its extra releases.
    /// </summary>
    static readonly string[] ReleaseFiles = { "EVNEVEXAppZentrale.exe", "electron.exe", "resources.pak", "icudtl.dat",
        "resources/app/package.json", "resources/app/main.cjs", "resources/app/app-icon.ico", "resources/app/email-icon.ico",
        "resources/app/kalender-icon.ico", "resources/app/PrireZo.exe", "resources/app/SolvoRa.exe", "resources/app/MineVo.exe" };

    internal static string Scratch()
    {
        // A GUID in "N" form gives 32 hex digits without dashes, so each test gets a folder that
        // no other test shares.
        string dir = Path.Combine(Path.GetTempPath(), "evnevex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs a program with mono in the given HOME; returns its exit code and what it printed.</summary>
    static Tuple<int, string> Run(string home, string exe, params string[] args)
    {
        // Each argument is wrapped in double quotes, so a path with spaces, such as the install
        // root in the cleaner test, reaches the program as one argument.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = home
        };
        info.EnvironmentVariables["HOME"] = home;
        using (Process p = Process.Start(info))
        {
            // Output is read to the end before waiting, so the child never stalls on a full pipe;
            // a run longer than 60 seconds fails the test.
            string output = p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(60000));
            return Tuple.Create(p.ExitCode, output);
        }
    }

    static string Install(string home, string root)
    {
        Assert.Equal(0, Run(home, Path.Combine(Build, "Setup.exe"), "--install-test", root).Item1);
        // The marker file holds the active release's folder name, so this returns that release's
        // full path.
        return Path.Combine(root, File.ReadAllText(Path.Combine(root, "installierte-version.txt")));
    }

    [Fact]
    public void SetupInstallsANewReleaseOnlyIntoANewFolder()
    {
        string home = Scratch(), root = Path.Combine(home, "ziel");
        string release = Install(home, root);
        Assert.Matches(@"^0\.3\.31-[0-9a-f]{14}$", Path.GetFileName(release));
        foreach (string file in ReleaseFiles) Assert.True(File.Exists(Path.Combine(release, file)), file);
        // Both sides are sorted, so only the set of lines counts; the inventory does not list
        // itself.
        Assert.Equal(ReleaseFiles.OrderBy(f => f), File.ReadAllLines(Path.Combine(release, "evnevex-programmdateien.txt")).OrderBy(f => f));
        foreach (string icon in new[] { "app-icon.ico", "email-icon.ico", "kalender-icon.ico" })
            Assert.True(File.Exists(Path.Combine(root, "EVNEVEX-Fenstersymbole", icon)), icon);

        string[] before = Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories);
        // A second install into the same root must exit 1 and leave every entry exactly as it was.
        Assert.Equal(1, Run(home, Path.Combine(Build, "Setup.exe"), "--install-test", root).Item1);
        Assert.Equal(before, Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void LauncherStartsTheRuntimeInItsRelease()
    {
        string home = Scratch();
        string release = Install(home, Path.Combine(home, "ziel"));
        Tuple<int, string> started = Run(home, Path.Combine(release, "EVNEVEXAppZentrale.exe"));
        Assert.Equal(0, started.Item1);
        Assert.Contains("working folder: " + release + Environment.NewLine, started.Item2);
    }

    [Fact]
    public void CleanerFromTheActiveReleaseKeepsOneOlderReserve()
    {
        string home = Scratch();
        string root = Path.Combine(home, ".local/share/Programs/EVNEVEX App-Zentrale");
        // The last 15 characters are the dash and the 14-hex suffix, so each copy differs from
        // active only in its version.
        string active = Install(home, root), suffix = active.Substring(active.Length - 15);
        foreach (string version in new[] { "0.3.29", "0.3.30", "0.4.0" })
        {
            string copy = Path.Combine(root, version + suffix);
            foreach (string file in ReleaseFiles.Concat(new[] { "evnevex-programmdateien.txt" }))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, file)));
                File.Copy(Path.Combine(active, file), Path.Combine(copy, file));
            }
            string package = Path.Combine(copy, "resources/app/package.json");
            // The cleaner identifies a folder only when package.json holds the folder's own
            // version, so the copied file is rewritten to match.
            File.WriteAllText(package, File.ReadAllText(package).Replace("0.3.31", version));
        }
        string cleaner = Path.Combine(active, "resources/app/SolvoRa.exe");

        // Any argument makes the cleaner return 2 before it touches anything.
        Assert.Equal(2, Run(home, cleaner, "--jetzt").Item1);
        Assert.True(Directory.Exists(Path.Combine(root, "0.3.29" + suffix)));

        // With active 0.3.31, 0.3.30 is the newest older release and stays as reserve, 0.4.0 is
        // newer and stays, and 0.3.29 goes; the icon folder does not match the release name
        // pattern and is left.
        Assert.Equal(0, Run(home, cleaner).Item1);
        Assert.Equal(new[] { "0.3.30" + suffix, "0.3.31" + suffix, "0.4.0" + suffix, "EVNEVEX-Fenstersymbole" },
            RuleTests.Folders(root));
    }

    [Fact]
    public void MailHandlerReportsItsStatusAsJson()
    {
        string home = Scratch();
        // The status output must parse as JSON with exactly the keys eml, mailto and mapi, and an
        // unknown option gives 2.
        Tuple<int, string> status = Run(home, Path.Combine(Build, "PrireZo.exe"), "--status");
        Assert.Equal(0, status.Item1);
        var json = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(status.Item2);
        Assert.Equal(new[] { "eml", "mailto", "mapi" }, json.Keys.OrderBy(k => k));
        Assert.Equal(2, Run(home, Path.Combine(Build, "PrireZo.exe"), "--bogus").Item1);
    }
}
