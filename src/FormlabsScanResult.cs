/*
 * Immutable record pairing a scan outcome string with a printer count.
 */
namespace BeltaNex.Scanner;

internal sealed record FormlabsScanResult(string Outcome, int Printers);
