/*
 * Builds the whole main window in code instead of markup. InitializeComponent sets up a name
 * scope, window properties, key bindings and styles. It then fills a fixed 1440 by 999 stage Grid
 * with a background image, the top bar, the workspace canvas and the guide overlay, and wraps the
 * stage in a Viewbox. Controls later in the stage draw over earlier ones. Most controls get their
 * data through bindings resolved against the inherited DataContext. Controls that other code must
 * reach are registered by name through Named and also kept in internal fields.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using QuabeVik.Editor.ViewModels;

namespace QuabeVik.Editor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefix for the embedded avares resources, shared by the window icon and LoadBitmap. For
    /// example, "main.png" resolves to this prefix followed by main.png.
    /// </summary>
    private const string AssetRoot = "avares://QuabeVik.Editor/Assets/";

    /// <summary>
    /// The accent colour is reused by the primary buttons, the status text and the guide highlight
    /// and bubble borders.
    /// </summary>
    private static readonly IBrush AccentBrush = Brush.Parse("#20D985");
    private static readonly IBrush TextBrush = Brush.Parse("#EDEDED");
    private static readonly IBrush RulerBrush = Brush.Parse("#141414");

    /// <summary>
    /// Each of these fields is null until InitializeComponent has run the matching Build method.
    /// Only after that do they point at live controls.
    /// </summary>
    internal Button GuideOpenButton = null!;
    internal ItemsControl GuideFrontCells = null!;
    internal Button GuideLeftElecButton = null!;
    internal StackPanel GuideInspectorPanel = null!;
    internal Button GuideAddShakeButton = null!;
    internal Button GuidePlayButton = null!;
    internal ScrollViewer RulerScroll = null!;
    internal ScrollViewer HeaderScroll = null!;
    internal ScrollViewer LanesScroll = null!;
    internal Grid GuideOverlay = null!;
    internal Canvas GuideCanvas = null!;
    internal Avalonia.Controls.Shapes.Path GuideMask = null!;
    internal Border GuideHighlight = null!;
    internal Border GuideBubble = null!;
    internal TextBlock GuideBubbleText = null!;
    internal Button GuideSkipButton = null!;
    internal Button GuidePrevButton = null!;
    internal Button GuideNextButton = null!;

    /// <summary>
    /// Call this once at construction. The name scope must be attached before any Build method
    /// runs, because Named looks it up on the window. Complete is called last, after every element
    /// has been registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        this.Bind(TitleProperty, new Binding("TitlePath") { StringFormat = "QuabeVik 效果编辑器 - {0}" });
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetRoot + "icon.png")));
        Width = 1280;
        Height = 900;
        MinWidth = 1040;
        MinHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        KeyBindings.Add(CreateKeyBinding("Ctrl+Z", "UndoCommand"));
        KeyBindings.Add(CreateKeyBinding("Ctrl+Y", "RedoCommand"));

        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#252627"), 0),
                new GradientStop(Color.Parse("#151516"), 0.55),
                new GradientStop(Color.Parse("#101011"), 1),
            }
        };

        AddWindowStyles();

        var stage = new Grid { Width = 1440, Height = 999 };
        stage.Children.Add(new Image { Source = LoadBitmap("main.png"), Stretch = Stretch.Fill });
        stage.Children.Add(BuildTopBar());
        stage.Children.Add(BuildWorkspace());
        stage.Children.Add(BuildGuideOverlay());

        Content = new Viewbox { Stretch = Stretch.Fill, Child = stage };

        nameScope.Complete();
    }

    /// <summary>
    /// Sets the element's Name and registers it in the window's name scope, then returns it so the
    /// caller can store it in a field in the same expression. If no scope is attached, the
    /// null-conditional skips the registration and only Name is set.
    /// </summary>
    private T Named<T>(T element, string name) where T : StyledElement
    {
        element.Name = name;
        NameScope.GetNameScope(this)?.Register(name, element);
        return element;
    }

    /// <summary>
    /// Opens the named asset under AssetRoot and decodes it into a Bitmap.
    /// </summary>
    private static Bitmap LoadBitmap(string fileName) => new(AssetLoader.Open(new Uri(AssetRoot + fileName)));

    /// <summary>
    /// Parses a gesture such as "Ctrl+Z" and binds the command through the window. Source is this,
    /// so the path becomes, for example, "DataContext.UndoCommand". It is then read from the
    /// window's current DataContext.
    /// </summary>
    private KeyBinding CreateKeyBinding(string gesture, string commandPath)
    {
        var keyBinding = new KeyBinding { Gesture = KeyGesture.Parse(gesture) };
        keyBinding.Bind(KeyBinding.CommandProperty, new Binding("DataContext." + commandPath) { Source = this });
        return keyBinding;
    }

    /// <summary>
    /// Registers window-wide styles. Buttons opt in through the "primary", "ghost" or "cell" class,
    /// and TextBlocks through "title" or "sub".
    /// </summary>
    private void AddWindowStyles()
    {
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, AccentBrush),
                new Setter(TemplatedControl.ForegroundProperty, Brush.Parse("#0B0B0B")),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 7)),
                new Setter(TemplatedControl.FontSizeProperty, 16.0),
            }
        });
        // The hover colour is set on the ContentPresenter inside the button template, because the
        // theme paints pointer-over state there. A setter on Button.Background alone would not
        // change the hover look.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#1BC178")) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, TextBrush),
                new Setter(TemplatedControl.BorderBrushProperty, Brush.Parse("#5A5A5A")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 6)),
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brush.Parse("#242424")) }
        });
        // Cell buttons are bare hit areas. They have no padding, border or background and show a
        // hand cursor, so only their content is drawn.
        Styles.Add(new Style(x => x.OfType<Button>().Class("cell"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // Keeps the template's presenter transparent as well, so nothing but the content pad shows
        // behind a cell.
        Styles.Add(new Style(x => x.OfType<Button>().Class("cell").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 15.0),
                new Setter(TextBlock.ForegroundProperty, TextBrush),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 10, 4, 2)),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sub"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(TextBlock.ForegroundProperty, Brush.Parse("#B3B3B3")),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 0)),
            }
        });
    }

    /// <summary>
    /// Builds the 66-unit strip at the top of the stage. Every button here except Exit is wired to
    /// a view-model command by binding.
    /// </summary>
    private Border BuildTopBar()
    {
        // Undo and redo bind IsEnabled to CanUndo and CanRedo, alongside their commands.
        var undoButton = new Button { Classes = { "ghost" }, Content = "↶", FontSize = 18 };
        ToolTip.SetTip(undoButton, "撤销 (Ctrl+Z)");
        undoButton.Bind(Button.CommandProperty, new Binding("UndoCommand"));
        undoButton.Bind(InputElement.IsEnabledProperty, new Binding("CanUndo"));

        // Open is kept in a field and registered by name so other code can find it by that name.
        GuideOpenButton = Named(new Button { Classes = { "primary" }, Content = "载入" }, "GuideOpenButton");
        GuideOpenButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));

        var saveButton = new Button { Classes = { "primary" }, Content = "保存" };
        saveButton.Bind(Button.CommandProperty, new Binding("SaveCommand"));

        var newButton = new Button { Classes = { "primary" }, Content = "新建" };
        newButton.Bind(Button.CommandProperty, new Binding("NewEffectCommand"));

        var saveAsButton = new Button { Classes = { "primary" }, Content = "另存为" };
        saveAsButton.Bind(Button.CommandProperty, new Binding("SaveAsCommand"));

        var exitButton = new Button { Classes = { "ghost" }, Content = "退出" };
        // Exit is the only top-bar button that uses a Click handler, OnExit, instead of a bound
        // command.
        exitButton.Click += OnExit;

        var redoButton = new Button { Classes = { "ghost" }, Content = "↷", FontSize = 18 };
        ToolTip.SetTip(redoButton, "重做 (Ctrl+Y)");
        redoButton.Bind(Button.CommandProperty, new Binding("RedoCommand"));
        redoButton.Bind(InputElement.IsEnabledProperty, new Binding("CanRedo"));

        // The display order comes from the Children list, not from the order the buttons were
        // created. Undo is leftmost, redo is rightmost, and the file buttons sit between them.
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { undoButton, newButton, GuideOpenButton, saveButton, saveAsButton, exitButton, redoButton }
        };

        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Height = 66,
            Background = Brushes.Transparent,
            Child = buttons
        };
    }

    /// <summary>
    /// Lays out the device pictures, the cell grids, the electrical pads, the inspector and the
    /// timeline. Each is placed at a fixed Canvas position in stage units.
    /// </summary>
    private Canvas BuildWorkspace()
    {
        var canvas = new Canvas();

        var frontImage = new Image { Source = LoadBitmap("left.png"), Width = 399 };
        Canvas.SetLeft(frontImage, 80);
        Canvas.SetTop(frontImage, 166);
        canvas.Children.Add(frontImage);

        // The front cell grid is 122 by 188 and sits on top of the front image. It binds to
        // FrontCells and shares its panel and item template with the back grid.
        GuideFrontCells = Named(new ItemsControl { Width = 122, Height = 188 }, "GuideFrontCells");
        GuideFrontCells.Bind(ItemsControl.ItemsSourceProperty, new Binding("FrontCells"));
        Canvas.SetLeft(GuideFrontCells, 220);
        Canvas.SetTop(GuideFrontCells, 264.5);
        GuideFrontCells.ItemsPanel = CreateCellGridPanel();
        GuideFrontCells.ItemTemplate = CreateCellTemplate();
        canvas.Children.Add(GuideFrontCells);

        // The two electrical pads differ only in bound cell path, rotation and position. The left
        // one is at -73 degrees and the right one at 73. Only the left one is registered by name.
        GuideLeftElecButton = Named(CreateElectricalCellButton("LeftElec", -73), "GuideLeftElecButton");
        Canvas.SetLeft(GuideLeftElecButton, 140);
        Canvas.SetTop(GuideLeftElecButton, 310);
        canvas.Children.Add(GuideLeftElecButton);

        var rightElecButton = CreateElectricalCellButton("RightElec", 73);
        Canvas.SetLeft(rightElecButton, 392);
        Canvas.SetTop(rightElecButton, 310);
        canvas.Children.Add(rightElecButton);

        var backImage = new Image { Source = LoadBitmap("right.png"), Width = 276 };
        Canvas.SetLeft(backImage, 575);
        Canvas.SetTop(backImage, 162);
        canvas.Children.Add(backImage);

        // The back cell grid mirrors the front one, but binds to BackCells and is placed over the
        // back image.
        var backCells = new ItemsControl { Width = 122, Height = 188 };
        backCells.Bind(ItemsControl.ItemsSourceProperty, new Binding("BackCells"));
        Canvas.SetLeft(backCells, 655);
        Canvas.SetTop(backCells, 241.5);
        backCells.ItemsPanel = CreateCellGridPanel();
        backCells.ItemTemplate = CreateCellTemplate();
        canvas.Children.Add(backCells);

        // The inspector and timeline are added last, so they draw above the device images.
        canvas.Children.Add(BuildInspector());
        canvas.Children.Add(BuildTimeline());

        return canvas;
    }

    /// <summary>
    /// The RenderTransform rotates the button by the given angle around its own centre, because the
    /// origin is 0.5, 0.5 relative. Layout still uses the unrotated bounds.
    /// </summary>
    private static Button CreateElectricalCellButton(string cellPath, double angle)
    {
        var button = new Button
        {
            Classes = { "cell" },
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new RotateTransform(angle)
        };
        // IsEnabled and Opacity both follow the cell's IsActive, with ActiveToOpacity converting
        // the flag to an opacity. An inactive pad therefore cannot be clicked and looks different.
        button.Bind(InputElement.IsEnabledProperty, new Binding(cellPath + ".IsActive"));
        button.Bind(Visual.OpacityProperty, new Binding(cellPath + ".IsActive") { Converter = ViewModels.Converters.ActiveToOpacity });
        button.Bind(Button.CommandProperty, new Binding("ToggleCellCommand"));
        // The command parameter is the cell object itself, so ToggleCellCommand receives the cell
        // that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding(cellPath));

        var pad = new Rectangle { Width = 28.5, Height = 35.5, RadiusX = 4, RadiusY = 4 };
        // The pad's fill comes from the cell's IsChecked through CheckedToBrush, so toggling the
        // cell changes the pad's colour.
        pad.Bind(Shape.FillProperty, new Binding(cellPath + ".IsChecked") { Converter = ViewModels.Converters.CheckedToBrush });
        button.Content = pad;

        return button;
    }

    private static TextBlock CreateCaption(string styleClass, string text) =>
        new() { Classes = { styleClass }, Text = text };

    /// <summary>
    /// Returns a caption plus a NumericUpDown stacked in the given grid column. The value is
    /// clamped at 0 from below. FormatString "0" shows whole numbers only.
    /// </summary>
    private static StackPanel CreateNumberField(int column, string caption, string valuePath, decimal increment, decimal? maximum)
    {
        var field = new StackPanel();
        Grid.SetColumn(field, column);
        field.Children.Add(CreateCaption("sub", caption));

        var input = new NumericUpDown { Minimum = 0, Increment = increment, FormatString = "0" };
        // A null maximum leaves the control's default upper bound. The start and end time fields
        // pass null and step by 50. The intensity fields pass 100 and step by 5.
        if (maximum.HasValue)
            input.Maximum = maximum.Value;
        input.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
        field.Children.Add(input);

        return field;
    }

    /// <summary>
    /// Builds the 372-wide property panel at (966, 123). Its fields bind to members of
    /// SelectedTrack, so changing the selected track repoints every field.
    /// </summary>
    private StackPanel BuildInspector()
    {
        GuideInspectorPanel = Named(new StackPanel { Width = 372 }, "GuideInspectorPanel");
        Canvas.SetLeft(GuideInspectorPanel, 966);
        Canvas.SetTop(GuideInspectorPanel, 123);

        // The effect name box sits outside the details section, so it stays visible even when no
        // track is selected.
        var nameBox = new TextBox { Watermark = "效果名称", FontSize = 16, Margin = new Thickness(4, 0, 4, 6) };
        nameBox.Bind(TextBox.TextProperty, new Binding("EffectName"));
        GuideInspectorPanel.Children.Add(nameBox);

        var details = new StackPanel();
        // The details section and the hint below bind to HasSelection and its negation. Because of
        // this, exactly one of the two is visible at any time.
        details.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));

        details.Children.Add(CreateCaption("title", "动作模式"));
        // The action mode box is read-only and only displays the selected track's Kind.
        var actionBox = new TextBox
        {
            IsReadOnly = true,
            Margin = new Thickness(15, 4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Height = 40
        };
        actionBox.Bind(TextBox.TextProperty, new Binding("SelectedTrack.Kind"));
        details.Children.Add(actionBox);

        details.Children.Add(CreateCaption("title", "时间"));
        var timeGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(15, 0) };
        var startField = CreateNumberField(0, "开始 (ms)", "SelectedTrack.StartTime", 50, null);
        startField.Margin = new Thickness(0, 0, 5, 0);
        timeGrid.Children.Add(startField);
        timeGrid.Children.Add(CreateNumberField(1, "结束 (ms)", "SelectedTrack.EndTime", 50, null));
        details.Children.Add(timeGrid);

        // The frequency section is shown only when the selected track is electrical.
        var frequencySection = new StackPanel();
        frequencySection.Bind(Visual.IsVisibleProperty, new Binding("SelectedTrack.IsElectrical"));
        frequencySection.Children.Add(CreateCaption("title", "频率"));
        var frequencyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(15, 2) };
        var frequencyInput = new NumericUpDown { Minimum = 0, Increment = 10, FormatString = "0", ShowButtonSpinner = false };
        frequencyInput.Bind(NumericUpDown.ValueProperty, new Binding("SelectedTrack.Interval"));
        // The leading "!" negates the bound value. When Once is checked, the interval input is
        // disabled.
        frequencyInput.Bind(InputElement.IsEnabledProperty, new Binding("!SelectedTrack.Once"));
        frequencyGrid.Children.Add(frequencyInput);
        var onceCheck = new CheckBox
        {
            Content = "单次",
            Foreground = TextBrush,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(onceCheck, 1);
        onceCheck.Bind(ToggleButton.IsCheckedProperty, new Binding("SelectedTrack.Once"));
        frequencyGrid.Children.Add(onceCheck);
        frequencySection.Children.Add(frequencyGrid);
        details.Children.Add(frequencySection);

        details.Children.Add(CreateCaption("title", "参数"));
        details.Children.Add(CreateCaption("sub", "模式"));
        // The item order defines the mapping for IntensityModeIndex. Index 0 is the first item, 1
        // the second and 2 the third, so reordering these items changes what each index means.
        var modeCombo = new ComboBox
        {
            Margin = new Thickness(15, 2),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 40
        };
        modeCombo.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTrack.IntensityModeIndex"));
        // Mode selection is disabled for electrical tracks. The combo still shows the bound index.
        modeCombo.Bind(InputElement.IsEnabledProperty, new Binding("!SelectedTrack.IsElectrical"));
        modeCombo.Items.Add(new ComboBoxItem { Content = "恒定 Const" });
        modeCombo.Items.Add(new ComboBoxItem { Content = "渐变 Fade" });
        modeCombo.Items.Add(new ComboBoxItem { Content = "渐入渐出 FadeInAndOut" });
        details.Children.Add(modeCombo);

        var intensityGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(15, 6) };
        var startIntensityField = CreateNumberField(0, "起始强度", "SelectedTrack.StartIntensity", 5, 100);
        startIntensityField.Margin = new Thickness(0, 0, 5, 0);
        intensityGrid.Children.Add(startIntensityField);
        var endIntensityField = CreateNumberField(1, "结束强度", "SelectedTrack.EndIntensity", 5, 100);
        // The end intensity field hides itself when IsFadeVisible is false. The start field stays
        // in column 0 either way.
        endIntensityField.Bind(Visual.IsVisibleProperty, new Binding("SelectedTrack.IsFadeVisible"));
        intensityGrid.Children.Add(endIntensityField);
        details.Children.Add(intensityGrid);

        GuideInspectorPanel.Children.Add(details);

        // The hint shows only when nothing is selected.
        var hint = new TextBlock { Text = "从下方添加或选中一条轨道", Classes = { "sub" }, Margin = new Thickness(4, 10) };
        hint.Bind(Visual.IsVisibleProperty, new Binding("!HasSelection"));
        GuideInspectorPanel.Children.Add(hint);

        return GuideInspectorPanel;
    }

    /// <summary>
    /// Builds the 1360 by 360 timeline panel at (40, 600). Inside it, a DockPanel stacks the
    /// toolbar, the status line and the track area.
    /// </summary>
    private Border BuildTimeline()
    {
        var timeline = new Border
        {
            Width = 1360,
            Height = 360,
            Background = Brush.Parse("#CC141414"),
            CornerRadius = new CornerRadius(10),
            BorderBrush = Brush.Parse("#2A2A2A"),
            BorderThickness = new Thickness(1)
        };
        Canvas.SetLeft(timeline, 40);
        Canvas.SetTop(timeline, 600);

        var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(12) };

        // The four toolbar columns are: add shake, add electrical, a star column that absorbs
        // spare width, and the right-hand action group. This pushes copy, delete and play to the
        // right edge.
        var toolbar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(toolbar, Dock.Top);

        GuideAddShakeButton = Named(new Button { Classes = { "ghost" }, Content = "+ 添加震动" }, "GuideAddShakeButton");
        GuideAddShakeButton.Bind(Button.CommandProperty, new Binding("AddShakeCommand"));
        toolbar.Children.Add(GuideAddShakeButton);

        var addElectricalButton = new Button { Classes = { "ghost" }, Content = "+ 添加电刺激", Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(addElectricalButton, 1);
        addElectricalButton.Bind(Button.CommandProperty, new Binding("AddElectricalCommand"));
        toolbar.Children.Add(addElectricalButton);

        var copyButton = new Button { Classes = { "ghost" }, Content = "复制" };
        copyButton.Bind(Button.CommandProperty, new Binding("CloneSelectedCommand"));
        // Copy and delete are enabled only while a track is selected.
        copyButton.Bind(InputElement.IsEnabledProperty, new Binding("HasSelection"));

        var deleteButton = new Button { Classes = { "ghost" }, Content = "删除" };
        deleteButton.Bind(Button.CommandProperty, new Binding("DeleteSelectedCommand"));
        deleteButton.Bind(InputElement.IsEnabledProperty, new Binding("HasSelection"));

        GuidePlayButton = Named(new Button { Classes = { "primary" }, Content = "▶ Play" }, "GuidePlayButton");
        GuidePlayButton.Bind(Button.CommandProperty, new Binding("PlayCommand"));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { copyButton, deleteButton, GuidePlayButton }
        };
        Grid.SetColumn(actions, 3);
        toolbar.Children.Add(actions);

        // Docked children must be added before the track area. With LastChildFill, whatever is
        // added last takes the remaining space.
        dock.Children.Add(toolbar);

        var statusText = new TextBlock { Foreground = AccentBrush, FontSize = 13, Margin = new Thickness(2, 6, 0, 0) };
        DockPanel.SetDock(statusText, Dock.Bottom);
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        dock.Children.Add(statusText);

        dock.Children.Add(BuildTrackArea());

        timeline.Child = dock;
        return timeline;
    }

    /// <summary>
    /// Builds a 2 by 2 grid. The first row is 26 high and the first column is 210 wide. The
    /// top-left cell is a plain filler. The ruler is top-right, the track headers bottom-left and
    /// the scrolling lanes bottom-right.
    /// </summary>
    private Grid BuildTrackArea()
    {
        var area = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("210,*"),
            RowDefinitions = new RowDefinitions("26,*")
        };

        area.Children.Add(new Border { Background = RulerBrush });

        var ruler = new Canvas { Height = 26, Background = RulerBrush };
        // The ruler and the lane grid both take their width from TimelineWidth, so tick positions
        // and bar positions share one horizontal scale.
        ruler.Bind(Layoutable.WidthProperty, new Binding("TimelineWidth"));
        // The tick list has no size of its own inside the ruler Canvas, so it must not clip its ticks.
        var ticks = new ItemsControl
        {
            ClipToBounds = false,
            ItemsPanel = CreateTimelinePanel(),
            ItemTemplate = CreateTickTemplate()
        };
        ticks.Bind(ItemsControl.ItemsSourceProperty, new Binding("Ticks"));
        // Items are wrapped in ContentPresenter containers, and those containers are the direct
        // children of the items panel. The Canvas.Left position from each tick's X must therefore
        // be set on the containers, not inside the tick template.
        ticks.Styles.Add(new Style(x => x.OfType<ItemsControl>().Child().OfType<ContentPresenter>())
        {
            Setters = { new Setter(Canvas.LeftProperty, new Binding("X")) }
        });
        ruler.Children.Add(ticks);

        // The ruler scroll viewer hides its horizontal bar and disables vertical scrolling. Its
        // horizontal offset can only change through code.
        RulerScroll = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = ruler
        }, "RulerScroll");
        Grid.SetColumn(RulerScroll, 1);
        area.Children.Add(RulerScroll);

        var trackList = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ItemTemplate = CreateStripItemTemplate()
        };
        trackList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tracks"));
        // Selecting a header row sets SelectedTrack, and the inspector fields bind to that.
        trackList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedTrack"));
        // Vertical scrolling inside the ListBox is turned off, so the list takes its full height.
        // The surrounding HeaderScroll then owns the vertical offset.
        ScrollViewer.SetVerticalScrollBarVisibility(trackList, ScrollBarVisibility.Disabled);
        // Every header row is fixed at 40 units high, so the header rows keep a constant pitch.
        trackList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 40.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 0)),
            }
        });

        HeaderScroll = Named(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = trackList
        }, "HeaderScroll");
        Grid.SetRow(HeaderScroll, 1);
        // Scroll changes in the header and lane viewers are routed to OnHeaderScroll and
        // OnLanesScroll respectively.
        HeaderScroll.ScrollChanged += OnHeaderScroll;
        area.Children.Add(HeaderScroll);

        var lanes = new ItemsControl
        {
            ItemTemplate = CreateTimelineBarTemplate()
        };
        // The lanes bind to the same Tracks collection as the header list, giving one lane per
        // header row.
        lanes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tracks"));

        // The playhead is 2 units wide and stretches over the lanes' full height. It is not
        // hit-testable, so clicks pass through to the lanes beneath it.
        var playhead = new Rectangle
        {
            Width = 2,
            Fill = Brush.Parse("#FF3B30"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false
        };
        playhead.Bind(Visual.IsVisibleProperty, new Binding("IsPlaying"));
        // Its horizontal position is a left margin derived from PlayheadX by XToLeftMargin. It is
        // shown only while IsPlaying is true.
        playhead.Bind(Layoutable.MarginProperty, new Binding("PlayheadX") { Converter = ViewModels.Converters.XToLeftMargin });

        // The lanes and the playhead share one grid cell. The playhead is added second, so it
        // draws above the bars.
        var laneGrid = new Grid { Children = { lanes, playhead } };
        laneGrid.Bind(Layoutable.WidthProperty, new Binding("TimelineWidth"));

        // This is the only viewer with visible scrollbars in both directions.
        LanesScroll = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = laneGrid
        }, "LanesScroll");
        Grid.SetRow(LanesScroll, 1);
        Grid.SetColumn(LanesScroll, 1);
        LanesScroll.ScrollChanged += OnLanesScroll;
        area.Children.Add(LanesScroll);

        return area;
    }

    /// <summary>
    /// Builds the guide overlay, hidden until something sets IsVisible. It sits in one clipping
    /// Canvas holding a dark mask path, a highlight frame and a text bubble with skip, previous and
    /// next buttons. All of these are registered by name and kept in fields for positioning at run
    /// time.
    /// </summary>
    private Grid BuildGuideOverlay()
    {
        GuideOverlay = Named(new Grid { IsVisible = false }, "GuideOverlay");
        GuideCanvas = Named(new Canvas { ClipToBounds = true }, "GuideCanvas");

        // The mask fill's alpha lets the workspace show through dimmed. Its geometry is not set
        // here.
        GuideMask = Named(new Avalonia.Controls.Shapes.Path { Fill = Brush.Parse("#CC000000") }, "GuideMask");
        GuideCanvas.Children.Add(GuideMask);

        // The highlight frame has no hit testing, so it never blocks clicks on the area it
        // outlines.
        GuideHighlight = Named(new Border
        {
            BorderBrush = AccentBrush,
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(8),
            Background = Brushes.Transparent,
            IsHitTestVisible = false
        }, "GuideHighlight");
        GuideCanvas.Children.Add(GuideHighlight);

        GuideBubbleText = Named(new TextBlock
        {
            FontSize = 14,
            Foreground = TextBrush,
            TextWrapping = TextWrapping.Wrap
        }, "GuideBubbleText");

        GuideSkipButton = Named(new Button { Classes = { "ghost" }, Content = "跳过" }, "GuideSkipButton");

        GuidePrevButton = Named(new Button { Classes = { "ghost" }, Margin = new Thickness(0, 0, 8, 0), Content = "上一步" }, "GuidePrevButton");
        Grid.SetColumn(GuidePrevButton, 2);

        // The next button gets no Content here, so its label must be set elsewhere before it is
        // shown.
        GuideNextButton = Named(new Button { Classes = { "primary" }, Padding = new Thickness(16, 6) }, "GuideNextButton");
        Grid.SetColumn(GuideNextButton, 3);

        // The four bubble columns are: skip on the left, a star spacer, then previous and next
        // pushed to the right.
        var bubbleButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Children = { GuideSkipButton, GuidePrevButton, GuideNextButton }
        };

        // The bubble is fixed at 320 wide, and its text wraps within that width. The text sits
        // above the button row, 16 units apart.
        GuideBubble = Named(new Border
        {
            Background = Brush.Parse("#1A1A1A"),
            BorderBrush = AccentBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18),
            Width = 320,
            Child = new StackPanel { Spacing = 16, Children = { GuideBubbleText, bubbleButtons } }
        }, "GuideBubble");
        GuideCanvas.Children.Add(GuideBubble);

        GuideOverlay.Children.Add(GuideCanvas);
        return GuideOverlay;
    }
}
