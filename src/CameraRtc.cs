/*
 * Drives the signaling half of a WebRTC camera probe. The page's capture.js makes an offer, and
 * ProbeAsync posts it to the camera's /call/webrtc_local port. The decoded answer goes back to the
 * page, and the probe then waits for the page to report a frame or none. Page replies arrive as
 * web messages, and Received matches each one by type and probe id to the TaskCompletionSource
 * that PageAsync left in pending. Caught failures still end in one emitted CameraEvidence carrying
 * a result label, while cancellation by the caller's token propagates.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace BeltaNex.Scanner;

/// <summary>
/// A WebRTC sample of a camera whose page names a /call/webrtc_local signaling port. The media
/// runs in the scanner page (capture.js); this class only does the signaling over HTTP.
/// </summary>
internal sealed class CameraRtc : IDisposable
{
    /// <summary>
    /// No redirects, proxy or cookies; 5 s and 64 KiB for the answer.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(5), MaxResponseContentBufferSize = 64 * 1024
    };
    private readonly ScannerWindow window;
    /// <summary>
    /// Keyed by message type and probe id, so the offer and result replies of one probe, and the
    /// replies of different probes, each reach their own waiter.
    /// </summary>
    private readonly Dictionary<(string Type, int Id), TaskCompletionSource<JsonElement>> pending = [];
    /// <summary>
    /// Last probe id handed out; ProbeAsync increments it before use, so ids start at 1.
    /// </summary>
    private int next;

    internal CameraRtc(ScannerWindow window)
    {
        this.window = window;
        window.View.WebMessageReceived += Received;
    }

    public void Dispose()
    {
        window.View.WebMessageReceived -= Received;
        // Asks the page to close any capture without awaiting the script.
        _ = window.View.ExecuteScriptAsync("window.captureClose()");
    }

    private void Received(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the view's own page may answer.
        if (e.Source != window.View.Source) return;
        try
        {
            // The message must be a JSON object with a string type and an int id; anything else
            // throws one of the caught exceptions and the message is dropped.
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            var root = document.RootElement;
            var key = (root.GetProperty("type").GetString() ?? "", root.GetProperty("id").GetInt32());
            // Clone keeps the element usable after the document is disposed. A reply with no
            // waiter, such as one arriving after PageAsync gave up, is ignored.
            if (pending.Remove(key, out var waiting)) waiting.TrySetResult(root.Clone());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
    }

    internal async Task ProbeAsync(string host, int port, Func<CameraEvidence, Task> emit, CancellationToken token)
    {
        var id = ++next;
        var details = new Dictionary<string, object> { ["port"] = port };
        byte[]? jpeg = null;
        string? codec = null;
        try
        {
            // The page has 10 s to produce its offer. Its SDP is wrapped as a type offer JSON
            // object, then sent base64-encoded as plain text.
            var offer = await PageAsync("captureOffer", id, $"window.captureOffer({id})", 10, token);
            var body = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { type = "offer", sdp = offer.GetProperty("sdp").GetString() ?? throw new InvalidDataException() }));
            using var response = await Client.PostAsync(new UriBuilder("http", host, port, "/call/webrtc_local").Uri, new StringContent(body, Encoding.ASCII, "text/plain"), token);
            details["status"] = (int)response.StatusCode;
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException();
            // The reply must be base64 of a JSON object whose type is answer; surrounding
            // whitespace is trimmed before decoding.
            using var answer = JsonDocument.Parse(Convert.FromBase64String((await response.Content.ReadAsStringAsync(token)).Trim()));
            if (answer.RootElement.GetProperty("type").GetString() != "answer") throw new InvalidDataException();
            // Serializing the SDP string yields a quoted, escaped JavaScript string literal for
            // the captureAnswer script.
            var sdp = JsonSerializer.Serialize(answer.RootElement.GetProperty("sdp").GetString() ?? throw new InvalidDataException());
            var result = await PageAsync("captureResult", id, $"window.captureAnswer({id},{sdp})", 15, token);
            // Only an outcome of frame with a non-empty jpeg counts as a frame; codec, width and
            // height are then read from the same message.
            if (result.GetProperty("outcome").GetString() == "frame" && result.GetProperty("jpeg").GetString() is { Length: > 0 } frame)
            {
                jpeg = Convert.FromBase64String(frame);
                codec = result.GetProperty("codec").GetString();
                details["observed_width"] = result.GetProperty("width").GetInt32();
                details["observed_height"] = result.GetProperty("height").GetInt32();
                details["result"] = "frame";
            }
            else details["result"] = "no_frame";
        }
        catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException && !token.IsCancellationRequested) { details["result"] = "timeout"; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or FormatException or InvalidDataException or KeyNotFoundException or InvalidOperationException) { details["result"] = "signaling_error"; }
        // Runs after either catch as well, so timeouts and signaling errors are emitted with their
        // label and no image. Timeout covers WaitAsync's TimeoutException and the HttpClient's own
        // 5 s cancellation.
        await emit(new CameraEvidence("webrtc", "/call/webrtc_local", "signaling", details, jpeg, null, codec));
    }

    /// <summary>
    /// Runs a capture.js call and waits for the page's message of the given type and id.
    /// </summary>
    private async Task<JsonElement> PageAsync(string type, int id, string script, int seconds, CancellationToken token)
    {
        // Continuations run asynchronously, so TrySetResult in Received does not resume the probe
        // inside the WebView2 event handler.
        var waiting = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the script runs, so a reply sent at once cannot arrive ahead of its
        // waiter.
        pending[(type, id)] = waiting;
        try
        {
            await window.View.ExecuteScriptAsync(script);
            // Throws TimeoutException after the given seconds, or OperationCanceledException on
            // the token. The finally removes the entry either way.
            return await waiting.Task.WaitAsync(TimeSpan.FromSeconds(seconds), token);
        }
        finally { pending.Remove((type, id)); }
    }
}
