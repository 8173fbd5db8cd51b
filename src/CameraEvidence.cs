namespace BeltaNex.Scanner;

/// <summary>
/// One camera read as CameraHttp or CameraRtc reports it; byte arrays go to the page as base64.
/// </summary>
internal sealed record CameraEvidence(string Transport, string Path, string Variant, Dictionary<string, object> Details, byte[]? Jpeg, byte[]? Encoded, string? Codec);
