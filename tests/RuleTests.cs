// The rules that the jobs rest on where Mono stops the job itself (see the README), through
// the programs' internal methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Microsoft.Win32;
using Xunit;

public class RuleTests
{
    const string Mail = @"SOFTWARE\Clients\Mail";

    /// <summary>
    /// Each call makes a uniquely named key under the current user, standing in for either the user
    /// or the machine hive.
    /// </summary>
    static RegistryKey Key() { return Registry.CurrentUser.CreateSubKey("evnevex-test-" + Guid.NewGuid().ToString("N")); }

    [Fact]
    public void MachineRegistrationIsWhatTheMailHandlerReads()
    {
        using (RegistryKey user = Key())
        using (RegistryKey machine = Key())
        {
            // A machine registration alone is not a selection: the handler reports an empty name
            // until the user side selects it.
            MineVo.RegisterAt(machine, "/opt/native/EvnevexSimpleMapi.dll", "/opt/PrireZo.exe");
            Assert.Equal("", PrireZo.SelectedMapiAt(user, machine));
            PrireZo.SelectMapiAt(user, false);
            Assert.Equal(PrireZo.Display, PrireZo.SelectedMapiAt(user, machine));
            using (RegistryKey entry = machine.OpenSubKey(Mail + "\\" + PrireZo.Display))
            {
                Assert.Equal("4", entry.GetValue("EVNEVEXIntegrationVersion"));
                // Read without expanding environment names, so the stored string itself is
                // compared.
                Assert.Equal("/opt/native/EvnevexSimpleMapi.dll", entry.GetValue("DLLPath", "", RegistryValueOptions.DoNotExpandEnvironmentNames));
            }
        }
    }

    [Fact]
    public void ProviderMustMatchTheRegistryView()
    {
        string x86 = Path.Combine(JobTests.Build, "Simple32.dll"), x64 = Path.Combine(JobTests.Build, "Simple64.dll");
        // The two provider libraries differ only in PE machine type, so each passes only for its
        // own registry view.
        Assert.True(PrireZo.CorrectMachine(x86, RegistryView.Registry32));
        Assert.False(PrireZo.CorrectMachine(x86, RegistryView.Registry64));
        Assert.True(PrireZo.CorrectMachine(x64, RegistryView.Registry64));
        Assert.False(PrireZo.CorrectMachine(x64, RegistryView.Registry32));
        string text = Path.Combine(JobTests.Scratch(), "kein.dll");
        // A text file of 200 characters is not a valid image and is refused.
        File.WriteAllText(text, new string('M', 200));
        Assert.False(PrireZo.CorrectMachine(text, RegistryView.Registry32));
    }

    [Fact]
    public void SelectingAndRestoringKeepsTheUsersPriorChoice()
    {
        using (RegistryKey user = Key())
        {
            // With a prior default set, selecting twice and then restoring must bring that prior
            // value back, so the second select must not overwrite the saved choice.
            using (RegistryKey mail = user.CreateSubKey(Mail)) mail.SetValue("", "Anderes Programm");
            PrireZo.SelectMapiAt(user, false);
            Assert.True(PrireZo.CanRestoreMapiAt(user));
            PrireZo.SelectMapiAt(user, false);
            PrireZo.SelectMapiAt(user, true);
            Assert.False(PrireZo.CanRestoreMapiAt(user));
            using (RegistryKey mail = user.OpenSubKey(Mail)) Assert.Equal("Anderes Programm", mail.GetValue(""));
        }
        using (RegistryKey user = Key())
        {
            // Without a prior default, restoring leaves the default value absent rather than the
            // handler's name.
            PrireZo.SelectMapiAt(user, false);
            PrireZo.SelectMapiAt(user, true);
            using (RegistryKey mail = user.OpenSubKey(Mail)) Assert.Null(mail.GetValue(""));
        }
    }

    static BinaryReader Field(uint bytes, string text)
    {
        // Writes a four-byte length prefix and then the text as UTF-16LE, so the length counts
        // bytes, two per character.
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(bytes);
        writer.Write(Encoding.Unicode.GetBytes(text));
        stream.Position = 0;
        return new BinaryReader(stream);
    }

