/*
 * These tests run the built patcher under mono, the way its users do, inside a fresh install root
 * in the temp folder, and check two things: the arguments the launcher receives and the files left
 * on disk. Each test instance has its own root. Mono records every process it starts, so Stop and
 * Dispose can kill them before the root is deleted. The served launcher does nothing but write its
 * arguments file, so LauncherArgs waits for that file as the sign that the patcher handed off.
 * Build output paths are worked out from the test binaries' own folder, and every project is
 * assumed to use the same configuration name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Runs the built patcher as its users do, from a subfolder of a fresh install root, against stubs/LauncherApi
// serving the build output of stubs/Launcher.
public class PatcherTests : IDisposable
{
    const int Minute = 60000;
    static readonly DirectoryInfo Bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// Four levels above the test binaries folder, so a folder such as repo/tests/bin/Debug/net48
    /// gives repo.
    /// </summary>
    static readonly string Repo = Bin.Parent.Parent.Parent.Parent.FullName;
    static readonly string Served = Output("stubs/Launcher");

    readonly string root = Path.Combine(Path.GetTempPath(), "patcher-test-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> processes = new List<Process>();

    string Launcher => Path.Combine(root, "Launcher");
    string ArgsFile => Path.Combine(Launcher, "launcher-args.txt");
    string Zip => Path.Combine(root, "SteelSwarmLauncher.zip");
    string HashFile => Path.Combine(root, "hash.json");

    /// <summary>
    /// Takes the configuration from the test build's own folder. For example, with Bin at
    /// tests/bin/Debug/net48 and the project "src", this gives repo/src/bin/Debug/net48.
    /// </summary>
    static string Output(string project) => Path.Combine(Repo, project, "bin", Bin.Parent.Name, "net48");

    static void CopyFolder(string from, string to)
    {
        // Copies only the top-level files, overwriting any that already exist; subfolders are not
        // copied.
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }
    }

    /// <summary>
    /// Checks the condition every 100 ms for up to a minute. It returns false on timeout rather
    /// than throwing, so callers wrap it in Assert.True.
    /// </summary>
    static bool Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > Minute) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    static int FreePort()
    {
        // Binding to port 0 lets the system pick an unused port, which is read and then released
        // for a server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A loopback URL on a port that was just released, for routes the patcher must fail to reach.
    /// </summary>
    static string Dead() => "http://127.0.0.1:" + FreePort();

    /// <summary>
    /// Gives the patcher the download URLs directly, so it has no need of the fetch routes.
    /// </summary>
    static string Urls(string host) => " --launcherHashDownloadUrl " + host + "/files/hash.json --launcherDownloadUrl " + host + "/files/launcher.zip";

    /// <summary>
    /// The hash and zip fetch routes can point at different hosts, which the mismatch case uses to
    /// pair a hash list with another folder's zip.
    /// </summary>
    static string Fetch(string hashApi, string zipApi) =>
        " --fetchHashUrl " + hashApi + "/fetch/patcher/launcher-hash-download-url --fetchDownloadUrl " + zipApi + "/fetch/patcher/launcher-download-url";

    Process Mono(string exe, string args)
    {
        // The exe path is quoted so a path with spaces stays one argument. Standard output is
        // redirected and read asynchronously, so a child that writes a lot never blocks on a full
        // pipe.
        var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
        process.BeginOutputReadLine();
        processes.Add(process);
        return process;
    }

    string Api(string folder)
    {
        int port = FreePort();
        // This server is started like the patcher, through Mono, so Stop and Dispose kill it too.
        Mono(Path.Combine(Output("stubs/LauncherApi"), "LauncherApi.exe"), port + " \"" + folder + "\"");
        // The server process starts listening some time after launch, so this waits until a TCP
        // connection succeeds. The returned base URL has no trailing slash, since Urls and Fetch
        // append paths that begin with "/".
        Assert.True(Until(() =>
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }));
        return "http://127.0.0.1:" + port;
    }

    // Passes the API's files on with no Content-Length, a second between the first byte and the rest.
    static string Unsized(string api)
    {
        int port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // Fetches the whole body from the API first, so the delay below falls inside this
                // response only.
                byte[] body = new WebClient().DownloadData(api + context.Request.Url.AbsolutePath);
                // Chunked transfer sends no Content-Length header.
                context.Response.SendChunked = true;
                context.Response.OutputStream.Write(body, 0, 1);
                context.Response.OutputStream.Flush();
                // Holds the rest of the body back for a second after the first byte has been
                // flushed.
                Thread.Sleep(1000);
                context.Response.OutputStream.Write(body, 1, body.Length - 1);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return "http://127.0.0.1:" + port;
    }

    // Lays out the install root with the patcher in Patcher/ and starts it there.
    Process Patch(string args)
    {
        // The patcher sits in root/Patcher, so the install root is the parent of its folder, and
        // root/Launcher and root/Client are where it installs.
        CopyFolder(Output("src"), Path.Combine(root, "Patcher"));
        return Mono(Path.Combine(root, "Patcher", "SSALauncherPatcher.exe"), args);
    }

    string LauncherArgs()
    {
        // Waits for text as well as for the file, since the file can exist before the launcher has
        // written its arguments.
        Assert.True(Until(() => File.Exists(ArgsFile) && File.ReadAllText(ArgsFile) != ""));
        return File.ReadAllText(ArgsFile);
    }

    void AssertLauncherIsServed()
    {
        // Compares the top-level files the server zips, byte for byte. Extra files in Launcher are
        // ignored.
        foreach (string file in Directory.GetFiles(Served))
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(Launcher, Path.GetFileName(file))));
        }
    }

    void Stop()
    {
        foreach (Process process in processes)
        {
            // Killing, then waiting for exit, frees the files these processes hold before the next
            // step reuses the root or Dispose deletes it.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
        processes.Clear();
    }

    public void Dispose()
    {
        Stop();
        // Runs after Stop, because running processes still hold files inside root.
        Directory.Delete(root, true);
    }

    [Fact]
    public void FreshInstallDownloadsVerifiesAndStartsTheLauncher()
    {
        string api = Api(Served);
        // With no --env option, the launcher arguments below show prod as the default.
        Assert.True(Patch(Fetch(api, api)).WaitForExit(Minute));
        Assert.EndsWith("-env prod -prod -popupwindow", LauncherArgs());
        AssertLauncherIsServed();
        // After a successful install, the downloaded zip and hash list are removed.
        Assert.False(File.Exists(Zip));
        Assert.False(File.Exists(HashFile));
    }

    [Fact]
    public void PresentLauncherIsHandedOffWithoutTheApi()
    {
        CopyFolder(Served, Launcher);
        // Both fetch URLs are dead, so the patcher can only succeed by handing off to the launcher
        // already present. The --env beta option becomes "-env beta -beta", and -patch is added.
        Assert.True(Patch(Fetch(Dead(), Dead()) + " --env beta").WaitForExit(Minute));
        Assert.EndsWith("-env beta -beta -popupwindow -patch", LauncherArgs());
    }

    [Fact]
    public void PatchWithIntactFilesStartsTheLauncherWithoutDownloading()
    {
        CopyFolder(Served, Launcher);
        // This file is not on the hash list, so the test checks that matching hashes leave
        // unlisted files in place.
        File.WriteAllText(Path.Combine(Launcher, "kept.txt"), "not served");
        string api = Api(Served);
        Assert.True(Patch(Fetch(api, api) + " --patch").WaitForExit(Minute));
        Assert.EndsWith("-env prod -prod -popupwindow", LauncherArgs());
        Assert.True(File.Exists(Path.Combine(Launcher, "kept.txt")));
    }

    [Fact]
    public void PatchWithAChangedFileEmptiesClientAndDownloadsAgain()
    {
        CopyFolder(Served, Launcher);
        // Appending text changes this file's MD5, so its hash no longer matches the list.
        File.AppendAllText(Path.Combine(Launcher, "SteelSwarmApocalypse_launcher.exe.config"), "changed");
        Directory.CreateDirectory(Path.Combine(root, "Client", "Data"));
        File.WriteAllText(Path.Combine(root, "Client", "Data", "save.dat"), "client");
        File.WriteAllText(Path.Combine(root, "Client", "client.txt"), "client");
        string api = Api(Served);
        Assert.True(Patch(Fetch(api, api) + " --patch").WaitForExit(Minute));
        Assert.EndsWith("-env prod -prod -popupwindow", LauncherArgs());
        // Client and its subfolder are emptied, but the folder itself stays.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, "Client")));
        AssertLauncherIsServed();
    }

    [Fact]
    public void GivenDownloadUrlsInstallWithoutTheFetchApi()
    {
        string api = Api(Served);
        // Dead fetch routes prove that the explicit URLs are what the patcher uses.
        Assert.True(Patch(Fetch(Dead(), Dead()) + Urls(api)).WaitForExit(Minute));
        Assert.EndsWith("-env prod -prod -popupwindow", LauncherArgs());
        AssertLauncherIsServed();

        // Files sent with no Content-Length install the same.
        Directory.Delete(Launcher, true);
        Assert.True(Patch(Fetch(Dead(), Dead()) + Urls(Unsized(api))).WaitForExit(Minute));
        Assert.EndsWith("-env prod -prod -popupwindow", LauncherArgs());
    }

    [Fact]
    public void FailuresLeaveThePatcherOpenAndStartNothing()
    {
        // API unreachable: the patcher shows the error and installs nothing.
        Assert.False(Patch(Fetch(Dead(), Dead())).WaitForExit(5000));
        Assert.False(Directory.Exists(Launcher));
        Assert.False(File.Exists(HashFile));
        Assert.False(File.Exists(Zip));
        Stop();

        // Hash list not found: the zip is not downloaded.
        string api = Api(Served);
        // The hash fetch route is dead but overridden; the override points at a path the server
        // answers with 404.
        Assert.False(Patch(Fetch(Dead(), api) + " --launcherHashDownloadUrl " + api + "/files/missing.json").WaitForExit(5000));
        Assert.False(Directory.Exists(Launcher));
        Assert.False(File.Exists(Zip));
        Stop();

        // Hash list and zip from different folders: verification fails outside patch mode.
        string other = Path.Combine(root, "other");
        CopyFolder(Served, other);
        File.AppendAllText(Path.Combine(other, "SteelSwarmApocalypse_launcher.exe.config"), "changed");
        // The hash list comes from the altered folder and the zip from Served, so the extracted
        // config cannot match its listed hash.
        Process patcher = Patch(Fetch(Api(other), Api(Served)));
        // Waits for extraction, so the checks below happen after verification has had a chance to
        // fail.
        Assert.True(Until(() => File.Exists(Path.Combine(Launcher, "SteelSwarmApocalypse_launcher.exe.config"))));
        Assert.False(patcher.WaitForExit(3000));
        Assert.False(File.Exists(ArgsFile));
        // On a failed verification the downloaded zip and hash list stay on disk.
        Assert.True(File.Exists(Zip));
        Assert.True(File.Exists(HashFile));
        Stop();

        // Patch mismatch and the zip can't be had: the installed launcher stays.
        Assert.False(Patch(Fetch(Api(other), Dead()) + " --patch --launcherDownloadUrl " + Dead() + "/files/launcher.zip").WaitForExit(5000));
        Assert.True(File.Exists(Path.Combine(Launcher, "SteelSwarmApocalypse_launcher.exe")));
        Assert.False(File.Exists(ArgsFile));
    }
}
