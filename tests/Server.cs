/*
 * Runs a small HTTP server on a loopback port for the tests. A background thread answers each
 * request with the bytes stored in Files under the request path, or with 404 when there is no such
 * entry. Static helpers pick a free port, create a fresh temp folder, and wait for a file that
 * another process writes. Dispose closes the listener, which ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

// The update server of the tests: serves Files by path on 127.0.0.1, 404 for the rest.
sealed class Server : IDisposable
{
    readonly HttpListener listener = new();
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly string Url = $"http://127.0.0.1:{FreePort()}/";

    public Server()
    {
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(() => {
            while (true) {
                HttpListenerContext context;
                // Once Dispose closes the listener, GetContext throws and the thread returns.
                try { context = listener.GetContext(); } catch { return; }
                // The leading slash is dropped, so "/5/sub/data.txt" looks up the key
                // "5/sub/data.txt".
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.Substring(1), out var data))
                    context.Response.OutputStream.Write(data, 0, data.Length);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose an unused port, which is read back and then released.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return port;
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    // Waits up to 30 s for a started program to write the file.
    public static string ReadWhenWritten(string path)
    {
        // The wait is 300 × 100 ms, which is 30 s. A file that exists but is still empty does not
        // count. If the file is still missing after that, ReadAllText throws.
        for (int i = 0; i < 300 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++) Thread.Sleep(100);
        return File.ReadAllText(path).Trim();
    }

    public void Dispose() => listener.Close();
}
