/*
 * Pairs a list of items to order with three diagnostic counts from an analysis.
 */
namespace Zamowienia.App;

public sealed record AnalysisDiagnostics(
    int LowStock,
    int LowStockWithSales,
    int LowStockWithSalesAndSupplier);

public sealed record AnalysisResult(
    IReadOnlyList<TowarDoZamowienia> Items,
    AnalysisDiagnostics Diagnostics);
