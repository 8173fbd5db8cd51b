/*
 * Starts the scanner window on an STA thread and reads embedded resources, including localized
 * strings that are parsed from strings.json on each lookup.
 */
using System.Globalization;
using System.Text.Json;

namespace BeltaNex.Scanner;

internal static class Program
{
    [STAThread]
    private static void Main() { ApplicationConfiguration.Initialize(); Application.Run(new ScannerWindow()); }
    internal static Stream Asset(string name) => typeof(Program).Assembly.GetManifestResourceStream("scanner." + name) ?? throw new FileNotFoundException();
    internal static string Text(string key)
    {
        using Stream stream = Asset("strings.json");
        using JsonDocument document = JsonDocument.Parse(stream);
        // An unlisted UI language gives -1, which Math.Max turns into 0, so English is the
        // fallback.
        int index = Array.IndexOf(new[] { "en", "pl", "es", "fr", "de", "zh" }, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        return document.RootElement.GetProperty(key)[Math.Max(0, index)].GetString()!;
    }
}
