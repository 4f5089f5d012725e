using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using de.torlelix.TorleLix_NG.Updater;
using Stubs;
using Xunit;

public class UpdaterTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string _prefix;
    /// <summary>
    /// Stays null when a test never calls Serve, as the offline test does, which is why Dispose
    /// checks it.
    /// </summary>
    private UpdateServer _server;

    public UpdaterTests()
    {
        Directory.CreateDirectory(_folder);
        var freePort = new TcpListener(IPAddress.Loopback, 0);
        freePort.Start();
        _prefix = "http://127.0.0.1:" + ((IPEndPoint) freePort.LocalEndpoint).Port + "/";
        freePort.Stop();
    }

    public void Dispose()
    {
        if (_server != null)
            _server.Stop();
        Directory.Delete(_folder, true);
    }

    private void Serve(string catalogue)
    {
        File.WriteAllText(Path.Combine(_folder, "catalogue.json"), catalogue);
        _server = new UpdateServer(_prefix, _folder);
        _server.Start();
    }

    /// <summary>
    /// Runs the example as its own process, so that the updater has an entry assembly.
    /// </summary>
    private static string RunExample(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdaterExample.exe");
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (var process = Process.Start(start))
        {
            // Output is read to its end before WaitForExit, so a full output pipe cannot leave
            // both processes waiting on each other.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }

    [Fact]
    public void GetChangelogsReturnsTheNewestEntryOfEachBranch()
    {
        Serve(@"[
            {'branch':'Valantia','version':'1.1.0.0','channel':1,'file':'a','newFeatures':'Overview','serverVersion':'5.0','clientVersion':'1.1'},
            {'branch':'Valantia','version':'1.2.0.0','channel':2,'file':'b','bugfixes':'Timer','serverVersion':'5.1','clientVersion':'1.2','addition_message':'Beta'},
            {'branch':'Eos','version':'3.0.0.0','channel':1,'file':'c','changes':'Settings','serverVersion':'5.0','clientVersion':'3.0'}]");

        var changelogs = new TorleLixUpdater(null, null, null).getChangelogs(_prefix, "hwid");

        var valantia = changelogs["Valantia"];
        Assert.Equal("1.2.0.0", valantia.Version);
        Assert.Equal(UpdateChannel.Beta, valantia.Visible);
        Assert.Equal("Timer", valantia.Bugfixes);
        Assert.Null(valantia.NewFeatures);
        Assert.Equal("5.1", valantia.ServerVersion);
        Assert.Equal("Beta", valantia.AdditionalMessage);
        var eos = changelogs["Eos"];
        Assert.Equal(UpdateChannel.Release, eos.Visible);
        Assert.Equal("Settings", eos.Changes);
        Assert.Null(eos.AdditionalMessage);
    }

    [Fact]
    public void AFailedCallEmptiesTheChangelogsAndStopsFurtherCalls()
    {
        // This entry has no serverVersion, and the test expects an empty result from the first
        // call.
        Serve("[{'branch':'Eos','version':'3.0.0.0','channel':1,'file':'c','clientVersion':'3.0'}]");
        var updater = new TorleLixUpdater(null, null, null);

        Assert.Empty(updater.getChangelogs(_prefix, "hwid"));

        // A now complete entry still gives nothing, because after the failed call this updater
        // makes no further calls.
        File.WriteAllText(Path.Combine(_folder, "catalogue.json"), "[{'branch':'Eos','version':'3.0.0.0','channel':1,'file':'c','serverVersion':'5.0','clientVersion':'3.0'}]");
        Assert.Empty(updater.getChangelogs(_prefix, "hwid"));
    }

    [Fact]
    public void ExampleFindsLinksAndDownloadsANewerReleaseOfItsChannelOnly()
    {
        File.WriteAllText(Path.Combine(_folder, "new.bin"), "Valantia 2.0 beta build");
        Serve("[{'branch':'Valantia','version':'0.9.0.0','channel':1,'file':'old.bin','serverVersion':'5.0','clientVersion':'0.9'}," +
              "{'branch':'Valantia','version':'2.0.0.0','channel':2,'file':'new.bin','serverVersion':'5.0','clientVersion':'2.0'}]");
        var download = Path.Combine(_folder, "download.bin");

        var beta = RunExample(_prefix, download, "Beta");

        Assert.Contains("New version found: True", beta);
        Assert.Contains("Link: " + _prefix + "files/new.bin", beta);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "new.bin")), File.ReadAllBytes(download));

        File.Delete(download);
        var release = RunExample(_prefix, download);

        Assert.Contains("New version found: False", release);
        Assert.False(File.Exists(download));
    }

    [Fact]
    public void DownloadReportsAFailedDownloadAndTheNextDownloadWaitsForItsOwnFile()
    {
        File.WriteAllText(Path.Combine(_folder, "new.bin"), "Valantia 2.0 build");
        Serve("[{'branch':'Valantia','version':'2.0.0.0','channel':1,'file':'missing.bin','serverVersion':'5.0','clientVersion':'2.0'}]");
        // A domain that has run the example keeps it as the entry assembly whose file version the
        // updater sends; without arguments the example only prints its usage.
        var domain = AppDomain.CreateDomain("example", null, AppDomain.CurrentDomain.SetupInformation);
        domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdaterExample.exe"));
        // Values cross the domain boundary through SetData and GetData, since DownloadTwice runs
        // in the other domain and reads them there.
        domain.SetData("prefix", _prefix);
        domain.SetData("folder", _folder);

        domain.DoCallBack(DownloadTwice);

        Assert.Equal(new[] { false, true }, (bool[]) domain.GetData("results"));
        Assert.Equal("Valantia 2.0 build", File.ReadAllText(Path.Combine(_folder, "download.bin")));
        AppDomain.Unload(domain);
    }

    private static void DownloadTwice()
    {
        var prefix = (string) AppDomain.CurrentDomain.GetData("prefix");
        var folder = (string) AppDomain.CurrentDomain.GetData("folder");
        var updater = new TorleLixUpdater(null, null, null);

        var missing = updater.downloadNewVersion(prefix, Path.Combine(folder, "download.bin"), TorleLixUpdater.BotCodeName, UpdateChannel.Release, "hwid");
        // Rewritten between the two downloads so that the second one links to new.bin, which
        // exists.
        File.WriteAllText(Path.Combine(folder, "catalogue.json"), "[{'branch':'Valantia','version':'2.0.0.0','channel':1,'file':'new.bin','serverVersion':'5.0','clientVersion':'2.0'}]");
        var found = updater.downloadNewVersion(prefix, Path.Combine(folder, "download.bin"), TorleLixUpdater.BotCodeName, UpdateChannel.Release, "hwid");

        AppDomain.CurrentDomain.SetData("results", new[] { missing, found });
    }

    [Fact]
    public void ExampleReportsTheServerOfflineWhenNothingListens()
    {
        // Serve is not called here, so nothing listens on the port; the example must still exit
        // with 0 and print the offline message.
        var output = RunExample(_prefix, Path.Combine(_folder, "download.bin"));

        Assert.Contains("New version found: False", output);
        Assert.Contains("Link: Update server offline. Please try again later", output);
    }
}
