// Stand-in local de la Web API de Spotify (solo lo que usa MainForm.ImportSpotifyPlaylist):
//   POST /api/token                          client credentials con HTTP Basic
//   GET  /v1/playlists/{id}                  nombre de la playlist
//   GET  /v1/playlists/{id}/tracks?limit=&offset=   canciones por páginas
// Uso: mono SpotifyStub.exe PUERTO datos.json   (escucha en 127.0.0.1)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

public class SpotifyStub
{
    class Client { public string id; public string secret; }
    class Artist { public string name; }
    class Track { public string name; public int duration_ms; public List<Artist> artists; }
    class PlaylistData { public string id; public string name; public List<Track> tracks; }
    class Data { public List<Client> clients; public List<PlaylistData> playlists; }

    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly HashSet<string> Tokens = new HashSet<string>();
    static Data _data;

    static void Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("uso: SpotifyStub.exe PUERTO datos.json"); Environment.Exit(2); }
        _data = Json.Deserialize<Data>(File.ReadAllText(args[1]));
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        http.Start();
        Console.WriteLine("Spotify stand-in en http://127.0.0.1:" + args[0] + "/");
        while (true)
        {
            var ctx = http.GetContext();
            try { Handle(ctx); }
            catch (Exception ex) { Send(ctx, 500, new { error = ex.Message }); }
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url.AbsolutePath.TrimEnd('/');
        if (req.HttpMethod == "POST" && path == "/api/token") { Token(ctx); return; }
        string[] parts = path.Split('/');   // "", "v1", "playlists", id [, "tracks"]
        if (req.HttpMethod != "GET" || parts.Length < 4 || parts.Length > 5 || parts[1] != "v1" || parts[2] != "playlists" || (parts.Length == 5 && parts[4] != "tracks"))
        { Send(ctx, 404, new { error = new { status = 404, message = "Service not found" } }); return; }
        string auth = req.Headers["Authorization"] ?? "";
        // Tokens stay valid for the life of the process in this stub. The token response
        // advertises expires_in 3600, and Spotify rejects tokens after that hour.
        if (!auth.StartsWith("Bearer ") || !Tokens.Contains(auth.Substring(7)))
        { Send(ctx, 401, new { error = new { status = 401, message = "Invalid access token" } }); return; }
        var pl = _data.playlists.FirstOrDefault(p => p.id == parts[3]);
        if (pl == null) { Send(ctx, 404, new { error = new { status = 404, message = "Resource not found" } }); return; }
        if (parts.Length == 4) { Send(ctx, 200, new { id = pl.id, name = pl.name }); return; }
        int limit, offset;
        if (!int.TryParse(req.QueryString["limit"], out limit)) limit = 100;
        if (!int.TryParse(req.QueryString["offset"], out offset)) offset = 0;
        limit = Math.Max(1, Math.Min(100, limit)); offset = Math.Max(0, offset);
        var items = pl.tracks.Skip(offset).Take(limit).Select(t => new { track = t }).ToList();
        // This page has only total, limit, offset and items. Spotify's paging object also includes
        // href, next and previous, so a client that follows next finds nothing here.
        Send(ctx, 200, new { total = pl.tracks.Count, limit = limit, offset = offset, items = items });
    }

    static void Token(HttpListenerContext ctx)
    {
        string body;
        using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
        string auth = ctx.Request.Headers["Authorization"] ?? "";
        string id = null, secret = null;
        if (auth.StartsWith("Basic "))
        {
            try
            {
                string pair = Encoding.ASCII.GetString(Convert.FromBase64String(auth.Substring(6)));
                int k = pair.IndexOf(':');
                if (k > 0) { id = pair.Substring(0, k); secret = pair.Substring(k + 1); }
            }
            catch (FormatException) { }
        }
        if (!body.Split('&').Contains("grant_type=client_credentials")) { Send(ctx, 400, new { error = "unsupported_grant_type" }); return; }
        if (!_data.clients.Any(c => c.id == id && c.secret == secret)) { Send(ctx, 400, new { error = "invalid_client" }); return; }
        string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        Tokens.Add(token);
        Send(ctx, 200, new { access_token = token, token_type = "Bearer", expires_in = 3600 });
    }

    static void Send(HttpListenerContext ctx, int status, object body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }
}
