// Stand-in for the game's account/news API and its CDN, on 127.0.0.1.
// Usage: Server.exe <port> <CDN folder> <CALMETO.exe to pack> <launcher build served as EvraNia.exe>
// API under /api: POST /auth/register, POST /auth/login, GET /me, GET /news (news.json beside this program).
// CDN under /cdn: the files of the CDN folder, which is prepared at start; a run writes a new version.txt
// or launcher_version.txt there to simulate a release. Accounts and tokens live in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

string cdnDir = args[1];
Directory.CreateDirectory(cdnDir);
File.WriteAllText(Path.Combine(cdnDir, "version.txt"), "1");
File.WriteAllText(Path.Combine(cdnDir, "launcher_version.txt"), "2026092601");
File.Copy(args[3], Path.Combine(cdnDir, "EvraNia.exe"), true);
using (var zip = new ZipArchive(File.Create(Path.Combine(cdnDir, "calmeto-client.zip")), ZipArchiveMode.Create))
using (var entry = zip.CreateEntry("CALMETO.exe").Open())
{
    // The launcher takes a CALMETO.exe under 25,000,000 bytes for damaged: pad the stand-in game past that.
    byte[] game = File.ReadAllBytes(args[2]);
    entry.Write(game, 0, game.Length);
    entry.Write(new byte[26_000_000 - game.Length], 0, 26_000_000 - game.Length);
}

string news = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "news.json"));
var accounts = new Dictionary<string, (string Password, int Credits)>();
var tokens = new Dictionary<string, string>();
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
listener.Start();
Console.WriteLine($"Stand-in server on port {args[0]}, CDN folder {cdnDir}");

while (true)
{
    var ctx = listener.GetContext();
    try { Handle(ctx); }
    catch (Exception ex) { Reply(ctx, 500, Error(ex.Message)); }
}

void Handle(HttpListenerContext ctx)
{
    string path = ctx.Request.Url.AbsolutePath;
    if (path.StartsWith("/cdn/"))
    {
        string file = Path.Combine(cdnDir, Path.GetFileName(path));
        if (!File.Exists(file)) { Reply(ctx, 404, Error("Файл не найден")); return; }
        byte[] data = File.ReadAllBytes(file);
        ctx.Response.ContentLength64 = data.Length;
        ctx.Response.OutputStream.Write(data, 0, data.Length);
        ctx.Response.Close();
        return;
    }
    switch (ctx.Request.HttpMethod + " " + path)
    {
        case "POST /api/auth/register":
        {
            var (user, password) = ReadCredentials(ctx);
            if (accounts.ContainsKey(user)) { Reply(ctx, 409, Error("Позывной уже занят")); return; }
            accounts[user] = (password, 1000);
            Reply(ctx, 200, SignIn(user));
            return;
        }
        case "POST /api/auth/login":
        {
            var (user, password) = ReadCredentials(ctx);
            if (!accounts.TryGetValue(user, out var account) || account.Password != password) { Reply(ctx, 401, Error("Неверный позывной или пароль")); return; }
            Reply(ctx, 200, SignIn(user));
            return;
        }
        case "GET /api/me":
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out var user)) { Reply(ctx, 401, Error("Сессия недействительна")); return; }
            Reply(ctx, 200, JsonSerializer.Serialize(new { credits = accounts[user].Credits }));
            return;
        }
        case "GET /api/news":
            Reply(ctx, 200, news);
            return;
        default:
            Reply(ctx, 404, Error("Не найдено"));
            return;
    }
}

(string User, string Password) ReadCredentials(HttpListenerContext ctx)
{
    using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
    using var body = JsonDocument.Parse(reader.ReadToEnd());
    return (body.RootElement.GetProperty("username").GetString(), body.RootElement.GetProperty("password").GetString());
}

string SignIn(string user)
{
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = user;
    return JsonSerializer.Serialize(new { token, username = user });
}

static string Error(string text) => JsonSerializer.Serialize(new { error = text });

static void Reply(HttpListenerContext ctx, int status, string json)
{
    byte[] data = Encoding.UTF8.GetBytes(json);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = data.Length;
    ctx.Response.OutputStream.Write(data, 0, data.Length);
    ctx.Response.Close();
}
