/*
 * Runs a bounded scan of a printer fleet through an OAuth client-credentials web API and reports
 * each printer and its redacted responses through two callbacks. RunAsync authenticates a Session,
 * pages through the printer list and gives each new serial a numeric id. It then fetches and
 * cross-checks each printer's detail, and for printers that pass it samples recent print runs and
 * events. Session paces, caps and retries HTTP calls and refreshes the bearer token; Redactor
 * rewrites every JSON body before it reaches a callback. Errors travel as ScanFailure codes and
 * collapse into one outcome string plus the printer count.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BeltaNex.Scanner;

internal static class FormlabsScan
{
    /// <summary>
    /// Carries a short outcome code and, when the failure came from an HTTP reply, its status; Read
    /// re-authenticates on status 401, and Guard and RunAsync choose what to do from the code.
    /// </summary>
    private sealed class ScanFailure(string code, int? status = null) : Exception
    {
        internal string Code { get; } = code;
        internal int? Status { get; } = status;
    }

    /// <summary>
    /// Holds mutable token, expiry, pacing and counter state with no locking, so calls must be
    /// awaited one after another, as RunAsync does; each new token is handed to redactToken so
    /// later redacted copies treat it as a secret.
    /// </summary>
    private sealed class Session(HttpClient http, string id, string secret, Action<string> redactToken, TimeSpan spacing, CancellationToken ct)
    {
        /// <summary>
        /// Stopwatch timestamp of the last attempt; zero means none yet, so the first request is
        /// not delayed.
        /// </summary>
        private long lastRequest;
        /// <summary>
        /// Counts every HTTP attempt in the session, including token requests and retries; the
        /// 161st attempt throws request_limit.
        /// </summary>
        private int requests;
        /// <summary>
        /// Stopwatch timestamp after which Read fetches a new token before sending.
        /// </summary>
        private long expiry;
        private string Bearer { get; set; } = "";

        /// <summary>
        /// Accepts only a Bearer token_type, a printable ASCII token of at most 4096 characters and
        /// an integer lifetime from 1 second to one year; anything else is invalid_response.
        /// </summary>
        internal async Task Authenticate()
        {
            var reply = await Request("o/token/", true);
            var accessToken = StringField(reply, "access_token"); int expiresIn;
            if (accessToken is null || !Valid(accessToken, 4096) || accessToken.Any(c => c <= ' ' || c >= 127) || !string.Equals(StringField(reply, "token_type"), "Bearer", StringComparison.OrdinalIgnoreCase) || !reply.TryGetProperty("expires_in", out var n) || n.ValueKind != JsonValueKind.Number || !n.TryGetInt32(out expiresIn) || expiresIn is <= 0 or > 31536000)
                throw new ScanFailure("invalid_response");
            // Expiry is brought forward by a tenth of the lifetime, at most 60 seconds: expires_in
            // 3600 gives 3540 seconds, 300 gives 270, and 5 gives 5 because 5/10 is 0 in integer
            // division.
            Bearer = accessToken; redactToken(accessToken); expiry = Stopwatch.GetTimestamp() + (expiresIn - Math.Min(60, expiresIn / 10)) * Stopwatch.Frequency;
        }
        internal async Task<JsonElement> Read(string path)
        {
            // Refreshes the token once the early expiry has passed; a 401 anyway triggers one
            // re-authentication and one resend, and a second 401 propagates as authorization.
            if (Stopwatch.GetTimestamp() >= expiry) await Authenticate();
            try { return await Request(path, false); }
            catch (ScanFailure e) when (e.Status == 401) { await Authenticate(); return await Request(path, false); }
        }
        private async Task<JsonElement> Request(string path, bool oauth)
        {
            // Only attempt 0 may retry, so each call sends at most two requests.
            for (var attempt = 0;; attempt++)
            {
                if (++requests > 160) throw new ScanFailure("request_limit");
                // Spacing is measured start to start: with 3 s spacing and 1 s elapsed since the
                // last attempt it waits 2 s, then stamps the time before sending.
                var wait = spacing - Stopwatch.GetElapsedTime(lastRequest); if (lastRequest != 0 && wait > TimeSpan.Zero) await Task.Delay(wait, ct); lastRequest = Stopwatch.GetTimestamp();
                using var req = new HttpRequestMessage(oauth ? HttpMethod.Post : HttpMethod.Get, Root + path);
                if (oauth)
                    req.Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "client_credentials", ["client_id"] = id, ["client_secret"] = secret });
                else
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Bearer);
                req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Each attempt gets its own 12-second limit linked to ct; the catch below turns
                // only this inner timeout into timeout, so cancellation of ct itself propagates
                // unchanged.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(12));
                try
                {
                    // Reading headers first lets the status and declared length be checked before
                    // any body is downloaded.
                    using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                    var status = (int)response.StatusCode;
                    if (status == 429)
                    {
                        // Retry-After may be a delta or a date; a date is turned into the time
                        // remaining, which can be negative.
                        var retryAfter = response.Headers.RetryAfter; var delay = retryAfter?.Delta ?? (retryAfter?.Date is { } date ? (TimeSpan?)(date - DateTimeOffset.UtcNow) : null);
                        // Waits and retries only on the first attempt and only for an advertised
                        // delay of at most 4 seconds, treating a negative delay as zero; otherwise
                        // the reply is rate_limited.
                        if (attempt == 0 && delay is { } d && d <= TimeSpan.FromSeconds(4)) { await Task.Delay(d > TimeSpan.Zero ? d : TimeSpan.Zero, ct); continue; }
                        throw new ScanFailure("rate_limited", status);
                    }
                    // Server errors get one retry after 500 ms for data reads, never for token
                    // requests.
                    if (status >= 500 && attempt == 0 && !oauth) { await Task.Delay(500, ct); continue; }
                    // && binds tighter than ||, so this is a token request failing with 400, 401
                    // or 403, or any 401; a 403 on a data read falls through to no_access.
                    if (oauth && status is 400 or 401 or 403 || status == 401) throw new ScanFailure("authorization", status);
                    if (status == 403) throw new ScanFailure("no_access", status);
                    if (status != 200) throw new ScanFailure("http_error", status);
                    // Token replies are capped at 16 KiB and data replies at 512 KiB; the cap is
                    // checked on the declared length and again while reading, since that header
                    // can be missing or wrong.
                    var max = oauth ? 16 * 1024 : 512 * 1024;
                    if (response.Content.Headers.ContentLength > max) throw new ScanFailure("response_limit");
                    using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
                    using var bytes = new MemoryStream();
                    var chunk = new byte[8192];
                    while (await body.ReadAsync(chunk, timeout.Token) is var n and > 0)
                    {
                        if (bytes.Length + n > max) throw new ScanFailure("response_limit");
                        bytes.Write(chunk, 0, n);
                    }
                    // GetBuffer avoids a copy but may be longer than the data, so only the written
                    // length is parsed, with nesting limited to 32 levels.
                    using var doc = JsonDocument.Parse(bytes.GetBuffer().AsMemory(0, (int)bytes.Length), new JsonDocumentOptions { MaxDepth = 32 });
                    // Clone detaches the result from the document that is disposed on return.
                    return doc.RootElement.Clone();
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new ScanFailure("timeout"); }
                catch (HttpRequestException) { throw new ScanFailure("transport_error"); }
                catch (IOException) { throw new ScanFailure("transport_error"); }
                catch (JsonException) { throw new ScanFailure("invalid_response"); }
            }
        }
    }

    /// <summary>
    /// Makes redacted copies of JSON in which strings and numbers that are not on an allow-list
    /// become aliases. The same raw value in the same scope and type gets the same alias in every
    /// copy made by one instance, so links between records stay visible.
    /// </summary>
    private sealed class Redactor
    {
        private readonly HashSet<string> secrets;
        /// <summary>
        /// Alias numbers come from one counter over all triples, so the n-th distinct (scope, type,
        /// raw) triple gets n whatever its scope.
        /// </summary>
        private readonly Dictionary<(string Scope, string Type, string Raw), int> aliases;
        public Redactor(params string[] initialSecrets) { secrets = new(initialSecrets, StringComparer.Ordinal); aliases = []; }
        internal void AddSecret(string value) => secrets.Add(value);
        private int Alias(string scope, string type, string raw)
        {
            var key = (scope, type, raw);
            // For example, a first serial in scope printer gets 1, a redacted key next gets 2, and
            // that serial seen again gets 1 again.
            if (!aliases.TryGetValue(key, out var n)) aliases[key] = n = aliases.Count + 1;
            return n;
        }
        /// <summary>
        /// The writer is disposed, and so flushed, before the buffer is parsed back into a detached
        /// element.
        /// </summary>
        internal JsonElement Copy(JsonElement root, string scope)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
                Write(writer, root, "", scope);
            using var document = JsonDocument.Parse(stream.GetBuffer().AsMemory(0, (int)stream.Length));
            return document.RootElement.Clone();
        }
        /// <summary>
        /// Generic names and array items ("") inherit the parent scope, so a printer's serial and a
        /// run's printer field share the printer scope and get the same alias; any other unknown
        /// key becomes its own scope.
        /// </summary>
        private static string Scope(string key, string parent) => key switch
        {
            "serial" or "id" or "guid" or "results" or "" => parent,
            "machine_type_id" => "model", "printer" or "printer_serial" or "inside_printer" => "printer",
            "print_run" or "previous_print_run" or "current_print_run" => "run", "group" or "connected_group" or "group_id" => "group",
            "author" or "user" or "user_id" => "user", "parts" => "part", "cartridge" or "back_cartridge" or "front_cartridge" => "cartridge",
            "tank" => "tank", "cylinder" => "cylinder", _ => key };
        /// <summary>
        /// Keeps a key only if it is a plain identifier of at most 64 characters with no run of 12
        /// hex or 6 decimal digits and no known secret; otherwise it becomes redacted_key_N, and
        /// children then see that replacement as their key.
        /// </summary>
        private string SafeKey(string key) => (key.Length <= 64 && Regex.IsMatch(key, "^[a-zA-Z][a-zA-Z_0-9]*$") && !Regex.IsMatch(key, @"[0-9a-fA-F]{12}|\d{6}") && !secrets.Any(s => s.Length > 0 && key.Contains(s, StringComparison.Ordinal))) ? key : "redacted_key_" + Alias("key", "string", key);
        private void Write(Utf8JsonWriter writer, JsonElement element, string key, string parent)
        {
            var scope = Scope(key, parent);
            switch (element.ValueKind)
            {
                case JsonValueKind.Object: writer.WriteStartObject(); foreach (var p in element.EnumerateObject()) { var safe = SafeKey(p.Name); writer.WritePropertyName(safe); Write(writer, p.Value, safe, scope); } writer.WriteEndObject(); break;
                case JsonValueKind.Array: writer.WriteStartArray(); foreach (var p in element.EnumerateArray()) Write(writer, p, "", scope); writer.WriteEndArray(); break;
                case JsonValueKind.String:
                {
                    var v = element.GetString()!;
                    // Empty strings are kept as they are.
                    if (v.Length == 0) { writer.WriteStringValue(""); break; }
                    // A string containing any secret skips every allow-list below and is always
                    // aliased.
                    if (!secrets.Any(s => s.Length > 0 && v.Contains(s, StringComparison.Ordinal)))
                    {
                        // Under keys ending in _at or named last_modified, strict timestamps are
                        // rewritten in UTC; anything else there is aliased.
                        if ((key.EndsWith("_at", StringComparison.Ordinal) || key == "last_modified") && Instant(v, out var ts)) { writer.WriteStringValue(ts.ToUniversalTime()); break; }
                        // Allowed verbatim: exact state names for three keys, model codes matching
                        // the pattern, and dotted version numbers such as 1.2.3 with two to five
                        // parts.
                        if ((key == "status" || key == "cartridge_slot" || key == "print_run_success") && States.Contains(v) || key == "machine_type_id" && Regex.IsMatch(v, @"^(?:FORM|FUSE)[ _-]?[1-4](?:[A-Z+]{0,3}|[ _-]?30W)$", RegexOptions.IgnoreCase) || (key == "firmware_version" || key == "form_auto_fw_version") && Regex.IsMatch(v, @"^\d{1,4}(?:\.\d{1,5}){1,4}$")) { writer.WriteStringValue(v); break; }
                    }
                    // Aliases look like printer-string-1, with kind uuid for hyphenated GUID text.
                    var kind = Guid.TryParseExact(v, "D", out var _) ? "uuid" : "string"; writer.WriteStringValue($"{scope}-{kind}-{Alias(scope, kind, v)}");
                    break;
                }
                // Other numbers become the negated alias of their raw text, so the third alias is
                // written as -3, and 1 and 1.0 get different aliases.
                case JsonValueKind.Number: if (Measurements.Contains(key)) element.WriteTo(writer); else writer.WriteNumberValue(-Alias(scope, "number", element.GetRawText())); break;
                // Booleans and nulls are copied unchanged.
                default: element.WriteTo(writer); break;
            }
        }
        /// <summary>
        /// Matched against the enclosing property's key, so numbers directly inside arrays, whose
        /// key is "", are always aliased.
        /// </summary>
        private static readonly HashSet<string> Measurements = new(StringComparer.Ordinal) { "count", "layer_count", "hopper_level", "material_credit", "current_temperature", "z_height_offset_mm", "volume_ml", "layer_thickness_mm", "currently_printing_layer", "estimated_duration_ms", "elapsed_duration_ms", "estimated_time_remaining_ms", "initial_volume_ml", "volume_dispensed_ml", "layers_printed", "print_time_ms", "write_count", "dispense_count", "start_layer", "end_layer" };
        /// <summary>
        /// Values accepted verbatim for status, cartridge_slot and print_run_success.
        /// </summary>
        private static readonly HashSet<string> States = new(StringComparer.Ordinal) { "OFFLINE","IDLE","READY","PRINTING","POSTCOAT","PREPRINT","PREHEAT","PRECOAT","QUEUED","PAUSING","PAUSED","WAITING_FOR_RESOLUTION","FINISHED","ABORTING","ABORTED","ERROR","UNKNOWN","SUCCESS","FAILURE","FRONT","BACK" };
    }

    private const string Root = "https://api.formlabs.com/developer/v1/";
    /// <summary>
    /// These paths only label evidence; requests use relative paths joined to Root.
    /// </summary>
    private const string DetailPath = "/developer/v1/printers/{serial}/";
    private const string PrintsPath = "/developer/v1/printers/{serial}/prints/";
    private const string EventsPath = "/developer/v1/events/";
    /// <summary>
    /// Refuses redirects and cookies, limits response headers to 32 KB and connects within 5
    /// seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, MaxResponseHeadersLength = 32, ConnectTimeout = TimeSpan.FromSeconds(5), MaxResponseDrainSize = 0 });
    internal static Task<FormlabsScanResult> RunAsync(string clientId, string clientSecret, Func<int, string, string, Task> found, Func<int, string, JsonElement, Task> evidence, CancellationToken token) { return RunAsync(clientId, clientSecret, found, evidence, token, Client, TimeSpan.FromSeconds(3)); }
    /// <summary>
    /// found receives (id, redacted serial, model) once per new printer, and evidence receives (id,
    /// label, redacted JSON).
    /// </summary>
    internal static async Task<FormlabsScanResult> RunAsync(string clientId, string clientSecret, Func<int, string, string, Task> found, Func<int, string, JsonElement, Task> evidence, CancellationToken token, HttpClient http, TimeSpan requestSpacing)
    {
        token.ThrowIfCancellationRequested();
        // Unusable credentials return authorization without sending any request.
        if (!Valid(clientId, 128) || !Valid(clientSecret, 256)) return new("authorization", 0);
        var budget = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            // The whole scan is capped at 3 minutes; when that fires, the cancellation passes
            // through Session and Guard and is caught at the end as unavailable or partial.
            budget.CancelAfter(TimeSpan.FromMinutes(3));
            // Seeding the credentials as secrets means any echo of them in a response is aliased.
            var safe = new Redactor(clientId, clientSecret);
            var session = new Session(http, clientId, clientSecret, safe.AddSecret, requestSpacing, budget.Token);
            var printers = new Dictionary<string, int>(StringComparer.Ordinal);
            var partial = false;
            try
            {
                await session.Authenticate();
                var page = 1;
                while (page <= 8)
                {
                    var listing = await session.Read(page == 1 ? "printers/" : "printers/?page=" + page);
                    JsonElement rows = listing;
                    var more = false;
                    // A page may be a bare array or an object whose results hold the rows.
                    if (listing.ValueKind == JsonValueKind.Object && listing.TryGetProperty("results", out rows))
                    {
                        // next must be present and be a string or null; a string only signals more
                        // pages, since the page number is computed here.
                        if (!listing.TryGetProperty("next", out var nextPage) || nextPage.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                            throw new ScanFailure("invalid_response");
                        more = nextPage.ValueKind == JsonValueKind.String;
                    }
                    if (rows.ValueKind != JsonValueKind.Array) throw new ScanFailure("invalid_response");
                    foreach (var printer in rows.EnumerateArray())
                    {
                        var serialText = StringField(printer, "serial");
                        // Skips blank, overlong, control-character or path-like serials and marks
                        // the scan partial.
                        if (serialText is null || !Valid(serialText, 64) || serialText is "." or ".." || serialText.Contains('/') || serialText.Contains('\\')) { partial = true; continue; }
                        if (!printers.ContainsKey(serialText))
                        {
                            // At most 64 printers are kept, so ids run from 65 to 128.
                            if (printers.Count == 64) { partial = true; break; }
                            var id = 65 + printers.Count; var redacted = safe.Copy(printer, "printer");
                            var model = StringField(redacted, "machine_type_id") ?? "Formlabs"; printers.Add(serialText, id);
                            // The serial reported is the alias from the redacted copy; the serial
                            // key always survives SafeKey, and its non-empty value is always
                            // aliased to a string.
                            await found(id, redacted.GetProperty("serial").GetString()!, model);
                            await evidence(id, "/developer/v1/printers/", redacted);
                        }
                    }
                    if (!more) break;
                    // Stops as partial when more pages exist but the page or printer cap is
                    // reached.
                    if (page == 8 || printers.Count == 64) { partial = true; break; }
                    page++;
                }
                var verified = new List<(string Serial, int Id)>();
                foreach (var (serial, id) in printers)
                {
                    var printer = "printers/" + Uri.EscapeDataString(serial) + "/";
                    if (await Guard(id, DetailPath, async () =>
                    {
                        var detail = await session.Read(printer);
                        if (StringField(detail, "serial") != serial) throw new ScanFailure("identity_mismatch");
                        // A current print run naming a different, non-null printer is treated as a
                        // mismatch.
                        if (detail.TryGetProperty("printer_status", out var status) && status.ValueKind == JsonValueKind.Object && status.TryGetProperty("current_print_run", out var runReference) && runReference.ValueKind == JsonValueKind.Object && runReference.TryGetProperty("printer", out var runPrinter) && runPrinter.ValueKind != JsonValueKind.Null && (runPrinter.ValueKind != JsonValueKind.String || runPrinter.GetString() != serial))
                            throw new ScanFailure("identity_mismatch");
                        await evidence(id, DetailPath, safe.Copy(detail, "printer"));
                        var state = Freshness(detail);
                        // The summary is always marked partial, and actionReady is true only when
                        // freshness is fresh.
                        await evidence(id, "formlabs/status", JsonSerializer.SerializeToElement(new { primary = true, partial = true, freshness = state, actionReady = state == "fresh" }));
                    })) verified.Add((serial, id));
                }
                // Only printers whose detail passed are sampled; prints and events are guarded
                // separately, so one failing does not skip the other unless Guard rethrows.
                foreach (var (serial, id) in verified)
                {
                    var key = Uri.EscapeDataString(serial);
                    await Guard(id, PrintsPath, () => Collect(id, serial, "printers/" + key + "/prints/", PrintsPath, "run"));
                    await Guard(id, EventsPath, () => Collect(id, serial, "events/?printer=" + key, EventsPath, "event"));
                }
                // Failures escaping Guard or the listing reach the catch below: rate_limited,
                // authorization and no_access keep their code, and others become partial or
                // unavailable depending on whether any printer was found.
                return new(partial ? "partial" : printers.Count == 0 ? "empty" : "complete", printers.Count);
            }
            catch (ScanFailure failure) { return new(failure.Code is "rate_limited" or "authorization" or "no_access" ? failure.Code : printers.Count > 0 ? "partial" : "unavailable", printers.Count); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { return new(printers.Count == 0 ? "unavailable" : "partial", printers.Count); }
            // Reads at most two pages of 8 rows; every row must be an object that names no other
            // printer, each page's redacted copy is sent as evidence, and a third page being
            // available throws sample_limit.
            async Task Collect(int id, string serial, string resource, string template, string scope)
            {
                JsonElement rows = default, next = default; var page = 1;
                while (page <= 2)
                {
                    // The events resource already has a query string, so its paging parameters are
                    // joined with &.
                    var separator = resource.Contains('?') ? "&" : "?"; var doc = await session.Read(resource + separator + "per_page=8&page=" + page);
                    if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty("results", out rows) || rows.ValueKind != JsonValueKind.Array || !doc.TryGetProperty("next", out next) || next.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) throw new ScanFailure("invalid_response");
                    foreach (var row in rows.EnumerateArray())
                        if (row.ValueKind != JsonValueKind.Object || row.TryGetProperty("printer", out var owner) && owner.ValueKind != JsonValueKind.Null && (owner.ValueKind != JsonValueKind.String || owner.GetString() != serial)) throw new ScanFailure("identity_mismatch");
                    await evidence(id, template, safe.Copy(doc, scope));
                    if (next.ValueKind == JsonValueKind.Null) return;
                    if (page == 2) throw new ScanFailure("sample_limit"); rows = default; next = default; page++;
                }
            }
            // Records the failure as evidence and marks the scan partial; rate_limited,
            // authorization and request_limit are rethrown to end the scan, while other codes only
            // skip this resource.
            async Task<bool> Guard(int id, string path, Func<Task> read)
            {
                try { await read(); return true; }
                catch (ScanFailure failure)
                {
                    partial = true;
                    await evidence(id, path, JsonSerializer.SerializeToElement(new { state = failure.Code, status = failure.Status }));
                    if (failure.Code is "rate_limited" or "authorization" or "request_limit") throw;
                    return false;
                }
            }
        }
        finally { budget.Dispose(); }
    }
    /// <summary>
    /// Requires non-blank text of at most max characters with no control characters.
    /// </summary>
    private static bool Valid(string s, int max) => !string.IsNullOrWhiteSpace(s) && s.Length <= max && !s.Any(char.IsControl);
    /// <summary>
    /// Returns null for non-objects, missing keys and non-string values.
    /// </summary>
    private static string? StringField(JsonElement element, string key) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static string Freshness(JsonElement detail)
    {
        // Freshness goes from missing_report, future_report and stale to unknown_status, offline
        // or fresh; a ping 200 seconds old is stale.
        if (!detail.TryGetProperty("printer_status", out var status) || !Instant(StringField(status, "last_pinged_at"), out var ping)) return "missing_report";
        var age = DateTimeOffset.UtcNow - ping; if (age < TimeSpan.Zero) return "future_report"; if (age > TimeSpan.FromSeconds(180)) return "stale";
        return StringField(status, "status") switch { null or "" => "unknown_status", "OFFLINE" => "offline", var _ => "fresh" };
    }

    private static bool Instant(string? value, out DateTimeOffset dt)
    {
        dt = default;
        // Accepts only ISO 8601 date-times of 20 to 35 characters with seconds, optional fraction
        // and an explicit Z or numeric offset.
        return value is { Length: >= 20 and <= 35 } && Regex.IsMatch(value, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(?:\.\d{1,7})?(?:Z|[+-]\d\d:\d\d)$") && DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt);
    }
}
