// Each test runs the example host as a child process in a fresh folder: the plugin's state is static
// and Harmony patches the whole process, so a process loads it once.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// Each test starts a new host process, so the plugin loads afresh and reads its settings once per
/// run.
/// </summary>
public class PluginTests
{
    private const string ConfigPath = "BepInEx/config/velbebex.serveremptystopsave.cfg";
    // What every player sees on screen
    private const string Shown = "TopLeft] ";

    // Writes the settings file, starts the host, waits after it has loaded, then types the commands
    private static string Run(string arguments, string commands, string config = null, string folder = null, int wait = 0)
    {
        // A fresh folder means no settings file from an earlier run; passing a folder instead
        // reuses the file a previous run wrote.
        folder ??= Directory.CreateTempSubdirectory().FullName;
        if (config != null)
        {
            // The host only reads the file if it exists, so the folder must be made before writing
            // it.
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx/config"));
            File.WriteAllText(Path.Combine(folder, ConfigPath), config);
        }
        ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{AppContext.BaseDirectory}example.dll\" {arguments}")
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using Process process = Process.Start(start);
        // Blocks until the host has printed two lines, so the wait and the commands start only
        // after loading; the lines are kept so asserts can see them.
        string loaded = process.StandardOutput.ReadLine() + "\n" + process.StandardOutput.ReadLine() + "\n";
        // Gives time-based intervals a chance to elapse; with 1-second intervals, 1100 ms is
        // enough.
        Thread.Sleep(wait);
        process.StandardInput.Write(commands + "\n");
        // Closing input makes the host's ReadLine return null, so it leaves its loop, runs the
        // shutdown save and exits, letting ReadToEnd finish.
        process.StandardInput.Close();
        return loaded + process.StandardOutput.ReadToEnd();
    }

    /// <summary>
    /// Each search starts after the end of the previous match, so a text expected twice must occur
    /// twice.
    /// </summary>
    private static void AssertInOrder(string output, params string[] expected)
    {
        int at = 0;
        foreach (string text in expected)
        {
            at = output.IndexOf(text, at, StringComparison.Ordinal);
            Assert.True(at >= 0, $"\"{text}\" missing or out of order in:\n{output}");
            at += text.Length;
        }
    }

    /// <summary>
    /// Splitting on the text gives one more piece than there are matches: "a(x)b(x)" gives 3
    /// pieces, so 2.
    /// </summary>
    private static int Count(string output, string text) => output.Split(text).Length - 1;

    [Fact]
    public void LoadsIntervalsFromLaunchArgumentsElseTheSettingsFile()
    {
        // Accepts both the spaced and the "=" form of the arguments.
        AssertInOrder(Run("-backupshort 5 -backuplong=7", ""), "ServerEmptyStopSave v1.1.0 loaded.", "Short = 5s, Long = 7s.");
        string folder = Directory.CreateTempSubdirectory().FullName;
        // With no settings file the defaults apply, and binding writes them to the file read
        // below.
        AssertInOrder(Run("", "", folder: folder), "Short = 900s, Long = 7200s.");
        string config = File.ReadAllText(Path.Combine(folder, ConfigPath));
        AssertInOrder(config, "[General]", "EnableLogging = True", "[Timers]", "ShortBackupIntervalSeconds = 900", "LongBackupIntervalSeconds = 7200", "[Messages]");
        // An edited value takes effect at the next start, also where a launch argument is not a number
        config = config.Replace("= 900", "= 60").Replace("= 7200", "= 120");
        // Arguments that are not numbers fall back to the values from the file.
        AssertInOrder(Run("-backupshort abc -backuplong=xyz", "", config, folder), "Short = 60s, Long = 120s.");
    }

    [Fact]
    public void SkipsAutosavesWhileEmptyAfterOneFinalSave()
    {
        // The first autosave is skipped with nobody online, the next saves with one player, the
        // one after leave is the final save, and the last is skipped again.
        string output = Run("", "autosave\njoin\nautosave\nleave\nautosave\nautosave");
        AssertInOrder(output, "autosave skipped", "Save triggered (FastSave) with 1 player(s)", "final cleanup save", "autosave skipped");
        // The shutdown save is synchronous, so only the two autosaves count here.
        Assert.Equal(2, Count(output, "(sync: False)"));
    }

    [Fact]
    public void ClassesBackupsAndLetsManualSavesThrough()
    {
        // The long backup resets the short timer too, so the next save is a fast one
        AssertInOrder(Run("-backupshort 1 -backuplong 1", "join\nautosave\nautosave", wait: 1100), "(LongBackup)", "(FastSave)");
        // With a zero short interval the autosave is a short backup; the shutdown save shows up as
        // a manual save, like the typed one.
        AssertInOrder(Run("-backupshort 0", "save\njoin\nautosave"), "Manual save", "(sync: True)", "(ShortBackup)", "Manual save", "(sync: True)");
    }

    [Fact]
    public void RewritesSaveBannersAndMarksBackupCountdowns()
    {
        string config = "[Messages]\nFastSaveText = Quick save\nShortBackupText = Short backup done\n";
        AssertInOrder(Run("", "join\nautosave\nsave", config), Shown + "World save in 30s", Shown + "Quick save", Shown + "[Server] World saved");
        AssertInOrder(Run("-backupshort 0", "join\nautosave", config), Shown + "[Short Backup] World save", Shown + "Short backup done");
        AssertInOrder(Run("-backuplong 0", "join\nautosave"), Shown + "[Long Backup] World save in", Shown + "[Long Backup] World saved");
    }

    [Theory]
    [InlineData("", "", "(Autosave Countdown)", "(FastSave Banner)")]
    [InlineData("-backupshort 0", "", "(Short Backup Countdown)", "(ShortBackup Banner)")]
    [InlineData("-backuplong 0", "", "(Long Backup Countdown)", "(LongBackup Banner)")]
    [InlineData("-backupshort 0", "ShowShortBackupMessage = true", Shown + "[Short Backup] World save in", Shown + "[Short Backup] World saved")]
    [InlineData("-backuplong 0", "ShowLongBackupMessage = true", Shown + "[Long Backup] World save in", Shown + "[Long Backup] World saved")]
    public void HideFastSaveMessageHidesAutosavesUnlessBackupsAreShown(string arguments, string show, string countdown, string banner)
    {
        // Each case sees one autosave with a player online.
        string output = Run(arguments, "join\nautosave", "[Notifications]\nHideFastSaveMessage = true\n" + show);
        AssertInOrder(output, countdown, banner);
        // No plain "World ..." text reaches players.
        Assert.DoesNotContain(Shown + "World", output);
    }

    [Fact]
    public void MuteAllSaveMessagesHidesEverySaveMessageButNotOtherText()
    {
        string output = Run("", "join\nautosave\nsave\nsay hello\nsay", "[Notifications]\nMuteAllSaveMessages = true\n");
        // Four save messages are muted: the countdown, the autosave's banner, the manual save's
        // banner and the shutdown save's banner.
        Assert.Equal(4, Count(output, "(MuteAllSaveMessages)"));
        Assert.Equal(2, Count(output, Shown));
        // An empty "say" still reaches players as an empty line.
        AssertInOrder(output, Shown + "hello\n", Shown + "\n");
    }

    [Theory]
    [InlineData("", 2)]
    [InlineData("LogBlockedMessages = false", 0)]
    public void ShowManualSaveMessageOffHidesManualBannersAndLogsThemBySetting(string logBlocked, int logged)
    {
        string output = Run("", "save", "[Notifications]\nShowManualSaveMessage = false\n" + logBlocked);
        // Two banners: the typed save and the shutdown save.
        Assert.Equal(logged, Count(output, "(ManualSave Banner)"));
        Assert.DoesNotContain(Shown, output);
    }

    [Fact]
    public void EnableLoggingOffSilencesTheSaveLines()
    {
        string output = Run("", "join\nautosave\nleave\nautosave\nautosave\nsave", "[General]\nEnableLogging = false\n");
        // Only the two load lines remain; the four saves (autosave, final save, manual save,
        // shutdown save) still happen.
        Assert.Equal(2, Count(output, "[Info"));
        Assert.Equal(4, Count(output, "(sync:"));
    }
}
