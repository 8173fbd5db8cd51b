/*
 * Collects HTTPS status reads of printers, each checked by its own CrealityTls against an
 * authority certificate loaded once. Advertised and Manual start reads at once and keep their
 * tasks in start order. FinishAsync later awaits them and posts every result. Manual skips only
 * hosts already advertised when it is called, so it has to follow the Advertised calls it should
 * defer to.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BeltaNex.Scanner;

/// <summary>
/// Status reads of Creality printers over TLS, each device judged by its own CrealityTls against
/// the embedded authority.
/// </summary>
internal sealed class CrealityLan
{
    private static readonly Lazy<X509Certificate2> Authority = new(CrealityTls.LoadAuthority);
    private readonly List<Task<List<Dictionary<string, object?>>>> reads = [];
    private readonly HashSet<string> advertised = new(StringComparer.Ordinal);

    /// <summary>
    /// The host is recorded before the read starts, so a later Manual call for the same host adds
    /// nothing.
    /// </summary>
    internal void Advertised(string host, int port, CancellationToken token)
    {
        advertised.Add(host);
        reads.Add(ReadAsync(new CrealityTls(Authority.Value, true), host, port, token));
    }

    /// <summary>
    /// A manual target is read on port 443, unless the engine already advertised that host.
    /// </summary>
    internal void Manual(string target, CancellationToken token)
    {
        // An empty target means there is no manual target.
        if (target.Length == 0 || advertised.Contains(target)) return;
        reads.Add(ReadAsync(new CrealityTls(Authority.Value, false), target, 443, token));
    }

    /// <summary>
    /// Posts every result in start order; true when any read ended ok.
    /// </summary>
    internal async Task<bool> FinishAsync(Action<object> post, CancellationToken token)
    {
        var any = false;
        foreach (var read in reads)
        {
            // WaitAsync only ends the wait on cancellation; each read observes the same token
            // itself.
            foreach (var result in await read.WaitAsync(token))
            {
                // A host counts as found when any single route returned a JSON object.
                any |= result["outcome"] as string == "ok";
                post(new { type = "creality", value = result });
            }
        }
        return any;
    }

    private static async Task<List<Dictionary<string, object?>>> ReadAsync(CrealityTls tls, string host, int port, CancellationToken token)
    {
        List<Dictionary<string, object?>> results = [];
        // Routes are read in turn through one CrealityTls, with BeginStatus before each read and
        // Record after it.
        foreach (var route in new[] { "/info", "/status" })
        {
            // A fresh client per read, so every read makes its own handshake.
            tls.BeginStatus();
            Dictionary<string, object?> result = new() { ["host"] = host, ["port"] = port, ["route"] = route };
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each route gets its own 5 s limit on top of the caller's token.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                using var client = new HttpClient(tls.CreateHandler());
                // Completing on headers leaves the body to the 64 KiB buffered load below.
                using var response = await client.GetAsync(new UriBuilder("https", host, port, route).Uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                result["status"] = (int)response.StatusCode;
                if (!response.IsSuccessStatusCode) result["outcome"] = "http_error";
                else
                {
                    // A body over 64 KiB, or one that is not a JSON object, is invalid_response.
                    await response.Content.LoadIntoBufferAsync(64 * 1024, timeout.Token);
                    using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(timeout.Token));
                    if (document.RootElement.ValueKind != JsonValueKind.Object) throw new JsonException();
                    Dictionary<string, object?> fields = [];
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        // Keeps numbers, booleans and strings of at most 128 characters, dropping
                        // objects, arrays and nulls. From {"progress":42,"nested":{"a":1}}, only
                        // progress survives.
                        if (property.Value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False || property.Value.ValueKind == JsonValueKind.String && property.Value.GetString()!.Length <= 128)
                            fields[property.Name] = property.Value.Clone();
                    }
                    result["fields"] = fields;
                    result["outcome"] = "ok";
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { result["outcome"] = "timeout"; }
            catch (Exception error) when (error is JsonException or HttpRequestException or IOException && result.ContainsKey("status")) { result["outcome"] = "invalid_response"; }
            catch (HttpRequestException error) { result["outcome"] = error.HttpRequestError == HttpRequestError.SecureConnectionError ? "tls_unverified" : "unreachable"; }
            // The outcome is timeout when only the 5 s limit fired. It is invalid_response for a
            // JSON, HTTP or I/O failure after a status arrived. Before any status, a failed secure
            // connection gives tls_unverified and any other request failure gives unreachable.
            tls.Record(result);
            results.Add(result);
        }
        return results;
    }
}
