using System.Runtime.InteropServices;

namespace Zamowienia.App;

public static class ComRelease
{
    /// <summary>Zwalnia obiekt COM; błędy są pomijane.</summary>
    public static void SafeRelease(object? o)
    {
        try
        {
            if (o is not null && Marshal.IsComObject(o))
                Marshal.ReleaseComObject(o);
        }
        catch
        {
            // ignored
        }
    }
}
