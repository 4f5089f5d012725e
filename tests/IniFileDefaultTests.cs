/*
 * Xunit tests of IniFileDefault that each build one settings object in a fresh temporary folder
 * made the current directory. They then check the files there: the settings file #27, its .temp
 * copy and the backup folder. The constructor and Dispose bracket every test, so Dispose must
 * restore the previous directory and delete the folder even when a test has closed the settings
 * already. Two tests read the private _saveThread field by reflection to see whether the
 * background save thread has ended or still runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using de.torlelix.TorleLix_NG.Basisbibliothek.Utilities;
using Xunit;

// The settings tests change the current directory, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class IniFileDefaultTests : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can put back the current directory, which the whole process shares.
    /// </summary>
    private readonly string _previousDirectory = Directory.GetCurrentDirectory();
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly IniFileDefault _settings;

    public IniFileDefaultTests()
    {
        Directory.CreateDirectory(_folder);
        // Set before the settings are built, so the relative names the tests use, such as #27 and
        // backup, start out in this test's own folder.
        Directory.SetCurrentDirectory(_folder);
        _settings = new IniFileDefault();
    }

    public void Dispose()
    {
        // Several tests close the settings themselves, so this Close then runs a second time on
        // the same object.
        _settings.Close();
        Directory.SetCurrentDirectory(_previousDirectory);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void NewSettingsCreateAndSaveTheirFile()
    {
        Assert.Equal("#27", _settings.FileName);
        Assert.True(File.Exists("#27"));
        // Save's backUp leaves the .temp copy, so the new file went through Save.
        Assert.True(File.Exists("#27.temp"));
        Assert.False(_settings.HasPendingChanges);
    }

    [Fact]
    public void SaveWritesSectionsKeepsPreviousContentsAndMakesADatedCopy()
    {
        var saves = 0;
        _settings.OnSave += (sender, e) => saves++;
        _settings.AddSection("GENERAL").AddKey("NAME").Value = "first";
        _settings.AddSection("#42").AddKey("#582").Value = "3";
        _settings.HasPendingChanges = true;
        _settings.Save(_settings.FileName);
        var first = File.ReadAllText("#27");

        // Lowercase names find the existing GENERAL section and NAME key, because lookups ignore
        // case, so the file still reads [GENERAL] and NAME=second instead of gaining a second
        // section.
        _settings.AddSection("general").AddKey("name").Value = "second";
        _settings.Save(_settings.FileName);

        Assert.Equal(new[] { "[GENERAL]", "NAME=second", "[#42]", "#582=3" }, File.ReadAllLines("#27"));
        // Both copies hold the contents from before the second save, so Save copies the old file
        // before it writes the new one.
        Assert.Equal(first, File.ReadAllText("#27.temp"));
        Assert.Equal(first, File.ReadAllText(Directory.GetFiles("backup").Single()));
        Assert.Equal(2, saves);
        Assert.False(_settings.HasPendingChanges);
    }

    [Fact]
    public void TempOnlySettingSkipsTheDatedCopy()
    {
        _settings.AddSection("#42").AddKey("#582").Value = "3";
        _settings.AddSection("#42").AddKey("#340").Value = "1";
        _settings.Save(_settings.FileName);
        var first = File.ReadAllText("#27");
        _settings.Save(_settings.FileName);

        Assert.Equal(first, File.ReadAllText("#27.temp"));
        // Unlike the previous test, #340 is set to 1 here; the backup folder must still exist, or
        // GetFiles would throw DirectoryNotFoundException.
        Assert.Empty(Directory.GetFiles("backup"));
    }

    [Fact]
    public void CloseWritesPendingChangesAndStopsTheSaveThread()
    {
        _settings.AddSection("GENERAL").AddKey("NAME").Value = "closed";
        _settings.HasPendingChanges = true;

        _settings.Close();

        Assert.Contains("NAME=closed", File.ReadAllLines("#27"));
        Assert.True(SaveThreadOf(_settings).Join(5000));
    }

    private static Thread SaveThreadOf(IniFileDefault settings)
    {
        // Renaming the field makes GetField return null, and these tests then fail with a
        // NullReferenceException.
        return (Thread) typeof(IniFileDefault).GetField("_saveThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(settings);
    }

    [Fact]
    public void LoadRestoresAnInvalidFileFromTheBackupFolder()
    {
        _settings.Close();
        // The backup folder is not created here; it exists from the settings the constructor made.
        File.WriteAllText(Path.Combine("backup", "#401"), "saved");
        File.WriteAllText("#27", "broken\0");

        new IniFileDefault().Close();

        Assert.Equal("saved", File.ReadAllText("#27"));
    }

    [Fact]
    public void AnUnwritableSettingsPathLoadsTheFallbackFileOfEarlierStarts()
    {
        _settings.Close();
        // A folder in the settings file's place makes creating it fail with access denied.
        File.Delete("#27");
        Directory.CreateDirectory("#27");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        Directory.CreateDirectory("#412");
        File.WriteAllText(Path.Combine("#412", "#27"), "#452");

        var fallback = new IniFileDefault();
        fallback.Close();

        // With the local file unusable, the fallback is found under XDG_CONFIG_HOME, here the test
        // folder, as #412/#27, and its non-empty contents make Empty false.
        Assert.Equal(Path.Combine(_folder, "#412", "#27"), fallback.FileName);
        Assert.False(fallback.Empty);
    }

    [Fact]
    public void ATimerSaveThatFailsKeepsTheSaveThreadAndTheChangesPending()
    {
        // Marked pending so that the save thread's timer save has something to write while the
        // file is held exclusively for 32 seconds.
        _settings.HasPendingChanges = true;

        // Held past the save thread's 30 second wait, so its save finds the file locked.
        using (new FileStream("#27", FileMode.Open, FileAccess.Read, FileShare.None))
            Thread.Sleep(32000);

        Assert.True(_settings.HasPendingChanges);
        Assert.True(SaveThreadOf(_settings).IsAlive);
    }
}