    [Fact]
    public void MessageFieldsRefuseOddOversizedAndNulValues()
    {
        // A 4-byte field of two characters passes the limit of 2; an odd byte count, three
        // characters against that limit, and an embedded NUL are each refused.
        Assert.Equal("ab", PrireZo.ReadField(Field(4, "ab"), 2));
        Assert.Throws<InvalidDataException>(() => PrireZo.ReadField(Field(3, "ab"), 2));
        Assert.Throws<InvalidDataException>(() => PrireZo.ReadField(Field(6, "abc"), 2));
        Assert.Throws<InvalidDataException>(() => PrireZo.ReadField(Field(4, "a\0"), 2));
    }

    /// <summary>The constructor needs WindowsIdentity.User, which Mono lacks, so its fields are set here.</summary>
    static PrireZo.Request Request(out string dir)
    {
        dir = JobTests.Scratch();
        var request = (PrireZo.Request)FormatterServices.GetUninitializedObject(typeof(PrireZo.Request));
        object[] values = { Guid.NewGuid().ToString("N"), dir, new Dictionary<string, object>(), new List<object>() };
        string[] names = { "Token", "Dir", "Data", "files" };
        for (int i = 0; i < names.Length; i++)
            typeof(PrireZo.Request).GetField(names[i], BindingFlags.Instance | BindingFlags.NonPublic).SetValue(request, values[i]);
        return request;
    }

    static void Write(BinaryWriter writer, string text)
    {
        byte[] bytes = Encoding.Unicode.GetBytes(text);
        writer.Write((uint)bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Builds a message in the layout the handler reads: an 8-byte ASCII header, subject and body,
    /// a recipient count and, for each recipient, a kind and two strings, then an attachment count
    /// with name, size and bytes for each, and a 4-byte end marker. The defaults give a valid
    /// message.
    /// </summary>
    static MemoryStream Mapi(string header = "BZTMAPI1", uint lastKind = 1, uint attachments = 1, int size = 3, string end = "END1")
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes(header));
        Write(writer, "Betreff");
        Write(writer, "Text");
        // As the assertions below show, kind 0 is dropped, kinds 1 to 3 go to to, cc and bcc, an
        // SMTP: prefix is stripped, the second string serves when the first is blank, and a
        // recipient with two empty strings adds nothing.
        var recipients = new[] { Tuple.Create(0u, "nie@x", ""), Tuple.Create(1u, "SMTP:an@x", ""), Tuple.Create(2u, " ", "kopie@x"),
            Tuple.Create(3u, "", ""), Tuple.Create(lastKind, "auch@x", "") };
        writer.Write((uint)recipients.Length);
        foreach (var r in recipients) { writer.Write(r.Item1); Write(writer, r.Item2); Write(writer, r.Item3); }
        writer.Write(attachments);
        // At most 30 attachments are written, so a count of 31 announces one more than follows.
        for (int i = 0; i < attachments && i < 30; i++) { Write(writer, "a" + i + ".txt"); writer.Write(size); writer.Write(new byte[size]); }
        writer.Write(Encoding.ASCII.GetBytes(end));
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void MapiMessageFillsTheRequestAndMalformedOnesAreRefused()
    {
        string dir;
        PrireZo.Request request = Request(out dir);
        request.FromMAPI(Mapi());
        Assert.Equal(new[] { "an@x", "auch@x" }, (List<string>)request.Data["to"]);
        Assert.Equal(new[] { "kopie@x" }, (List<string>)request.Data["cc"]);
        Assert.Empty((List<string>)request.Data["bcc"]);
        Assert.Equal(3, new FileInfo(Path.Combine(dir, "attachment-0.bin")).Length);

        // Refused in turn: another header, recipient kind 4, 31 attachments, two attachments of 10
        // MiB each (as IOException), and another end marker.
        Assert.Throws<InvalidDataException>(() => Request(out dir).FromMAPI(Mapi(header: "BZTMAPI2")));
        Assert.Throws<InvalidDataException>(() => Request(out dir).FromMAPI(Mapi(lastKind: 4)));
        Assert.Throws<InvalidDataException>(() => Request(out dir).FromMAPI(Mapi(attachments: 31, size: 0)));
        Assert.Throws<IOException>(() => Request(out dir).FromMAPI(Mapi(attachments: 2, size: 10 * 1024 * 1024)));
        Assert.Throws<InvalidDataException>(() => Request(out dir).FromMAPI(Mapi(end: "END2")));
    }

    [Fact]
    public void OpenTakesShortMailtoLinksAndEmlFilesOnly()
    {
        string dir;
        PrireZo.Request request = Request(out dir);
        // A short mailto link is taken; one with 24000 characters or with an embedded newline is
        // refused.
        request.FromOpen("mailto:an@x?subject=Hallo");
        Assert.Equal("mailto", request.Data["kind"]);
        Assert.Throws<InvalidDataException>(() => Request(out dir).FromOpen("mailto:" + new string('a', 24000)));
        Assert.Throws<InvalidDataException>(() => Request(out dir).FromOpen("mailto:an@x\nBcc:b@x"));

        string folder = JobTests.Scratch(), eml = Path.Combine(folder, "brief.eml"), text = Path.Combine(folder, "brief.txt");
        File.WriteAllText(eml, "Subject: Hallo\r\n\r\nText");
        File.WriteAllText(text, "Text");
        // The .txt file is refused, while the .eml file is accepted and copied unchanged into
        // message.eml.
        Assert.Throws<InvalidDataException>(() => Request(out dir).FromOpen(text));
        request = Request(out dir);
        request.FromOpen(eml);
        Assert.Equal("eml", request.Data["kind"]);
        Assert.Equal(File.ReadAllText(eml), File.ReadAllText(Path.Combine(dir, "message.eml")));
    }

    /// <summary>Opens a request with a result already written; returns the exit code and whether the folder stayed.</summary>
    static Tuple<int, bool> Answer(string app, string result, bool stray = false)
    {
        string dir;
        PrireZo.Request request = Request(out dir);
        File.WriteAllText(Path.Combine(dir, "result"), result);
        if (stray) File.WriteAllText(Path.Combine(dir, "notiz.txt"), "");
        int code = request.Open(app, true);
        request.Dispose();
        return Tuple.Create(code, Directory.Exists(dir));
    }

    [Fact]
    public void RequestHandsTheFilesToTheAppAndMapsItsResult()
    {
        string folder = JobTests.Scratch(), a = Path.Combine(folder, "a.txt"), b = Path.Combine(folder, "b.pdf");
        File.WriteAllText(a, "eins");
        File.WriteAllBytes(b, new byte[] { 1, 2, 3 });
        string dir;
        PrireZo.Request request = Request(out dir);
        // A relative path and a missing file are each refused; listed files are copied in order to
        // attachment-0.bin, attachment-1.bin and so on.
        Assert.Throws<IOException>(() => request.FromFiles(new[] { "a.txt" }));
        Assert.Throws<FileNotFoundException>(() => request.FromFiles(new[] { Path.Combine(folder, "fehlt.txt") }));
        request = Request(out dir);
        request.FromFiles(new[] { a, b });
        Assert.Equal("eins", File.ReadAllText(Path.Combine(dir, "attachment-0.bin")));
        Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(dir, "attachment-1.bin")));

