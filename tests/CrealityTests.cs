/*
 * Tests CrealityLan and CrealityTls against LocalServer instances serving TLS with certificates
 * made here. One case reads a self-signed leaf through CrealityLan and checks the posted results.
 * The other shares one CrealityTls across three servers to check a name mismatch, a verified
 * chain, and a leaf that changed after one was verified.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BeltaNex.Scanner;

public class CrealityTests
{
    /// <summary>
    /// Makes an ECDSA P-256 certificate: self-signed when issuer is null, otherwise signed by
    /// issuer. Non-authority certificates name either the loopback address or dnsName and carry an
    /// enhanced key usage extension.
    /// </summary>
    private static X509Certificate2 Certificate(string name, X509Certificate2? issuer, bool authority = false, string? dnsName = null)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(authority, false, 0, true));
        if (!authority)
        {
            var names = new SubjectAlternativeNameBuilder();
            if (dnsName is null) names.AddIpAddress(IPAddress.Loopback);
            else names.AddDnsName(dnsName);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        }
        // Valid from one day back, for 30 days when self-signed or 10 when issued, with a random
        // 8-byte serial.
        var from = DateTimeOffset.UtcNow.AddDays(-1);
        if (issuer is null) return request.CreateSelfSigned(from, from.AddDays(30));
        using var signed = request.Create(issuer, from, from.AddDays(10), RandomNumberGenerator.GetBytes(8));
        // The issued certificate lacks the private key, which the server needs to present the
        // leaf.
        return signed.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Every route gets the same JSON body.
    /// </summary>
    private static Func<string, byte[]> Status => _ => LocalServer.Json("{\"model\":\"K1\",\"progress\":42,\"printing\":true,\"nested\":{\"a\":1}}");

    [Fact]
    public async Task AdvertisedDevicePostsOneResultPerRouteAndExportsAnUntrustedLeaf()
    {
        using var leaf = Certificate("printer", null);
        using var server = new LocalServer(Status, leaf);
        var lan = new CrealityLan();
        lan.Advertised("127.0.0.1", server.Port, CancellationToken.None);
        // Ignored because the host was already advertised, so only the two advertised routes are
        // posted.
        lan.Manual("127.0.0.1", CancellationToken.None);
        List<object> posts = [];

        // False because neither route ended ok.
        Assert.False(await lan.FinishAsync(posts.Add, CancellationToken.None));

        var values = posts.Select(post => JsonSerializer.SerializeToElement(post)).ToList();
        Assert.Equal(["/info", "/status"], values.Select(v => v.GetProperty("value").GetProperty("route").GetString()));
        Assert.All(values, v => Assert.Equal("creality", v.GetProperty("type").GetString()));
        foreach (var value in values.Select(v => v.GetProperty("value")))
        {
            Assert.Equal("tls_unverified", value.GetProperty("outcome").GetString());
            var tls = value.GetProperty("tls");
            Assert.Equal("untrusted_issuer", tls.GetProperty("reason").GetString());
            // The rejected leaf is exported as base64 of its DER bytes.
            Assert.Equal(Convert.ToBase64String(leaf.RawData), tls.GetProperty("certificate_der").GetString());
        }
    }

    [Fact]
    public async Task VerifiedChainReadsFieldsThenRejectsAChangedLeaf()
    {
        using var authority = Certificate("authority", null, true);
        using var otherHost = Certificate("printer", authority, dnsName: "other-printer.local");
        using var first = Certificate("printer", authority);
        using var second = Certificate("printer", authority);
        // One CrealityTls serves all three reads, so what it kept from an earlier read affects the
        // next.
        var tls = new CrealityTls(authority, false);

        async Task<Dictionary<string, object?>> ReadAsync(X509Certificate2 leaf)
        {
            using var server = new LocalServer(Status, leaf);
            tls.BeginStatus();
            Dictionary<string, object?> result = new() { ["outcome"] = "ok" };
            try
            {
                using var client = new HttpClient(tls.CreateHandler());
                (await client.GetAsync($"https://127.0.0.1:{server.Port}/info")).EnsureSuccessStatusCode();
            }
            catch (HttpRequestException) { result["outcome"] = "unreachable"; }
            // The test expects Record to turn a failed read into tls_unverified and to add the tls
            // details.
            tls.Record(result);
            return result;
        }

        // A leaf of the same authority issued for another host is rejected, and is not kept.
        var misnamed = await ReadAsync(otherHost);
        Assert.Equal("tls_unverified", misnamed["outcome"]);
        Assert.Equal("name_mismatch", ((Dictionary<string, object?>)misnamed["tls"]!)["reason"]);

        var verified = await ReadAsync(first);
        Assert.Equal("ok", verified["outcome"]);
        Assert.Equal("verified", ((Dictionary<string, object?>)verified["tls"]!)["result"]);
        Assert.Equal("manufacturer", ((Dictionary<string, object?>)verified["tls"]!)["chain"]);

        // Same authority and same loopback name, but a different key from the leaf verified just
        // before.
        var changed = await ReadAsync(second);
        Assert.Equal("tls_unverified", changed["outcome"]);
        Assert.Equal("certificate_changed", ((Dictionary<string, object?>)changed["tls"]!)["reason"]);
    }
}
