/*
 * Checks the launcher end to end. Each test copies the built launcher into a fresh temp folder,
 * may install a client into its bin, and serves version data through serve.sh. It then runs the
 * launcher and inspects its output, its log, the bin folder and the server's request log. Dialogs
 * are found by window title and answered with xdotool keystrokes. A one-shot listener on port 8081
 * sends hand-made replies for broken or stalled downloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

// Each test runs a fresh copy of the built launcher under mono on the X display,
// against the stand-in update server on port 8080, so the tests run one at a time.
public class LauncherTests : IDisposable
{
    private const string ZIP = "http://localhost:8080/client.zip";
    private static readonly string here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// A random name under the temp folder, so each test instance gets its own copy; Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Appended to from the server's stderr on a reader thread, hence the lock in both the handler
    /// and Requests.
    /// </summary>
    private readonly StringBuilder requests = new StringBuilder();
    private Process server;
    private Process launcher;

    public LauncherTests()
    {
        Directory.CreateDirectory(dir);
        // Copies Main.exe, any file whose name begins with it, and every DLL; Client.exe reaches
        // bin only through Install.
        foreach (string file in Directory.GetFiles(here, "Main.exe*").Concat(Directory.GetFiles(here, "*.dll")))
        {
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        }
    }

    public void Dispose()
    {
        // Skips processes a test never started (null) and those that have already exited.
        foreach (Process p in new[] { launcher, server }.Where(p => p != null && !p.HasExited))
        {
            p.Kill();
        }
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Builds the JSON by concatenation, so equal arguments give identical text and tests can
    /// compare bin\version.json with it exactly; Data(0, 1, 2) gives errCode 0, launcherBundle 1,
    /// appBundle 2.
    /// </summary>
    private static string Data(int errCode, int launcherBundle, int appBundle, string zip = ZIP)
    {
        return "{\"errCode\":" + errCode + ",\"errMsg\":\"Closed for maintenance\",\"launcherBundle\":" + launcherBundle
            + ",\"appBundle\":" + appBundle + ",\"cdnUri\":\"" + zip + "\"}";
    }

    private string Bin(string name)
    {
        return Path.Combine(dir, "bin", name);
    }

    /// <summary>
    /// Lays out an installed client: the one printing program serves as both game and patcher, so
    /// output names which one ran.
    /// </summary>
    private void Install(string data)
    {
        Directory.CreateDirectory(Bin("patcher"));
        File.Copy(Path.Combine(here, "Client.exe"), Bin("VALTAVO.exe"));
        File.Copy(Path.Combine(here, "Client.exe"), Bin("patcher/Patcher.exe"));
        File.WriteAllText(Bin("version.json"), data);
    }

    private void Serve(string data)
    {
        string file = Path.Combine(dir, "server.json");
        File.WriteAllText(file, data);
        var info = new ProcessStartInfo("sh", string.Join(" ", new[] { "serve.sh", "Client.exe", file }.Select(a => "\"" + Path.Combine(here, a) + "\"")))
        {
            UseShellExecute = false,
            RedirectStandardError = true,
        };
        server = Process.Start(info);
        // Requests searches these lines for entries such as GET /client.zip; the handler is
        // attached before BeginErrorReadLine starts reading.
        server.ErrorDataReceived += (sender, e) => { lock (requests) requests.AppendLine(e.Data); };
        server.BeginErrorReadLine();
        // Polls up to 100 times at 100 ms, about ten seconds; if the port never opens the method
        // returns anyway.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                new TcpClient("127.0.0.1", 8080).Close();
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    // Answers one request on port 8081 with the reply given.
    private static Task<TcpClient> Answer(byte[] reply)
    {
        // The port is bound before the task starts, so the launcher can connect at once; stopping
        // after the first accept means one request is answered.
        var listener = new TcpListener(IPAddress.Loopback, 8081);
        listener.Start();
        return Task.Run(() =>
        {
            TcpClient client = listener.AcceptTcpClient();
            listener.Stop();
            NetworkStream stream = client.GetStream();
            // A single read of up to 4096 bytes is taken as the request and ignored; the same
            // reply goes out regardless.
            stream.Read(new byte[4096], 0, 4096);
            stream.Write(reply, 0, reply.Length);
            // The client is not closed, so the connection stays open after the reply.
            return client;
        });
    }

    private string Requests()
    {
        lock (requests) return requests.ToString();
    }

    private void Start()
    {
        // The working directory lets the relative Main.exe resolve; redirected output collects
        // what started programs print too.
        var info = new ProcessStartInfo("mono", "Main.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
        // Makes mono map backslash paths and case differences onto the Unix file system.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        launcher = Process.Start(info);
    }

    // Waits for the launcher to end by itself; returns what it and the programs it started printed.
    private string Finish()
    {
        Assert.True(launcher.WaitForExit(60000), "the launcher did not exit");
        return launcher.StandardOutput.ReadToEnd();
    }

    private string Run()
    {
        Start();
        return Finish();
    }

    private static string Xdotool(string args, int seconds = 30)
    {
        // timeout ends a --sync search that never matches after the given seconds, leaving the
        // output empty.
        var p = Process.Start(new ProcessStartInfo("timeout", seconds + " xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The first line is the first matching window id, or empty when nothing matched.
        return output.Split('\n')[0];
    }

    private static void Press(string title, string keys)
    {
        string id = Xdotool("search --sync --onlyvisible --name \"" + title + "\"");
        Assert.NotEqual("", id);
        Xdotool("key --window " + id + " " + keys);
    }

    [Fact]
    public void StartShowsSplashWindowAndLogs()
    {
        Start();
        // The log is read only after the splash window appears, giving the launcher time to write
        // it.
        Assert.NotEqual("", Xdotool("search --sync --onlyvisible --name VALTAVO"));
        Assert.StartsWith("Launcher Start", File.ReadAllText(Path.Combine(dir, "launcher.log")));
    }

    [Fact]
    public void FirstInstallDownloadsUnpacksAndStartsClient()
    {
        // No Install call, so bin starts empty; afterwards the unpacked patcher exists and the zip
        // is gone.
        string data = Data(0, 1, 1);
        Serve(data);
        string output = Run();
        Assert.Contains("VALTAVO.exe started in " + Path.Combine(dir, "bin"), output);
        Assert.True(File.Exists(Bin("patcher/Patcher.exe")));
        Assert.False(File.Exists(Bin("client.zip")));
        Assert.Equal(data, File.ReadAllText(Bin("version.json")));
    }

    [Fact]
    public void UpToDateClientStartsAndOlderClientIsUpdated()
    {
        string data = Data(0, 1, 2);
        Serve(data);
        Install(data);
        // Removing the patcher shows the up-to-date run unpacks nothing; only the update below
        // restores it.
        File.Delete(Bin("patcher/Patcher.exe"));
        Assert.Contains("VALTAVO.exe started", Run());
        Assert.DoesNotContain("client.zip", Requests());

        // Local appBundle 1 is below the served 2, so this run must fetch client.zip.
        File.WriteAllText(Bin("version.json"), Data(0, 1, 1));
        Assert.Contains("VALTAVO.exe started", Run());
        Assert.Contains("GET /client.zip", Requests());
        Assert.True(File.Exists(Bin("patcher/Patcher.exe")));
        Assert.Equal(data, File.ReadAllText(Bin("version.json")));

        // a running client keeps its file locked: [No] quits and keeps the old version
        File.Delete(Bin("VALTAVO.exe"));
        // sleep started with 60 keeps the client file busy while the launcher tries to replace it.
        File.Copy("/bin/sleep", Bin("VALTAVO.exe"));
        File.WriteAllText(Bin("version.json"), Data(0, 1, 1));
        Process running = Process.Start(new ProcessStartInfo(Bin("VALTAVO.exe"), "60") { UseShellExecute = false });
        Start();
        Press("File Access Error", "Tab Return");
        Finish();
        running.Kill();
        Assert.Equal(Data(0, 1, 1), File.ReadAllText(Bin("version.json")));
    }

    [Fact]
    public void NewerLauncherStartsPatcherInstead()
    {
        // launcherBundle 2 exceeds Version.bundle 1, so the patcher runs instead of the client.
        Serve(Data(0, 2, 1));
        Install(Data(0, 1, 1));
        string output = Run();
        Assert.Contains("Patcher.exe started in " + Bin("patcher"), output);
        Assert.DoesNotContain("VALTAVO.exe", output);
    }

    [Fact]
    public void ServerNoticeShowsAndQuits()
    {
        // errCode 3 is nonzero, so a Notice is expected and local data must stay unchanged.
        Serve(Data(3, 1, 1));
        Install(Data(0, 1, 1));
        Start();
        Press("Notice", "Return");
        Assert.DoesNotContain("started", Finish());
        Assert.Equal(Data(0, 1, 1), File.ReadAllText(Bin("version.json")));
        // it goes no further than the check: no client step (BUMP_8) is logged
        Assert.DoesNotContain("BUMP_8", File.ReadAllText(Path.Combine(dir, "launcher.log")));
    }

    [Fact]
    public void FailedDownloadShowsErrorAndNoQuits()
    {
        Serve(Data(0, 1, 1, "http://localhost:8080/missing.zip"));
        Start();
        // Tab moves focus to the next button before Return presses it.
        Press("Download Error", "Tab Return");
        Assert.DoesNotContain("started", Finish());
        // nor does it open the zip (BUMP_8_14) that it did not get
        Assert.DoesNotContain("BUMP_8_14", File.ReadAllText(Path.Combine(dir, "launcher.log")));
    }

    [Fact]
    public void BadZipShowsErrorAndRecordsNothing()
    {
        var zip = new MemoryStream();
        using (var stream = new ZipOutputStream(zip))
        {
            // One empty entry whose name climbs out of bin; extracted as named it would land at
            // dir/outside.txt, checked at the end.
            stream.PutNextEntry(new ZipEntry("../outside.txt"));
        }
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + zip.ToArray().Length + "\r\n\r\n");
        // Answer serves one request, so it is set up once; only the second URI uses it, while the
        // first returns JSON, not a zip.
        Answer(head.Concat(zip.ToArray()).ToArray());
        // not a zip, and a zip whose entry points out of bin
        foreach (string uri in new[] { "http://localhost:8080/version.json", "http://localhost:8081/client.zip" })
        {
            Serve(Data(0, 1, 1, uri));
            Start();
            // The anchors keep titles such as Download Error or File Access Error from matching.
            string id = Xdotool("search --sync --onlyvisible --name ^Error$");
            Assert.NotEqual("", id);
            // the launcher restarts; the new one gets the server's notice
            server.Kill();
            server.WaitForExit();
            Serve(Data(3, 1, 1));
            Xdotool("key --window " + id + " Return");
            Press("Notice", "Return");
            Assert.DoesNotContain("started", Finish());
            Assert.False(File.Exists(Bin("version.json")));
            server.Kill();
            server.WaitForExit();
        }
        Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
    }

    [Fact]
    public void StalledDownloadWarnsOnceAndNoKeepsWaiting()
    {
        // The header promises 100000 bytes but only 10 arrive and the connection stays open, so
        // the download stalls.
        Task<TcpClient> stalled = Answer(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000\r\n\r\n0123456789"));
        Serve(Data(0, 1, 1, "http://localhost:8081/client.zip"));
        var watch = Stopwatch.StartNew();
        Start();
        string id = Xdotool("search --sync --onlyvisible --name Warning", 200);
        // The warning must appear between 110 and 160 seconds after start.
        Assert.InRange(watch.Elapsed.TotalSeconds, 110, 160);
        Xdotool("key --window " + id + " Return");
        // After dismissal, ten quiet seconds show the warning is not shown again.
        Thread.Sleep(10000);
        Assert.Equal("", Xdotool("search --onlyvisible --name Warning"));
        Assert.True(stalled.IsCompleted);
    }
}
