/*
 * Tests CameraHttp against a LocalServer whose handler answers each raw request by its path.
 * ProbeAsync routes a moonraker protocol to CameraHttp.ProbeAsync and any other to
 * ProbeLocalAsync. It collects the emitted evidence and every signaling port handed over for
 * WebRTC. The cases cover a still snapshot, an MJPEG stream, a page naming a local signaling port,
 * and a port that answers 401 everywhere.
 */
using System.Text;

namespace BeltaNex.Scanner;

public class CameraHttpTests
{
    // The smallest JPEG that CameraHttp accepts: SOI, a 32 x 16 frame header, one scan, EOI.
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x10, 0x00, 0x20, 0x01, 0x01, 0x11, 0x00,
        0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x12, 0x34, 0x56, 0xFF, 0xD9];

    private static async Task<(List<CameraEvidence> Evidence, List<int> WebRtc)> ProbeAsync(LocalServer server, string protocol)
    {
        List<CameraEvidence> evidence = [];
        List<int> webRtc = [];
        Task Emit(CameraEvidence value) { evidence.Add(value); return Task.CompletedTask; }
        Task Signal(int port) { webRtc.Add(port); return Task.CompletedTask; }
        if (protocol == "moonraker") await CameraHttp.ProbeAsync("127.0.0.1", server.Port, Emit, Signal, CancellationToken.None);
        else await CameraHttp.ProbeLocalAsync("127.0.0.1", server.Port, protocol, Emit, Signal, CancellationToken.None);
        return (evidence, webRtc);
    }

    /// <summary>
    /// Takes the request target from the request line, as in GET /snapshot.jpg HTTP/1.1.
    /// </summary>
    private static string Path(string request) => request.Split(' ')[1];

    [Fact]
    public async Task SnapshotGivesAJpegSample()
    {
        // Every path but /snapshot.jpg gets a 404 with a JSON body.
        using var server = new LocalServer(request => Path(request) == "/snapshot.jpg" ? LocalServer.Response("200 OK", "image/jpeg", Jpeg) : LocalServer.Json("{}", "404 Not Found"));
        var (evidence, webRtc) = await ProbeAsync(server, "octoprint");

        // Exactly one piece of evidence may carry an image.
        var sample = Assert.Single(evidence, item => item.Jpeg is not null);
        Assert.Equal("/snapshot.jpg", sample.Path);
        Assert.Equal(Jpeg, sample.Jpeg);
        Assert.Equal("jpeg", sample.Details["result"]);
        Assert.Equal(32, sample.Details["observed_width"]);
        Assert.Equal(16, sample.Details["observed_height"]);
        Assert.Empty(webRtc);
    }

    [Fact]
    public async Task MjpegStreamGivesItsFramesAndMeasuredRate()
    {
        var part = Encoding.ASCII.GetBytes($"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {Jpeg.Length}\r\n\r\n");
        // Three parts carrying the same JPEG, each followed by CRLF, then the closing boundary.
        byte[] stream = [.. part, .. Jpeg, 13, 10, .. part, .. Jpeg, 13, 10, .. part, .. Jpeg, 13, 10, .. "--frame--\r\n"u8];
        // StartsWith also matches the stream path when a query string follows it.
        using var server = new LocalServer(request => Path(request).StartsWith("/webcam/stream.mjpg")
            ? LocalServer.Response("200 OK", "multipart/x-mixed-replace; boundary=frame", stream) : LocalServer.Json("{}", "404 Not Found"));
        var (evidence, _) = await ProbeAsync(server, "octoprint");

        var sample = evidence.First(item => item.Transport == "mjpeg");
        Assert.Equal("/webcam/stream.mjpg", sample.Path);
        Assert.Equal(Jpeg, sample.Jpeg);
        Assert.Equal("mjpeg", sample.Details["result"]);
        // All three parts are counted; for the span and the rate, the test only checks that their
        // keys exist.
        Assert.Equal(3, sample.Details["frames_received"]);
        Assert.Equal(32, sample.Details["observed_width"]);
        Assert.True(sample.Details.ContainsKey("frame_span_us") && sample.Details.ContainsKey("measured_fps"));
        // An MJPEG route is sampled again with the alternate controls.
        Assert.Contains(evidence, item => item.Variant == "alternate" && (int)item.Details["requested_width"] == 640);
    }

    [Fact]
    public async Task PageNamingLocalSignalingHandsItsPortOverWhenNoImageWasTaken()
    {
        var page = Encoding.UTF8.GetBytes("<html><script>const call = 'http://' + location.hostname + ':8083/call/webrtc_local';</script></html>");
        using var server = new LocalServer(request => Path(request) == "/" ? LocalServer.Response("200 OK", "text/html", page) : LocalServer.Json("{}", "404 Not Found"));
        // Probed as moonraker, so the root page is read through CameraHttp.ProbeAsync.
        var (evidence, webRtc) = await ProbeAsync(server, "moonraker");

        // The port is taken from the script text of the page, since no image was found on any
        // route.
        Assert.Equal([8083], webRtc);
        Assert.Contains(evidence, item => item.Path == "/" && (string)item.Details["result"] == "html_wrapper" && (int)item.Details["signaling_port"] == 8083);
        // The root was read, so it is not reported as a route left unrequested.
        Assert.DoesNotContain(evidence, item => item.Path == "/" && (string)item.Details["result"] == "route_not_advertised");
    }

    [Fact]
    public async Task UnauthorizedStopsFurtherReads()
    {
        // Every request, whatever its path, gets 401.
        using var server = new LocalServer(_ => LocalServer.Json("{}", "401 Unauthorized"));
        var (evidence, _) = await ProbeAsync(server, "octoprint");

        // The preferred roots are read; the 401 on them stops the remaining routes of the port.
        Assert.Equal(["/", "/snapshot.jpg"], server.Requests.Select(Path));
        // Among the evidence, at least one item records the 401 status.
        Assert.Contains(evidence, item => item.Details.GetValueOrDefault("status") is 401);
    }
}
