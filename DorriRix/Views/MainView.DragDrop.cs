using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using DorriRix.ViewModels;

namespace DorriRix.Views;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Files dragged over the view are accepted as a copy; anything else is refused.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        if (DataContext is not MainViewModel || e.DataTransfer?.Contains(DataFormat.File) != true)
        {
            e.DragEffects = DragDropEffects.None;
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>끌어다 놓은 영상 파일을 연다(파일 고르기로 연 것과 같다).</summary>
    private void OnFileDrop(object? sender, DragEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        var paths = EnumerateDroppedPaths(e);
        // An empty result leaves the event unhandled so nothing is added for drops of non-file
        // data.
        if (paths.Length > 0)
        {
            vm.AddImageFiles(paths);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns an empty array rather than null when there is no transfer data or no file items, so
    /// callers only test Length.
    /// </summary>
    private static string[] EnumerateDroppedPaths(DragEventArgs e)
    {
        if (e.DataTransfer?.TryGetFiles() is not { } items) return Array.Empty<string>();
        var result = new System.Collections.Generic.List<string>();
        foreach (var item in items)
        {
            // Only files on this machine are kept; folders and items without a local path (for
            // example from a phone's content provider) are dropped.
            if (item is IStorageFile && item.TryGetLocalPath() is { } path)
                result.Add(path);
        }
        return result.ToArray();
    }
}
