/*
 * Runs the built updater end to end against a local HTTP server, with one scenario per test. Each
 * test builds a fresh program folder, writes UpdateOnLine.config pointing at the server and puts
 * an UpdateList.xml in the server's root. It then runs the program and checks the log, the ordered
 * paths the server was asked for, and the files left in the folder. An empty log stands for a run
 * without complaints.
 */
using Xunit;

namespace UpdateOnLine.Tests;

public class UpdateTests
{
    [Fact]
    public void UpdateRunDownloadsMissingAndChangedFilesAndSkipsCurrentOnes()
    {
        using var server = new UpdateServer();
        string app = Updater.NewFolder();
        Updater.WriteSettings(Path.Combine(app, "UpdateOnLine.config"), ("UpdateResource", server.Url), ("UpdateFile", "UpdateList.xml"));
        Updater.WriteSettings(Path.Combine(server.Root, "UpdateList.xml"),
            ("missing.txt", "1"), ("changed.exe", "0.0.0.1"), ("current.exe", Updater.Version));
        File.WriteAllText(Path.Combine(server.Root, "missing.txt"), "missing, served");
        File.WriteAllText(Path.Combine(server.Root, "changed.exe"), "changed, served");
        File.WriteAllText(Path.Combine(server.Root, "current.exe"), "current, served");
        // Local copies are the built exe because it has a file version the updater can compare
        // with the list.
        File.Copy(Updater.Exe, Path.Combine(app, "changed.exe"));
        File.Copy(Updater.Exe, Path.Combine(app, "current.exe"));

        string log = Updater.Run(app);

        Assert.Equal("", log);
        // xUnit compares sequences in order, so the list must come first and then the entries in
        // list order. current.exe is absent, showing that an equal version causes no request.
        Assert.Equal(new[] { "/UpdateList.xml", "/missing.txt", "/changed.exe" }, server.Requests);
        Assert.Equal("missing, served", File.ReadAllText(Path.Combine(app, "missing.txt")));
        Assert.Equal("changed, served", File.ReadAllText(Path.Combine(app, "changed.exe")));
        // current.exe still holds the exe's own bytes, not the served text, so it was not
        // rewritten.
        Assert.Equal(File.ReadAllBytes(Updater.Exe), File.ReadAllBytes(Path.Combine(app, "current.exe")));
        // After a successful run, no temporary .update or .old files may remain beside the
        // program.
        Assert.Empty(Directory.GetFiles(app, "*.update*").Concat(Directory.GetFiles(app, "*.old*")));
    }

    [Fact]
    public void StartDeletesLeftoversOfItsOwnUpdate()
    {
        string app = Updater.NewFolder();
        // Plain and numbered suffixes of the program's own name, plus other.old, which belongs to
        // no update of UpdateOnLine.exe and must survive. The folder has no config, so the cleanup
        // is expected even when the run only logs missing settings.
        string[] leftovers = { "UpdateOnLine.exe.old", "UpdateOnLine.exe.update", "UpdateOnLine.exe.old0", "UpdateOnLine.exe.update19" };
        foreach (string name in leftovers.Append("other.old"))
            File.WriteAllText(Path.Combine(app, name), name);

        Updater.Run(app);

        foreach (string name in leftovers)
            Assert.False(File.Exists(Path.Combine(app, name)), name);
        Assert.True(File.Exists(Path.Combine(app, "other.old")));
    }

    [Fact]
    public void ListAndFilesComeThroughTheProxyWithItsCredentials()
    {
        using var proxy = new UpdateServer("updater", "secret");
        string app = Updater.NewFolder();
        // The resource host is never contacted directly: every request goes to the local server
        // acting as proxy. That server answers 407 unless the configured user and password arrive
        // in Proxy-Authorization.
        Updater.WriteSettings(Path.Combine(app, "UpdateOnLine.config"), ("UpdateResource", "http://updates.example/"), ("UpdateFile", "UpdateList.xml"),
            ("ProxyServer", "127.0.0.1"), ("ProxyPort", proxy.Port.ToString()), ("ProxyUser", "updater"), ("ProxyPassword", "secret"));
        Updater.WriteSettings(Path.Combine(proxy.Root, "UpdateList.xml"), ("a.txt", "1"));
        File.WriteAllText(Path.Combine(proxy.Root, "a.txt"), "through the proxy");

        Assert.Equal("", Updater.Run(app));
        // Only authorized requests are recorded, so these two paths show the list and the file
        // both went through with credentials.
        Assert.Equal(new[] { "/UpdateList.xml", "/a.txt" }, proxy.Requests);
        Assert.Equal("through the proxy", File.ReadAllText(Path.Combine(app, "a.txt")));
    }

    [Fact]
    public void EntryOutsideTheProgramFolderIsRefusedAndTheOthersStillRun()
    {
        using var server = new UpdateServer();
        string app = Updater.NewFolder();
        Updater.WriteSettings(Path.Combine(app, "UpdateOnLine.config"), ("UpdateResource", server.Url), ("UpdateFile", "UpdateList.xml"));
        // The first entry climbs out of the program folder; Run sets MONO_IOMAP, under which the
        // backslash is read as a separator.
        Updater.WriteSettings(Path.Combine(server.Root, "UpdateList.xml"), (@"..\evil.txt", "1"), ("good.txt", "1"));
        File.WriteAllText(Path.Combine(server.Root, "evil.txt"), "evil");
        File.WriteAllText(Path.Combine(server.Root, "good.txt"), "good");

        string log = Updater.Run(app);

        Assert.Contains(@"..\evil.txt", log);
        Assert.False(File.Exists(Path.Combine(app, "..", "evil.txt")));
        // The entry must be refused before any download, not merely left unsaved.
        Assert.DoesNotContain("/evil.txt", server.Requests);
        Assert.Equal("good", File.ReadAllText(Path.Combine(app, "good.txt")));
    }

    [Fact]
    public void MissingSettingsAndMissingListAreLogged()
    {
        string bare = Updater.NewFolder();
        // A folder with no config at all still yields a log naming the missing setting.
        Assert.Contains("UpdateResource", Updater.Run(bare));

        string noResource = Updater.NewFolder();
        Updater.WriteSettings(Path.Combine(noResource, "UpdateOnLine.config"), ("UpdateFile", "UpdateList.xml"));
        Assert.Contains("UpdateResource", Updater.Run(noResource));

        using var server = new UpdateServer();
        string app = Updater.NewFolder();
        Updater.WriteSettings(Path.Combine(app, "UpdateOnLine.config"), ("UpdateResource", server.Url), ("UpdateFile", "UpdateList.xml"));
        string log = Updater.Run(app);
        Assert.Contains("404", log);
        Assert.Equal(new[] { "/UpdateList.xml" }, server.Requests);
        // A failed list download leaves no copy of the list in the program folder.
        Assert.False(File.Exists(Path.Combine(app, "UpdateList.xml")));
    }
}
