/*
 * Tests Seven.Utils helpers. Web.DownloadWithStatus is checked against Server and against a
 * listener that never answers, and the word extensions are checked on strings with one and with
 * several words. AppUtils.RegisterInStartup is checked on the current user's Run key, and
 * Module.Start with a shell script.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;
using Seven.Utils;
using Xunit;

public class UtilsTests
{
    [Fact]
    public void DownloadWithStatusReplacesFileOnlyOnSuccess()
    {
        using var server = new Server();
        server.Files["a.txt"] = Encoding.ASCII.GetBytes("new");
        var file = Path.Combine(Server.NewFolder(), "a.txt");
        File.WriteAllText(file, "old");
        // A 404 returns false and leaves the existing file untouched.
        Assert.False(Web.DownloadWithStatus(server.Url + "missing.txt", file));
        Assert.Equal("old", File.ReadAllText(file));
        Assert.True(Web.DownloadWithStatus(server.Url + "a.txt", file));
        Assert.Equal("new", File.ReadAllText(file));
        // On success, no ".tmp" file is left beside the target.
        Assert.False(File.Exists(file + ".tmp"));
    }

    [Fact]
    public void DownloadFailsWhenServerDoesNotAnswerWithinTimeout()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var watch = Stopwatch.StartNew();
        // The third argument is the timeout. Against a listener that never answers, the call must
        // fail after about 2 s: no sooner than 1.5 s and within 10 s.
        Assert.False(Web.DownloadWithStatus($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/a", Path.Combine(Server.NewFolder(), "a"), 2));
        Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 10);
        silent.Stop();
    }

    [Fact]
    public void FirstWordAndSecondWords()
    {
        Assert.Equal("copy", "copy a b".FirstWord());
        Assert.Equal("a b", "copy a b".SecondWords());
        Assert.Equal("help", "help".FirstWord());
        // With a single word, FirstWord and SecondWords both return that word.
        Assert.Equal("help", "help".SecondWords());
    }

    [Fact]
    public void RegisterInStartupWritesAndRemovesRunValue()
    {
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        // The Run key is created first, so that OpenSubKey below finds it.
        Registry.CurrentUser.CreateSubKey(run).Close();
        AppUtils.RegisterInStartup(true);
        // The value "Seven Console" holds the quoted path of the current process's main module.
        Assert.Equal($"\"{Process.GetCurrentProcess().MainModule.FileName}\"", Registry.CurrentUser.OpenSubKey(run).GetValue("Seven Console"));
        AppUtils.RegisterInStartup(false);
        Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("Seven Console"));
        // Removing the value a second time, when it is already absent, must not throw.
        AppUtils.RegisterInStartup(false);
    }

    [Fact]
    public void ModuleStartRunsProgramInItsFolderWithArg()
    {
        var script = Path.Combine(Server.NewFolder(), "args.sh");
        // The script writes its arguments to a relative out.txt. That file lands beside the script
        // only if Module.Start runs it with the script's folder as working directory.
        File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > out.txt\n");
        Process.Start("chmod", "+x " + script).WaitForExit();
        Module.Start(script, "-x");
        Assert.Equal("-x", Server.ReadWhenWritten(Path.Combine(Path.GetDirectoryName(script), "out.txt")));
    }
}
