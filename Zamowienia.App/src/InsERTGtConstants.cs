/*
 * Holds named integer constants in separate groups; values such as 0 and 2 repeat across groups,
 * so constants from different groups are not interchangeable.
 */
namespace Zamowienia.App;

internal static class InsERTGtConstants
{
  public const int ProduktSubiekt = 1;

  public const int AutentykacjaMieszana = 0;
  public const int AutentykacjaWindows = 1;

  public const int UruchomDopasuj = 0;
  public const int UruchomDopasujOperatora = 2;

  public const int Uruchom = 0;
  public const int UruchomNowy = 2;
  public const int UruchomWTle = 4;

  /// <summary>
  /// DokumentZD is the only negative constant here.
  /// </summary>
  public const int DokumentZD = -7;
}
