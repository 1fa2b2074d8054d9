/*
 * Opens one InsERT.GT COM session and runs callers' work against it on a single STA thread through
 * StaComExecutor. The first InvokeAsync or RunAsync call creates the InsERT.GT object and
 * configures the connection, either from a Sfera config file or from the SQL options. It then sets
 * the operator, starts Sfera and caches the started object in _subiekt for later calls. Passwords
 * pass through InsERT.Dodatki's Szyfruj before being assigned. Dispose works on the same STA
 * thread: it ends Sfera unless LeaveRunningOnDispose is set, releases the COM object and then
 * shuts down the executor.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zamowienia.App;

/// <summary>Sesja InsERT.GT w wątku STA.</summary>
[SupportedOSPlatform("windows")]
public sealed class SubiektSferaSession : IDisposable
{
    private readonly SubiektOptions _options;
    /// <summary>
    /// Owns the STA thread; _subiekt is only created, used and released inside delegates run by it.
    /// </summary>
    private readonly StaComExecutor _sta = new();
    /// <summary>
    /// Holds the object returned by Uruchom, not the InsERT.GT object created before it; stays null
    /// until the first successful start.
    /// </summary>
    private dynamic? _subiekt;
    private bool _disposed;

    /// <summary>
    /// Gdy ustawione, zamknięcie sesji nie wywołuje <c>Zakoncz</c> (Sfera pozostaje uruchomiona).
    /// </summary>
    public bool LeaveRunningOnDispose { get; set; }

    /// <summary>
    /// Gdy ustawione, Sfera jest uruchamiana w trybie 2 zamiast w tle.
    /// </summary>
    public bool PreferVisibleUi { get; set; }

    public SubiektSferaSession(SubiektOptions options) => _options = options;

    /// <summary>
    /// The delegate runs on the STA thread, so EnsureSubiekt and action share that thread. The
    /// first call may start Sfera before action runs.
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<dynamic, T> action, CancellationToken ct = default) =>
        _sta.InvokeAsync<T>(() => action(EnsureSubiekt()), ct);

    /// <summary>
    /// Adapts a void action to InvokeAsync by returning null, so both paths share the same startup
    /// and threading.
    /// </summary>
    public Task RunAsync(Action<dynamic> action, CancellationToken ct = default) =>
        InvokeAsync<object?>(s =>
        {
            action(s);
            return null;
        }, ct);

    private dynamic EnsureSubiekt()
    {
        // Once a start has succeeded, later calls reuse the session. After a failed start it stays
        // null, so the next call tries again from scratch.
        if (_subiekt is not null)
            return _subiekt;

        object? created;
        try { created = Microsoft.VisualBasic.Interaction.CreateObject("InsERT.GT"); }
        catch (Exception ex) { throw new InvalidOperationException("Brak COM InsERT.GT — zainstaluj Subiekt GT i Sferę.", ex); }

        dynamic subiekt = created
            ?? throw new InvalidOperationException("Nie udało się utworzyć obiektu InsERT.GT.");

        try
        {
            subiekt.Produkt = InsERTGtConstants.ProduktSubiekt;
            string? cfg = _options.SferaConfigPath?.Trim();
            // The config file is used only when its path is non-blank and the file exists;
            // otherwise the server, database and authentication settings come from the options.
            if (!string.IsNullOrEmpty(cfg) && File.Exists(cfg))
            {
                subiekt.Wczytaj(cfg);
            }
            else
            {
                subiekt.Serwer = _options.SqlServer;
                subiekt.Baza = _options.Database;
                if (_options.IntegratedSecurity)
                {
                    subiekt.Autentykacja = InsERTGtConstants.AutentykacjaWindows;
                    subiekt.Uzytkownik = "";
                    subiekt.UzytkownikHaslo = EncryptPassword("");
                }
                else
                {
                    subiekt.Autentykacja = InsERTGtConstants.AutentykacjaMieszana;
                    subiekt.Uzytkownik = _options.SqlUser;
                    subiekt.UzytkownikHaslo = EncryptPassword(_options.SqlPassword);
                }
            }

            if (!string.IsNullOrWhiteSpace(_options.Operator))
                subiekt.Operator = _options.Operator.Trim();
            // Hasło operatora — zawsze przez Szyfruj(); niezależnie od SQL (operator ≠ konto SQL).
            if (!string.IsNullOrWhiteSpace(_options.OperatorPassword))
                subiekt.OperatorHaslo = EncryptPassword(_options.OperatorPassword);

            // Operator matching is added only when an operator name was supplied, mirroring the
            // condition that sets subiekt.Operator.
            int dopasuj = InsERTGtConstants.UruchomDopasuj;
            if (!string.IsNullOrWhiteSpace(_options.Operator))
                dopasuj |= InsERTGtConstants.UruchomDopasujOperatora;

            // Tryb uruchomienia: 2 przy widocznym interfejsie, 6 w tle, w pozostałych przypadkach 0.
            int tryb = PreferVisibleUi ? InsERTGtConstants.UruchomNowy
                : _options.RunInBackground ? InsERTGtConstants.UruchomNowy | InsERTGtConstants.UruchomWTle
                : InsERTGtConstants.Uruchom;
            try
            {
                _subiekt = subiekt.Uruchom(dopasuj, tryb);
            }
            catch (COMException ex)
            {
                throw new InvalidOperationException(
                    $"Błąd uruchomienia Sfery (0x{ex.ErrorCode:X8}): {ex.Message}",
                    ex);
            }
        }
        catch
        {
            // A failed setup or start releases the InsERT.GT object, so a retry does not leak it.
            ComRelease.SafeRelease(created);
            throw;
        }

        // Reaching this line means Uruchom returned without throwing, so _subiekt has just been
        // assigned.
        return _subiekt!;
    }

    private static string EncryptPassword(string plain)
    {
        // An empty or null password returns an empty string without creating InsERT.Dodatki, which
        // covers the integrated-security case.
        if (string.IsNullOrEmpty(plain))
            return string.Empty;
        dynamic dodatki;
        try { dodatki = Microsoft.VisualBasic.Interaction.CreateObject("InsERT.Dodatki"); }
        catch (Exception ex) { throw new InvalidOperationException("Brak COM InsERT.Dodatki.", ex); }
        try
        {
            return (string)dodatki.Szyfruj(plain);
        }
        finally
        {
            // A separate Dodatki object is created for each call and released in finally, even if
            // Szyfruj throws.
            ComRelease.SafeRelease(dodatki);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set before any work, so a second Dispose does nothing even if the first one
        // threw.
        _disposed = true;
        try
        {
            _sta.Invoke(() =>
            {
                if (_subiekt is not null)
                {
                    // Zakoncz and the release are wrapped separately, so a failure in Zakoncz
                    // still lets the object be released and nulled.
                    if (!LeaveRunningOnDispose)
                    {
                        try
                        {
                            _subiekt.Zakoncz();
                        }
                        catch
                        {
                            // ignored
                        }
                    }

                    try
                    {
                        ComRelease.SafeRelease(_subiekt);
                    }
                    catch
                    {
                        // ignored
                    }

                    _subiekt = null;
                }
            });
        }
        finally
        {
            // The executor is disposed in finally, so its thread is shut down even when Invoke
            // throws.
            _sta.Dispose();
        }
    }
}
