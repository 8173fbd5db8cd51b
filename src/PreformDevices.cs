/*
 * Fetches the device list from a local HTTP service on the loopback address and checks the JSON
 * shape. Each usable device becomes a small JSON object with a numbered alias and a fixed set of
 * short scalar fields, up to 32 entries.
 */
using System.Text.Json;

namespace BeltaNex.Scanner;

internal static class PreformDevices
{
    internal static async Task<List<JsonElement>> ListAsync(CancellationToken token)
    {
        // Proxy, redirects and cookies are disabled, so the request goes only to the given
        // loopback URL.
        using var handler = new HttpClientHandler() { UseProxy = false, AllowAutoRedirect = false, UseCookies = false };
        // A two-second timeout and a 512 KiB body cap make the call throw rather than wait or
        // buffer more.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2), MaxResponseContentBufferSize = 512 * 1024 };
        using var reply = await client.GetAsync("http://127.0.0.1:44388/v1/device/list/", token);
        reply.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await reply.Content.ReadAsByteArrayAsync(token));
        List<JsonElement> output = [];
        // A missing or non-array "devices" property fails the whole call, while bad single entries
        // below are only skipped.
        if (!document.RootElement.TryGetProperty("devices", out JsonElement devices) || devices.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Invalid PreForm response");
        }
        foreach (JsonElement device in devices.EnumerateArray())
        {
            if (device.ValueKind != JsonValueKind.Object || !device.TryGetProperty("id", out JsonElement identifier) || identifier.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            if (device.TryGetProperty("device_type", out JsonElement type) && type.ValueKind == JsonValueKind.String && string.Equals(type.GetString(), "group", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Aliases count kept devices only: if the first entry is skipped, the second becomes
            // "preform-1".
            Dictionary<string, object?> normalized = new()
            {
                ["device_id_alias"] = "preform-" + (output.Count + 1)
            };
            foreach (string key in new[] { "product_name", "status", "ready_to_print_now", "tank_material_code", "device_type", "firmware_version" })
            {
                // Keeps numbers, booleans and strings of at most 128 characters; other kinds and
                // longer strings are dropped.
                if (device.TryGetProperty(key, out JsonElement value) && (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False || (value.ValueKind == JsonValueKind.String && value.GetString() is { Length: <= 128 })))
                {
                    // Clone keeps the value usable after the document is disposed.
                    normalized[key] = value.Clone();
                }
            }
            output.Add(JsonSerializer.SerializeToElement(normalized));
            if (output.Count == 32) {
                break;
            }
        }
        return output;
    }
}
