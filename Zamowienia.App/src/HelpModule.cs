/*
 * Two help modules with explicit values, so their numbers stay fixed if members are reordered.
 */
#nullable enable


namespace Zamowienia.App;

public enum HelpModule
{
    Aplikacja = 0,
    Zaplecze = 1,
}
