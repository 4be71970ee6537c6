/*
 * Declares an Avalonia user control that builds its content from paired markup.
 */
using Avalonia.Controls;

namespace DorriRix.Views.Panels;

public partial class DialogPanels : UserControl
{
    /// <summary>
    /// InitializeComponent loads the markup; without it the control stays empty.
    /// </summary>
    public DialogPanels() => InitializeComponent();
}