        // The app stands in as a script that records its arguments and working folder.
        string appDir = JobTests.Scratch(), app = Path.Combine(appDir, "app"), seen = app + ".out";
        // The script writes to a temporary file and then renames it, so the poll below never reads
        // a half-written file.
        File.WriteAllText(app, "#!/bin/sh\necho \"$*|$(pwd)\" > \"$0.tmp\" && mv \"$0.tmp\" \"$0.out\"\n");
        System.Diagnostics.Process.Start("chmod", "+x " + app).WaitForExit();
        Assert.Equal(0, request.Open(app, false));
        // Polls up to 100 times at 100 ms, about 10 seconds, because Open with false returns 0
        // without waiting for the app.
        for (int i = 0; i < 100 && !File.Exists(seen); i++) System.Threading.Thread.Sleep(100);
        // The app gets the request token as its only argument and runs in its own folder.
        Assert.Equal("--evnevex-mail-request=" + request.Token + "|" + appDir, File.ReadAllText(seen).TrimEnd());
        Assert.Equal("{\"kind\":\"attachments\",\"attachments\":[{\"name\":\"a.txt\",\"slot\":\"attachment-0.bin\",\"size\":4}," +
            "{\"name\":\"b.pdf\",\"slot\":\"attachment-1.bin\",\"size\":3}]}", File.ReadAllText(Path.Combine(dir, "request.json")));
        request.Dispose();
        // With no result written, Dispose leaves the folder holding its two attachments and
        // request.json.
        Assert.Equal(3, Directory.GetFiles(dir).Length);

