/*
 * A window whose contents come entirely from its paired markup file.
 */
using Avalonia.Controls;

namespace DorriRix.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads that markup, so its controls exist only after this call.
        InitializeComponent();
    }
}
