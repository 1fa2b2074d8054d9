namespace Zamowienia.App;

/// <summary>Ustawienia połączenia odczytane z subiekt.xml (puste = brak).</summary>
public sealed class SubiektXmlConfig
{
    public string? SqlServer { get; set; }
    public string? Database { get; set; }
    public string? SqlLoginHint { get; set; }
    public string? AuthMode { get; set; }
}
