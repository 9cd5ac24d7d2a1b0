/*
 * Builds the main window's visual tree in code: InitializeComponent loads the shared styles from
 * XAML, sets up the window, adds the code-defined styles, and then stacks a header, a body and a
 * status bar in a three-row grid. Each Build method creates its controls and binds them by path to
 * properties and commands on the DataContext. Controls that other code needs are registered in one
 * NameScope, which is attached to the window only after all three sections exist. Compact layout
 * hangs on a single "compact" class on the root grid, and the descendant selectors in AddStyles
 * key off that class.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Calendar.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace Calendar.Views;

public partial class MainWindow : Window
{
    // Named elements live in the NameScope rather than in generated fields, so the code that
    // drives them looks each one up by the name it was registered under.
    private TimeGridView TimeGrid => this.Get<TimeGridView>(nameof(TimeGrid));
    /// <summary>
    /// Get throws when nothing was registered under the name, so each property here needs a
    /// matching Register call in a Build method. The name comes from nameof, so renaming a property
    /// also renames the key it looks up.
    /// </summary>
    private MonthView Month => this.Get<MonthView>(nameof(Month));
    private YearView Year => this.Get<YearView>(nameof(Year));
    private MonthGrid MiniMonth => this.Get<MonthGrid>(nameof(MiniMonth));
    private Grid Body => this.Get<Grid>(nameof(Body));
    private Control NavPane => this.Get<Control>(nameof(NavPane));
    private Control CalendarPane => this.Get<Control>(nameof(CalendarPane));
    private Control Inspector => this.Get<Control>(nameof(Inspector));
    private TextBox SearchBox => this.Get<TextBox>(nameof(SearchBox));
    private Button NewEventButton => this.Get<Button>(nameof(NewEventButton));
    private Button RefreshButton => this.Get<Button>(nameof(RefreshButton));
    private Button TodayButton => this.Get<Button>(nameof(TodayButton));
    private Button PreviousButton => this.Get<Button>(nameof(PreviousButton));
    private Button NextButton => this.Get<Button>(nameof(NextButton));
    private RadioButton DayButton => this.Get<RadioButton>(nameof(DayButton));
    private RadioButton WeekButton => this.Get<RadioButton>(nameof(WeekButton));
    private RadioButton MonthButton => this.Get<RadioButton>(nameof(MonthButton));
    private RadioButton YearButton => this.Get<RadioButton>(nameof(YearButton));

    /// <summary>
    /// The scope is filled while the three sections are built and is only attached and completed
    /// afterwards, so the named-element properties above work only once this method has returned.
    /// The root rows "48,*,Auto" give the header a fixed 48 pixels and the status bar its own
    /// height, and the body takes whatever is left. Binding the "compact" class to IsCompact with a
    /// null fallback takes the class off whenever IsCompact is false or missing.
    /// </summary>
    private void InitializeComponent()
    {
        // MainWindow.axaml holds the window's shared styles; the tree itself is built below.
        AvaloniaXamlLoader.Load(this);
        var names = new NameScope();

        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Calendar/Assets/calendar.ico")));
        Title = "Norridor Calendar";
        BindResource(this, BackgroundProperty, "AppBackground");
        Width = 1320;
        Height = 840;
        MinWidth = 340;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        AddStyles();

        var root = new Grid { RowDefinitions = new RowDefinitions("48,*,Auto") };
        root.BindClass("compact", new Binding("IsCompact"), null);
        Content = root;

        root.Children.Add(BuildHeader(names));
        root.Children.Add(BuildBody(names));
        root.Children.Add(BuildStatusBar());

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Every rule is added to the window's own Styles, so all controls built below match them. Each
    /// compact rule is a descendant selector under a Grid with the "compact" class, which in this
    /// tree is the root grid.
    /// </summary>
    private void AddStyles()
    {
        // Styles added later win over earlier ones that set the same property, whatever their
        // selectors, so each compact rule comes after its base rule.
        Styles.Add(new Style(x => x.OfType<Border>().Class("navPane"))
        {
            Setters = { new Setter(Layoutable.WidthProperty, 248d) },
        });
        // A NaN width clears the fixed 248 from the base rule, so in compact mode the pane is
        // sized by layout instead.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Border>().Class("navPane"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, double.NaN),
                new Setter(Border.PaddingProperty, new Thickness(10)),
            },
        });
        // Raises side commands to a 40-pixel minimum height only while compact.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Button>().Class("sideCommand"))
        {
            Setters = { new Setter(Layoutable.MinHeightProperty, 40d) },
        });
        // The base search margin keeps 24 pixels clear on each side of the star column the box
        // sits in.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(24, 0, 24, 0)) },
        });
        // Compact mode shrinks those side gaps to 6 pixels, which leaves more of the narrow header
        // for the box.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<TextBox>().Class("search"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0)) },
        });
        // Margin around the title, picker and navigation row at the top of the calendar pane.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("viewBar"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(20, 12, 12, 10)) },
        });
        // A slightly tighter version of the same margin for compact mode.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Grid>().Class("viewBar"))
        {
            Setters = { new Setter(Layoutable.MarginProperty, new Thickness(14, 10, 8, 8)) },
        });
        // The picker's column is set by style and not locally, because a local Grid.Column would
        // outrank the compact rule below and stop it moving the picker.
        Styles.Add(new Style(x => x.OfType<Border>().Class("viewPicker"))
        {
            Setters =
            {
                new Setter(Grid.ColumnProperty, 1),
                new Setter(Layoutable.MarginProperty, new Thickness(12, 0, 12, 0)),
            },
        });
        // In compact mode the picker drops to the view bar's second row, spans all three columns
        // and is centred. In the wide layout nothing sits in that Auto row, so it has zero height.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Border>().Class("viewPicker"))
        {
            Setters =
            {
                new Setter(Grid.RowProperty, 1),
                new Setter(Grid.ColumnProperty, 0),
                new Setter(Grid.ColumnSpanProperty, 3),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        // Template() reaches into each segment RadioButton's own template and pads the Border
        // named "seg" there to 18 by 7 while compact.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Border>().Class("viewPicker")
            .Descendant().OfType<RadioButton>().Class("segment").Template().OfType<Border>().Name("seg"))
        {
            Setters = { new Setter(Border.PaddingProperty, new Thickness(18, 7, 18, 7)) },
        });
        // Compact mode gives round buttons a minimum size of 36 by 36.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Button>().Class("round"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 36d),
                new Setter(Layoutable.MinHeightProperty, 36d),
            },
        });
        // This is a second style for the same search selector as the margin-only one above. Both
        // apply together, and as this one sets no margin, the compact margin rule still applies.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("search"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("HeaderSearchBackground")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Layoutable.MinHeightProperty, 32d),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Replaces the whole CheckBox template for the "calendar" class with the tree that
        // BuildCalendarCheckBox builds for each box.
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("calendar"))
        {
            Setters =
            {
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<CheckBox>(BuildCalendarCheckBox)),
            },
        });
        // The :checked pseudo-class shows the template part named "fill". A style value outranks
        // the Template-priority false set in BuildCalendarCheckBox, so it wins while the box is
        // checked.
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("calendar").Class(":checked").Template().OfType<Border>().Name("fill"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) },
        });
        // Shows the check glyph in the same way, so fill and glyph appear and disappear together.
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("calendar").Class(":checked").Template().OfType<Path>().Name("glyph"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) },
        });
        // A transparent background, rather than none, gives the row a brush, so the hover rule
        // below has a background to replace.
        Styles.Add(new Style(x => x.OfType<Border>().Class("calRow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Border.PaddingProperty, new Thickness(12, 0, 8, 0)),
                new Setter(Layoutable.HeightProperty, 30d),
            },
        });
        // Swaps in the NavHover resource while the pointer is over a row.
        Styles.Add(new Style(x => x.OfType<Border>().Class("calRow").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("NavHover")) },
        });
        // Compact mode raises calendar rows from 30 to 44 pixels; the rule sets only Height, so
        // the hover background still applies.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Border>().Class("calRow"))
        {
            Setters = { new Setter(Layoutable.HeightProperty, 44d) },
        });
        // The outlined look of the Today button; the compact rule that follows changes only its
        // vertical padding.
        Styles.Add(new Style(x => x.OfType<Button>().Class("today"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PaneStroke")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 4, 12, 4)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
            },
        });
        Styles.Add(new Style(x => x.OfType<Grid>().Class("compact").Descendant().OfType<Button>().Class("today"))
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)) },
        });
        // A one-pixel rule drawn as a Border's background, with 10 pixels above and below it.
        Styles.Add(new Style(x => x.OfType<Border>().Class("hairline"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PaneStroke")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 10)),
            },
        });
        // A fixed 56-pixel width gives every caption the same footprint, so fields placed beside a
        // column of captions all start at the same x.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldCaption"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SubtleForeground")),
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.WidthProperty, 56d),
            },
        });
        // MinHeight 0 lets each search result row shrink to its content plus the 4-pixel vertical
        // padding.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("results").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 4)),
                new Setter(Layoutable.MinHeightProperty, 0d),
            },
        });
    }

    /// <summary>
    /// Header columns are "Auto,*,Auto": leading buttons and the app name, the search box in the
    /// stretching middle, then the trailing buttons. In compact mode the toggle, logo, app name,
    /// refresh, settings and about controls are hidden and only the more button shows on the right.
    /// </summary>
    private Control BuildHeader(INameScope names)
    {
        var header = new Border();
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "HeaderBackground");

        var bar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(8, 0, 8, 0),
        };
        header.Child = bar;

        var leading = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(leading, 0);
        bar.Children.Add(leading);

        var paneToggle = new Button
        {
            Margin = new Thickness(2, 0, 8, 0),
            Content = CreateIcon(Icons.Menu),
        };
        paneToggle.Classes.Add("header");
        paneToggle.Bind(Button.CommandProperty, new Binding("ToggleNavCommand"));
        ToolTip.SetTip(paneToggle, "Show or hide the calendar list");
        // The "!" prefix negates the bound value, so the toggle shows only when IsCompact is
        // false.
        paneToggle.Bind(IsVisibleProperty, new Binding("!IsCompact"));
        AutomationProperties.SetName(paneToggle, "Show or hide the calendar list");
        leading.Children.Add(paneToggle);

        // Shown only while ShowsBack is true; its label text comes from BackLabel.
        var backButton = Register(names, new Button { Padding = new Thickness(4, 6, 10, 6) }, "BackButton");
        backButton.Classes.Add("header");
        backButton.Bind(Button.CommandProperty, new Binding("BackCommand"));
        backButton.Bind(IsVisibleProperty, new Binding("ShowsBack"));
        AutomationProperties.SetName(backButton, "Back");
        var backContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        backContent.Children.Add(CreateIcon(Icons.ChevronLeft));
        // Long back labels are cut at 150 pixels with an ellipsis, so they cannot push the search
        // box aside.
        var backLabel = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            MaxWidth = 150,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        backLabel.Bind(TextBlock.TextProperty, new Binding("BackLabel"));
        BindResource(backLabel, TextBlock.ForegroundProperty, "HeaderForeground");
        backContent.Children.Add(backLabel);
        backButton.Content = backContent;
        leading.Children.Add(backButton);

        // Opens the bitmap from the app's embedded assets each time the header is built.
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Calendar/Assets/calendar.png"))),
            Width = 24,
            Height = 24,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        logo.Bind(IsVisibleProperty, new Binding("!IsCompact"));
        // High-quality interpolation governs how the bitmap is scaled to its 24 by 24 display
        // size.
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
        leading.Children.Add(logo);

        var appName = new TextBlock
        {
            Text = "Calendar",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(appName, TextBlock.ForegroundProperty, "HeaderForeground");
        appName.Bind(IsVisibleProperty, new Binding("!IsCompact"));
        leading.Children.Add(appName);

        // Registered as "SearchBox" so the SearchBox property can find it; its text is bound to
        // SearchText.
        var searchBox = Register(names, new TextBox
        {
            MaxWidth = 520,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            PlaceholderText = "Search events",
        }, "SearchBox");
        Grid.SetColumn(searchBox, 1);
        searchBox.Classes.Add("search");
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText"));
        searchBox.Bind(IsVisibleProperty, new Binding("ShowsSearch"));
        // handledEventsToo lets OnSearchKeyDown see keys that the TextBox has already marked
        // handled, which a plain KeyDown subscription would miss.
        searchBox.AddHandler(InputElement.KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        AutomationProperties.SetName(searchBox, "Search events");

        // The icon sits inside the box's left edge at 70% opacity.
        var searchIcon = CreateIcon(Icons.Search, "small");
        searchIcon.Margin = new Thickness(10, 0, 2, 0);
        searchIcon.Opacity = 0.7;
        searchBox.InnerLeftContent = searchIcon;

        // The clear button is placed inside the box on the right and shows only while IsSearching
        // is true.
        var clearButton = new Button
        {
            Padding = new Thickness(6),
            Margin = new Thickness(0, 0, 2, 0),
            Content = CreateIcon(Icons.Close, "tiny"),
        };
        clearButton.Classes.Add("command");
        clearButton.Bind(Button.CommandProperty, new Binding("ClearSearchCommand"));
        clearButton.Bind(IsVisibleProperty, new Binding("IsSearching"));
        ToolTip.SetTip(clearButton, "Clear search");
        AutomationProperties.SetName(clearButton, "Clear search");
        searchBox.InnerRightContent = clearButton;
        bar.Children.Add(searchBox);

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        Grid.SetColumn(trailing, 2);
        bar.Children.Add(trailing);

        // Registered so the RefreshButton property can reach it; hidden in compact mode like the
        // other trailing buttons.
        var refreshButton = Register(names, new Button
        {
            Content = CreateIcon(Icons.Refresh),
        }, "RefreshButton");
        refreshButton.Classes.Add("header");
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        AutomationProperties.SetName(refreshButton, "Refresh calendars");
        refreshButton.Bind(IsVisibleProperty, new Binding("!IsCompact"));
        trailing.Children.Add(refreshButton);

        var settingsButton = new Button
        {
            Content = CreateIcon(Icons.Settings),
        };
        settingsButton.Classes.Add("header");
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenSettingsCommand"));
        ToolTip.SetTip(settingsButton, "Settings");
        AutomationProperties.SetName(settingsButton, "Settings");
        settingsButton.Bind(IsVisibleProperty, new Binding("!IsCompact"));
        trailing.Children.Add(settingsButton);

        // Unlike its neighbours, About is wired to a Click handler and not to a command.
        var aboutButton = new Button
        {
            Content = CreateIcon(Icons.Info),
        };
        aboutButton.Classes.Add("header");
        aboutButton.Click += OnAboutClick;
        ToolTip.SetTip(aboutButton, "About Norridor Calendar");
        AutomationProperties.SetName(aboutButton, "About Norridor Calendar");
        aboutButton.Bind(IsVisibleProperty, new Binding("!IsCompact"));
        trailing.Children.Add(aboutButton);

        // The counterpart of the hidden header buttons: visible only while IsCompact is true, and
        // it works through OnMoreClick.
        var moreButton = Register(names, new Button(), "MoreButton");
        moreButton.Classes.Add("header");
        moreButton.Click += OnMoreClick;
        ToolTip.SetTip(moreButton, "More");
        AutomationProperties.SetName(moreButton, "More commands");
        moreButton.Bind(IsVisibleProperty, new Binding("IsCompact"));
        // The path keeps its 24-unit layout box with Stretch None, and the 20 by 20 Viewbox scales
        // that box by 20/24. The 2.2 stroke is scaled with it and is drawn about 1.83 pixels wide.
        var moreIcon = CreateIcon(Icons.More);
        moreIcon.Width = 24;
        moreIcon.Height = 24;
        moreIcon.Stretch = Stretch.None;
        moreIcon.StrokeThickness = 2.2;
        moreButton.Content = new Viewbox { Width = 20, Height = 20, Child = moreIcon };
        trailing.Children.Add(moreButton);

        return header;
    }

    /// <summary>
    /// Body columns "Auto,*,Auto" hold the nav pane, the calendar pane and the inspector. Each
    /// builder sets its own Grid.Column, so the order they are added in does not decide placement.
    /// </summary>
    private Control BuildBody(INameScope names)
    {
        var body = Register(names, new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") }, "Body");
        Grid.SetRow(body, 1);

        body.Children.Add(BuildNavPane(names));
        body.Children.Add(BuildCalendarPane(names));
        body.Children.Add(BuildInspector(names));

        return body;
    }

    private Control BuildNavPane(INameScope names)
    {
        // Width comes from the navPane style, 248 normally and automatic when compact, and
        // ShowsNav can hide the pane entirely.
        var navPane = Register(names, new Border { Padding = new Thickness(10, 12, 8, 12) }, "NavPane");
        Grid.SetColumn(navPane, 0);
        navPane.Classes.Add("navPane");
        navPane.Bind(IsVisibleProperty, new Binding("ShowsNav"));

        var dock = new DockPanel();
        navPane.Child = dock;

        // Docked first at the top, above the mini month and the separator that follow.
        var newEventButton = Register(names, new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 12),
        }, "NewEventButton");
        DockPanel.SetDock(newEventButton, Dock.Top);
        newEventButton.Classes.Add("accent");
        newEventButton.Classes.Add("primary");
        newEventButton.Bind(Button.CommandProperty, new Binding("NewEventCommand"));
        AutomationProperties.SetName(newEventButton, "New event");
        var newEventContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        newEventContent.Children.Add(CreateIcon(Icons.NewEvent));
        newEventContent.Children.Add(new TextBlock
        {
            Text = "New Event",
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        });
        newEventButton.Content = newEventContent;
        dock.Children.Add(newEventButton);

        // The mini month block holds a title bar with previous and next buttons, then the grid
        // itself.
        var miniMonthPanel = new StackPanel { Margin = new Thickness(2, 0, 0, 10) };
        DockPanel.SetDock(miniMonthPanel, Dock.Top);
        dock.Children.Add(miniMonthPanel);

        var miniMonthBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(6, 0, 0, 2),
        };
        miniMonthPanel.Children.Add(miniMonthBar);

        var miniMonthTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
        };
        miniMonthTitle.Bind(TextBlock.TextProperty, new Binding("MiniMonthTitle"));
        miniMonthBar.Children.Add(miniMonthTitle);

        var previousMonthButton = new Button { Content = CreateIcon(Icons.ChevronLeft, "tiny") };
        Grid.SetColumn(previousMonthButton, 1);
        previousMonthButton.Classes.Add("round");
        previousMonthButton.Bind(Button.CommandProperty, new Binding("MiniPreviousCommand"));
        ToolTip.SetTip(previousMonthButton, "Previous month");
        AutomationProperties.SetName(previousMonthButton, "Previous month");
        miniMonthBar.Children.Add(previousMonthButton);

        var nextMonthButton = new Button { Content = CreateIcon(Icons.ChevronRight, "tiny") };
        Grid.SetColumn(nextMonthButton, 2);
        nextMonthButton.Classes.Add("round");
        nextMonthButton.Bind(Button.CommandProperty, new Binding("MiniNextCommand"));
        ToolTip.SetTip(nextMonthButton, "Next month");
        AutomationProperties.SetName(nextMonthButton, "Next month");
        miniMonthBar.Children.Add(nextMonthButton);

        // Month follows MiniMonth, which is a separate property from SelectedDate, so the month
        // shown and the date marked are bound independently. WeekHighlightStart and
        // WeekHighlightEnd supply the span that is highlighted.
        var miniMonth = Register(names, new MonthGrid
        {
            CellSize = 32,
            HorizontalAlignment = HorizontalAlignment.Left,
        }, "MiniMonth");
        miniMonth.Bind(MonthGrid.MonthProperty, new Binding("MiniMonth"));
        miniMonth.Bind(MonthGrid.SelectedDateProperty, new Binding("SelectedDate"));
        miniMonth.Bind(MonthGrid.FirstDayOfWeekProperty, new Binding("FirstDayOfWeek"));
        miniMonth.Bind(MonthGrid.HighlightStartProperty, new Binding("WeekHighlightStart"));
        miniMonth.Bind(MonthGrid.HighlightEndProperty, new Binding("WeekHighlightEnd"));
        miniMonthPanel.Children.Add(miniMonth);

        // A one-pixel divider below the mini month, coloured from the PaneStroke resource.
        var separator = new Border
        {
            Height = 1,
            Margin = new Thickness(6, 2, 6, 4),
        };
        DockPanel.SetDock(separator, Dock.Top);
        BindResource(separator, Border.BackgroundProperty, "PaneStroke");
        dock.Children.Add(separator);

        // The commands dock to the bottom and are added before the account list. A DockPanel
        // stretches its last child over the leftover space, so the list must stay last; added
        // earlier, it would be docked like the others.
        var commands = new StackPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Spacing = 2,
        };
        DockPanel.SetDock(commands, Dock.Bottom);
        dock.Children.Add(commands);

        var addAccountButton = CreateSideCommand(Icons.Add, "Add Account");
        addAccountButton.Bind(Button.CommandProperty, new Binding("AddAccountCommand"));
        ToolTip.SetTip(addAccountButton, "Add an iCloud, Google, Microsoft 365, Exchange or CalDAV account");
        AutomationProperties.SetName(addAccountButton, "Add account");
        commands.Children.Add(addAccountButton);

        var subscribeButton = CreateSideCommand(Icons.Subscribe, "Subscribe to Calendar");
        subscribeButton.Bind(Button.CommandProperty, new Binding("AddSubscriptionCommand"));
        ToolTip.SetTip(subscribeButton, "Subscribe to a published calendar (.ics or webcal://)");
        AutomationProperties.SetName(subscribeButton, "Subscribe to a calendar");
        commands.Children.Add(subscribeButton);

        // The template ignores both the item and the scope, so every row gets the same tree and
        // reads its data from the DataContext that each item container receives.
        var accounts = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<AccountViewModel>((_, _) => BuildAccountRow()),
        };
        accounts.Bind(ItemsControl.ItemsSourceProperty, new Binding("Accounts"));
        // As the last child, this viewer fills the space between the top blocks and the bottom
        // commands. Disabling horizontal scrolling makes rows take the viewer's width instead of
        // growing sideways.
        dock.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = accounts,
        });

        return navPane;
    }

    private Control BuildCalendarPane(INameScope names)
    {
        // ClipToBounds keeps the views from drawing past the pane's edges. The margin and
        // visibility come from CalendarMargin and ShowsCalendar.
        var calendarPane = Register(names, new Border
        {
            Padding = new Thickness(0),
            ClipToBounds = true,
        }, "CalendarPane");
        Grid.SetColumn(calendarPane, 1);
        calendarPane.Classes.Add("pane");
        calendarPane.Bind(MarginProperty, new Binding("CalendarMargin"));
        calendarPane.Bind(IsVisibleProperty, new Binding("ShowsCalendar"));

        var dock = new DockPanel();
        calendarPane.Child = dock;

        // Columns "*,Auto,Auto" hold the titles, the view picker and the navigation buttons. The
        // second Auto row is used only when the compact style moves the picker into it.
        var viewBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        DockPanel.SetDock(viewBar, Dock.Top);
        viewBar.Classes.Add("viewBar");
        dock.Children.Add(viewBar);

        // Without a Grid.Column, the titles sit in column 0, the star column that shrinks first.
        var titles = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        viewBar.Children.Add(titles);

        // Docked left, so the subtitle as the last child takes the rest, and both trim with an
        // ellipsis when space runs out.
        var pageTitle = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(pageTitle, Dock.Left);
        pageTitle.Classes.Add("pageTitle");
        pageTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
        titles.Children.Add(pageTitle);

        var subtitle = new TextBlock
        {
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Classes.Add("muted");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        subtitle.Bind(IsVisibleProperty, new Binding("ShowsSubtitle"));
        titles.Children.Add(subtitle);

        // Row and column for the picker come only from the viewPicker styles, so it can move
        // between the wide and compact layouts.
        var viewPicker = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        viewPicker.Classes.Add("viewPicker");
        BindResource(viewPicker, Border.BackgroundProperty, "ChipBackground");
        viewBar.Children.Add(viewPicker);

        var segments = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        viewPicker.Child = segments;
        // IsChecked binds two-way by default, so checking a segment writes true back to its path.
        // The shared "view" group unchecks the other three.
        segments.Children.Add(CreateSegment(names, "Day", "IsDayView", "DayButton"));
        segments.Children.Add(CreateSegment(names, "Week", "IsWeekView", "WeekButton"));
        segments.Children.Add(CreateSegment(names, "Month", "IsMonthView", "MonthButton"));
        segments.Children.Add(CreateSegment(names, "Year", "IsYearView", "YearButton"));

        var navigation = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(navigation, 2);
        viewBar.Children.Add(navigation);

        // Previous, Today and Next run PreviousCommand, TodayCommand and NextCommand from the view
        // model.
        var previousButton = Register(names, new Button { Content = CreateIcon(Icons.ChevronLeft, "small") }, "PreviousButton");
        previousButton.Classes.Add("round");
        previousButton.Bind(Button.CommandProperty, new Binding("PreviousCommand"));
        AutomationProperties.SetName(previousButton, "Previous");
        navigation.Children.Add(previousButton);

        var todayButton = Register(names, new Button { Content = "Today" }, "TodayButton");
        todayButton.Classes.Add("today");
        todayButton.Bind(Button.CommandProperty, new Binding("TodayCommand"));
        navigation.Children.Add(todayButton);

        var nextButton = Register(names, new Button { Content = CreateIcon(Icons.ChevronRight, "small") }, "NextButton");
        nextButton.Classes.Add("round");
        nextButton.Bind(Button.CommandProperty, new Binding("NextCommand"));
        AutomationProperties.SetName(nextButton, "Next");
        navigation.Children.Add(nextButton);

        // Docked to the top after the view bar, so results appear under it and above the views,
        // capped at 320 pixels and shown only while IsSearching is true.
        var searchResults = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 1),
            MaxHeight = 320,
        };
        DockPanel.SetDock(searchResults, Dock.Top);
        searchResults.Bind(IsVisibleProperty, new Binding("IsSearching"));
        BindResource(searchResults, Border.BorderBrushProperty, "PaneStroke");
        BindResource(searchResults, Border.BackgroundProperty, "PaneBackground");
        dock.Children.Add(searchResults);

        var resultsDock = new DockPanel();
        searchResults.Child = resultsDock;

        var summary = new TextBlock { Margin = new Thickness(20, 8, 20, 4) };
        DockPanel.SetDock(summary, Dock.Top);
        summary.Classes.Add("muted");
        summary.Bind(TextBlock.TextProperty, new Binding("SearchSummary"));
        resultsDock.Children.Add(summary);

        // Each result row comes from BuildSearchResultItem, and its padding comes from the
        // "results" style.
        var resultsList = new ListBox
        {
            Margin = new Thickness(8, 0, 8, 6),
            ItemTemplate = new FuncDataTemplate<SearchResultViewModel>((_, _) => BuildSearchResultItem()),
        };
        resultsList.Classes.Add("list");
        resultsList.Classes.Add("results");
        resultsList.Bind(ItemsControl.ItemsSourceProperty, new Binding("SearchResults"));
        // This attached property reaches the ListBox's internal scroll viewer and turns off
        // horizontal scrolling there.
        ScrollViewer.SetHorizontalScrollBarVisibility(resultsList, ScrollBarVisibility.Disabled);
        resultsDock.Children.Add(resultsList);

        // This Panel is the dock's last child, so it fills what is left. It overlays its children,
        // so the visibility bindings alone choose which view shows, and hidden views stay in the
        // tree with their bindings live.
        var views = new Panel();
        dock.Children.Add(views);

        var timeGrid = Register(names, new TimeGridView(), "TimeGrid");
        timeGrid.Bind(IsVisibleProperty, new Binding("IsTimeGrid"));
        timeGrid.Bind(TimeGridView.DaysProperty, new Binding("Days"));
        timeGrid.Bind(TimeGridView.OccurrencesProperty, new Binding("Occurrences"));
        timeGrid.Bind(TimeGridView.DayStartHourProperty, new Binding("DayStartHour"));
        // Read from the view model, which says when a setting changes it (the state itself doesn't).
        timeGrid.Bind(TimeGridView.DefaultDurationProperty, new Binding("DefaultDurationMinutes"));
        views.Children.Add(timeGrid);

        var month = Register(names, new MonthView { Margin = new Thickness(0) }, "Month");
        month.Bind(IsVisibleProperty, new Binding("IsMonthView"));
        month.Bind(MonthView.DaysProperty, new Binding("Days"));
        month.Bind(MonthView.OccurrencesProperty, new Binding("Occurrences"));
        month.Bind(MonthView.SelectedDateProperty, new Binding("SelectedDate"));
        views.Children.Add(month);

        var year = Register(names, new YearView(), "Year");
        year.Bind(IsVisibleProperty, new Binding("IsYearView"));
        // The year comes from the Year part of SelectedDate, so moving the selection into another
        // year changes the year shown.
        year.Bind(YearView.YearProperty, new Binding("SelectedDate.Year"));
        year.Bind(YearView.SelectedDateProperty, new Binding("SelectedDate"));
        year.Bind(YearView.FirstDayOfWeekProperty, new Binding("FirstDayOfWeek"));
        year.Bind(YearView.BusyDaysProperty, new Binding("BusyDays"));
        views.Children.Add(year);

        return calendarPane;
    }

    /// <summary>
    /// Width, margin and visibility all come from the view model, which lets it open and close the
    /// inspector.
    /// </summary>
    private Control BuildInspector(INameScope names)
    {
        var inspector = Register(names, new Border { Padding = new Thickness(0) }, "Inspector");
        Grid.SetColumn(inspector, 2);
        inspector.Classes.Add("pane");
        inspector.Bind(WidthProperty, new Binding("InspectorWidth"));
        inspector.Bind(MarginProperty, new Binding("InspectorMargin"));
        inspector.Bind(IsVisibleProperty, new Binding("ShowsInspector"));

        // The template turns an EventEditorViewModel content into an EventEditorView; a null
        // Editor leaves the inspector empty.
        var editor = new ContentControl
        {
            ContentTemplate = new FuncDataTemplate<EventEditorViewModel>(BuildEventEditor),
        };
        editor.Bind(ContentControl.ContentProperty, new Binding("Editor"));
        inspector.Child = editor;

        return inspector;
    }

    /// <summary>
    /// MinHeight 24 keeps the Auto row from collapsing when the progress bar is hidden and the
    /// status text is empty.
    /// </summary>
    private Control BuildStatusBar()
    {
        var statusBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(14, 0, 14, 8),
            MinHeight = 24,
        };
        Grid.SetRow(statusBar, 2);

        // An indeterminate bar, 120 pixels wide, shown only while IsBusy is true.
        var progress = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 120,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(progress, 0);
        progress.Bind(IsVisibleProperty, new Binding("IsBusy"));
        statusBar.Children.Add(progress);

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(status, 1);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        status.Classes.Add("muted");
        // With no fallback, the "error" class is removed whenever StatusIsError is false or
        // unavailable.
        status.BindClass("error", new Binding("StatusIsError"), null);
        status.Bind(ToolTip.TipProperty, new Binding("StatusText"));
        statusBar.Children.Add(status);

        // Every binding here goes through StatusAction. FallbackValue false hides the button
        // whenever that path cannot be resolved, for example when StatusAction is null.
        var actionButton = new Button { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(actionButton, 2);
        actionButton.Classes.Add("command");
        actionButton.Bind(ContentControl.ContentProperty, new Binding("StatusAction.Label"));
        BindResource(actionButton, TemplatedControl.ForegroundProperty, "BrandBrush");
        actionButton.Bind(Button.CommandProperty, new Binding("StatusAction.Command"));
        actionButton.Bind(IsVisibleProperty, new Binding("StatusAction.IsVisible") { FallbackValue = false });
        actionButton.Bind(ToolTip.TipProperty, new Binding("StatusAction.ToolTip"));
        statusBar.Children.Add(actionButton);

        return statusBar;
    }

    /// <summary>
    /// The template behind the "calendar" check box class: a box drawn in the calendar's colour,
    /// with the "fill" and "glyph" parts that the checked styles reveal.
    /// </summary>
    private static Control BuildCalendarCheckBox(CheckBox check, INameScope names)
    {
        // A transparent background, unlike a null one, makes the whole grid hit-testable, so
        // clicks on the gaps beside the label still toggle the box.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Background = Brushes.Transparent };
        var mark = new Panel { Width = 15, Height = 15, VerticalAlignment = VerticalAlignment.Center };
        // The box outline and the fill both take their colour from the CheckBox's own BorderBrush,
        // so each check box shows whatever brush its user sets there.
        var box = Register(names, new Border { CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.6) }, "box");
        box.Bind(Border.BorderBrushProperty, check.GetObservable(TemplatedControl.BorderBrushProperty));
        var fill = Register(names, new Border { CornerRadius = new CornerRadius(4) }, "fill");
        fill.Bind(Border.BackgroundProperty, check.GetObservable(TemplatedControl.BorderBrushProperty));
        // The check mark is drawn in the coordinates of the 15 by 15 mark panel.
        var glyph = Register(names, new Path
        {
            Data = Geometry.Parse("M3.8,7.8 L6.5,10.4 L11.3,4.9"),
            Stroke = Brushes.White,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        }, "glyph");
        // Hidden at template priority, so the checked styles can still show them.
        fill.SetValue(IsVisibleProperty, false, BindingPriority.Template);
        glyph.SetValue(IsVisibleProperty, false, BindingPriority.Template);
        // A Panel draws its children in order, so the outline is at the bottom, the fill covers it
        // and the glyph is on top.
        mark.Children.AddRange([box, fill, glyph]);
        grid.Children.Add(mark);
        // The label is the CheckBox's Content, passed through an observable and placed 11 pixels
        // to the right of the mark.
        var content = new Avalonia.Controls.Presenters.ContentPresenter { Margin = new Thickness(11, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        content.Bind(Avalonia.Controls.Presenters.ContentPresenter.ContentProperty, check.GetObservable(ContentControl.ContentProperty));
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>A ⋯ menu entry; the gesture shown is the one the window binds for the command.</summary>
    private static MenuItem Item(string header, System.Windows.Input.ICommand command, Key key = Key.None, KeyModifiers modifiers = KeyModifiers.None)
        => new()
        {
            Header = header,
            Command = command,
            InputGesture = key == Key.None ? null : new KeyGesture(key, modifiers),
        };

    /// <summary>A ⋯ menu entry that switches the view, with its Ctrl (⌘) + digit gesture.</summary>
    private MenuItem Mode(string header, Calendar.Core.CalendarViewMode mode, Key key)
        => Item(header, new RelayAction(() => { if (Vm is { } vm) vm.ViewMode = mode; }), key,
            OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control);

    /// <summary>The inspector's form, bound to the editor it is given.</summary>
    private static Control BuildEventEditor(EventEditorViewModel editor, INameScope names)
        => new EventEditorView { DataContext = editor };

    /// <summary>
    /// Builds a left-aligned, full-width button with an icon and a label. The "sideCommand" class
    /// is what the compact style uses to raise its height.
    /// </summary>
    private static Button CreateSideCommand(string iconData, string text)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.Classes.Add("command");
        button.Classes.Add("sideCommand");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(4, 0, 0, 0),
        };
        content.Children.Add(CreateIcon(iconData));
        content.Children.Add(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
        });
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Each segment is registered under the given name, joins the "view" group and binds IsChecked
    /// to its own view-model path.
    /// </summary>
    private static RadioButton CreateSegment(INameScope names, string text, string isCheckedPath, string name)
    {
        var segment = Register(names, new RadioButton
        {
            GroupName = "view",
            Content = text,
        }, name);
        segment.Classes.Add("segment");
        segment.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath));
        return segment;
    }

    /// <summary>
    /// Geometry.Parse turns the path string into a shape and throws on malformed data. The "icon"
    /// class is always added, and extra classes such as "small" or "tiny" follow it.
    /// </summary>
    private static Path CreateIcon(string data, params string[] classes)
    {
        var path = new Path { Data = Geometry.Parse(data) };
        path.Classes.Add("icon");
        path.Classes.AddRange(classes);
        return path;
    }

    /// <summary>
    /// Sets Name and registers the element in whatever scope is passed in. Inside
    /// BuildCalendarCheckBox that is the template's scope, which is how the Template().Name
    /// selectors find "fill" and "glyph".
    /// </summary>
    private static T Register<T>(INameScope names, T element, string name)
        where T : StyledElement
    {
        element.Name = name;
        names.Register(name, element);
        return element;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the target upward and pushes a new value
    /// whenever the resource changes, so bound brushes follow changes to the resource.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
