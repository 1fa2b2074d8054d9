/*
 * Picks one of three stock figures; Stan, at 0, is the enum's default value.
 */
#nullable enable

namespace Zamowienia.App;

public enum StockMetric
{
  Stan = 0,
  StanWolny = 1,
  StanRezerwacja = 2
}
