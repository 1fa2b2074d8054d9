/*
 * Checks that an expired subscription check puts WYGASŁA and its expiry date into the status bar
 * text.
 */
using Zamowienia.App;

namespace Zamowienia.Tests;

public class ProgramStartTests
{
    [Fact]
    public void StatusBar_SaysWhyTheLicenceIsLocked()
    {
        var r = new LicenseCheckResult { Ok = false, Expired = true, Expires = new DateTime(2026, 1, 31), Mode = LicenseMode.Subscription };
        Assert.Contains("WYGASŁA 2026-01-31", r.FormatStatusBar());
    }
}
