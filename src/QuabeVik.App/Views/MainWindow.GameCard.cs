/*
 * Builds one game card in code: a fixed-width column with an overlay grid of cover art and action
 * buttons on top and the game name below. Every visual binds by property name (Cover, Name,
 * IsInstalledBucket, IsBusy) to whatever item is the card's DataContext. Commands are not read
 * from that item. WindowCommand finds them on the enclosing window's DataContext, and an empty
 * Binding passes the item itself as the command parameter. Icons come from application resources
 * through FindAppResource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using QuabeVik.App.I18n;
using QuabeVik.App.ViewModels;

namespace QuabeVik.App.Views;

public partial class MainWindow : Window
{
    // Card shown for each game in the games grid.
    internal static Control BuildGameCard()
    {
        // Outer vertical stack with the overlay grid first and the name underneath. The width of
        // 170, less the grid's 10 + 10 side margins, leaves 150, which matches the cover frame's
        // width and the name's MaxWidth.
        var card = new StackPanel
        {
            Width = 170,
            Margin = new Thickness(0, 0, 10, 14)
        };

        // No rows or columns are defined, so every child shares one cell and later children paint
        // over earlier ones. The order is cover button, then corner buttons, then the installing
        // notice on top.
        var grid = new Grid { Margin = new Thickness(10, 10, 10, 0) };
        card.Children.Add(grid);

        // Cover art button
        var coverButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Padding = new Thickness(0)
        };
        coverButton.Bind(Button.CommandProperty, WindowCommand("OpenAppCommand"));
        // A Binding with no path binds to the DataContext itself, so the command receives the
        // whole item rather than one of its properties.
        coverButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(coverButton);

        // Fixed 150 by 210 frame. ClipToBounds trims the UniformToFill cover, which fills the
        // frame and can overflow along one axis.
        var coverBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF333333u),
            ClipToBounds = true,
            Width = 150,
            Height = 210,
            BorderBrush = new ImmutableSolidColorBrush(0xFF000000u),
            BorderThickness = new Thickness(1)
        };
        coverButton.Content = coverBorder;

        var coverPanel = new Panel();
        coverBorder.Child = coverPanel;

        var placeholder = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://QuabeVik.App/Assets/me2.png"))),
            Height = 100,
            Opacity = 0.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The placeholder shows only while Cover is null. The cover is added after it, so a loaded
        // icon paints over it.
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("Cover") { Converter = ObjectConverters.IsNull });
        coverPanel.Children.Add(placeholder);

        var cover = new Image { Stretch = Stretch.UniformToFill };
        // While Cover is null the Image has no source and draws nothing, so only the placeholder
        // beneath it is seen.
        cover.Bind(Image.SourceProperty, new Binding("Cover"));
        coverPanel.Children.Add(cover);

        // More button (installed games)
        var moreButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            Content = FindAppResource("icon.more")
        };
        moreButton.Classes.Add("iconlist");
        // Top-right corner. It shows for the same items as the delete button and sends the same
        // OpenAppCommand as the cover.
        moreButton.Bind(Visual.IsVisibleProperty, new Binding("IsInstalledBucket"));
        moreButton.Bind(Button.CommandProperty, WindowCommand("OpenAppCommand"));
        moreButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(moreButton);

        // Delete button (installed games)
        var deleteButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 4, 4),
            Content = FindAppResource("icon.trash")
        };
        deleteButton.Classes.Add("iconlist");
        // Delete and download sit in the same corner. Their visibility bindings are opposite on
        // IsInstalledBucket, so only one ever shows.
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("IsInstalledBucket"));
        // The leading "!" negates the bound bool, so the button is disabled while IsBusy is true.
        deleteButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        deleteButton.Bind(Button.CommandProperty, WindowCommand("UninstallGameCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(deleteButton);

        // Download button (games not installed yet)
        var downloadButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 4, 4),
            Content = FindAppResource("icon.download")
        };
        downloadButton.Classes.Add("iconlist");
        downloadButton.Bind(Visual.IsVisibleProperty, new Binding("!IsInstalledBucket"));
        downloadButton.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        downloadButton.Bind(Button.CommandProperty, WindowCommand("InstallGameCommand"));
        downloadButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(downloadButton);

        // Installing notice
        var installingBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0xB3202020u),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Added last to the grid, so while IsBusy is true it sits centred over both the cover and
        // the buttons.
        installingBorder.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
        grid.Children.Add(installingBorder);

        var installingText = new TextBlock
        {
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFF5F5F5u)
        };
        // ProvideValue can return either a binding or a plain value. A binding is attached so the
        // text follows its changes. Anything else is converted to text once, and null leaves the
        // text empty.
        var installingValue = new LocalizeExtension("games_installing").ProvideValue(null!);
        if (installingValue is IBinding installingBinding)
            installingText.Bind(TextBlock.TextProperty, installingBinding);
        else
            installingText.Text = installingValue?.ToString();
        installingBorder.Child = installingText;

        // Game name
        var nameText = new TextBlock
        {
            FontSize = 13,
            Foreground = new ImmutableSolidColorBrush(0xFFF5F5F5u),
            Margin = new Thickness(12, 4, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 150
        };
        // Names wider than 150 are cut at a character boundary and end with an ellipsis.
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        card.Children.Add(nameText);

        return card;
    }

    private static Binding WindowCommand(string commandName)
    {
        // For "InstallGameCommand" the path becomes DataContext.InstallGameCommand, read from the
        // nearest Window ancestor. The path therefore resolves only after the card is attached
        // beneath a Window.
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window)
            }
        };
    }

    private static object? FindAppResource(string key)
    {
        // Returns null when there is no current application, and the button is then left without
        // icon content.
        return Application.Current?.FindResource(key);
    }
}
