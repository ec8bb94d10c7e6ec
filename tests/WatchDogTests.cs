// Each test starts the watchdog as the README does (stubs/start.sh) in a fresh folder laid
// out by stubs/setup.sh, reads what it prints and ends it with its whole process tree.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the watchdog through its start script and checks its console lines, log file, pid-file
/// counter, restarts and reboot record. Tests run one at a time because they share the process
/// table and kill programs by name.
/// </summary>
public sealed class WatchDogTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test binary's folder is the repository root, where the stubs folder
    /// lives.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    /// <summary>
    /// Each test instance gets its own temporary folder, which setup.sh fills and Dispose deletes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("watchdog").FullName;
    readonly List<string> output = new();
    Process? watchdog;

    /// <summary>
    /// On Linux this Windows-style path is not rooted, so Path.Combine keeps the whole string as
    /// one file name inside dir.
    /// </summary>
    string PidFile => Path.Combine(dir, @"c:\program files\mantarobotrobotapplication\ixravel.pid");
    string Log => Path.Combine(dir, "log_watchdog.txt");
    string Shutdowns => Path.Combine(dir, "shutdown.log");

    [DllImport("libc")]
    static extern int kill(int pid, int signal);

    /// <summary>
    /// Waits for setup.sh to finish so that every file a test touches exists before the test body
    /// runs.
    /// </summary>
    public WatchDogTests() => Process.Start(Path.Combine(Root, "stubs/setup.sh"), dir).WaitForExit();

    public void Dispose()
    {
        // Kill(true) ends start.sh and every child it started, not just the script.
        if (watchdog is { HasExited: false }) watchdog.Kill(true);
        // Programs still running after the tree is killed get signal 9 (SIGKILL), so the next test
        // starts with none.
        foreach (var pid in Running("Skype").Concat(Running("IxraVel"))) kill(pid, 9);
        Directory.Delete(dir, true);
    }

    void Start(string? wininetHost = null)
    {
        var info = new ProcessStartInfo(Path.Combine(Root, "stubs/start.sh"), dir) { RedirectStandardOutput = true };
        if (wininetHost != null) info.Environment["WININET_HOST"] = wininetHost;
        watchdog = Process.Start(info)!;
        // The handler runs on a pool thread while the test reads, so both sides lock the list.
        // Null data marks the end of the stream.
        watchdog.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        watchdog.BeginOutputReadLine();
    }

    string[] Lines() { lock (output) return output.ToArray(); }

    /// <summary>
    /// Uses a prefix match, so "Read from the pid file" also counts lines that end with the value
    /// read.
    /// </summary>
    int Count(string line) => Lines().Count(l => l.StartsWith(line));

    /// <summary>
    /// Checks before sleeping, so a condition that is already true returns at once. On timeout, the
    /// failure message carries all output so far.
    /// </summary>
    void WaitUntil(Func<bool> done, int seconds, string what)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, $"timed out waiting for {what} in\n{string.Join("\n", Lines())}");
            Thread.Sleep(500);
        }
    }

    void WaitFor(string line, int count, int seconds = 150) =>
        WaitUntil(() => Count(line) >= count, seconds, $"{count} x \"{line}\"");

    // Live (not zombie) processes whose name starts as restartPrograms looks for it.
    static int[] Running(string name) => Process.GetProcesses().Where(p =>
    {
        // A zombie's stat line has state Z right after the closing parenthesis of its name. A
        // process that exits mid-scan throws IOException and is skipped.
        try { return p.ProcessName.StartsWith(name) && !File.ReadAllText($"/proc/{p.Id}/stat").Contains(") Z "); }
        catch (IOException) { return false; }
    }).Select(p => p.Id).ToArray();

    int[] StopRobots()
    {
        var robots = Running("IxraVel");
        foreach (var pid in robots) kill(pid, 19); // SIGSTOP
        // Stopped rather than killed, so the robot stays alive but its counter freezes.
        Thread.Sleep(1000); // lets a write already under way end
        return robots;
    }

    void AssertCounterRises()
    {
        // A live robot raises the number in the pid file, so a read taken 5 seconds later must be
        // larger.
        var first = int.Parse(File.ReadAllText(PidFile));
        Thread.Sleep(5000);
        Assert.True(int.Parse(File.ReadAllText(PidFile)) > first);
    }

    static int ClosedPort()
    {
        // Port 0 lets the OS pick a free port. After Stop nothing listens on it, so connections to
        // it fail.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public void LaunchLogsFirstRunAndRestartsBothPrograms()
    {
        var oldSkype = Process.Start(Path.Combine(dir, @"c:\program files\skype\phone\skype.exe"))!;
        Start();
        WaitUntil(() => File.Exists(PidFile), 120, "the robot's pid file");
        Assert.Contains("Ixravel WatchDog", Lines());
        Assert.EndsWith(" - First Run", Assert.Single(File.ReadAllLines(Log)));
        // Launch must end a copy of the program that was already running and start a new one.
        Assert.True(oldSkype.HasExited);
        Assert.NotEmpty(Running("Skype"));
        Assert.NotEmpty(Running("IxraVel"));
        AssertCounterRises();
    }

    [Fact]
    public void StalledCounterRestartsBothProgramsOnTheThirdPoll()
    {
        Start("127.0.0.1:" + ClosedPort());
        WaitFor("Read from the pid file", 1);
        var stopped = StopRobots();
        WaitUntil(() => File.ReadAllText(Log).Contains(" - Restarting Programs"), 360, "the restart");
        // Expects one restart at launch, then the three polls that find the counter unchanged,
        // with the restart on the third.
        Assert.Equal(new[] { "Restarting the programs", "Minutes Elapsed since last update 1",
            "Minutes Elapsed since last update 2", "Minutes Elapsed since last update 3", "Restarting the programs" },
            Lines().Where(l => l.StartsWith("Minutes") || l.StartsWith("Restarting")));
        // At least one robot is a new process, not one of those stopped.
        Assert.Contains(Running("IxraVel"), pid => !stopped.Contains(pid));
        AssertCounterRises();
        Assert.Contains("Checking to see if its been 15 minutes", Lines());
        Assert.False(File.Exists(Shutdowns));
    }

    [Fact]
    public void DeadCounterRestartsAtAnEmptyFileAndAfterThreeZeroOrFailedPolls()
    {
        Start("127.0.0.1:" + ClosedPort());
        WaitUntil(() => File.Exists(PidFile), 120, "the robot's pid file");
        StopRobots();
        File.WriteAllText(PidFile, "");
        WaitFor("Restarting the programs", 2);
        Thread.Sleep(25000); // the restart ends and its robot is up
        StopRobots();
        File.WriteAllText(PidFile, "0");
        WaitFor("Restarting the programs", 3, 300);
        Thread.Sleep(25000);
        StopRobots();
        File.Delete(PidFile);
        WaitFor("Restarting the programs", 4, 300);
        // An empty file restarts at once. After that, three zero reads restart, and three failed
        // reads of the deleted file restart.
        Assert.Equal(new[] { "Restarting the programs",
            "Read from the pid file ", "Restarting the programs", "File IO Exception",
            "Read from the pid file 0", "Read from the pid file 0", "Read from the pid file 0", "Restarting the programs",
            "File IO Exception", "File IO Exception", "File IO Exception", "Restarting the programs" },
            Lines().Where(l => l.StartsWith("Read") || l.StartsWith("File IO") || l.StartsWith("Restarting")));
    }

    [Fact]
    public void LostInternetRebootsOnceFromTheSecondFailedCheckInARow()
    {
        // Writes an entry dated 20 minutes back in the log's own time-then-date format.
        var old = DateTime.Now.AddMinutes(-20);
        var entry = old.ToLongTimeString() + " " + old.ToLongDateString() + " - Old entry";
        File.WriteAllText(Log, entry + "\n");
        var port = ClosedPort();
        Start("127.0.0.1:" + port);
        WaitFor("Read from the pid file", 1); // poll 1 fails
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        WaitFor("Read from the pid file", 2); // poll 2 connects and resets the count
        listener.Stop();
        WaitFor("Read from the pid file", 5, 300); // polls 3 to 5 fail; 4 reboots, 5 finds a fresh log
        // Leaves time for poll 5's lines to print before counting.
        Thread.Sleep(2000);
        // Polls 1, 3, 4 and 5 fail. Only polls 4 and 5 follow a failure, hence two 15-minute
        // checks and a single shutdown call.
        Assert.Equal(4, Count("Internet not on"));
        Assert.Equal(2, Count("Checking to see if its been 15 minutes"));
        Assert.Equal("/r /f /t 0\n", File.ReadAllText(Shutdowns));
        var log = File.ReadAllLines(Log);
        Assert.Equal(2, log.Length);
        Assert.Equal(entry, log[0]);
        Assert.EndsWith(" - Restart Computer", log[1]);
    }

    [Theory]
    [InlineData(@"c:\program files\skype\phone\skype.exe", "Cannot find Skype. Error Starting it")]
    [InlineData(@"C:\Program Files\IxravelRobotApplication\IxraVel_Robot_Application.exe", "Error Cannot Start Ixravel")]
    public void GivesUpWithMinusOneWhenAProgramCannotStart(string program, string message)
    {
        // Removing the program's file makes its start fail.
        File.Delete(Path.Combine(dir, program));
        Start();
        Assert.True(watchdog!.WaitForExit(120000));
        // The exit code -1 is seen as 255 on Unix, where only the low byte is kept.
        Assert.Equal(255, watchdog.ExitCode);
        Assert.Contains(Lines(), l => l.StartsWith(message));
    }
}
