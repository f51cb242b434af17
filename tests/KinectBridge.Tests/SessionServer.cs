using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Starts the session server stand-in from stubs/SessionServer on a free loopback port and collects
/// what it prints.
/// </summary>
public sealed class SessionServer : IDisposable
{
    readonly Process process;
    readonly List<string> lines = new List<string>();
    public readonly int Port;

    public SessionServer()
    {
        // Port 0 lets the OS pick a free loopback port. It is released so the server process can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "SessionServer"))) root = root.Parent;
        // The newest SessionServer.dll under bin, whichever configuration built it.
        var dll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "SessionServer", "bin"), "SessionServer.dll", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
        process = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port) { UseShellExecute = false, RedirectStandardOutput = true } };
        // Output arrives on another thread, hence the lock; null marks the end of the stream.
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.Start(); process.BeginOutputReadLine();
        // The first printed line is taken as ready; waits up to 30 s.
        for (int i = 0; i < 300 && Lines.Length == 0; i++) Thread.Sleep(100);
        if (Lines.Length == 0) throw new InvalidOperationException("The session server stand-in did not start");
    }

    /// <summary>
    /// A copy, so callers never enumerate the list while output is appended.
    /// </summary>
    public string[] Lines { get { lock (lines) return lines.ToArray(); } }

    /// <summary>Downloads a pairing file from the server into a temporary file and returns its path.</summary>
    public string Pairing()
    {
        var path = Path.GetTempFileName();
        using (var client = new WebClient()) File.WriteAllText(path, client.DownloadString("https://localhost:" + Port + "/pairing.json"));
        return path;
    }

    /// <summary>
    /// SIGTERM lets the server close its connections itself rather than be killed; waits up to 10 s
    /// for it to exit.
    /// </summary>
    public void Stop() { Process.Start("kill", "-TERM " + process.Id).WaitForExit(); process.WaitForExit(10000); }

    public void Dispose() { if (!process.HasExited) process.Kill(); process.Dispose(); }
}
