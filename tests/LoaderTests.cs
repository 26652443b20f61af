/*
 * Runs a local HTTP server that serves a small ZIP shaped like BepInEx. It then checks that
 * InstallBepInEx downloads from the address in settings.json and reports a failed download, and
 * that LoaderStatus tells installed, missing and incomplete apart.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace Renrozo.ModManager.Tests;

public class LoaderTests
{
    [Fact]
    public async Task InstallsBepInExFromTheSetAddressAndAFailedDownloadLeavesItUninstalled()
    {
        using var temp = new TempGame();
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "BepInEx/core/BepInEx.dll", "winhttp.dll", "doorstop_config.ini" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(name);
        // Binding a TcpListener to port 0 lets the system pick a free port, which is released so
        // that HttpListener can take the same port.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string address = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var listener = new HttpListener { Prefixes = { address } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/bepinex.zip") context.Response.OutputStream.Write(zip.ToArray());
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        using var manager = temp.Connect();
        // settings.json is written after Connect, and each install call is expected to use the
        // address written just before it.
        temp.Write("program/ModManagerData/settings.json", $"{{\"BepInExDownloadUrl\": \"{address}missing.zip\"}}");
        var failure = await Assert.ThrowsAsync<IOException>(() => manager.InstallBepInEx(new Progress<string>()));
        Assert.Contains("404", failure.Message);
        Assert.Equal("BepInEx 5 is not installed.", manager.LoaderStatus());

        temp.Write("program/ModManagerData/settings.json", $"{{\"BepInExDownloadUrl\": \"{address}bepinex.zip\"}}");
        var steps = new List<string>();
        // Progress<T> posts its reports through the synchronization context or the thread pool, so
        // they may arrive after the await. SynchronousProgress records each report during the
        // call, which makes the count of four reliable.
        await manager.InstallBepInEx(new SynchronousProgress(steps.Add));
        Assert.Equal("BepInEx/core/BepInEx.dll", File.ReadAllText(Path.Combine(temp.Game, "BepInEx", "core", "BepInEx.dll")));
        Assert.Equal(4, steps.Count);
        Assert.Equal("BepInEx 5 is installed.", manager.LoaderStatus());
        File.Delete(Path.Combine(temp.Game, "winhttp.dll"));
        Assert.Equal("BepInEx 5 is incomplete; missing: winhttp.dll.", manager.LoaderStatus());
    }

    private sealed class SynchronousProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
