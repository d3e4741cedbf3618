/*
 * Tests AppUpdater against Server instances that publish a version number in version.txt and,
 * under "<v>/", a file list, SHA256 sums and the files themselves. The static constructor points
 * XDG_CONFIG_HOME at a temp folder, and each test starts with the application folder deleted.
 * Results are checked through the installed files and through started.txt, which the launched
 * SConsole.exe writes with its arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Updater;
using Xunit;

public class UpdaterTests
{
    /// <summary>
    /// SConsole.exe must be copied beside the test assembly. Serve and InstallStandIn both read it
    /// from there.
    /// </summary>
    static readonly string Stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SConsole.exe");
    // Mono's ApplicationData follows XDG_CONFIG_HOME: set before AppUpdater reads it. Mono may
    // initialize AppUpdater when it compiles a method that names it, so only properties do.
    static UpdaterTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Server.NewFolder());
    static string Application => AppUpdater.ApplicationFolderPath;
    static string App5 => Path.Combine(Application, "5");

    public UpdaterTests()
    {
        // Removing the folder here keeps installs from earlier tests from affecting the next one.
        if (Directory.Exists(Application)) Directory.Delete(Application, true);
    }

    // Version v with the stand-in and a data file in a subfolder, and the sums of both.
    static Server Serve(int v)
    {
        var server = new Server();
        var exe = File.ReadAllBytes(Stub);
        var data = Encoding.ASCII.GetBytes("data");
        server.Files["version.txt"] = Encoding.ASCII.GetBytes(v + "\n");
        // The list names the data file with a backslash, while the server path and the folder
        // checked on disk use "sub/data.txt".
        server.Files[$"{v}/list.txt"] = Encoding.ASCII.GetBytes("SConsole.exe\nsub\\data.txt\n");
        // Each line holds the hex sum, one space and the name as written in the list.
        server.Files[$"{v}/SHA256SUMS.txt"] = Encoding.ASCII.GetBytes($"{Sum(exe)} SConsole.exe\n{Sum(data)} sub\\data.txt\n");
        server.Files[$"{v}/SConsole.exe"] = exe;
        server.Files[$"{v}/sub/data.txt"] = data;
        return server;
    }

    /// <summary>
    /// Sums are formatted with AppUpdater.ByteArrayToString, so they come out in the same text form
    /// the updater produces.
    /// </summary>
    static string Sum(byte[] data) => AppUpdater.ByteArrayToString(SHA256.Create().ComputeHash(data));

    static void InstallStandIn()
    {
        Directory.CreateDirectory(App5);
        File.Copy(Stub, Path.Combine(App5, "SConsole.exe"));
    }

    // Waits for the stand-in, so that it writes nothing into a folder that is being deleted.
    static string Started(string app) => Server.ReadWhenWritten(Path.Combine(app, "started.txt"));

    [Fact]
    public void ProcessUpdateInstallsNewerVersionAndStartsIt()
    {
        using var server = Serve(5);
        // With exit: false the call returns, so the test can check the folder and the started
        // program afterwards.
        new AppUpdater(new[] { server.Url }, 4).ProcessUpdate(exit: false);
        Assert.Equal("data", File.ReadAllText(Path.Combine(App5, "sub", "data.txt")));
        Assert.Equal("-r=new", Started(App5));
    }

    [Fact]
    public void NotNewerOrFailingServersInstallNothingAndTheNextUrlIsTried()
    {
        using var same = Serve(4);
        // A server version equal to the current version 4 leads to no install.
        new AppUpdater(new[] { same.Url }, 4).ProcessUpdate(exit: false);
        Assert.False(Directory.Exists(Path.Combine(Application, "4")));

        using var broken = Serve(5);
        broken.Files.Remove("5/sub/data.txt");
        using var tampered = Serve(5);
        tampered.Files["5/sub/data.txt"] = Encoding.ASCII.GetBytes("dat?");
        var dead = $"http://127.0.0.1:{Server.FreePort()}/";
        // The dead URL has no listener, broken gives a 404 for one file, and tampered fails its
        // sum. Since every URL fails, no folder 5 may remain, partial downloads included.
        new AppUpdater(new[] { dead, broken.Url, tampered.Url }, 4).ProcessUpdate(exit: false);
        Assert.False(Directory.Exists(App5));

        using var good = Serve(5);
        // Only the last URL succeeds, so the updater must go on past each failure.
        new AppUpdater(new[] { dead, broken.Url, tampered.Url, good.Url }, 4).ProcessUpdate(exit: false);
        Assert.Equal("-r=new", Started(App5));
        Assert.Equal("data", File.ReadAllText(Path.Combine(App5, "sub", "data.txt")));
    }

    [Fact]
    public void FileMatchingTheOneBesideUpdaterIsCopiedNotDownloaded()
    {
        using var server = Serve(5);
        // Without SConsole.exe on the server, the install can only succeed by copying the matching
        // file found beside the updater.
        server.Files.Remove("5/SConsole.exe");
        new AppUpdater(new[] { server.Url }, 4).ProcessUpdate(exit: false);
        Assert.Equal(File.ReadAllBytes(Stub), File.ReadAllBytes(Path.Combine(App5, "SConsole.exe")));
        Assert.Equal("-r=new", Started(App5));

        // sha256sum's two spaces, and a blank last line in the sums and the list, read the same.
        Directory.Delete(App5, true);
        foreach (var name in new[] { "5/SHA256SUMS.txt", "5/list.txt" })
            server.Files[name] = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(server.Files[name]).Replace(" ", "  ") + "\n");
        new AppUpdater(new[] { server.Url }, 4).ProcessUpdate(exit: false);
        Assert.Equal(File.ReadAllBytes(Stub), File.ReadAllBytes(Path.Combine(App5, "SConsole.exe")));
        Assert.Equal("-r=new", Started(App5));
    }

    [Fact]
    public void InstalledVersionStartsAsItIsUnlessReinstalled()
    {
        // A folder 5 already exists with SConsole.exe and an extra old.txt.
        InstallStandIn();
        File.WriteAllText(Path.Combine(App5, "old.txt"), "");
        using var server = Serve(5);
        new AppUpdater(new[] { server.Url }, 4).ProcessUpdate(exit: false);
        Assert.Equal("-r=new", Started(App5));
        // A missing sub folder shows that nothing was downloaded into the existing install.
        Assert.False(Directory.Exists(Path.Combine(App5, "sub")));

        // With isReinstall the folder is replaced: old.txt is gone and the listed files are
        // downloaded again.
        new AppUpdater(new[] { server.Url }, 4).ProcessUpdate(exit: false, isReinstall: true);
        Assert.False(File.Exists(Path.Combine(App5, "old.txt")));
        Assert.Equal("-r=new", Started(App5));
        Assert.True(File.Exists(Path.Combine(App5, "sub", "data.txt")));
    }

    [Fact]
    public void StartAppStartsTheVersionWithNewFlag()
    {
        InstallStandIn();
        AppUpdater.StartApp(5);
        Assert.Equal("-r=new", Started(App5));
    }

    static Process Example(string url, string config)
    {
        // Runs the example program under mono with current version 4 and a single URL.
        var start = new ProcessStartInfo("mono", $"UpdaterExample.exe 4 {url}") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        // Each run gets its own config folder, so its install lands in config/Seven/Application.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
        return Process.Start(start);
    }

    [Fact]
    public void ExampleInstallsStartsAndEndsByItself()
    {
        using var server = Serve(5);
        var config = Server.NewFolder();
        using var example = Example(server.Url, config);
        Assert.True(example.WaitForExit(30000));
        Assert.Equal(0, example.ExitCode);
        Assert.Equal("-r=new", Started(Path.Combine(config, "Seven", "Application", "5")));

        // A check still waiting for its server at 8 s: no second check has started beside it.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var waiting = Example($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/", Server.NewFolder());
        Thread.Sleep(8000);
        Assert.True(silent.Pending());
        silent.AcceptTcpClient().Close();
        // After one connection is accepted, none is left pending, so only one check has connected.
        Assert.False(silent.Pending());
        // Because the check never ends, the process is killed instead of waiting for it to exit.
        waiting.Kill();
        silent.Stop();
    }
}
