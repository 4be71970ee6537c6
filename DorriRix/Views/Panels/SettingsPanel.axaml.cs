/*
 * Connects the panel's two buttons to outside handlers. Browse raises an event for the host, and
 * Load passes the trimmed typed path to the main view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DorriRix.ViewModels;

namespace DorriRix.Views.Panels;

public partial class SettingsPanel : UserControl
{
    public event EventHandler? BrowseRequested;
    public event EventHandler? ImageOpened;

    public SettingsPanel()
    {
        InitializeComponent();

        var btnBrowse = this.FindControl<Button>("BtnBrowseFile");
        // Browse does not choose a file itself; it only raises BrowseRequested for the host to
        // handle.
        if (btnBrowse != null) btnBrowse.Click += (_, _) => BrowseRequested?.Invoke(this, EventArgs.Empty);

        var btnLoad = this.FindControl<Button>("BtnLoadImage");
        if (btnLoad != null) btnLoad.Click += (_, _) => OpenTypedPath();
    }

    public string PathText
    {
        // A missing box or null text gives an empty string, so the Trim call later is safe.
        get => this.FindControl<TextBox>("TxtImagePath")?.Text ?? "";
        set
        {
            var box = this.FindControl<TextBox>("TxtImagePath");
            if (box != null) box.Text = value;
        }
    }

    private void OpenTypedPath()
    {
        var p = PathText.Trim();
        if (p.Length == 0) return;
        // Blank input, or a DataContext that is not MainViewModel, returns silently, so
        // ImageOpened is not raised.
        if (DataContext is not MainViewModel vm) return;
        vm.LoadImageFile(p);
        ImageOpened?.Invoke(this, EventArgs.Empty);
    }
}
