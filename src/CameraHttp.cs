/*
 * Probes one printer host over HTTP for camera media and reports each read to the caller's emit
 * callback as CameraEvidence. A fixed route list and preferred paths are read through a
 * non-redirecting client, and each response is classified as a JPEG or PNG still, a sampled MJPEG
 * stream, an HTML wrapper, or an error or timeout. Pages can yield same-host media links, which
 * are followed to a bounded depth, and WebRTC signaling ports, which go to the webRtc callback
 * only after all reads. A shared budget caps requests at 32, and ReadOnlyResource limits which
 * paths and query keys links and candidates may use. Bodies are size-bounded, and JPEGs are
 * validated by walking their marker segments.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace BeltaNex.Scanner;

// One-shot JPEG/PNG captures, bounded MJPEG samples, page scan, and WebRTC signaling discovery.
static class CameraHttp {
    /// <summary>
    /// Upper bound for one still or one multipart part (1 MiB); JpegSize rejects larger input, and
    /// PartReader sizes its buffer and its 8 MiB stream cap from it.
    /// </summary>
    const int MaxJpeg = 1048576;
    /// <summary>
    /// HTML pages are read only up to this many bytes (96 KiB), returned as a prefix rather than
    /// treated as an error.
    /// </summary>
    const int MaxPage = 98304;
    /// <summary>
    /// Redirects are not followed, so a 3xx is classified as http_error instead of leaving the
    /// host. No proxy or cookies are used, connects give up after two seconds, and response headers
    /// are capped at 16 KiB because the property counts kilobytes. A drain size of zero means an
    /// unread body is not drained for connection reuse.
    /// </summary>
    static readonly HttpClient Client = new(new SocketsHttpHandler {
        AllowAutoRedirect = false, UseProxy = false, UseCookies = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(2), MaxResponseHeadersLength = 16,
        MaxResponseDrainSize = 0 });
    /// <summary>
    /// Matches one attribute at a time: a key, then an optional value in double quotes, single
    /// quotes or unquoted form, with all three forms sharing the value group.
    /// </summary>
    static readonly Regex HtmlAttribute = new(
        "(?<key>[^\\s=/>'\"]+)(?:\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)'|(?<value>[^\\s>]+)))?",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// Any of these words anywhere in the tested text, in any case, counts as a camera hint for
    /// MediaLinks.
    /// </summary>
    static readonly Regex CameraHint = new(
        "camera|webcam|stream|snapshot|frame|capture|still|live|mjpg|mjpeg",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    static readonly Regex LocalSignalReference = new(
        // Keep relative and hostname-derived endpoints distinct; an explicit
        // host must name the appliance.
        "(?:location\\.hostname\\s*\\+\\s*[\"']|\\$\\{(?:window\\.)?location\\.hostname\\}|[\"'`]http://(?<host>[a-zA-Z0-9.\\-]+))(?::(?<port>[0-9]{1,5}))?/call/webrtc_local[\"'`]|[\"'`](?<relative>/call/webrtc_local)[\"'`]",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);
    /// <summary>
    /// A same-host media link found in a page; Snapshot is true for img sources and false for
    /// video, source and iframe ones.
    /// </summary>
    sealed record Resource(string Url, bool Snapshot);
    /// <summary>
    /// Outcome of one read: the evidence to emit, a signaling port (0 when none), whether the page
    /// matched the Paxx markers, and any media links to follow.
    /// </summary>
    sealed record Result(CameraEvidence Evidence, int SignalPort = 0, bool Paxx = false,
        List<Resource>? Links = null) {
        /// <summary>
        /// True when the read kept image bytes, found a signaling port or a Paxx page, or produced
        /// one of the screen or WebRTC page results that carry no bytes.
        /// </summary>
        internal bool Recognized => Evidence.Jpeg != null || Evidence.Encoded != null ||
            SignalPort != 0 || Paxx ||
            Evidence.Details["result"] as string is "screen_png" or "screen_page" or "advertised_webrtc_page";
    }

    /// <summary>
    /// Default entry point: it uses the shared client and probes as the moonraker protocol.
    /// </summary>
    internal static Task ProbeAsync(string host, int port, Func<CameraEvidence, Task> emit,
        Func<int, Task> webRtc, CancellationToken ct) =>
        ProbeAsync(host, port, emit, webRtc, ct, Client);

    /// <summary>
    /// Takes a caller-supplied client; the moonraker protocol turns on the moonraker signaling
    /// regex and the relaxed link rules in ReadCameraAsync.
    /// </summary>
    internal static Task ProbeAsync(string host, int port, Func<CameraEvidence, Task> emit,
        Func<int, Task> webRtc, CancellationToken ct, HttpClient http) =>
        ProbeCoreAsync(host, port, "moonraker", emit, webRtc, ct, http);

    // Classified local routes of one printer; no cross-host mixture.
    internal static Task ProbeLocalAsync(string host, int port, string protocol,
        Func<CameraEvidence, Task> emit, Func<int, Task> webRtc, CancellationToken ct,
        HttpClient? http = null) {
        // Only these protocol names are accepted here; moonraker is reachable only through
        // ProbeAsync.
        if (protocol is not ("uniformation" or "elegoo_sdcp" or "elegoo_cc2" or "tinymaker" or
            "octoprint" or "prusalink"))
            throw new ArgumentOutOfRangeException(nameof(protocol));
        return ProbeCoreAsync(host, port, protocol, emit, webRtc, ct, http ?? Client);
    }

    /// <summary>
    /// Runs fixed passes in order: preferred roots, then /webcam/ and /screen/ controls, then a
    /// report of routes outside the read-only surface, the remaining read-only routes, queued
    /// snapshot retries, and finally the WebRTC callback. All passes share the state below through
    /// ReadSourceAsync, so a URI read in one pass is skipped in later ones and one attempt budget
    /// spans the probe.
    /// </summary>
    static async Task ProbeCoreAsync(string host, int port, string protocol,
        Func<CameraEvidence, Task> emit, Func<int, Task> webRtc,
        CancellationToken ct, HttpClient http) {
        // Only the probed host is read; no credentials or forms are ever sent.
        var frontend = new UriBuilder { Scheme = "http", Host = host, Port = port, Path = "/" }.Uri;
        // Materialized once so every pass filters the same list; a protocol-specific route, when
        // present, comes first.
        var origins = LocalRoutes(frontend, protocol).ToArray();
        // Every URI read by any pass; link following and the later passes test it.
        var originsTried = new HashSet<Uri>();
        // Numbers sources 1, 2, 3 in first-seen order. Keys drop fps, width and height, so a
        // resampled URL keeps its base id.
        var sourceIds = new Dictionary<Uri, int>();
        // Distinct signaling ports from all pages; they are used only after every pass ends.
        var signalingPorts = new HashSet<int>();
        var attempts = 0;
        var budgetReported = false;
        var hasSnapshot = false;
        var hasStream = false;
        var hasImage = false;
        // Set by any 401 or 403 status; once set, link following, later passes and retries stop.
        var accessDenied = false;
        // Snapshots that failed on transport or gateway errors, retried once.
        var retrySnapshots = new List<(Uri Url, int Parent)>();
        // Counts linked reads across the whole probe, capped at 6 whichever page found them.
        var linkedRequests = 0;

        // Reads one URI, tags and emits its evidence, and updates the shared flags. It then
        // recursively follows the links the page advertised. It returns null when the URI was
        // already tried or the budget is spent.
        async Task<Result?> ReadSourceAsync(Uri uri, string variant, bool snapshot,
            int depth = 0, int parent = 0) {
            ct.ThrowIfCancellationRequested();
            var retry = variant == "snapshot_retry";
            // A retry bypasses deduplication because its URI is already in originsTried from the
            // first read.
            if (!retry && !originsTried.Add(uri)) return null;
            // The 33rd and later calls return null; only the first of them emits attempt_limit, so
            // exhaustion is reported once.
            if (attempts >= 32) {
                if (!budgetReported) {
                    budgetReported = true;
                    await emit(new("http", Label(uri, snapshot), variant,
                        new() { ["result"] = "attempt_limit" }, null, null, null));
                }
                return null;
            }
            attempts++;
            // Example: /webcam/?action=stream&fps=1&width=640&height=360 normalizes to
            // /webcam/?action=stream, so the alternate sample shares its base stream's
            // camera_source_id.
            var normalizedSource = new UriBuilder(uri) { Query =
                string.Join('&', OtherControls(uri)) }.Uri;
            if (!sourceIds.TryGetValue(normalizedSource, out var sourceId))
                sourceIds[normalizedSource] = sourceId = sourceIds.Count + 1;
            // The probe token is both the parent of the per-request timeout and the caller token.
            // A caller cancellation therefore propagates, while a request timeout comes back as a
            // timeout result.
            var result = await ReadCameraAsync(http, uri, variant, snapshot,
                protocol == "moonraker", ct, ct);
            var details = result.Evidence.Details;
            details["camera_source_id"] = sourceId;
            // A retry is recorded as attempt 2 under the original source id.
            details["attempt"] = retry ? 2 : 1;
            if (parent > 0) details["parent_source_id"] = parent;
            if (result.Links is { Count: > 0 }) details["links_found"] = result.Links.Count;
            await emit(result.Evidence);
            if (result.SignalPort > 0) signalingPorts.Add(result.SignalPort);
            // Only stills classified jpeg or png count; screen and frontend images do not.
            hasSnapshot |= details["result"] as string is "jpeg" or "png";
            // A stream counts only when a valid first frame was kept.
            hasStream |= details["result"] as string == "mjpeg" && result.Evidence.Jpeg != null;
            hasImage = hasSnapshot || hasStream;
            // Credentials are never guessed; 401/403 stops further reads.
            accessDenied |= details.GetValueOrDefault("status") is 401 or 403;
            // Retry a failed snapshot once, at most two of them.
            if (snapshot && !retry && retrySnapshots.Count < 2 &&
                (details["result"] as string is "transport_error" or "timeout" ||
                 details.GetValueOrDefault("status") is 408 or 502 or 503 or 504))
                retrySnapshots.Add((uri, parent));
            // Links are followed from top-level reads (depth 0) and their children (depth 1), so
            // links found on grandchildren are ignored. Each child records this source as its
            // parent.
            if (depth < 2 && result.Links != null) foreach (var link in result.Links) {
                if (linkedRequests >= 6 || accessDenied) break;
                var child = new Uri(link.Url);
                // Children already read are skipped without spending the linked-request allowance.
                if (originsTried.Contains(child)) continue;
                linkedRequests++;
                var linked = await ReadSourceAsync(child,
                    link.Snapshot ? "linked_snapshot" : "linked_stream", link.Snapshot, depth + 1, sourceId);
                // An MJPEG link is also sampled with the alternate controls.
                if (linked?.Evidence.Details["result"] as string is "mjpeg")
                    await ReadSourceAsync(Controls(child, true), "alternate", false, depth + 1, sourceId);
            }
            return result;
        }

        // Preferred roots first, then the /webcam/ and /screen/ controls.
        string[] preferredRoots = ["/", "/snapshot.jpg", "/video", "/mjpeg"];
        // Each root is looked up in the local routes by path. For elegoo_cc2, /mjpeg resolves to
        // port 8080, and for uniformation and elegoo_sdcp, /video resolves to port 3031. A root
        // with no matching route is skipped.
        string[] preferredControls = ["/webcam/", "/screen/"];
        foreach (var current in preferredRoots) {
            var uri = origins.Select(item => item.Url)
                .FirstOrDefault(item => item.AbsolutePath == current);
            if (uri != null)
                await ReadSourceAsync(uri, "discovery", true);
        }
        // /webcam/ is tried bare, with action=snapshot and with action=stream; /screen/ is tried
        // bare and with fps=5.
        foreach (var current in preferredControls) foreach (var query in current == "/screen/"
            ? new[] { "", "fps=5" } : new[] { "", "action=snapshot", "action=stream" }) {
            // Candidates yields port 80 first for a relative value, so these control reads go to
            // port 80 whatever port the probe was given.
            var uri = Candidates(frontend, query == "" ? current : current + "?" + query).FirstOrDefault(
                candidate => candidate.AbsolutePath == current);
            if (uri == null)
                continue;
            // Only the bare /webcam/ read is discovery; query variants and all /screen/ reads are
            // control reads, and only /webcam/ reads are treated as snapshots.
            var variant = uri.Query == "" && current == "/webcam/" ? "discovery" : "control";
            var result = await ReadSourceAsync(uri, variant, current == "/webcam/");
            if (result?.Evidence.Details["result"] as string is "mjpeg")
                await ReadSourceAsync(Controls(uri, true), "alternate", current == "/webcam/");
        }
        // Only routes that ReadOnlyResource refuses are reported here. The frontend root is
        // already in originsTried from the preferred-roots pass, so it is not reported.
        foreach (var (uri, variant, snapshot) in origins.Where(
            item => !ReadOnlyResource(item.Url) && !originsTried.Contains(item.Url))) {
            // Routes outside the read-only surface that the preferred pass did not read are
            // reported, never requested.
            await emit(new("http", Label(uri, snapshot), variant,
                new() { ["result"] = "route_not_advertised" }, null, null, null));
        }
        // Reads here also skip URIs tried earlier, so each route is read at most once apart from a
        // retry.
        foreach (var (uri, variant, snapshot) in origins.Where(
            item => ReadOnlyResource(item.Url)).ToArray()) {
            if (accessDenied) break;
            var result = await ReadSourceAsync(uri, variant, snapshot);
            // An MJPEG route is also sampled with the alternate controls.
            if (result?.Evidence.Details["result"] as string is "mjpeg")
                await ReadSourceAsync(Controls(uri, true), "alternate", snapshot);
        }
        // Retries run only after all other passes and keep the parent id of the failed read.
        foreach (var (url, parent) in retrySnapshots.ToArray()) {
            if (accessDenied) break;
            await ReadSourceAsync(url, "snapshot_retry", true, parent: parent);
        }
        // Signaling ports go to the callback only when no still or stream frame was kept, or when
        // access was denied.
        if (!hasImage || accessDenied)
            foreach (var signalPort in signalingPorts) await webRtc(signalPort);
    }

    /// <summary>
    /// Yields at most one protocol-specific route first (port 3031 /video, port 8080 /mjpeg, or the
    /// prusalink snapshot API). It then yields seven common routes on the probed port. Each route
    /// carries the variant and snapshot flag its read will use.
    /// </summary>
    static IEnumerable<(Uri Url, string Variant, bool Snapshot)> LocalRoutes(
        Uri frontend, string protocol) {
        if (protocol is "uniformation" or "elegoo_sdcp")
            yield return (new UriBuilder(frontend) { Port = 3031, Path = "/video" }.Uri, "baseline", false);
        if (protocol == "elegoo_cc2")
            yield return (new UriBuilder(frontend) { Port = 8080, Path = "/mjpeg" }.Uri, "baseline", false);
        if (protocol == "prusalink")
            yield return (new Uri(frontend, "/api/v1/cameras/snap"), "snapshot", true);
        yield return (frontend, "discovery", false);
        yield return (new Uri(frontend, "/webcam/?action=snapshot"), "stock_snapshot", true);
        yield return (new Uri(frontend, "/webcam/?action=stream"), "baseline", false);
        yield return (new Uri(frontend, "/webcam/snapshot.jpg"), "stock_snapshot", true);
        yield return (new Uri(frontend, "/webcam/stream.mjpg"), "baseline", false);
        yield return (new Uri(frontend, "/snapshot.jpg"), "stock_snapshot", true);
        yield return (new Uri(frontend, "/camera.html"), "discovery", false);
    }

    // Same-host, read-only candidates for an advertised value.
    static IEnumerable<Uri> Candidates(Uri api, string value) {
        // Rejects a value that has backslashes, fails to resolve against api, or uses a non-HTTP
        // scheme. It also rejects another host, user info, a fragment, or a path and query that
        // ReadOnlyResource refuses. Comparing IdnHost lets an internationalized name match its
        // ASCII form.
        if (value.Contains('\\') || !Uri.TryCreate(api, value, out var resource) ||
            resource.Scheme is not ("http" or "https") ||
            !string.Equals(resource.IdnHost, api.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            resource.UserInfo.Length > 0 || resource.Fragment.Length > 0 ||
            !ReadOnlyResource(resource))
            yield break;
        // Preserve an absolute endpoint. For relative values try port 80, the
        // classified port, and common independent streamer sidecars.
        if (value.Contains("://", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)) {
            yield return resource;
            yield break;
        }
        // Example: for api on port 8080, "/webcam/?action=snapshot" yields ports 80, 8080, 4408
        // and 4409 in that order. On port 80 the duplicate is dropped, leaving three.
        foreach (var port in new[] { 80, api.Port, 4408, 4409 }.Distinct())
            yield return new UriBuilder(resource) { Port = port }.Uri;
    }

    /// <summary>
    /// Scans HTML tag by tag and returns up to four same-host img, video, source or iframe sources
    /// that look like camera media. cameraPage receives ReadCameraAsync's moonraker flag and lifts
    /// the hint requirement for non-img elements.
    /// </summary>
    static List<Resource> MediaLinks(string html, Uri page, bool cameraPage) {
        // Parse tags, not text. Scripts, styles and comments are skipped.
        var links = new List<Resource>();
        var seen = new HashSet<Uri>();
        var i = 0;
        while (i < html.Length && links.Count < 4) {
            var tag = html.IndexOf('<', i);
            if (tag < 0) break;
            // Comments are skipped whole; an unclosed comment ends the scan.
            if (html.AsSpan(tag).StartsWith("<!--")) {
                var comment = html.IndexOf("-->", tag + 4, StringComparison.Ordinal);
                if (comment < 0) break;
                i = comment + 3;
                continue;
            }
            var start = tag + 1;
            var end = start;
            while (end < html.Length && char.IsAsciiLetterOrDigit(html[end])) end++;
            // Finds the closing > while ignoring any > inside quoted values. Closing tags and
            // declarations get an empty name because / and ! are not letters or digits.
            var close = end;
            var quote = '\0';
            for (; close < html.Length; close++) {
                var c = html[close];
                if (quote != 0) { if (c == quote) quote = '\0'; continue; }
                if (c is '"' or '\'') { quote = c; continue; }
                if (c == '>') break;
            }
            // An unterminated tag ends the scan.
            if (close == html.Length) break;
            i = close + 1;
            var name = html[start..end].ToLowerInvariant();
            if (name is "script" or "style" or "textarea" or "template" or "noscript") {
                // Jumps to the matching end tag, which the next iteration reads as a nameless tag
                // and skips. With no end tag, the rest of the page is ignored.
                var endTag = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                if (endTag < 0) break;
                i = endTag;
                continue;
            }
            // Other tags, and tags whose attribute text exceeds 4096 characters, add nothing.
            if (name is not ("img" or "video" or "source" or "iframe") || close - end > 4096)
                continue;
            var attributes = html[end..close];
            // Every rejection below, like a successful add, breaks out of this loop, so only the
            // first src attribute of a tag is ever considered.
            foreach (Match match in HtmlAttribute.Matches(attributes)) {
                if (!match.Groups["key"].Value.Equals("src", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Entities are decoded first, so &amp; in a query resolves before the URI is
                // built.
                var raw = WebUtility.HtmlDecode(match.Groups["value"].Value).Trim();
                if (raw.Length is > 2048 or 0 || raw.Contains('\\') || raw.Any(char.IsControl) ||
                    !Uri.TryCreate(page, raw, out var uri) ||
                    uri.Scheme is not ("http" or "https") ||
                    !uri.IdnHost.Equals(page.IdnHost, StringComparison.OrdinalIgnoreCase) ||
                    uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 ||
                    !ReadOnlyResource(uri) || seen.Contains(uri))
                    break;
                // A source pointing back at the page itself is ignored.
                if (uri == page) break;
                // Unescaped and lowercased, so the filters below see the same text for encoded or
                // mixed-case paths.
                var resourcePath = Uri.UnescapeDataString(uri.AbsolutePath).ToLowerInvariant();
                // Assets, slicer/print thumbnails, and storage browser
                // entries are not the advertised camera stream.
                if (new[] { "logo", "icon", "avatar", "placeholder", "spinner",
                    "thumb", "timelapse", "/assets/", "/static/", "/model", "/job", "/layer",
                    "/slice", "/sd/", "/screen/" }.Any(resourcePath.Contains))
                    break;
                // On a camera page only images need a camera hint; other media
                // elements are accepted as they are.
                if (!cameraPage || name == "img") {
                    // Example: on a non-camera page, <img src="/webcam/snapshot.jpg"> matches
                    // through "webcam" in its path, while <img src="/pic.jpg" alt="live"> matches
                    // only through its attribute text.
                    if (!CameraHint.IsMatch(
                        (cameraPage ? page.AbsolutePath : "") + " " + resourcePath + " " + attributes))
                        break;
                }
                // img sources are marked as snapshots; other elements are marked as streams.
                links.Add(new Resource(uri.AbsoluteUri, name == "img"));
                seen.Add(uri);
                break;
            }
        }
        return links;
    }

    /// <summary>
    /// Returns the first acceptable signaling port in a page, or 0. A relative reference uses the
    /// page's own port, and only on an http page. A hostname-derived reference takes its explicit
    /// port or 80. A quoted URL counts only when its host equals the page host. Port 0 or values
    /// above 65535 skip to the next match.
    /// </summary>
    static int LocalSignalPort(string html, Uri page) {
        foreach (Match match in LocalSignalReference.Matches(html)) {
            if (match.Groups["relative"].Success) {
                if (page.Scheme != "http") continue;
                return page.Port;
            }
            var hostGroup = match.Groups["host"];
            if (hostGroup.Success && !hostGroup.Value.Equals(
                page.IdnHost, StringComparison.OrdinalIgnoreCase)) continue;
            // Example: `${location.hostname}:8889/call/webrtc_local` gives 8889, and
            // location.hostname + "/call/webrtc_local" gives 80. Five digits always fit an int, so
            // Parse cannot overflow.
            var port = match.Groups["port"].Success ?
                int.Parse(match.Groups["port"].Value, CultureInfo.InvariantCulture) : 80;
            if (port is > 0 and <= 65535) return port;
        }
        return 0;
    }

    // Only known camera paths and a fixed set of query keys.
    static bool ReadOnlyResource(Uri uri) {
        // Lowercased, unescaped and stripped of trailing slashes, so /webcam/ becomes /webcam. In
        // the test below, && binds tighter than ||, so the monitor.jpg exception applies only to
        // /server/.
        var rawPath = Uri.UnescapeDataString(uri.AbsolutePath).ToLowerInvariant().TrimEnd('/');
        // Printer, machine, access and server API namespaces are never read;
        // the camera monitor file is the only exception under /server/.
        if (rawPath.StartsWith("/printer/", StringComparison.Ordinal) ||
            rawPath.StartsWith("/machine/", StringComparison.Ordinal) ||
            rawPath.StartsWith("/access/", StringComparison.Ordinal) ||
            rawPath.StartsWith("/server/", StringComparison.Ordinal) &&
            rawPath != "/server/files/camera/monitor.jpg")
            return false;
        // The leaf is the text after the last slash, webcam for /webcam and empty for the root. It
        // must be a known control name, end in an HTML or image or stream extension, or be webcam
        // followed by one or two digits.
        var resourceLeaf = rawPath[(rawPath.LastIndexOf('/') + 1)..];
        // Extension-less path controls, HTML wrappers, and common still/stream
        // names.
        if (resourceLeaf is not ("webcam" or "webrtc" or "camera" or "stream" or "screen" or
            "viewer" or "player" or "streamer" or "snapshot" or "video" or "mjpeg" or
            "frame" or "still" or "image" or "snap" or "live" or "view" or "feed" or
            "capture" or "preview" or "snapshot.cgi" or "video.cgi" or "") &&
            !resourceLeaf.EndsWith(".html") && !resourceLeaf.EndsWith(".htm") &&
            !resourceLeaf.EndsWith(".jpg") && !resourceLeaf.EndsWith(".jpeg") &&
            !resourceLeaf.EndsWith(".mjpg") && !resourceLeaf.EndsWith(".mjpeg") &&
            !resourceLeaf.EndsWith(".png") && !Regex.IsMatch(resourceLeaf, "^webcam[0-9]{1,2}$"))
            return false;
        // One bad pair rejects the whole URI. With no query this loop does nothing and the leaf
        // alone decides, so a bare / is refused while /?action=snapshot passes.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var parts = pair.Split('=', 2);
            // Keys are unescaped and lowercased before the allow list. The action value is
            // compared raw and case-sensitively, so action=Stream is refused.
            var query = Uri.UnescapeDataString(parts[0]).ToLowerInvariant();
            var value = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
            // Values never carry nested URLs, backslashes or control characters;
            // an action must be stream or snapshot.
            if (value.Contains("://") || value.StartsWith("//") || value.Contains('\\') ||
                value.Any(char.IsControl)) return false;
            if (query == "action" && (parts.Length != 2 ||
                parts[1] is not ("stream" or "snapshot")))
                return false;
            // Any other query key is refused.
            if (query is not ("action" or "height" or "camera" or "stream" or "format" or
                "fps" or "res" or "src" or "width" or "token" or "resolution" or
                "channel" or "api_key" or "quality" or "id" or "access_token" or "size" or
                "timestamp" or "cachebust" or "_" or "t"))
                return false;
        }
        // A bare `/` is accepted only with an action.
        return resourceLeaf.Length > 0 || uri.Query.Contains("action=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps pairs whose key, the text before the first =, is not fps, width or height in any case;
    /// kept pairs are returned unchanged.
    /// </summary>
    static IEnumerable<string> OtherControls(Uri uri) =>
        // Query pairs other than the sampling controls.
        uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
        .Where(pair => pair.Split('=')[0].ToLowerInvariant() is not ("fps" or "width" or "height"));

    // Keep the other query pairs and append the sampling controls.
    static Uri Controls(Uri uri, bool alternate) {
        // Example: ?action=stream&fps=5 becomes ?action=stream&fps=1&width=640&height=360 when
        // alternate is set, and stays ?action=stream&fps=5 when it is not.
        var controls = OtherControls(uri);
        var sampling = alternate ? "fps=1&width=640&height=360" : "fps=5";
        return new UriBuilder(uri) { Query = string.Join('&', controls.Append(sampling)) }.Uri;
    }

    /// <summary>
    /// Maps a URI to a stable report label. Known paths keep their path, and /webcam/ with an
    /// action gets it appended. Anything else becomes an advertised snapshot or stream label by the
    /// snapshot flag. Host, port and other query pairs are dropped, so reads on different ports can
    /// share a label.
    /// </summary>
    static string Label(Uri uri, bool snapshot) => uri.AbsolutePath switch {
        "/webcam/" when uri.Query.TrimStart('?').Split('&').Contains("action=snapshot") => "/webcam/?action=snapshot",
        "/webcam/" when uri.Query.TrimStart('?').Split('&').Contains("action=stream") => "/webcam/?action=stream",
        "/" or "/snapshot.jpg" or "/video" or "/mjpeg" or "/api/v1/cameras/snap" => uri.AbsolutePath,
        "/webcam/" or "/screen/" or "/webcam/snapshot.jpg" or "/webcam/webrtc" or "/snapshot.html" or
            "/webcam/stream.mjpg" or "/camera.html" or "/server/files/camera/monitor.jpg" or
            "/screen/snapshot" => uri.AbsolutePath,
        _ => snapshot ? "/advertised/snapshot" : "/advertised/stream" };

    /// <summary>
    /// The linked source also cancels after the given seconds; the caller disposes it to release
    /// the timer.
    /// </summary>
    static CancellationTokenSource Timed(CancellationToken parent, double seconds) {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(parent);
        cts.CancelAfter(TimeSpan.FromSeconds(seconds));
        return cts;
    }

    /// <summary>
    /// Reads a body into memory. In strict mode, a declared Content-Length over limit or any byte
    /// beyond limit throws InvalidDataException. In prefix mode, the first limit bytes are returned
    /// and the rest is left unread.
    /// </summary>
    static async Task<byte[]> Body(HttpContent content, int limit, CancellationToken token,
        bool prefix = false) {
        // A declared length over the limit is invalid media.
        if (!prefix && content.Headers.ContentLength > limit) throw new InvalidDataException();
        using var bytes = new MemoryStream();
        using var body = await content.ReadAsStreamAsync(token);
        var chunk = new byte[16384];
        while (true) {
            var left = limit - (int)bytes.Length;
            // In prefix mode a full prefix is returned instead of failing.
            if (prefix && left == 0) return bytes.ToArray();
            // Strict mode asks for one byte more than remains: with exactly limit bytes stored, a
            // read that returns data throws, while end of stream returns the body.
            var n = await body.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, left + (prefix ? 0 : 1))), token);
            if (n == 0) return bytes.ToArray();
            if (bytes.Length + n > limit) throw new InvalidDataException();
            bytes.Write(chunk, 0, n);
        }
    }

    // Stop after five parts spanning about two seconds, 12 parts, or 8 MiB read.
    static async Task<byte[]> MultipartAsync(Stream body, string boundary,
        Dictionary<string, object> details, CancellationToken token,
        CancellationToken parent) {
        // Parses multipart parts, each of which must be a valid JPEG, keeping only the first
        // part's bytes and dimensions. It writes frame counts, timing and the end reason into
        // details. Parts with Content-Length are read exactly; parts without it run up to the next
        // newline-prefixed boundary.
        var reader = new PartReader(body, token);
        var signature = Encoding.ASCII.GetBytes("--" + boundary);
        // Separator for parts without a length; finding it also consumes the next boundary, which
        // is what afterSeparator records.
        byte[] nextSeparator = [(byte)'\n', .. signature];
        var afterSeparator = false;
        var started = Stopwatch.GetTimestamp();
        var firstReceived = 0L;
        var lastReceived = 0L;
        var frames = 0;
        byte[]? firstPart = null;
        try {
            while (true) {
                // Skips preamble or trailing bytes up to the boundary, allowing at most 8192 of
                // them.
                if (!afterSeparator) await reader.Until(signature, 8192);
                // The rest of the boundary line; a line starting with -- is the closing delimiter.
                if ((await reader.Until("\n"u8.ToArray(), 128)).AsSpan().StartsWith("--"u8))
                    break;
                var length = 0;
                var headers = 0;
                while (true) {
                    // Lines end at \n and Trim removes a trailing \r, so both CRLF and LF headers
                    // parse. Each line is capped at 4096 bytes and a part's header block at 8192.
                    var header = await reader.Until("\n"u8.ToArray(), 4096);
                    headers += header.Length + 1;
                    if (headers > 8192) throw new InvalidDataException();
                    var text = Encoding.ASCII.GetString(header).Trim();
                    if (text.Length == 0) break;
                    if (!text.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A valid Content-Length is 1 through MaxJpeg; 15 is the length of the header
                    // name with its colon.
                    if (int.TryParse(text[15..].Trim(), CultureInfo.InvariantCulture, out length) &&
                        length is > 0 and <= MaxJpeg)
                        continue;
                    // An unparsable or over-limit length is invalid; a missing one
                    // uses the signature fallback.
                    throw new InvalidDataException();
                }
                byte[] jpeg;
                if (length > 0) {
                    jpeg = await reader.Exactly(length);
                    afterSeparator = false;
                } else {
                    jpeg = await reader.Until(nextSeparator, MaxJpeg + 1);
                    // Drops the \r of the CRLF that precedes the boundary.
                    if (jpeg.Length > 0 && jpeg[^1] == '\r') Array.Resize(ref jpeg, jpeg.Length - 1);
                    afterSeparator = true;
                }
                // One invalid part ends sampling; after at least one frame this is reported as
                // invalid_part_or_limit.
                if (!JpegSize(jpeg, out var width, out var height)) throw new InvalidDataException();
                var received = Stopwatch.GetTimestamp();
                if (firstPart == null) {
                    firstReceived = received;
                    firstPart = jpeg;
                    details["observed_width"] = width;
                    details["observed_height"] = height;
                }
                lastReceived = received;
                // Example: parts at 0.0, 0.5, 1.0, 1.5 and 2.0 seconds stop at the fifth; at 10
                // parts per second the twelfth stops first, 1.1 seconds after the first.
                if (++frames >= 5 && Stopwatch.GetElapsedTime(firstReceived, lastReceived).TotalSeconds >= 2)
                    break;
                if (frames >= 12) break;
            }
        } catch (OperationCanceledException) when (!parent.IsCancellationRequested && frames > 0) {
            // A timeout after at least one frame is a normal end. A caller cancellation, or a
            // timeout before any frame, propagates to ReadCameraAsync.
            details["stream_end"] = "timeout";
        } catch (EndOfStreamException) {
            // End of stream is caught even with no frames; the result then stays invalid_media and
            // no part is returned.
            details["stream_end"] = "eof";
        } catch (InvalidDataException) when (frames > 0) {
            details["stream_end"] = "invalid_part_or_limit";
        } catch (IOException) when (frames > 0) {
            details["stream_end"] = "read_error";
        }
        details["result"] = frames == 0 ? "invalid_media" : "mjpeg";
        details["frames_received"] = frames;
        details["duration_us"] = (long)Stopwatch.GetElapsedTime(started).TotalMicroseconds;
        if (frames > 1) {
            var span = Stopwatch.GetElapsedTime(firstReceived, lastReceived);
            details["frame_span_us"] = (long)span.TotalMicroseconds;
            // Example: 12 frames with 2.2 seconds between first and last give 11 / 2.2 = 5 fps; a
            // single frame records no rate.
            if (span.TotalMicroseconds >= 1)
                details["measured_fps"] = Math.Round((frames - 1) / span.TotalSeconds, 2);
        }
        // Null when the stream ended before any frame.
        return firstPart!;
    }

    /// <summary>
    /// Performs one GET and sets details["result"] to one of these values: http_error, mjpeg, jpeg,
    /// png, a screen or frontend image, one of several page results, timeout, transport_error, or
    /// the initial invalid_media. Timeouts, transport failures and invalid media are turned into
    /// results; a caller cancellation propagates.
    /// </summary>
    static async Task<Result> ReadCameraAsync(HttpClient http, Uri uri, string variant,
        bool snapshot, bool moonraker, CancellationToken token, CancellationToken caller) {
        var details = new Dictionary<string, object> { ["port"] = uri.Port,
            ["result"] = "invalid_media" };
        var label = Label(uri, snapshot);
        string format = "http";
        byte[]? firstJpeg = null;
        byte[]? firstPng = null;
        int signalingPort = 0;
        bool paxxPage = false;
        List<Resource>? links = null;
        // Stream, alternate, retry and linked-stream reads get 7 seconds, all others 3; the limit
        // covers both headers and body.
        using var request = Timed(token, variant is "baseline" or "alternate" or
            "snapshot_retry" or "linked_stream" ? 7 : 3);
        try {
            // Headers-read mode lets a multipart stream be consumed part by part instead of
            // buffered whole.
            using var response = await http.GetAsync(uri,
                HttpCompletionOption.ResponseHeadersRead, request.Token);
            details["status"] = (int)response.StatusCode;
            var mediaType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() ?? "";
            // Unlisted media types are reported as other.
            details["content_type"] = mediaType is "image/jpeg" or "text/plain" or "image/png" or
                "text/html" or "multipart/x-mixed-replace" or "application/xhtml+xml" or
                "application/json" or "application/octet-stream" ? mediaType : "other";
            if (response.Content.Headers.ContentLength is { } length && length >= 0)
                details["content_length"] = length;
            // Non-2xx responses, redirects included, are not read further.
            if (!response.IsSuccessStatusCode) {
                details["result"] = "http_error";
            } else if (mediaType == "multipart/x-mixed-replace") {
                format = "mjpeg";
                var boundary = response.Content.Headers.ContentType?.Parameters
                    .FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))
                    ?.Value?.Trim('"') ?? "";
                // The boundary must be 1 to 128 printable ASCII characters; otherwise the read is
                // invalid_media.
                if (boundary.Length is < 1 or > 128 || boundary.Any(c => c < ' ' || c > '~'))
                    throw new InvalidDataException();
                // One-request controls are sampling parameters, not success criteria.
                details["probe_variant"] = variant == "alternate" ? 1 : 0;
                // Query sampling is recorded for alternate reads and for a query that is exactly
                // ?fps=5, as on the /screen/ control read.
                if (variant == "alternate" || uri.Query == "?fps=5") {
                    details["request_mechanism"] = "query";
                    details["requested_fps"] = variant == "alternate" ? 1 : 5;
                    if (variant == "alternate") {
                        details["requested_width"] = 640;
                        details["requested_height"] = 360;
                    }
                }
                using var body = await response.Content.ReadAsStreamAsync(request.Token);
                firstJpeg = await MultipartAsync(body, boundary, details, request.Token, caller);
            } else {
                var html = mediaType is "text/html" or "application/xhtml+xml";
                // HTML is read as a 96 KiB prefix; any other type must fit in 1 MiB or the read is
                // invalid_media.
                var part = await Body(response.Content, html ? MaxPage : MaxJpeg,
                    request.Token, html);
                // Content is sniffed by bytes, not by declared type, so a JPEG served as
                // text/plain or octet-stream is still recognized.
                if (JpegSize(part, out var width, out var height)) {
                    // Screen and frontend-root JPEGs are classified, but their bytes and
                    // dimensions are not kept.
                    if (label.StartsWith("/screen/", StringComparison.Ordinal))
                        details["result"] = "screen_image";
                    else if (label == "/" && variant == "discovery")
                        details["result"] = "frontend_image";
                    else {
                        details["result"] = "jpeg";
                        details["observed_width"] = width;
                        details["observed_height"] = height;
                        details["frames_received"] = 1;
                        firstJpeg = part;
                    }
                }
                else if (part.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) {
                    // A PNG must have IHDR first and end with IEND. Width and height must each be
                    // 1 to 8192, with at most 16777216 pixels. A PNG failing these checks stays
                    // invalid_media.
                    var pngScreen = label.StartsWith("/screen/", StringComparison.Ordinal);
                    if (label == "/" && variant == "discovery") {
                        details["result"] = "frontend_image";
                    } else if (part.Length >= 33 && part.AsSpan(12, 4).SequenceEqual("IHDR"u8) &&
                        part.AsSpan(part.Length - 8, 4).SequenceEqual("IEND"u8) &&
                        BinaryPrimitives.ReadUInt32BigEndian(part.AsSpan(16)) is
                        > 0 and <= 8192 and var pngWidth &&
                        BinaryPrimitives.ReadUInt32BigEndian(part.AsSpan(20)) is
                        > 0 and <= 8192 and var pngHeight &&
                        pngWidth * (long)pngHeight <= 16777216) {
                        firstPng = part;
                        details["result"] = pngScreen ? "screen_png" : "png";
                        details["observed_width"] = (int)pngWidth;
                        details["observed_height"] = (int)pngHeight;
                        details["sample_bytes"] = part.Length;
                        if (!pngScreen) {
                            details["frames_received"] = 1;
                            details["sample_only"] = true;
                        }
                    }
                }
                else if (html || (part.Length <= MaxPage &&
                         Encoding.ASCII.GetString(part.AsSpan(0, Math.Min(part.Length, 256)))
                         .TrimStart().StartsWith('<'))) {
                    // A body counts as a page when declared as HTML, or when it is within 96 KiB
                    // and its first 256 bytes start with < after whitespace; only the first
                    // MaxPage bytes are decoded.
                    var page = Encoding.UTF8.GetString(part, 0, Math.Min(part.Length, MaxPage));
                    paxxPage = label == "/webcam/" &&
                        page.Contains("github.com/paxx12/v4l2-mpp", StringComparison.OrdinalIgnoreCase) &&
                        page.Contains("stream.mjpg", StringComparison.OrdinalIgnoreCase);
                    // The lookahead requires the route to end at a quote, ?, whitespace, < or the
                    // page end. Example: :8889/call/webrtc_local' yields 8889, and a bare
                    // /call/webrtc_local yields 8000.
                    var local = Regex.Match(page, "(?::([0-9]{1,5}))?/call/webrtc_local(?=['\"?\\s<]|$)",
                        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    // Moonraker pages name the local signaling route with an optional
                    // port (8000 by default); other wrappers must reference it on
                    // this host explicitly.
                    if (moonraker && local.Success) {
                        var port = local.Groups[1].Success ? int.Parse(
                            local.Groups[1].Value, CultureInfo.InvariantCulture) : 8000;
                        // Values 1 to 65535 are kept; 0 or 99999 leave no port.
                        if (port is > 0 and <= 65535) signalingPort = port;
                    } else if (!moonraker) {
                        signalingPort = LocalSignalPort(page, uri);
                    }
                    // Precedence runs Paxx page, then any signaling port, then the WebRTC and
                    // screen labels, then plain html.
                    details["result"] = paxxPage ? "paxx_index" :
                        signalingPort > 0 ? "html_wrapper" :
                        label == "/webcam/webrtc" ? "advertised_webrtc_page" :
                        label == "/screen/" ? "screen_page" : "html";
                    if (signalingPort > 0) details["signaling_port"] = signalingPort;
                    // Links are skipped when a moonraker page gave a port, on Paxx pages, and on
                    // screen or /webcam/webrtc labels. A non-moonraker page with a port still
                    // collects links but keeps html_wrapper.
                    if ((!moonraker || signalingPort == 0) && !paxxPage &&
                        !label.StartsWith("/screen/") && label != "/webcam/webrtc") {
                        links = MediaLinks(page, uri, moonraker);
                        if (links.Count > 0 && signalingPort == 0) details["result"] = "media_wrapper";
                    }
                }
            }
        } catch (OperationCanceledException) when (!caller.IsCancellationRequested) {
            details["result"] = "timeout";
            details["transport_error"] = "timeout";
        } catch (HttpRequestException error) {
            details["result"] = "transport_error";
            // Socket error codes from the innermost exception take priority; otherwise the
            // HttpRequestError category separates name resolution and TLS failures.
            details["transport_error"] = error.GetBaseException() is SocketException { } socket ?
                (socket.SocketErrorCode switch {
                    SocketError.ConnectionRefused => "connection_refused",
                    SocketError.ConnectionAborted or SocketError.ConnectionReset => "connection_reset",
                    SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => "unreachable",
                    SocketError.TimedOut => "timeout",
                    SocketError.HostNotFound or SocketError.NoData => "dns_failure",
                    _ => "other" }) :
                (error.HttpRequestError switch {
                    HttpRequestError.NameResolutionError => "dns_failure",
                    HttpRequestError.SecureConnectionError => "tls_failure",
                    _ => "other" });
        } catch (IOException) {
            details["result"] = "transport_error";
            details["transport_error"] = "io_error";
        } catch (InvalidDataException) {
            details["result"] = "invalid_media";
        }
        // Applies to both a single JPEG and the first MJPEG part; framing tells them apart.
        if (firstJpeg != null) {
            details["sample_only"] = true;
            details["sample_bytes"] = firstJpeg.Length;
            details["codec"] = "jpeg";
            details["framing"] = format == "mjpeg" ? "mjpeg" : "jpeg";
        }
        // The png encoding label is set only when PNG bytes are kept.
        return new(new CameraEvidence(format, label, variant, details,
            firstJpeg, firstPng, firstPng == null ? null : "png"),
            signalingPort, paxxPage, links);
    }

    // Bounded buffer over a multipart body; consumed bytes are compacted when it fills.
    sealed class PartReader(Stream source, CancellationToken ct) {
        /// <summary>
        /// Holds one full part plus room for headers and boundaries. Bytes from start to end are
        /// unconsumed, and received counts every byte taken from the stream.
        /// </summary>
        readonly byte[] buffer = new byte[MaxJpeg + 8192];
        int start;
        int end;
        int received;

        /// <summary>
        /// Appends bytes after end, first sliding unconsumed data to the front when the buffer is
        /// full and some of it is consumed. A full buffer with nothing consumed, or 8 MiB already
        /// received, throws InvalidDataException; end of stream throws EndOfStreamException.
        /// </summary>
        async Task Fill() {
            ct.ThrowIfCancellationRequested();
            if (end == buffer.Length && start > 0) {
                System.Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                end -= start;
                start = 0;
            }
            // Reads of at most 16 KiB each and 8 MiB per stream.
            var count = Math.Min(Math.Min(buffer.Length - end, 16384), 8 * MaxJpeg - received);
            if (count <= 0) throw new InvalidDataException();
            var read = await source.ReadAsync(buffer.AsMemory(end, count), ct);
            if (read == 0) throw new EndOfStreamException();
            received += read;
            end += read;
        }

        // Returns the bytes before the pattern and consumes the pattern.
        internal async Task<byte[]> Until(byte[] pattern, int max) {
            // offset is relative to start, so it stays valid when Fill moves the data. Searched
            // bytes are not scanned again, except the last pattern.Length - 1, which could begin a
            // match completed by the next read.
            int offset = 0;
            while (true) {
                var match = buffer.AsSpan(start + offset, end - start - offset).IndexOf(pattern);
                if (match >= 0) {
                    var length = offset + match;
                    // A match found beyond max is still refused.
                    if (length > max) throw new InvalidDataException();
                    var found = buffer.AsSpan(start, length).ToArray();
                    start += length + pattern.Length;
                    return found;
                }
                offset = Math.Max(0, end - start - pattern.Length + 1);
                // Example: with a 128-byte line limit, once 129 bytes without a newline are
                // buffered, the read fails without waiting for more data.
                if (offset > max) throw new InvalidDataException();
                await Fill();
            }
        }

        /// <summary>
        /// Fills until count bytes are buffered, then consumes them. count is at most MaxJpeg,
        /// which fits in the buffer once Fill compacts.
        /// </summary>
        internal async Task<byte[]> Exactly(int count) {
            while (end - start < count) await Fill();
            var result = buffer.AsSpan(start, count).ToArray();
            start += count;
            return result;
        }
    }

    /// <summary>
    /// Walks a baseline, extended or progressive JPEG from SOI to EOI and reports its frame size.
    /// It requires an SOF0 to SOF2 header before the first scan, some scan data, and EOI as the
    /// final two bytes. Truncation, a malformed length or trailing bytes return false.
    /// </summary>
    static bool JpegSize(ReadOnlySpan<byte> jpeg, out int width, out int height) {
        width = height = 0;
        if (jpeg.Length is < 12 or > MaxJpeg || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            return false;
        var inScanData = false;
        var hasScanData = false;
        for (int i = 2; i < jpeg.Length;) {
            if (inScanData) {
                // Entropy data may contain restart/stuffed markers and repeated
                // fill bytes. Only a non-filler marker can terminate the scan.
                var next = jpeg[i..].IndexOf((byte)0xFF);
                // Scan data with no further marker means the file ends without EOI.
                if (next < 0) return false;
                hasScanData |= next > 0;
                i += next;
            }
            if (jpeg[i++] != 0xFF) return false;
            while (i < jpeg.Length && jpeg[i] == 0xFF) i++;
            // Any number of 0xFF fill bytes may precede a marker code.
            if (i == jpeg.Length) return false;
            var marker = jpeg[i++];
            // Inside a scan, 0xFF00 is a stuffed data byte and 0xD0 to 0xD7 are restart markers;
            // both continue the scan.
            if (inScanData && marker is 0 or >= 0xD0 and <= 0xD7) {
                hasScanData = true;
                continue;
            }
            inScanData = false;
            // EOI succeeds only at the exact end, after a frame header and some scan data.
            if (marker == 0xD9)
                return i == jpeg.Length && width > 0 && height > 0 && hasScanData;
            if (i + 2 > jpeg.Length || marker is 0 or 0xD8)
                return false;
            // The segment length counts its own two bytes, so i + length lands on the next marker.
            var length = BinaryPrimitives.ReadUInt16BigEndian(jpeg[i..]);
            if (length < 2 || length > jpeg.Length - i) return false;
            if (marker is >= 0xC0 and <= 0xC2) {
                // After the length field come precision (offset 2), height (3-4), width (5-6) and
                // the component count (7). The length must equal 8 + 3 per component, for example
                // 17 for three components.
                if (length < 11 || length != 8 + 3 * jpeg[i + 7])
                    return false;
                // Example: 1920x1080 passes, while 8192x8192 fails the 16777216-pixel bound
                // although each side is within 8192.
                height = BinaryPrimitives.ReadUInt16BigEndian(jpeg[(i + 3)..]);
                width = BinaryPrimitives.ReadUInt16BigEndian(jpeg[(i + 5)..]);
                // Bound the dimensions and the pixel count.
                if (width is <= 0 or > 8192 || height is <= 0 or > 8192 ||
                    (long)width * height > 16777216) return false;
            }
            if (marker == 0xDA) {
                // The scan header length must be 6 + 2 per component, and a frame header must
                // already have set width.
                if (length < 8 || length != 6 + 2 * jpeg[i + 2] || width == 0)
                    return false;
                inScanData = true;
            }
            i += length;
        }
        // Running out of bytes before EOI is invalid.
        return false;
    }
}