        // A result of sent gives 0 and cancel gives 1, and both remove the folder; an unknown
        // result with a stray file gives 2 and the folder stays.
        Assert.Equal(Tuple.Create(0, false), Answer(app, "sent"));
        Assert.Equal(Tuple.Create(1, false), Answer(app, "cancel"));
        Assert.Equal(Tuple.Create(2, true), Answer(app, "vielleicht", stray: true));
    }

    static void Release(string root, string name)
    {
        // Holds only the files Identify probes, each non-empty. package.json then gets the package
        // name and the version before the dash, and the inventory lists exactly these files.
        string[] files = { "electron.exe", "resources.pak", "icudtl.dat", "resources/app/main.cjs", "resources/app/package.json" };
        foreach (string file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name, file)));
            File.WriteAllText(Path.Combine(root, name, file), "x");
        }
        File.WriteAllText(Path.Combine(root, name, "resources/app/package.json"),
            "{\"name\":\"evnevex-appzentrale-desktop\",\"version\":\"" + name.Substring(0, name.IndexOf('-')) + "\"}");
        File.WriteAllText(Path.Combine(root, name, "evnevex-programmdateien.txt"), string.Join("\n", files));
    }

    /// <summary>
    /// Ordinal sort, so here folders order by version text: 1.5.0 before both 1.9.0 builds, then
    /// 2.0.0 and 2.1.0.
    /// </summary>
    internal static string[] Folders(string root) { return Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(d => d, StringComparer.Ordinal).ToArray(); }

    [Fact]
    public void SweepKeepsActiveReserveAndNewerAndRetriesWhatIsBusy()
    {
        string root = JobTests.Scratch(), pending = Path.Combine(root, VersionCleanup.Pending);
        // Active 2.0.0 with a twin of the same version, a newer 2.1.0, two 1.9.0 builds and a
        // 1.5.0; preferred names the 1.9.0 build that must win the reserve tie.
        string active = "2.0.0-aaaaaaaaaaaaaa", twin = "2.0.0-cccccccccccccc", newer = "2.1.0-aaaaaaaaaaaaaa";
        string older = "1.9.0-aaaaaaaaaaaaaa", preferred = "1.9.0-bbbbbbbbbbbbbb", oldest = "1.5.0-cccccccccccccc";
        foreach (string name in new[] { active, twin, newer, older, preferred, oldest }) Release(root, name);
        File.WriteAllText(Path.Combine(root, VersionCleanup.Marker), active);
        // An extra file outside the inventory makes the 1.5.0 folder unremovable, which counts as
        // a refusal and not as a retry.
        File.WriteAllText(Path.Combine(root, oldest, "fremd.txt"), "not in the inventory");

        // Holding electron.exe open makes the exclusive open in CanRemove fail, so this build
        // counts as blocked and Sweep returns true; the twin is removed.
        using (File.OpenRead(Path.Combine(root, older, "electron.exe")))
            Assert.True(VersionCleanup.Sweep(root, preferred));
        Assert.Equal(new[] { oldest, older, preferred, active, newer }, Folders(root));
        // Pending records active and the chosen reserve for the next pass.
        Assert.Equal(active + "\n" + preferred, File.ReadAllText(pending));

        // With a null preferred, the reserve is read from pending; the freed 1.9.0 build goes,
        // nothing is blocked, and pending is deleted.
        Assert.False(VersionCleanup.Sweep(root, null));
        Assert.Equal(new[] { oldest, preferred, active, newer }, Folders(root));
        Assert.False(File.Exists(pending));
    }

    [Fact]
    public void IconsAndPinsNeedAReleaseFolderDirectlyUnderRoot()
    {
        string root = JobTests.Scratch(), nested = Path.Combine(root, "x", "0.3.31-aaaaaaaaaaaaaa"), odd = Path.Combine(root, "neu");
        Directory.CreateDirectory(nested);
        Directory.CreateDirectory(odd);
        // A release folder one level below root is refused with IOException.
        Assert.Throws<IOException>(() => TaskbarLinks.InstallIcons(root, nested));
        // A missing first folder gives 0, while passing root itself together with a folder named
        // neu throws IOException.
        Assert.Equal(0, TaskbarLinks.Refresh(Path.Combine(root, "fehlt"), root, odd, false));
        Assert.Throws<IOException>(() => TaskbarLinks.Refresh(root, root, odd, false));
    }
}
