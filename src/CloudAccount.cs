/*
 * Reaches the cloud service at one fixed origin by reusing the cookies of a signed-in WebView2
 * session. VerifyAsync asks the session endpoint whether the browser is signed in and yields a
 * Session holding the e-mail and CSRF token. UploadAsync takes such a Session to post a zip
 * report, then checks the server's description of what it stored against the local stream. Both
 * build a fresh HttpClient through ClientAsync, which copies the browser's cookies for the route
 * into its own cookie container.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace BeltaNex.Scanner;

/// <summary>
/// Optional BeltaNex Cloud account using the signed-in web session.
/// No login, API key, support token, or create-account flow lives here.
/// </summary>
internal sealed class CloudAccount
{
    internal const string Origin = "https://app.beltanex.xyz";
    internal const string Profile = "Production";

    private CoreWebView2 browser;

    internal sealed record Session(string Email, string Token);

    internal sealed record SessionResult(string Status, Session? Active);

    public CloudAccount(CoreWebView2 browser)
    {
        this.browser = browser;
    }

    internal static bool SameOrigin(string raw)
    {
        return Uri.TryCreate(raw, UriKind.Absolute, out Uri? value) &&
               value.UserInfo.Length == 0 &&
               value.GetLeftPart(UriPartial.Authority) == Origin;
    }

    /// <summary>
    /// Checks whether the web session belongs to a signed-in account and
    /// returns its e-mail and CSRF token when it does.
    /// </summary>
    internal async Task<SessionResult> VerifyAsync()
    {
        try
        {
            IReadOnlyList<CoreWebView2Cookie> cookies = await browser.CookieManager.GetCookiesAsync(
                Origin + "/desktop-scanner/session");
            // With no cookie for this route there is no session, so the network call is skipped.
            if (cookies.Count == 0)
                return new SessionResult("signFirst", null);

            using HttpClient client = await ClientAsync("/desktop-scanner/session");
            // Replaces the 90-second default from ClientAsync for this short check.
            client.Timeout = TimeSpan.FromSeconds(12);
            using HttpResponseMessage response = await client.GetAsync("/desktop-scanner/session");
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return new SessionResult("signFirst", null);
            if (response.StatusCode == HttpStatusCode.Forbidden)
                return new SessionResult("unconfirmed", null);
            // Other non-success codes throw here, and so does a missing or mistyped JSON property
            // below; the catch turns each into "sessionError".
            response.EnsureSuccessStatusCode();

            string value = await response.Content.ReadAsStringAsync();
            using JsonDocument document = JsonDocument.Parse(value);
            JsonElement root = document.RootElement;
            string? email = root.GetProperty("email").GetString();
            string? token = root.GetProperty("csrf_token").GetString();
            if (!root.GetProperty("authenticated").GetBoolean() ||
                string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token))
                return new SessionResult("sessionError", null);

            return new SessionResult("ready", new Session(email, token));
        }
        catch
        {
            // Every exception, including timeouts and network faults, is reported as a session
            // error rather than thrown.
            return new SessionResult("sessionError", null);
        }
    }

    internal async Task<string> UploadAsync(Stream zip, string filename, Session session)
    {
        using HttpClient client = await ClientAsync("/desktop-scanner/reports");
        using MultipartFormDataContent form = new();
        form.Add(new StringContent("1"), "consent");

        StreamContent content = new(zip);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(content, "report", filename);

        // The token from VerifyAsync goes only on this request's client, which is disposed
        // afterwards.
        client.DefaultRequestHeaders.Add("X-CSRF-TOKEN", session.Token);

        using HttpResponseMessage response = await client.PostAsync("/desktop-scanner/reports", form);
        // Redirects are not followed, so a 3xx response lands here and is rejected like any other
        // status.
        if (response.StatusCode is not (HttpStatusCode.Created or HttpStatusCode.OK))
            throw new InvalidDataException();

        string value = await response.Content.ReadAsStringAsync();
        using JsonDocument document = JsonDocument.Parse(value);
        JsonElement data = document.RootElement;
        string? receipt = data.GetProperty("receipt_id").GetString();
        // The reply must describe a completed scan whose size equals the stream length and whose
        // receipt is exactly 32 hex characters.
        if (data.GetProperty("state").GetString() != "completed" ||
            data.GetProperty("kind").GetString() != "scan" ||
            data.GetProperty("size").GetInt64() != zip.Length ||
            receipt is null || !Regex.IsMatch(receipt, "^[a-fA-F0-9]{32}$"))
            throw new InvalidDataException();

        // Sending the form read the stream to its end, so it is rewound before hashing; the stream
        // therefore has to be seekable.
        zip.Position = 0;
        string local = Convert.ToHexString(await SHA256.HashDataAsync(zip));
        // ToHexString yields uppercase hex, so the server's digest is compared case-insensitively.
        if (!string.Equals(data.GetProperty("sha256").GetString(), local,
            StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException();

        return receipt;
    }

    /// <summary>
    /// Import the WebView cookies for the given route into an HttpClient.
    /// </summary>
    private async Task<HttpClient> ClientAsync(string route)
    {
        CookieContainer cookies = new();
        IReadOnlyList<CoreWebView2Cookie> live = await browser.CookieManager.GetCookiesAsync(Origin + route);
        foreach (CoreWebView2Cookie cookie in live)
        {
            // Each cookie is registered under the origin root with its own path, so the container
            // sends it only to matching paths.
            cookies.Add(new Uri(Origin), new Cookie(cookie.Name, cookie.Value, cookie.Path)
            {
                Secure = cookie.IsSecure,
            });
        }

        HttpClientHandler handler = new()
        {
            AllowAutoRedirect = false,
            CookieContainer = cookies,
        };
        // Responses larger than 64 KiB fail when buffered.
        return new HttpClient(handler)
        {
            BaseAddress = new Uri(Origin),
            Timeout = TimeSpan.FromSeconds(90),
            MaxResponseContentBufferSize = 64 * 1024,
            DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } },
        };
    }
}
