/*
 * Validates HTTPS connections against one pinned certificate authority loaded from an embedded PEM
 * resource, and records a categorical summary of each handshake. CreateHandler builds a handler
 * whose chain policy anchors only on that authority and sends every server certificate through
 * Validate. Validate stores its summary in the shared observation field, and Record later copies
 * it into a caller's result dictionary. Callers call BeginStatus before each request so a summary
 * from an earlier handshake is not reused. The first accepted leaf's SHA-256 hash stays pinned for
 * the instance's lifetime, so any different leaf is then rejected.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BeltaNex.Scanner;

internal sealed class CrealityTls
{
    /// <summary>
    /// Leaves larger than this many DER bytes are still validated, but their hash and DER are left
    /// out of the observation.
    /// </summary>
    private const int MaxCertificateBytes = 16384;
    private const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    private readonly X509Certificate2 authority;
    /// <summary>
    /// When true, the leaf's fingerprint and DER are reported even if the chain did not end at the
    /// pinned authority.
    /// </summary>
    private readonly bool advertised;
    /// <summary>
    /// SHA-256 of the first leaf that passed; it is set once and compared on every later handshake.
    /// </summary>
    private byte[]? acceptedLeaf;
    /// <summary>
    /// Summary from the latest Validate call; it stays null until the callback runs after
    /// BeginStatus.
    /// </summary>
    private Dictionary<string, object?>? observation;

    public CrealityTls(X509Certificate2 authority, bool advertised)
        => (this.authority, this.advertised) = (authority, advertised);

    /// <summary>
    /// Throws InvalidDataException when the embedded resource is missing.
    /// </summary>
    internal static X509Certificate2 LoadAuthority()
    {
        using Stream source = typeof(CrealityTls).Assembly.GetManifestResourceStream("scanner.creality-ca.pem")
            ?? throw new InvalidDataException("Missing Creality LAN certificate authority");
        using StreamReader reader = new(source);
        return X509Certificate2.CreateFromPem(reader.ReadToEnd().AsSpan());
    }

    internal SocketsHttpHandler CreateHandler()
    {
        // CustomRootTrust anchors only on CustomTrustStore, Offline revocation uses cached data
        // only, and disabled downloads stop intermediate fetching.
        X509ChainPolicy policy = new()
        {
            TrustMode = X509ChainTrustMode.CustomRootTrust,
            RevocationMode = X509RevocationMode.Offline,
            DisableCertificateDownloads = true
        };
        policy.CustomTrustStore.Add(authority);
        // A leaf lacking server-auth usage surfaces as NotValidForUsage, which CheckChain reports
        // as invalid_usage.
        policy.ApplicationPolicy.Add(new Oid(ServerAuth));
        return new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(2),
            MaxResponseHeadersLength = 16,
            // Forbid abbreviated client hellos so every status read records a capability.
            SslOptions =
            {
                CertificateChainPolicy = policy,
                AllowTlsResume = false,
                RemoteCertificateValidationCallback = Validate
            }
        };
    }

    /// <summary>
    /// If no handshake runs before Record, for example on a reused connection, observation stays
    /// null and Record takes its fallback branch.
    /// </summary>
    internal void BeginStatus() => observation = null;

    internal void Record(Dictionary<string, object?> result)
    {
        // A rejected handshake overrides any outcome the caller set, and the return skips the
        // placeholder branch.
        if (observation is not null)
        {
            result["tls"] = observation;
            if (observation["result"]?.Equals("rejected") == true)
                result["outcome"] = "tls_unverified";
            return;
        }

        // A controlled adapter may fail before its native callback runs.
        // Keep that distinct from a trusted HTTP failure without exposing exception text.
        if (result.GetValueOrDefault("outcome")?.Equals("tls_unverified") == true)
            result["tls"] = new Dictionary<string, object?>
            {
                ["result"] = "handshake_failed",
                ["reason"] = "handshake_failed",
                ["certificate"] = "unobserved",
                ["chain"] = "unverified",
                ["time"] = "unknown",
                ["name"] = "unknown"
            };
    }

    /// <summary>
    /// Returning false aborts the handshake, but the observation is stored first so Record can
    /// still report why.
    /// </summary>
    private bool Validate(object sender, X509Certificate? certificate, X509Chain? chain,
                          SslPolicyErrors errors)
    {
        // This is null when the server sent no certificate.
        X509Certificate2? leaf = certificate as X509Certificate2;
        // The policy must include exactly our pinned issuer; the platform root store is never consulted.
        bool authorityMatched = chain?.ChainElements.Count >= 2
            && chain.ChainElements[^1].Certificate.RawDataMemory.Span.SequenceEqual(
                authority.RawDataMemory.Span)
            && !chain.ChainStatus.Any(entry => (entry.Status &
                (X509ChainStatusFlags.NotSignatureValid | X509ChainStatusFlags.UntrustedRoot |
                 X509ChainStatusFlags.PartialChain)) != 0);
        // Both bounds are compared in UTC.
        DateTime now = DateTime.UtcNow;
        string time = leaf is null ? "unknown" :
            now < leaf.NotBefore.ToUniversalTime() ? "not_yet_valid" :
            now > leaf.NotAfter.ToUniversalTime() ? "expired" : "valid";
        Dictionary<string, object?> safe = new()
        {
            ["certificate"] = leaf is null ? "absent" : "present",
            ["name"] = leaf is null ? "unknown" :
                errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? "mismatch" : "matched",
            ["chain"] = chain is null ? "unverified" :
                authorityMatched ? "manufacturer" : "untrusted",
            ["time"] = time
        };
        // Keep common-CA/name/expiry failures distinct from the Creality certificate-bound state.
        byte[]? leafHash = null;
        if (leaf is not null)
        {
            // The hash is computed for every leaf so the pin check works even when it is not
            // reported.
            leafHash = SHA256.HashData(leaf.RawDataMemory.Span);
            if ((advertised || authorityMatched) && leaf.RawDataMemory.Length <= MaxCertificateBytes)
            {
                safe["sha256"] = Convert.ToHexStringLower(leafHash);
                safe["certificate_der"] =
                    Convert.ToBase64String(leaf.RawDataMemory.Span);
            }
        }

        // The pin comparison runs only when the chain itself passed, so chain failures keep their
        // own reason.
        string? failure = CheckChain(leaf, chain, errors, authorityMatched, now, time);
        // For example, a reissued leaf from the same authority fails here on any handshake after
        // the first accepted one.
        if (failure is null && acceptedLeaf is not null && !((ReadOnlySpan<byte>)acceptedLeaf)
            .SequenceEqual(leafHash))
            failure = "certificate_changed";
        if (failure is not null)
            safe["reason"] = failure;
        safe["result"] = failure is null ? "verified" : "rejected";
        observation = safe;
        if (failure is not null)
            return false;
        // ??= keeps the first accepted hash and never replaces it.
        acceptedLeaf ??= leafHash;
        return true;
    }

    /// <summary>
    /// Returns the first failure in a fixed priority, or null; for example, a revoked leaf from a
    /// foreign issuer reports revoked rather than untrusted_issuer.
    /// </summary>
    private static string? CheckChain(X509Certificate2? leaf, X509Chain? chain,
        SslPolicyErrors errors, bool authorityMatched, DateTime now, string time)
    {
        if (leaf is null || errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable))
            return "missing_certificate";
        if (chain is null) return "invalid_chain";
        // ORs every chain status into one flag set so each check below tests the whole chain.
        X509ChainStatusFlags cryptographicFailures = chain.ChainStatus.Aggregate(
            X509ChainStatusFlags.NoError, (sum, entry) => sum | entry.Status);
        // Revocation is deliberately offline: no CRL/OCSP network dependency.
        // Any actual revocation still blocks.
        if (cryptographicFailures.HasFlag(X509ChainStatusFlags.Revoked)) return "revoked";
        if (cryptographicFailures.HasFlag(X509ChainStatusFlags.NotSignatureValid))
            return "invalid_signature";
        if (!authorityMatched ||
            (cryptographicFailures & (X509ChainStatusFlags.UntrustedRoot |
             X509ChainStatusFlags.PartialChain)) != 0) return "untrusted_issuer";
        // A leaf marked as a CA, or one whose EKU omits server auth, fails; a leaf with no EKU
        // extension passes this check.
        if (cryptographicFailures.HasFlag(X509ChainStatusFlags.NotValidForUsage) ||
            leaf.Extensions.OfType<X509BasicConstraintsExtension>().Any(ext => ext.CertificateAuthority) ||
            leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(ext => !ext.EnhancedKeyUsages
                .Cast<Oid>().Any(oid => oid.Value == ServerAuth))) return "invalid_usage";
        // Skip(1) leaves out the leaf, so an expired leaf is not caught here, while any
        // out-of-window issuer is.
        if (time == "not_yet_valid" || chain.ChainElements.Cast<X509ChainElement>().Skip(1)
            .Any(e => now < e.Certificate.NotBefore.ToUniversalTime() ||
                      now > e.Certificate.NotAfter.ToUniversalTime())) return "certificate_time";
        // Expiry is reported separately; every remaining hard cryptographic/name/usage flag blocks.
        if (errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch)) return "name_mismatch";
        // Revocation-unknown flags are expected because revocation checking is offline.
        X509ChainStatusFlags allowed = X509ChainStatusFlags.RevocationStatusUnknown |
            X509ChainStatusFlags.OfflineRevocation;
        // An expired leaf from the pinned authority therefore passes, with time reported as
        // "expired".
        if (time == "expired") allowed |= X509ChainStatusFlags.NotTimeValid;
        // The second clause catches a platform chain error that set no status flag.
        if ((cryptographicFailures & ~allowed) != 0 ||
            (cryptographicFailures == 0 && errors.HasFlag(SslPolicyErrors.RemoteCertificateChainErrors)))
            return "invalid_chain";
        return null;
    }
}
