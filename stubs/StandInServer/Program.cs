// Stand-in for the servers the launcher calls over HTTP, answering from the data folder beside it:
//   GET  /{segment}/downloads         the game portal's version list (downloads.json); with a Verify
//                                     header, the betas that code unlocks (betas.json) or
//                                     "Incorrect verification key!"
//   POST /{segment}/dlcount           counts a download of the version named in the "version" header
//   GET  /{segment}/cards             the card catalogue (cards.json)
//   GET  /launcher/updates/RELEASES   the update feed's release list, made from the .nupkg files in
//                                     updates/ ("SHA1 name size" per line)
//   GET  /launcher/updates/{file}     a file of updates/ (packages, 7z.dll)
//   GET  /games/{file}, /cards/{file} game archives and card files
// "{base}" in the JSON files becomes this server's own address. Start: dotnet run --project
// stubs/StandInServer -- [port], then set VIVALAUNCHER_SERVER=http://localhost:port for the launcher.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
string baseAddress = $"http://localhost:{port}";
string data = Path.Combine(AppContext.BaseDirectory, "data");
var downloadCounts = new ConcurrentDictionary<string, int>();

var listener = new HttpListener();
listener.Prefixes.Add(baseAddress + "/");
listener.Start();
Console.WriteLine($"Stand-in server on {baseAddress}, data in {data}");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    try
    {
        Answer(context);
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {context.Response.StatusCode}");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} failed: {ex.Message}");
        try { SendText(context.Response, "text/plain", ex.Message, 500); } catch (ObjectDisposedException) { }
    }
}

void Answer(HttpListenerContext context)
{
    HttpListenerRequest request = context.Request;
    string[] parts = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/').Split('/');

    if (parts.Length == 2 && parts[1] == "downloads" && request.HttpMethod == "GET")
    {
        string code = request.Headers["Verify"];
        if (code == null)
        {
            SendText(context.Response, "application/json", ReadJson("downloads.json"));
            return;
        }
        JToken betas = JObject.Parse(ReadJson("betas.json"))[code.Trim()];
        if (code.Trim().Length == 0 || betas == null)
            SendText(context.Response, "text/plain", "Incorrect verification key!");
        else
            SendText(context.Response, "application/json", betas.ToString());
    }
    else if (parts.Length == 2 && parts[1] == "dlcount" && request.HttpMethod == "POST")
    {
        string version = request.Headers["version"];
        if (string.IsNullOrEmpty(version) || request.Headers["key"] == null)
        {
            SendText(context.Response, "text/plain", "version and key headers required", 400);
            return;
        }
        int count = downloadCounts.AddOrUpdate(version, 1, (_, old) => old + 1);
        SendText(context.Response, "application/json", new JObject { ["version"] = version, ["count"] = count }.ToString());
    }
    else if (parts.Length == 2 && parts[1] == "cards" && request.HttpMethod == "GET")
    {
        SendText(context.Response, "application/json", ReadJson("cards.json"));
    }
    else if (parts.Length == 3 && parts[0].ToLowerInvariant() == "launcher" && parts[1].ToLowerInvariant() == "updates")
    {
        string updates = Path.Combine(data, "updates");
        if (parts[2] == "RELEASES")
        {
            var lines = Directory.GetFiles(updates, "*.nupkg").OrderBy(f => f).Select(file =>
            {
                byte[] bytes = File.ReadAllBytes(file);
                return $"{Convert.ToHexString(SHA1.HashData(bytes))} {Path.GetFileName(file)} {bytes.Length}";
            });
            SendText(context.Response, "text/plain", string.Join("\n", lines));
        }
        else
            SendFile(context.Response, Path.Combine(updates, parts[2]));
    }
    else if (parts.Length == 2 && (parts[0] == "games" || parts[0] == "cards"))
    {
        SendFile(context.Response, Path.Combine(data, parts[0], parts[1]));
    }
    else
    {
        SendText(context.Response, "text/plain", "Not found", 404);
    }
}

string ReadJson(string name) => File.ReadAllText(Path.Combine(data, name)).Replace("{base}", baseAddress);

void SendText(HttpListenerResponse response, string type, string text, int status = 200) => Send(response, status, type, Encoding.UTF8.GetBytes(text));

void SendFile(HttpListenerResponse response, string path)
{
    if (Path.GetFileName(path) != Path.GetFileName(Path.GetFullPath(path)) || !File.Exists(path))
        SendText(response, "text/plain", "Not found", 404);
    else
        Send(response, 200, "application/octet-stream", File.ReadAllBytes(path));
}

void Send(HttpListenerResponse response, int status, string type, byte[] body)
{
    response.StatusCode = status;
    response.ContentType = type;
    response.ContentLength64 = body.Length;
    response.OutputStream.Write(body, 0, body.Length);
    response.OutputStream.Close();
}
