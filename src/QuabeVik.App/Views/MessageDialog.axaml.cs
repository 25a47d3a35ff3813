/*
 * Shows a title and message in a window, setting the title on the caption too, and closes from a
 * routed-event handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuabeVik.App.I18n;

namespace QuabeVik.App.Views;

public partial class MessageDialog : Window
{
    public MessageDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chaining to this() runs InitializeComponent first, so TitleText and MessageText exist before
    /// they are assigned.
    /// </summary>
    public MessageDialog(string title, string message) : this()
    {
        TitleText.Text = title;
        MessageText.Text = message;
        Title = title;
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
