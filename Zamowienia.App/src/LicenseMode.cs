/*
 * Three license modes with fixed integer values 0 to 2, Trial being last.
 */
namespace Zamowienia.App;

public enum LicenseMode
{
  OneTime = 0,
  Subscription = 1,
  Trial = 2
}
