// Stand-in for what WinUI's XAML compiler generates from src/*.xaml. Only the compile check in
// .ci/run uses it (through stubs/CompileCheck.targets); the real build on Windows generates these
// members itself.
using Microsoft.UI.Xaml.Controls;

namespace Jalnodor.PrintHost;

public sealed partial class MainWindow
{
    // Named by x:Name="PrintCanvas" in MainWindow.xaml; the generated code sets it on load.
    private Canvas PrintCanvas = null!;

    private void InitializeComponent()
    {
    }
}

#if !DISABLE_XAML_GENERATED_MAIN
// The XAML compiler generates its own Program when the define is missing; this one clashes with
// src/Program.cs the same way, so the check fails as the real build would.
public static class Program
{
}
#endif
