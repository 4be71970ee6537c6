using Avalonia.Controls;

namespace DorriRix.Views.Panels;

public partial class SettingsPanel : UserControl
{
}
