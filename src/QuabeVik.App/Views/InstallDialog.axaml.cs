/*
 * Code-behind for the install dialog, which closes the window or writes text to the system
 * clipboard when its attached view model raises the matching request.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using QuabeVik.App.ViewModels;

namespace QuabeVik.App.Views;

public partial class InstallDialog : Window
{
    public InstallDialog()
    {
        InitializeComponent();
        // Hooks are attached only when the DataContext becomes an InstallDialogViewModel, since
        // another context type is ignored.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is InstallDialogViewModel vm)
            {
                vm.CloseRequested += Close;
                vm.CopyRequested += async text =>
                {
                    // If no clipboard is available, the copy is silently skipped.
                    var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (clipboard != null)
                        await clipboard.SetTextAsync(text);
                };
            }
        };
    }

    private async void OnCopyAllGuide(string text)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard != null)
            await clipboard.SetTextAsync(text);
    }
}
