// Stand-in for the release host (GitHub's releases API), which cannot be reached here: it serves the
// AddonManager-<version>.zip archives of a folder on a loopback address, the highest version as the latest release.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public static class ReleaseServer
{
    /// <summary>
    /// `dotnet run --project stubs/ReleaseServer -- folder [prefix]`
    /// </summary>
    public static void Main(string[] args)
    {
        Start(args[0], args.Length > 1 ? args[1] : "http://127.0.0.1:5080/");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Answer requests on the prefix in the background until the returned listener is closed
    /// </summary>
    public static HttpListener Start(string folder, string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Task.Run(async () =>
        {
            try
            {
                while (true)
                    Answer(await listener.GetContextAsync(), folder, prefix);
            }
            catch (Exception) when (!listener.IsListening)
            {
            }
        });
        return listener;
    }

    /// <summary>
    /// The latest release's JSON, an archive of the folder, or 404
    /// </summary>
    private static void Answer(HttpListenerContext context, string folder, string prefix)
    {
        var path = context.Request.Url.AbsolutePath;
        var file = Path.Combine(folder, Path.GetFileName(path));
        if (path.EndsWith("/releases/latest"))
        {
            var latest = Directory.GetFiles(folder, "AddonManager-*.zip").Select(Path.GetFileName)
                .MaxBy(name => Version.Parse(name[13..^4]));
            context.Response.Close(JsonSerializer.SerializeToUtf8Bytes(new
            {
                tag_name = "v" + latest[13..^4],
                assets = new[] { new { browser_download_url = prefix + latest } }
            }), true);
        }
        else if (File.Exists(file))
            context.Response.Close(File.ReadAllBytes(file), true);
        else
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }
}
