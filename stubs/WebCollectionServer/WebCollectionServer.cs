// Replacement for the web-collection server, the seller's side that can't be had: serves the .vkz files of one folder
// on 127.0.0.1 by the protocol of design.md. GET / with HTTP Basic login and password answers
// {"outdated": true, "tracks": [{"name", "path" (absolute url of the file), "modified_at"}]}, 401 for a wrong login;
// GET /<file>.vkz answers the file. Every answer marks the subscription ended: this stand-in never grants anything.
// By hand: dotnet run --project stubs/WebCollectionServer -- <folder> <login> <password> [port, 8090]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

public sealed class WebCollectionServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly string folder, authorization;
    public readonly string Url;

    public WebCollectionServer(string folder, string login, string password, int port = 0)
    {
        this.folder = Path.GetFullPath(folder);
        authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Serve();
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            try { Answer(context.Request, context.Response); } catch { }
            context.Response.Close();
        }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string file = Uri.UnescapeDataString(request.Url.AbsolutePath.TrimStart('/'));
        byte[] body;
        if (file == "")
        {
            if (request.Headers["Authorization"] != authorization)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"karaoke\"");
                return;
            }
            var tracks = Directory.GetFiles(folder, "*.vkz").Order(StringComparer.Ordinal).Select(f => new
            {
                name = Path.GetFileNameWithoutExtension(f),
                path = Url + Uri.EscapeDataString(Path.GetFileName(f)),
                modified_at = File.GetLastWriteTimeUtc(f).ToString("yyyy-MM-dd HH:mm:ss"),
            });
            body = JsonSerializer.SerializeToUtf8Bytes(new { outdated = true, tracks });
            response.ContentType = "application/json";
        }
        else if (file == Path.GetFileName(file) && file.EndsWith(".vkz") && File.Exists(Path.Combine(folder, file)))
            body = File.ReadAllBytes(Path.Combine(folder, file));
        else
        {
            response.StatusCode = 404;
            return;
        }
        response.OutputStream.Write(body);
    }

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        using var server = new WebCollectionServer(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 8090);
        Console.WriteLine($"{server.Url} serves {Path.GetFullPath(args[0])}; Enter stops it.");
        Console.ReadLine();
    }
}
