/*
 * Hosts a local scanner page and a login view of the cloud site in two WebView2 controls, and
 * relays JSON messages between the page, an external scan engine process and the cloud account.
 * The page sends commands through WebMessageReceived to HandleAsync, which either answers at once
 * or runs one long operation at a time: login, logout, scan or export. A scan starts the engine,
 * forwards each stdout line to the page and waits for the page's "ack" before sending the next. It
 * then runs further LAN, cloud and camera probes and always ends with an "end" message carrying
 * the outcome. Credentials typed in the page go back to the engine as one JSON line on its
 * standard input.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BeltaNex.Scanner;

internal sealed partial class ScannerWindow : Form
{
    private const string Local = "https://scanner.beltanex.invalid/";
    private const string Home = Local + "index.html";
    /// <summary>
    /// The scanner view shows the bundled page; the website view is only visible inside
    /// accountPanel while signing in.
    /// </summary>
    private readonly WebView2 scanner = new() { Dock = DockStyle.Fill }, website = new() { Dock = DockStyle.Fill };
    private readonly Panel accountPanel = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Button back = new() { Dock = DockStyle.Top, Height = 36, TextAlign = ContentAlignment.MiddleLeft };
    private CloudAccount cloud;
    private Process? engine;
    private CancellationTokenSource? scanCancellation;
    /// <summary>
    /// Keyed by printer id; only entries whose id is also in observableEndpoints are camera-probed
    /// after a media scan.
    /// </summary>
    private readonly Dictionary<int,(string Transport,IPEndPoint Endpoint)> cameraEndpoints=new();
    private readonly HashSet<int> observableEndpoints = new();
    /// <summary>
    /// Set only while SendRecordAsync waits; the page's "ack" message completes it.
    /// </summary>
    private TaskCompletionSource? acknowledgement;
    /// <summary>
    /// Printer id the engine is currently waiting on for a credential; GiveCredentialAsync answers
    /// only this id.
    /// </summary>
    private int? credentialRequest;
    private string credentialProtocol = "";
    private bool operation, stopped, closing, pageReady;
    /// <summary>
    /// Bumped on every site navigation, logout and HideWebsite, so a login check that finishes
    /// after any of these is discarded.
    /// </summary>
    private int authGeneration;

    internal ScannerWindow()
    {
        Text = "BeltaNex Scanner";
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The clamped size becomes the restore size, since the window opens maximized.
        Size = new Size(Math.Min(1240, area.Width), Math.Min(880, area.Height)); WindowState = FormWindowState.Maximized; MinimumSize = new Size(530, 520);
        StartPosition = FormStartPosition.CenterScreen; Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!;
        Controls.Add(scanner); Controls.Add(accountPanel);
        back.Text = "‹  " + Program.Text("back") + "     ·     " + CloudAccount.Origin;
        accountPanel.Controls.Add(website); accountPanel.Controls.Add(back);
        back.Click += (_, _) => HideWebsite();
        // Any failure while setting up WebView2 shows the runtime message and closes the window,
        // unless it is already closing.
        Shown += async (_, _) => { try { await InitializeAsync(); } catch { if (closing) { return; } MessageBox.Show(this, Program.Text("runtime"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); } };
        FormClosing += (_, _) => { closing = true; StopEngine(); };
    }

    /// <summary>
    /// Locks down a view: no new windows, permissions, downloads, external schemes or frame
    /// navigation. Only the local view may receive web messages. The local view may load only Home;
    /// the website view may stay only on its own origin and never on a path containing "register".
    /// </summary>
    private static void Restrict(CoreWebView2 view, bool local)
    {
        var s = view.Settings;
        s.AreHostObjectsAllowed = false; s.IsWebMessageEnabled = local; s.AreDevToolsEnabled = false; s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false; s.IsGeneralAutofillEnabled = false; s.IsPasswordAutosaveEnabled = false;
        s.AreDefaultScriptDialogsEnabled = false;
        view.NewWindowRequested += (_, e) => e.Handled = true;
        view.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        view.DownloadStarting += (_, e) => e.Cancel = true;
        view.LaunchingExternalUriScheme += (_, e) => e.Cancel = true;
        view.FrameNavigationStarting += (_, e) => e.Cancel = true;
        view.NavigationStarting += (_, e) =>
        {
            if (local) { e.Cancel = e.Uri != Home; return; }
            if (!CloudAccount.SameOrigin(e.Uri)) { e.Cancel = true; return; }
            if (new Uri(e.Uri).AbsolutePath.Contains("register", StringComparison.OrdinalIgnoreCase)) { e.Cancel = true; }
        };
    }

    private async Task InitializeAsync()
    {
        // Both views share one environment, so they share this per-profile data folder and its
        // cookies; logout clears them through the website profile.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BeltaNex", "Scanner", CloudAccount.Profile);
        var env = await CoreWebView2Environment.CreateAsync(null, root);
        await scanner.EnsureCoreWebView2Async(env); await website.EnsureCoreWebView2Async(env);
        var view = scanner.CoreWebView2;
        Restrict(view, true); Restrict(website.CoreWebView2, false);
        cloud = new CloudAccount(website.CoreWebView2);
        var types = new Dictionary<string, string>
        {
            ["index.html"] = "text/html; charset=utf-8", ["logo.png"] = "image/png", ["scanner.css"] = "text/css",
            ["strings.json"] = "application/json", ["dev-tools.js"] = "application/javascript",
            ["scanner.js"] = "application/javascript", ["capture.js"] = "application/javascript"
        };
        // Every request from the scanner view is intercepted, so the page can load only the listed
        // assets; any other URL, local or remote, gets a 404.
        view.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        view.WebResourceRequested += (_, e) =>
        {
            var uri = e.Request.Uri;
            // For example, Local + "scanner.js" gives "scanner.js". A query string or a different
            // host leaves a name that is not in the table, so the request falls through to 404.
            var name = uri.StartsWith(Local, StringComparison.Ordinal) ? uri[Local.Length..] : "";
            if (e.Request.Method == "GET" && types.TryGetValue(name, out var type))
            {
                var stream = Program.Asset(name);
                e.Response = env.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + type + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff");
            }
            else e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
        };
        // Once the page reports "ready", even a reload of Home is cancelled.
        view.NavigationStarting += (_, e) => { if (pageReady) e.Cancel = true; };
        view.WebMessageReceived += async (_, e) =>
        {
            // Messages are handled only while the page is on Home. Any exception, including a
            // validation failure in GiveCredentialAsync or ExportAsync, is reported to the page as
            // actionError.
            if (closing || e.Source != Home || view.Source != Home) return;
            try { using var json = JsonDocument.Parse(e.WebMessageAsJson); await HandleAsync(json.RootElement); }
            catch { if (!closing) Post(new { type = "action", result = "actionError" }); }
        };
        website.CoreWebView2.NavigationStarting += (_, e) =>
        {
            // An already-cancelled navigation or a foreign origin is left to the Restrict handler.
            if (e.Cancel || !CloudAccount.SameOrigin(e.Uri)) return;
            if (!accountPanel.Visible || closing) { e.Cancel = true; return; }
            // Pages under /auth/ are allowed to load. Any other same-origin page, or
            // /auth/confirmation, means the sign-in flow has left the auth pages, so it is
            // cancelled and the login is checked with this generation.
            var path = new Uri(e.Uri).AbsolutePath; var generation = ++authGeneration;
            if (path.StartsWith("/auth/", StringComparison.Ordinal) && path != "/auth/confirmation") return;
            e.Cancel = true;
            BeginInvoke(async () => await FinishLoginAsync(generation));
        };
        website.CoreWebView2.NavigationCompleted += (_, e) =>
        {
            // A cancelled navigation is skipped because the handler above cancels on purpose. Any
            // other failed load closes the panel and reports sessionError.
            if (closing || !accountPanel.Visible || e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            HideWebsite(); ShowSession(new("sessionError", null));
        };
        view.Navigate(Home);
    }

    private async Task FinishLoginAsync(int generation)
    {
        // Checked again after the await, because a logout, a new navigation or the back button may
        // have changed the generation meanwhile.
        if (closing || generation != authGeneration || !accountPanel.Visible) return;
        var result = await cloud.VerifyAsync();
        if (closing || generation != authGeneration || !accountPanel.Visible) return;
        HideWebsite();
        // signFirst after a finished login flow means sign-in did not take, so the page is told
        // sessionError instead.
        ShowSession(result.Status == "signFirst" ? new("sessionError", null) : result);
    }

    private void HideWebsite()
    {
        authGeneration++;
        accountPanel.Hide();
        scanner.Show(); scanner.BringToFront(); scanner.Focus();
    }

    private void Post(object value)
    {
        // Silently drops messages while closing or when the page is not on Home.
        if (!closing && scanner.CoreWebView2?.Source == Home) scanner.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(value));
    }
    private void ShowSession(CloudAccount.SessionResult result) => Post(new { type = "session", status = result.Status, account = result.Active?.Email });

    private async Task HandleAsync(JsonElement msg)
    {
        var type = msg.GetProperty("type").GetString();
        // These four types skip the operation guard: a running scan awaits acks and credentials
        // and must be cancellable.
        if (type == "ack") { acknowledgement?.TrySetResult(); return; }
        if (type == "viewError") { StopEngine(); return; }
        if (type == "cancel") { if (engine is not null) { stopped = true; StopEngine(); } return; }
        if (type == "credential") { await GiveCredentialAsync(msg); return; }
        if (type == "register")
        {
            try { Process.Start(new ProcessStartInfo(CloudAccount.Origin + "/auth/register") { UseShellExecute = true }); }
            catch (Win32Exception) { Post(new { type = "registerError" }); }
            return;
        }
        // Only one long operation runs at a time; a second request arriving meanwhile is dropped
        // without a reply.
        if (operation) return;
        operation = true;
        try
        {
            switch (type)
            {
                case "login":
                    scanner.Hide(); accountPanel.Show(); accountPanel.BringToFront(); website.Focus(); website.CoreWebView2.Navigate(CloudAccount.Origin + "/auth/login"); break;
                // Clears cookies and DOM storage of the shared profile and bumps the generation,
                // so a login check still in flight cannot report a session.
                case "logout": authGeneration++; await website.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.Cookies | CoreWebView2BrowsingDataKinds.AllDomStorage); ShowSession(new("signFirst", null)); break;
                case "scan": await ScanAsync(msg.GetProperty("target").GetString() ?? "", msg.GetProperty("media").GetBoolean(), Field(msg, "formlabsId"), Field(msg, "formlabsSecret")); break;
                case "save": case "upload": await ExportAsync(type, msg); break;
                // Preform detection runs without being awaited, so the operation flag is released
                // right away.
                case "ready": pageReady = true; ShowSession(await cloud.VerifyAsync()); _ = DetectPreformAsync(); break;
            }
        }
        finally { operation = false; }
    }
    private void StopEngine()
    {
        // Kill(true) ends the engine and its child processes. InvalidOperationException is
        // ignored, which covers the case where the process is already gone.
        try { if (engine?.HasExited == false) engine.Kill(true); } catch (InvalidOperationException) { }
        // When closing, a pending ack is cancelled so a waiting SendRecordAsync stops instead of
        // timing out.
        scanCancellation?.Cancel(); if (closing) acknowledgement?.TrySetCanceled();
    }

    private async Task SendRecordAsync(object message)
    {
        // Continuations run asynchronously, so TrySetResult in the ack handler does not resume the
        // scan loop inline. If no ack arrives within 20 seconds, WaitAsync throws
        // TimeoutException; ScanAsync's general catch turns that into a stopped engine and a
        // "failed" outcome.
        acknowledgement = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try { Post(message); await acknowledgement.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
        finally { acknowledgement = null; }
    }

    private async Task ScanAsync(string target, bool media, string formlabsId, string formlabsSecret)
    {
        if (target.Length > 0 && (!IPAddress.TryParse(target, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString()!=target)) { Post(new { type = "denied", message = "targetError" }); return; }
        var session = await cloud.VerifyAsync(); ShowSession(session); if (session.Active is null) { Post(new { type = "denied", message = session.Status }); return; }
        using var cancellation = new CancellationTokenSource();
        var creality = new CrealityLan();
        // Published so StopEngine can cancel the follow-up probes; cleared in finally.
        scanCancellation = cancellation; var outcome = "failed";
        try
        {
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "pd-scanner-engine.exe")) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput=true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, StandardInputEncoding=new UTF8Encoding(false), WorkingDirectory = AppContext.BaseDirectory
            };
            startInfo.ArgumentList.Add("--scan"); startInfo.ArgumentList.Add("--interactive"); if(media)startInfo.ArgumentList.Add("--media"); if (target.Length > 0) { startInfo.ArgumentList.Add("--target"); startInfo.ArgumentList.Add(target); }
            stopped = false;
            cameraEndpoints.Clear(); observableEndpoints.Clear();
            await SendRecordAsync(new { type = "begin", mode = target.Length == 0 ? "automatic" : "manual_target" });
            var process = Process.Start(startInfo) ?? throw new InvalidOperationException();
            // The status task runs alongside the stdout loop and is awaited after it. Each stdout
            // line waits for its ack, which keeps the page in step with the engine.
            engine = process; var stderr = ReadStatusAsync(process, creality, target, cancellation.Token);
            for (string? line; (line = await process.StandardOutput.ReadLineAsync()) is not null;) await SendRecordAsync(new { type = "record", line });
            await stderr; await process.WaitForExitAsync();
            var cloudData = false;
            // Exit codes 0 and 3 allow the manual LAN check. Exit 3 is "empty" unless the LAN
            // check, the cloud read or an observable camera found something; 2 maps to targetError
            // and any other code to failed.
            if (!stopped && process.ExitCode is 0 or 3) creality.Manual(target, cancellation.Token);
            var crealityData = !stopped && await creality.FinishAsync(Post, cancellation.Token);
            if (!stopped) cloudData = await ReadFormlabsAsync(formlabsId, formlabsSecret, cancellation.Token);
            if (!stopped && media && process.ExitCode is 0 or 3) await ProbeCamerasAsync(cancellation.Token);
            outcome = stopped ? "cancelled" : process.ExitCode switch { 0 => "finished", 2 => "targetError", 3 => crealityData||cloudData||observableEndpoints.Count>0 ? "finished" : "empty", _ => "failed" };
        }
        catch (OperationCanceledException) when (stopped || closing) { outcome = "cancelled"; }
        catch { StopEngine(); }
        finally
        {
            // Runs on every path: it clears per-scan state, cancels the token to end leftover work
            // and always sends "end".
            scanCancellation = null; engine?.Dispose(); engine = null; credentialRequest = null; cancellation.Cancel(); Post(new { type = "end", outcome });
        }
    }

    private async Task DetectPreformAsync()
    {
        // Only the listed network and parse errors are swallowed; the page just never hears
        // "preformAvailable".
        try { if ((await PreformDevices.ListAsync(CancellationToken.None)).Count > 0) Post(new { type = "preformAvailable" }); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException) { }
    }

    private async Task ProbeCamerasAsync(CancellationToken token)
    {
        using var rtc=new CameraRtc(this);
        foreach (var entry in cameraEndpoints.Where(e=>observableEndpoints.Contains(e.Key)))
        {
            token.ThrowIfCancellationRequested(); var (transport, endpoint) = entry.Value; var host = endpoint.Address.ToString();
            Post(new { type = "cameraProgress", id = entry.Key, endpoint = endpoint.ToString() });
            // Each camera gets its own 4.5-minute limit, linked to the scan token so a cancel
            // still stops it at once.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromMinutes(4.5));
            try
            {
                if (transport == "moonraker")
                {
                    // The evidence callback forwards each result as an acked record. The port
                    // callback hands a port to rtc.ProbeAsync with the same forwarding and the
                    // per-camera timeout.
                    await CameraHttp.ProbeAsync(host, endpoint.Port, async value => await SendRecordAsync(new { type = "cameraEvidence", printerId = entry.Key, value = new { transport = value.Transport, path = value.Path, variant = value.Variant, details = value.Details, jpeg = value.Jpeg, encoded = value.Encoded, codec = value.Codec } }),
                        async port => await rtc.ProbeAsync(host, port, async value => await SendRecordAsync(new
                        {
                            type = "cameraEvidence",
                            printerId = entry.Key,
                            value = new
                            {
                                transport = value.Transport,
                                path = value.Path,
                                variant = value.Variant,
                                details = value.Details,
                                jpeg = value.Jpeg,
                                encoded = value.Encoded,
                                codec = value.Codec
                            }
                        }), timeout.Token), timeout.Token);
                }
                else
                {
                    await CameraHttp.ProbeLocalAsync(host, endpoint.Port, transport, async value => await SendRecordAsync(new { type = "cameraEvidence", printerId = entry.Key, value = new { transport = value.Transport, path = value.Path, variant = value.Variant, details = value.Details, jpeg = value.Jpeg, encoded = value.Encoded, codec = value.Codec } }),
                        async port => await rtc.ProbeAsync(host, port, async value => await SendRecordAsync(new { type = "cameraEvidence", printerId = entry.Key, value = new { transport = value.Transport, path = value.Path, variant = value.Variant, details = value.Details, jpeg = value.Jpeg, encoded = value.Encoded, codec = value.Codec } }), timeout.Token), timeout.Token);
                }
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // The outcome is "timeout" when the per-camera limit fired, otherwise
                // "probe_error".
                await SendRecordAsync(new { type = "cameraEvidence", printerId = entry.Key, value = new { transport = "http", path = "/camera/discovery", variant = "discovery", details = new { outcome = timeout.IsCancellationRequested ? "timeout" : "probe_error" }, jpeg = (byte[]?)null, encoded = (byte[]?)null, codec = (string?)null } });
            }
        }
    }

    private static string? StatusLabel(JsonElement data, string field)
    {
        var value = data.TryGetProperty(field, out var property) && property.ValueKind == JsonValueKind.String ? property.GetString() : null;
        // Accepts only a string of 1 to 100 characters with no control characters; anything else
        // yields null.
        return value == null || value.Length is < 1 or > 100 || value.Any(char.IsControl) ? null : value;
    }

    private async Task GiveCredentialAsync(JsonElement msg)
    {
        // Ignored unless the engine is still running and printer_id matches the pending request.
        var process = engine; if (process is null || process.HasExited || credentialRequest is not int id || msg.GetProperty("printer_id").GetInt32() != id) return;
        object response;
        if (msg.TryGetProperty("skip", out var skip) && skip.ValueKind == JsonValueKind.True) response = new { printer_id = id, skip = true };
        else if (credentialProtocol == "anycubic_kobra_signed")
        {
            var fingerprint = Field(msg, "fingerprint").Trim().ToLowerInvariant();
            // After trimming and lowercasing, the fingerprint must be exactly 64 hex digits.
            if (!Regex.IsMatch(fingerprint, "^[0-9a-f]{64}$")) throw new InvalidDataException();
            response = new { printer_id = id, protocol = "anycubic_mqtt", username = Field(msg, "username"), password = Field(msg, "password"), device_id = Field(msg, "device_id"), fingerprint };
        }
        else if (credentialProtocol == "bambu")
        {
            var code = Field(msg, "access_code");
            if (!Regex.IsMatch(code, "^[A-Za-z0-9]{8}$")) throw new InvalidDataException();
            response = new { printer_id = id, protocol = "bambu", access_code = code };
        }
        else if (credentialProtocol == "elegoo_cc2")
        {
            var code = Field(msg, "access_code"); var bytes = Encoding.UTF8.GetByteCount(code);
            // Limited by UTF-8 bytes, not characters: 32 ASCII letters pass, but 11 three-byte
            // characters (33 bytes) fail.
            if (bytes is < 1 or > 32 || code.Any(char.IsControl)) throw new InvalidDataException();
            response = new { printer_id = id, protocol = "access_code", access_code = code };
        }
        else if (credentialProtocol == "prusalink" && msg.GetProperty("mode").GetString() == "digest")
            response = new { printer_id = id, mode = "digest", username = Field(msg, "username"), password = Field(msg, "password") };
        else response = new { printer_id = id, mode = "api_key", api_key = Field(msg, "api_key") };
        // Cleared only after validation, so an invalid entry throws first and the same request can
        // be answered again.
        credentialRequest = null;
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(response));
        await process.StandardInput.FlushAsync();
    }
    /// <summary>
    /// A missing key throws; a JSON null becomes "". Values over 512 characters are rejected.
    /// </summary>
    private static string Field(JsonElement msg, string key) { var value = msg.GetProperty(key).GetString() ?? ""; if (value.Length > 512) throw new InvalidDataException(); return value; }
    private async Task CopyZipAsync(Stream output, int length)
    {
        // Pulls the ZIP from the page in base64 chunks. For example, a length of 100000 reads
        // 49152, 49152, then 1696 bytes.
        for (var offset = 0; offset < length;)
        {
            var count = Math.Min(49152, length - offset);
            // Checked before each chunk, since the page could leave Home during a long copy.
            if (scanner.CoreWebView2.Source != Home) throw new InvalidOperationException();
            var encoded = await scanner.CoreWebView2.ExecuteScriptAsync($"window.readZipChunk({offset},{count})");
            // ExecuteScriptAsync returns the result as JSON, so it is decoded to a string before
            // base64 decoding. A short chunk aborts the copy.
            var chunk = Convert.FromBase64String(JsonSerializer.Deserialize<string>(encoded) ?? "");
            if (chunk.Length != count) throw new InvalidDataException();
            await output.WriteAsync(chunk); offset += count;
        }
    }
    private async Task ExportAsync(string action, JsonElement msg)
    {
        var length = msg.GetProperty("length").GetInt32(); var part = msg.GetProperty("part").GetInt32();
        var scanId = msg.GetProperty("scanId").GetString() ?? "";
        // The lower bound of 22 bytes is the smallest ZIP (an empty end-of-central-directory
        // record); the upper bound is 128 MiB. Part runs from 1 to 64000, and scanId must be
        // "desktop-" plus 36 hex digits or dashes.
        if (length is < 22 or > 128 * 1024 * 1024 || part is < 1 or > 64000 || !Regex.IsMatch(scanId, "^desktop-[a-f0-9-]{36}$")) throw new InvalidDataException();
        var filename = $"beltanex-{scanId}-part-{part}.zip";
        if (action == "upload")
        {
            // The session is checked again, and the upload goes ahead only for the same account
            // the page says it is exporting for.
            var session = await cloud.VerifyAsync(); ShowSession(session); if (session.Active is null || session.Active.Email != msg.GetProperty("account").GetString()) throw new InvalidOperationException();
            using var zip = new MemoryStream(length); await CopyZipAsync(zip, length); zip.Position = 0;
            var upload = await cloud.UploadAsync(zip, filename, session.Active);
            Post(new { type = "action", result = "uploaded", upload });
            return;
        }
        using var dialog = new SaveFileDialog { FileName = filename, Filter = "ZIP (*.zip)|*.zip", AddExtension = true, DefaultExt = "zip", OverwritePrompt = true, RestoreDirectory = true };
        // A cancelled dialog is reported with an empty result.
        if (dialog.ShowDialog(this) != DialogResult.OK) { Post(new { type = "action", result = "" }); return; }
        // The temporary file sits beside the target, so File.Move replaces the chosen file only
        // after the whole ZIP has been written.
        var path = dialog.FileName; var temp = Path.Combine(Path.GetDirectoryName(path)!, ".beltanex-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await CopyZipAsync(file, length); await file.FlushAsync();
            }
            // After a successful move the temp path no longer exists, so the File.Delete in
            // finally does nothing; on failure it removes the partial file.
            File.Move(temp, path, true);
            Post(new { type = "action", result = "saved" });
        }
        finally { File.Delete(temp); }
    }
}
