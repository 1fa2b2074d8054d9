/*
 * Checks that a set of connection settings works by validating the required fields, copying them
 * into a fresh options object forced to run in the background, and opening a session that invokes
 * one trivial delegate. The private probe wrapper owns that session and releases it on disposal,
 * swallowing any disposal error.
 */
using System.Runtime.Versioning;

namespace Zamowienia.App;

[SupportedOSPlatform("windows")]
public static class SubiektLoginProbe
{
    public static async Task TestAsync(
        SubiektOptions options,
        CancellationToken ct = default)
    {
        // Missing server, database or operator fail here before any session is created, checked in
        // that order.
        if (string.IsNullOrWhiteSpace(options.SqlServer))
        {
            throw new InvalidOperationException("Brak serwera SQL.");
        }

        if (string.IsNullOrWhiteSpace(options.Database))
        {
            throw new InvalidOperationException("Brak bazy Subiekta.");
        }

        if (string.IsNullOrWhiteSpace(options.Operator))
        {
            throw new InvalidOperationException("Podaj operatora Subiekta.");
        }

        // A new object keeps the forced background setting from changing the caller's options.
        var probeOptions = new SubiektOptions
        {
            SqlServer = options.SqlServer,
            Database = options.Database,
            SqlUser = options.SqlUser,
            SqlPassword = options.SqlPassword,
            IntegratedSecurity = options.IntegratedSecurity,
            Operator = options.Operator,
            OperatorPassword = options.OperatorPassword,
            SferaConfigPath = options.SferaConfigPath,
            RunInBackground = true
        };

        // Await using runs DisposeAsync even when connecting throws or is cancelled.
        await using var probe = new AsyncSferaProbe(probeOptions);
        await probe.ConnectAsync(ct);
    }

    private sealed class AsyncSferaProbe : IAsyncDisposable
    {
        private readonly SubiektOptions options;
        private SubiektSferaSession? session;

        public AsyncSferaProbe(SubiektOptions options)
        {
            this.options = options;
        }

        public async Task ConnectAsync(CancellationToken ct)
        {
            // The session is stored in the field before invoking, so disposal can release it if
            // the invocation fails.
            session = new SubiektSferaSession(options)
            {
                LeaveRunningOnDispose = true
            };

            // The delegate ignores its argument, so success means only that the invocation
            // completed without throwing.
            await session.InvokeAsync(_ => true, ct);
        }

        public ValueTask DisposeAsync()
        {
            // Swallowing disposal errors keeps them from replacing an exception already thrown by
            // connecting.
            try
            {
                session?.Dispose();
            }
            catch
            {
            }

            // With the field cleared, a second DisposeAsync call does nothing.
            session = null;
            return ValueTask.CompletedTask;
        }
    }
}
