namespace Melronex.Browser;

public partial class MainWindow
{
    private sealed partial record DomImageSnapshot;
}
