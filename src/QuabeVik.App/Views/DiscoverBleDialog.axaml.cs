/*
 * Avalonia window that closes itself when a DiscoverBleViewModel set as its data context raises
 * CloseRequested.
 */
using Avalonia.Controls;
using QuabeVik.App.ViewModels;

namespace QuabeVik.App.Views;

public partial class DiscoverBleDialog : Window
{
    public DiscoverBleDialog()
    {
        InitializeComponent();
        // Wiring happens on data context change, so a view model assigned after construction still
        // gets hooked up.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is DiscoverBleViewModel vm)
                vm.CloseRequested += Close;
        };
    }
}
