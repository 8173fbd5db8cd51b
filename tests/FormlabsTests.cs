/*
 * Tests FormlabsScan.RunAsync against a fake HTTP handler that answers by path and logs each path
 * after the developer API prefix. ScanAsync collects the printers and evidence lines the scan
 * reports. The cases check a full scan with a duplicate listing and fields carrying secrets. They
 * also check credentials refused before or at the token request, and a single token refresh after
 * a 401.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace BeltaNex.Scanner;

public class FormlabsTests
{
    private sealed class Cloud(Func<HttpRequestMessage, (HttpStatusCode, string)> answer) : HttpMessageHandler
    {
        internal List<string> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Stripping the prefix lets assertions list bare paths such as o/token/ and printers/.
            var path = request.RequestUri!.PathAndQuery.Replace("/developer/v1/", "");
            Requests.Add(path);
            var (status, body) = answer(request);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    private const string Token = "{\"access_token\":\"tok-4f9a2c\",\"token_type\":\"Bearer\",\"expires_in\":3600}";

    private static async Task<(FormlabsScanResult Result, List<(int Id, string Name, string Model)> Found, List<string> Evidence)> ScanAsync(Cloud cloud, string id = "client-id-1", string secret = "client-secret-1")
    {
        List<(int, string, string)> found = [];
        List<string> evidence = [];
        var result = await FormlabsScan.RunAsync(id, secret,
            (printer, name, model) => { found.Add((printer, name, model)); return Task.CompletedTask; },
            (printer, path, value) => { evidence.Add(printer + " " + path + " " + value.GetRawText()); return Task.CompletedTask; },
            CancellationToken.None, new HttpClient(cloud), TimeSpan.Zero);
        return (result, found, evidence);
    }

    [Fact]
    public async Task WholeScanReportsEachPrinterOnceWithAliasesAndNoSecrets()
    {
        var now = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var cloud = new Cloud(request =>
        {
            var path = request.RequestUri!.PathAndQuery;
            // Only the token request is answered without checking the header; every other request
            // must carry the issued bearer token.
            if (path.EndsWith("/o/token/")) return (HttpStatusCode.OK, Token);
            Assert.Equal("Bearer tok-4f9a2c", request.Headers.Authorization!.ToString());
            if (path.EndsWith("/printers/"))
                return (HttpStatusCode.OK, "{\"results\":[{\"serial\":\"Form4-SN1\",\"machine_type_id\":\"FORM-4\",\"note\":\"tok-4f9a2c\"},{\"serial\":\"Form3-SN2\",\"machine_type_id\":\"FORM-3\"},{\"serial\":\"Form4-SN1\"}],\"next\":null}");
            foreach (var serial in new[] { "Form4-SN1", "Form3-SN2" })
            {
                if (path.EndsWith($"/printers/{serial}/"))
                    return (HttpStatusCode.OK, $"{{\"serial\":\"{serial}\",\"printer_status\":{{\"status\":\"IDLE\",\"last_pinged_at\":\"{now}\"}}}}");
                // Print listings are matched both as a nested path and as a printer= query.
                if (path.Contains($"/printers/{serial}/prints/") || path.Contains($"printer={serial}&"))
                    return (HttpStatusCode.OK, $"{{\"results\":[{{\"printer\":\"{serial}\",\"name\":\"client-id-1 part\"}}],\"next\":null}}");
            }
            return (HttpStatusCode.NotFound, "{}");
        });

        var (result, found, evidence) = await ScanAsync(cloud);

        // Two printers, although the listing has three entries.
        Assert.Equal(new FormlabsScanResult("complete", 2), result);
        // Ids are expected in listing order, and each name is a printer-string- alias rather than
        // a serial.
        Assert.Equal([65, 66], found.Select(printer => printer.Id));
        Assert.Equal(["FORM-4", "FORM-3"], found.Select(printer => printer.Model));
        Assert.All(found, printer => Assert.StartsWith("printer-string-", printer.Name));
        Assert.Contains(evidence, line => line.StartsWith("65 formlabs/status ") && line.Contains("\"actionReady\":true"));
        // Ten evidence lines in all, and none contains a serial, the client id, the secret or the
        // token, even though a note and a print name carry two of them.
        Assert.Equal(10, evidence.Count);
        foreach (var secret in new[] { "Form4-SN1", "Form3-SN2", "client-id-1", "client-secret-1", "tok-4f9a2c" })
            Assert.DoesNotContain(evidence, line => line.Contains(secret));
    }

    [Fact]
    public async Task MalformedCredentialsAndRefusedTokensEndInAuthorization()
    {
        var cloud = new Cloud(_ => (HttpStatusCode.Unauthorized, "{}"));
        // A blank id and a secret containing a line break are refused before any request is sent.
        Assert.Equal(new FormlabsScanResult("authorization", 0), (await ScanAsync(cloud, id: " ")).Result);
        Assert.Equal(new FormlabsScanResult("authorization", 0), (await ScanAsync(cloud, secret: "line\nbreak")).Result);
        Assert.Empty(cloud.Requests);

        // Well-formed credentials whose token request gets 401 end after that single request.
        Assert.Equal(new FormlabsScanResult("authorization", 0), (await ScanAsync(cloud)).Result);
        Assert.Equal(["o/token/"], cloud.Requests);
    }

    [Fact]
    public async Task UnauthorizedReadRefreshesTheTokenOnce()
    {
        var listings = 0;
        var cloud = new Cloud(request => request.RequestUri!.PathAndQuery.EndsWith("/o/token/") ? (HttpStatusCode.OK, Token) :
            ++listings == 1 ? (HttpStatusCode.Unauthorized, "{}") : (HttpStatusCode.OK, "{\"results\":[],\"next\":null}"));
        Assert.Equal(new FormlabsScanResult("empty", 0), (await ScanAsync(cloud)).Result);
        // The 401 brings one new token and one retried listing, which returns no printers.
        Assert.Equal(["o/token/", "printers/", "o/token/", "printers/"], cloud.Requests);

        var refused = new Cloud(request => request.RequestUri!.PathAndQuery.EndsWith("/o/token/") ? (HttpStatusCode.OK, Token) : (HttpStatusCode.Unauthorized, "{}"));
        Assert.Equal(new FormlabsScanResult("authorization", 0), (await ScanAsync(refused)).Result);
        // When the retry is refused too, the scan stops after token, listing, token, listing
        // rather than refreshing again.
        Assert.Equal(4, refused.Requests.Count);
    }
}
