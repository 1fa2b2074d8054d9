/*
 * Three admin scopes numbered 0 to 2; All is its own value, not a combination of the other two.
 */
#nullable enable


namespace Zamowienia.App;

public enum AdminScope
{
    Handel = 0,
    Baza = 1,
    All = 2,
}
