/*
 * This part of ScannerWindow turns the scan engine's stderr into page messages and stored camera
 * and credential state. It also runs local and cloud printer discovery. ReadStatusAsync dispatches
 * each status line by its event label. Camera and creality events pass through Endpoint, which
 * holds them to the manual target when one is set. ReadFormlabsAsync reports local devices before
 * running the cloud scan.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace BeltaNex.Scanner;

internal sealed partial class ScannerWindow
{
    internal CoreWebView2 View => scanner.CoreWebView2;

    /// <summary>
    /// Reads the engine's status lines from stderr, one JSON object a line; other lines are
    /// ignored.
    /// </summary>
    private async Task ReadStatusAsync(Process process, CrealityLan creality, string target, CancellationToken token)
    {
        // Reads until the engine closes stderr or the token cancels.
        for (string? line; (line = await process.StandardError.ReadLineAsync(token)) is not null;)
        {
            JsonElement data;
            // Clone keeps the element after the document is disposed; lines that are not JSON are
            // skipped.
            try { using var document = JsonDocument.Parse(line); data = document.RootElement.Clone(); }
            catch (JsonException) { continue; }
            if (data.ValueKind != JsonValueKind.Object) continue;
            // Events with any other label are ignored.
            switch (StatusLabel(data, "event"))
            {
                case "progress":
                    if (StatusLabel(data, "phase") is { } phase) Post(new { type = "progress", phase });
                    break;
                case "credential":
                    if (PrinterId(data) is not int printer || StatusLabel(data, "protocol") is not { } protocol) break;
                    // Each credential event replaces the stored printer and protocol.
                    credentialRequest = printer; credentialProtocol = protocol;
                    Post(new { type = "credentialRequest", printer_id = printer, protocol, name = StatusLabel(data, "name") });
                    break;
                case "camera":
                    if (PrinterId(data) is not int camera || StatusLabel(data, "transport") is not { } transport || Endpoint(data, target) is not { } endpoint) break;
                    // A later camera event for the same printer id replaces the earlier endpoint;
                    // observable counts only when it is JSON true.
                    cameraEndpoints[camera] = (transport, endpoint);
                    if (data.TryGetProperty("observable", out var observable) && observable.ValueKind == JsonValueKind.True) observableEndpoints.Add(camera);
                    break;
                case "creality":
                    // The address text equals the host string Endpoint accepted, since Endpoint
                    // requires that round trip.
                    if (Endpoint(data, target) is { } device) creality.Advertised(device.Address.ToString(), device.Port, token);
                    break;
            }
        }
    }

    /// <summary>
    /// Null unless printer_id is a JSON number that fits an int, so 3 passes but 2.5 does not.
    /// </summary>
    private static int? PrinterId(JsonElement data) => data.TryGetProperty("printer_id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var value) ? value : null;

    /// <summary>
    /// The host must be an IPv4 address written as such, and the target itself when there is one;
    /// the port 1 to 65535.
    /// </summary>
    private static IPEndPoint? Endpoint(JsonElement data, string target)
    {
        var host = StatusLabel(data, "host");
        if (host is null || !IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != host || target.Length > 0 && host != target) return null;
        // Port must be an integer JSON number in range, so 0, 65536 and 80.5 all give null.
        return data.TryGetProperty("port", out var port) && port.ValueKind == JsonValueKind.Number && port.TryGetInt32(out var value) && value is >= 1 and <= 65535 ? new IPEndPoint(ip, value) : null;
    }

    /// <summary>
    /// PreForm's local devices, then the Formlabs cloud when credentials were given; true when
    /// either found something.
    /// </summary>
    private async Task<bool> ReadFormlabsAsync(string id, string secret, CancellationToken token)
    {
        var found = false;
        try
        {
            var devices = await PreformDevices.ListAsync(token);
            // All devices go out as one preform record line.
            if (devices.Count > 0) { found = true; await SendRecordAsync(new { type = "record", line = JsonSerializer.Serialize(new { kind = "preform", devices }) }); }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException) { }
        // Failures of the local listing, cancellation included, are swallowed. The cloud scan runs
        // when either the id or the secret is non-empty.
        if (id.Length == 0 && secret.Length == 0) return found;
        var result = await FormlabsScan.RunAsync(id, secret,
            (printer, name, model) => SendRecordAsync(new { type = "record", line = JsonSerializer.Serialize(new { kind = "printer", id = printer, name, model, protocol = "formlabs" }) }),
            (printer, path, value) => SendRecordAsync(new { type = "record", line = JsonSerializer.Serialize(new { kind = "evidence", printer_id = printer, path, value }) }),
            token);
        // The cloud outcome and printer count are posted to the page whatever the outcome.
        Post(new { type = "formlabs", outcome = result.Outcome, printers = result.Printers });
        return found || result.Printers > 0;
    }
}
