// TEMPORARY skeleton so the program compiles while the gaps are filled; each class moves to its own file.
namespace Zamowienia.App;
public sealed class HelpForm : Form { public HelpForm(HelpModule module) { } }
public sealed class SalesInformatorForm : Form { public SalesInformatorForm(MonthlySalesInfo data, string horyzontOpis) { } }
public sealed class ProductUnitsForm : Form { public ProductUnitsForm(SubiektOptions subiekt, ProductUnitsEditModel model) { } }
