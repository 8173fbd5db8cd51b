// Stand-in for the scanning engine (pd-scanner-engine), which is the vendor's own program and not
// public. Same arguments, streams and exit codes; it probes only the target, or 127.0.0.1 when
// there is none, for Moonraker on 7125 and OctoPrint or PrusaLink on 80.
using System.Net;
using System.Text.Json;

namespace BeltaNex.Scanner.Engine;

internal static class Engine
{
    private static int printers;

    private static async Task<int> Main(string[] args)
    {
        if (!args.Contains("--scan")) return 1;
        var index = Array.IndexOf(args, "--target");
        var target = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        var host = target ?? "127.0.0.1";
        var answered = await MoonrakerAsync(host);
        answered |= await ApiVersionAsync(host, args.Contains("--interactive"));
        return printers > 0 ? 0 : target is not null && !answered ? 2 : 3;
    }

    // Status lines go to stderr, records to stdout, one JSON object a line.
    private static void Status(object value) => Console.Error.WriteLine(JsonSerializer.Serialize(value));
    private static void Record(object value) => Console.Out.WriteLine(JsonSerializer.Serialize(value));

    private static HttpClient Client(NetworkCredential? credential = null) =>
        new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false, Credentials = credential }) { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// A JSON answer on /server/info is a printer, with a camera on port 80.
    /// </summary>
    private static async Task<bool> MoonrakerAsync(string host)
    {
        Status(new { @event = "progress", phase = "moonraker" });
        try
        {
            using var http = Client();
            using var response = await http.GetAsync($"http://{host}:7125/server/info");
            if (response.IsSuccessStatusCode) Found(host, 7125, "Moonraker", "moonraker", "/server/info", await response.Content.ReadAsStringAsync());
            return true;
        }
        catch (JsonException) { return true; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>
    /// /api/version on port 80: a 401 with a Digest challenge is PrusaLink, any other 401 or 403
    /// OctoPrint; both ask for a credential and retry once with it.
    /// </summary>
    private static async Task<bool> ApiVersionAsync(string host, bool interactive)
    {
        Status(new { @event = "progress", phase = "api_version" });
        var uri = $"http://{host}/api/version";
        try
        {
            using var http = Client();
            var response = await http.GetAsync(uri);
            var protocol = "octoprint";
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized && response.Headers.WwwAuthenticate.Any(h => h.Scheme.Equals("Digest", StringComparison.OrdinalIgnoreCase))) protocol = "prusalink";
                response.Dispose();
                if (!interactive) return true;
                Status(new { @event = "credential", printer_id = printers + 1, protocol, name = protocol == "prusalink" ? "PrusaLink" : "OctoPrint" });
                using var reply = JsonDocument.Parse(Console.In.ReadLine() ?? "{}");
                var credential = reply.RootElement;
                if (credential.TryGetProperty("skip", out var skip) && skip.ValueKind == JsonValueKind.True) return true;
                if (Text(credential, "mode") == "digest")
                {
                    // The handler answers the Digest challenge itself.
                    using var digest = Client(new NetworkCredential(Text(credential, "username"), Text(credential, "password")));
                    response = await digest.GetAsync(uri);
                }
                else
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    request.Headers.Add("X-Api-Key", Text(credential, "api_key"));
                    response = await http.SendAsync(request);
                }
            }
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.OK) Found(host, 80, protocol == "prusalink" ? "PrusaLink" : "OctoPrint", protocol, "/api/version", await response.Content.ReadAsStringAsync());
            }
            return true;
        }
        catch (JsonException) { return true; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
    }

    private static string Text(JsonElement element, string key) => element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static void Found(string host, int port, string name, string protocol, string path, string body)
    {
        using var document = JsonDocument.Parse(body);
        var id = ++printers;
        Record(new { kind = "printer", id, name, model = name, protocol, host, port });
        Record(new { kind = "evidence", printer_id = id, path, value = document.RootElement });
        Status(new { @event = "camera", printer_id = id, transport = protocol, host, port = 80, observable = true });
    }
}
