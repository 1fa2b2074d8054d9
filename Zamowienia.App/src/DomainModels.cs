/*
 * Holds two plain data types: a record describing a created ZD document, and a progress snapshot.
 */
namespace Zamowienia.App;

public sealed record ZdUtworzony(int DostawcaId, string DostawcaSymbol, int DokumentId, string NumerPelny, int LiczbaPozycji);

public sealed class ProgressReport
{
    public int Current { get; init; }
    public int Total { get; init; }
    public string Etap { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>
    /// A zero total yields 0, not a division error.
    /// </summary>
    public double Percent => Total > 0 ? 100.0 * Current / Total : 0;
}
