using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using NorleTro.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NorleTro.Tests;

/// <summary>One request as the loopback helper saw it.</summary>
public record Seen(string Method, string Path, Dictionary<string, string> Headers, string Body);

/// <summary>
/// Loopback HTTP helper that plays the game server, the account server and the update server.
/// Each test sets <see cref="Answer"/>; AppConfig points every address and folder here and at a
/// temp folder before any test runs.
/// </summary>
public static class FakeServer
{
    public static string Url { get; private set; } = "";
    public static string Temp { get; private set; } = "";
    public static Func<Seen, (int Status, string Body)> Answer { get; set; } = _ => (404, "");
    public static List<Seen> Requests { get; } = new();

    [ModuleInitializer]
    internal static void Init()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        var listener = new HttpListener();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(() => Loop(listener));

        Temp = Directory.CreateTempSubdirectory("norletro-tests-").FullName;
        AppConfig.DataDir = Path.Combine(Temp, "data");
        AppConfig.FiveMAppDir = Path.Combine(Temp, "FiveM", "FiveM.app");
        AppConfig.ApiUrl = Url + "/api";
        AppConfig.FilesUrl = Url + "/files/";
        AppConfig.UcpUrl = Url + "/ucp";
        AppConfig.UpdateUrl = Url + "/update/version.json";
    }

    private static async Task Loop(HttpListener listener)
    {
        while (true)
        {
            var ctx = await listener.GetContextAsync();
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var seen = new Seen(ctx.Request.HttpMethod, ctx.Request.Url!.LocalPath,
                ctx.Request.Headers.AllKeys.ToDictionary(k => k!, k => ctx.Request.Headers[k]!, StringComparer.OrdinalIgnoreCase),
                await reader.ReadToEndAsync());
            lock (Requests) Requests.Add(seen);
            var (status, body) = Answer(seen);
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    /// <summary>Sets the answers of one test and forgets the requests of the one before.</summary>
    public static void Serve(Func<Seen, (int Status, string Body)> answer)
    {
        lock (Requests) Requests.Clear();
        Answer = answer;
    }
}
