/*
 * Runs a desktop window that browses a provider's live channels, movies and shows, shows a
 * now/next guide for channels and plays items through LibVLCSharp. Navigation, search and refresh
 * go through Load, which runs inside Run (one request at a time, with errors shown in the status
 * line), fills the per-kind catalog cache from ApiClient and then hands off to Filter for the list
 * view or to RenderDiscovery for the Home and Search card lanes. Guide data comes from Guide,
 * which caches per channel and allows two fetches at once, and is read by LoadVisibleGuide and
 * SelectDetail. Both discard late results by comparing the generation or selectionGeneration
 * counter they captured. Playback needs a passing access check. A 30-second timer saves progress,
 * rechecks access and refreshes the guide, and AccountDialog authenticates, activates and stores
 * the provider account.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Sidekick;

public class MainWindow : Window
{
    /// <summary>
    /// Base address for the access service. Check appends "check?token=" and the account dialog
    /// appends "activate".
    /// </summary>
    private const string Service = "https://media-service.example/player/api/device/";
    private static readonly Brush Mint = ColorBrush("#57E4C3"), Back = ColorBrush("#0E1719"), Panel = ColorBrush("#1B2529"), Side = ColorBrush("#192327"), Ink = ColorBrush("#E7EEEE");
    private readonly ApiClient api = new();
    /// <summary>
    /// In-memory defaults used until Store.Load succeeds in the Loaded handler: no account, no
    /// access and a freshly generated device id, which is what activation sends if no stored state
    /// replaces it.
    /// </summary>
    private SavedState state = new(null, null, Guid.NewGuid().ToString(), new());
    private readonly TextBlock title = new(), status = new(), detailTitle = new(), detailText = new(), guideHeading = new(), clock = new();
    private readonly TextBox search = new();
    private readonly ComboBox category = new();
    private readonly DataGrid list = new();
    private readonly Grid shell = new(), body = new(), hero = new();
    private readonly StackPanel detail = new();
    private readonly Border videoBorder = new();
    private readonly Dictionary<string, Button> navigation = new();
    /// <summary>
    /// Catalogs keyed by section kind ("TV", "Movies", "Shows"). Load removes one kind on refresh,
    /// and a successful connect clears them all.
    /// </summary>
    private readonly Dictionary<string, Catalog> cache = new();
    /// <summary>
    /// Guide entries keyed by item Id, each stored with the Protocol.Now value at which it was
    /// fetched. Guide clears the whole dictionary once it holds more than 300 channels.
    /// </summary>
    private readonly Dictionary<string, (double loadedAt, List<GuideEntry> entries)> guideCache = new();
    /// <summary>
    /// Limits Guide to two concurrent service fetches, so scrolling a long channel list does not
    /// fire dozens of requests at once.
    /// </summary>
    private readonly SemaphoreSlim guideGate = new(2);
    private readonly ScrollViewer discovery = new() { Visibility = Visibility.Collapsed, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly StackPanel discoveryContent = new();
    private string searchKind = "All";
    /// <summary>
    /// Newest search first, capped at 10 by the card click handler. Case-insensitive duplicates are
    /// moved to the front rather than repeated.
    /// </summary>
    private readonly List<string> recentSearches = new();
    /// <summary>
    /// Newest played item first, capped at 40 in OpenSelected.
    /// </summary>
    private readonly List<Item> recentItems = new();
    /// <summary>
    /// Resume positions in milliseconds, keyed by MediaKey. A stored 0 means finished or not
    /// started, and the Continue watching lane excludes it.
    /// </summary>
    private readonly Dictionary<string, long> progress = new();
    private Item? playingItem;
    /// <summary>
    /// busy is owned by Run, checking by Check, closed by the Closed handler, full by
    /// ToggleFullscreen and unreadable by a failed Store.Load. Raising generation invalidates
    /// pending guide updates for rows, and raising selectionGeneration invalidates a pending detail
    /// text update.
    /// </summary>
    private string section = "Home"; private List<Item> current = new(); private bool busy, checking, closed, full, unreadable; private int generation, selectionGeneration;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    private LibVLCSharp.Shared.LibVLC? vlc; private LibVLCSharp.Shared.MediaPlayer? mediaPlayer; private readonly LibVLCSharp.WPF.VideoView video = new(); private readonly TextBlock placeholder = new();
    private readonly Slider volume = new() { Width = 80, Minimum = 0, Maximum = 100, Value = 80, Margin = new(6), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Volume" };
    /// <summary>
    /// priorState records the window state before fullscreen so leaving fullscreen can restore it.
    /// normalMargin is the body margin outside fullscreen.
    /// </summary>
    private WindowState priorState; private readonly Thickness normalMargin = new(22, 18, 22, 10);
    /// <summary>
    /// Builds the progress key. An episode gets an extra segment so it never shares a position with
    /// a non-episode item of the same kind and id: kind "Shows" with id "42" gives "Shows:42" for
    /// the show and "Shows:episode:42" for the episode.
    /// </summary>
    private static string MediaKey(Item item) => $"{item.Kind}:{(item.Episode ? "episode:" : "")}{item.Id}";
    private void SaveHistory()
    {
        // The in-memory state is refreshed with the current history before the unreadable check,
        // so later saves such as SaveFavorite still carry it even when this save is skipped.
        state = state with { Recent = recentItems.ToList(), Progress = new(progress), Searches = recentSearches.ToList() };
        // A failed save is reported in the status line instead of being thrown, because this is
        // called from timer ticks and the Closed handler. Stored state that could not be read is
        // not overwritten.
        if (unreadable) return;
        try { Store.Save(state); } catch { status.Text = "Playback history could not be saved."; }
    }
    private void CaptureProgress()
    {
        // Live channels are skipped because a stream position has no meaning for resuming.
        if (playingItem is null || mediaPlayer is null || playingItem.Kind == "TV") return;
        var position = mediaPlayer.Time; var length = mediaPlayer.Length;
        // A negative time means the player has no current position, and returning here keeps the
        // previously stored value.
        if (position < 0) return;
        // A position within the last 20 seconds counts as finished and is stored as 0. For
        // example, with length 3,600,000 and position 3,590,000 the value stored is 0, while
        // position 1,000,000 is kept. An unknown length (0 or less) always stores the position.
        progress[MediaKey(playingItem)] = length > 0 && position >= length - 20_000 ? 0 : position;
    }

    public MainWindow()
    {
        Title = "Sidekick Player · Windows Preview 0.3.0"; Width = 1380; Height = 840; MinWidth = 960; MinHeight = 660; Background = Back; Foreground = Ink; FontFamily = new("Segoe UI"); FontSize = 14;
        // Column 0 is the fixed 200-pixel sidebar and column 1 holds the body. ToggleFullscreen
        // sets the sidebar width to 0 and restores it.
        shell.ColumnDefinitions.Add(new() { Width = new(200) }); shell.ColumnDefinitions.Add(new()); Content = shell;
        var sidebar = new DockPanel { Background = Side }; shell.Children.Add(sidebar);
        var brand = new StackPanel { Margin = new(16, 38, 12, 30) }; brand.Children.Add(new TextBlock { Text = "▸▸ Sidekick", FontSize = 26, FontWeight = FontWeights.Bold, Foreground = Ink }); brand.Children.Add(new TextBlock { Text = "P  L  A  Y  E  R", FontSize = 9, Foreground = Brushes.Gray, Margin = new(32, 6, 0, 0) });
        DockPanel.SetDock(brand, Dock.Top); sidebar.Children.Add(brand);
        // Settings is docked to the bottom before nav is added, so nav, as the last DockPanel
        // child, fills the remaining space.
        var settings = Button("⚙   Settings", AccountDialog); settings.Margin = new(12, 12, 12, 14); DockPanel.SetDock(settings, Dock.Bottom); sidebar.Children.Add(settings);
        var nav = new StackPanel(); sidebar.Children.Add(nav);
        var searchNav = Button("⌕   Search", async () => { await Load("Search"); search.Focus(); search.SelectAll(); }); searchNav.Margin = new(12, 4, 12, 4); nav.Children.Add(searchNav);
        // Each section button is registered in navigation under its section name so MarkNavigation
        // can highlight it. The Search button is not registered and is never highlighted.
        foreach (var (name, label) in new[] { ("Home", "⌂   Home"), ("TV", "▣   TV"), ("Movies", "▤   Movies"), ("Shows", "▢   Shows"), ("My list", "♡   My list") })
        { var b = Button(label, async () => await Load(name)); b.Margin = new(12, 4, 12, 4); b.HorizontalContentAlignment = HorizontalAlignment.Left; navigation[name] = b; nav.Children.Add(b); }

        Grid.SetColumn(body, 1); body.Margin = normalMargin; shell.Children.Add(body);
        // Rows: 0 header, 1 player and details, 2 guide heading and category picker, 3 list, 4
        // status. ToggleFullscreen restores these same heights.
        foreach (var h in new GridLength[] { new(70), new(224), new(54), new(1, GridUnitType.Star), new(34) }) body.RowDefinitions.Add(new() { Height = h });
        var header = new DockPanel(); Place(body, header, 0); title.Text = "Live TV"; title.FontSize = 28; title.FontWeight = FontWeights.Bold; title.VerticalAlignment = VerticalAlignment.Center; header.Children.Add(title);
        clock.Text = DateTime.Now.ToShortTimeString(); clock.Foreground = Brushes.Gray; clock.VerticalAlignment = VerticalAlignment.Center; clock.Margin = new(12, 0, 0, 0);
        DockPanel.SetDock(clock, Dock.Right); header.Children.Add(clock);
        // Reloads the current section with refresh set, which bypasses and replaces the cached
        // catalog.
        var refresh = Button("↻", async () => await Load(section, true)); refresh.ToolTip = "Refresh library"; refresh.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(refresh, Dock.Right); header.Children.Add(refresh);
        search.Width = 240; search.Height = 36; search.HorizontalAlignment = HorizontalAlignment.Right; search.VerticalContentAlignment = VerticalAlignment.Center; search.Background = Panel; search.Foreground = Ink;
        search.Padding = new(10, 0, 10, 0); search.BorderThickness = new(0); search.ToolTip = "Search this library"; AutomationProperties.SetName(search, "Search library");
        // Every keystroke reruns Filter, which on Home and Search rebuilds the discovery view
        // instead of the list.
        search.TextChanged += (_, _) => Filter(); header.Children.Add(search);
        Place(body, hero, 1);
        hero.ColumnDefinitions.Add(new() { Width = new(370) }); hero.ColumnDefinitions.Add(new());
        videoBorder.Background = Brushes.Black;
        videoBorder.CornerRadius = new(4); hero.Children.Add(videoBorder);
        var playerSurface = new DockPanel(); videoBorder.Child = playerSurface; var controls = new StackPanel { Orientation = Orientation.Horizontal, Background = Panel };
        DockPanel.SetDock(controls, Dock.Bottom); playerSurface.Children.Add(controls);
        // Pause on the LibVLC player toggles between paused and playing, so one button serves
        // both.
        controls.Children.Add(Button("▶ / Ⅱ", () => mediaPlayer?.Pause())); controls.Children.Add(Button("□", StopPlayback)); controls.Children.Add(Button("⛶", ToggleFullscreen));
        // The slider only affects an existing player. OpenSelected copies the slider value when it
        // creates the player.
        volume.ValueChanged += (_, _) => { if (mediaPlayer is not null) mediaPlayer.Volume = (int)volume.Value; }; controls.Children.Add(volume);
        // The placeholder is the VideoView content. OpenSelected collapses it when playback
        // starts, StopPlayback shows it again, and it ignores hit testing so clicks reach the
        // video surface.
        placeholder.Text = "▷\n\nChoose something to watch"; placeholder.TextAlignment = TextAlignment.Center; placeholder.Foreground = Ink; placeholder.FontWeight = FontWeights.SemiBold; placeholder.VerticalAlignment = VerticalAlignment.Center; placeholder.IsHitTestVisible = false; video.Content = placeholder; playerSurface.Children.Add(video);
        detail.Margin = new(24, 0, 0, 0); Grid.SetColumn(detail, 1); hero.Children.Add(detail);
        detailTitle.Text = "Live TV"; detailTitle.FontSize = 28; detailTitle.FontWeight = FontWeights.Bold; detailTitle.TextWrapping = TextWrapping.Wrap; detail.Children.Add(detailTitle);
        detailText.Text = "Select a channel to see its program information."; detailText.TextWrapping = TextWrapping.Wrap; detailText.Foreground = Brushes.Gray; detailText.Margin = new(0, 12, 0, 12); detailText.MaxHeight = 108; detailText.TextTrimming = TextTrimming.CharacterEllipsis; detail.Children.Add(detailText);
        var actions = new StackPanel { Orientation = Orientation.Horizontal }; actions.Children.Add(Button("Watch / Open", async () => await OpenSelected())); actions.Children.Add(Button("♡ Save", SaveFavorite)); detail.Children.Add(actions);

        var guideHost = new DockPanel { VerticalAlignment = VerticalAlignment.Center }; Place(body, guideHost, 2);
        guideHeading.Text = "CHANNEL GUIDE"; guideHeading.Foreground = Mint; guideHeading.FontWeight = FontWeights.Bold; guideHeading.FontSize = 12; guideHeading.VerticalAlignment = VerticalAlignment.Center; guideHost.Children.Add(guideHeading);
        var chip = new TextBlock { Text = "Now / Next", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new(18, 0, 6, 0) }; DockPanel.SetDock(chip, Dock.Right); guideHost.Children.Add(chip);
        // The selected Group's Id filters the list by category. The first entry always has Id "",
        // which means no category filter.
        category.Width = 245; category.DisplayMemberPath = "Name"; category.Background = Panel; category.Foreground = Brushes.Black; category.SelectionChanged += (_, _) => Filter(); category.VerticalAlignment = VerticalAlignment.Center; DockPanel.SetDock(category, Dock.Right); guideHost.Children.Add(category);
        // With row virtualization, only rows near the viewport get containers. LoadVisibleGuide
        // relies on this to find the rows that are actually on screen.
        list.AutoGenerateColumns = false; list.IsReadOnly = true; list.CanUserAddRows = false; list.CanUserDeleteRows = false; list.CanUserReorderColumns = false; list.SelectionMode = DataGridSelectionMode.Single; list.SelectionUnit = DataGridSelectionUnit.FullRow; list.HeadersVisibility = DataGridHeadersVisibility.None; list.RowHeight = 47; list.Background = Back; list.Foreground = Ink; list.RowBackground = Panel; list.AlternatingRowBackground = ColorBrush("#202C30"); list.BorderThickness = new(0); list.GridLinesVisibility = DataGridGridLinesVisibility.All; list.HorizontalGridLinesBrush = Back; list.VerticalGridLinesBrush = Back; list.EnableRowVirtualization = true; list.EnableColumnVirtualization = true;
        list.Columns.Add(new DataGridTextColumn { Binding = new System.Windows.Data.Binding(nameof(LibraryRow.Number)), Width = 36 });
        var artFactory = new FrameworkElementFactory(typeof(Image)); artFactory.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding(nameof(LibraryRow.Artwork))); artFactory.SetValue(WidthProperty, 36d); artFactory.SetValue(HeightProperty, 32d); artFactory.SetValue(Image.StretchProperty, Stretch.Uniform);
        list.Columns.Add(new DataGridTemplateColumn { CellTemplate = new DataTemplate { VisualTree = artFactory }, Width = 46 });
        list.Columns.Add(new DataGridTextColumn { Binding = new System.Windows.Data.Binding(nameof(LibraryRow.Name)), Width = new(1.15, DataGridLengthUnitType.Star) });
        list.Columns.Add(new DataGridTextColumn { Binding = new System.Windows.Data.Binding(nameof(LibraryRow.Now)), Width = new(1.5, DataGridLengthUnitType.Star) });
        list.Columns.Add(new DataGridTextColumn { Binding = new System.Windows.Data.Binding(nameof(LibraryRow.Next)), Width = new(1.5, DataGridLengthUnitType.Star) }); var cellStyle = new Style(typeof(DataGridCell)); cellStyle.Setters.Add(new Setter(DataGridCell.BorderThicknessProperty, new Thickness(0))); cellStyle.Setters.Add(new Setter(DataGridCell.PaddingProperty, new Thickness(8))); cellStyle.Setters.Add(new Setter(DataGridCell.VerticalContentAlignmentProperty, VerticalAlignment.Center)); list.CellStyle = cellStyle;
        list.SelectionChanged += async (_, _) => await SelectDetail(); list.MouseDoubleClick += async (_, _) => await OpenSelected();
        // Only vertical scrolling triggers a guide load, because horizontal movement reveals no
        // new channel rows.
        list.PreviewKeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await OpenSelected(); } }; list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) => { if (e.VerticalChange != 0) _ = LoadVisibleGuide(); }));
        Place(body, list, 3);
        // Discovery sits over rows 1 to 3 and is shown only for Home and Search. RenderDiscovery
        // collapses the other elements in those rows.
        discovery.Content = discoveryContent; Place(body, discovery, 1); Grid.SetRowSpan(discovery, 3);
        status.Text = "Connect your provider in Settings · No content included"; status.Foreground = Brushes.Gray; status.FontSize = 11; status.VerticalAlignment = VerticalAlignment.Center; Place(body, status, 4);
        // Escape only acts while fullscreen, so it does not clash with other uses of the key
        // outside it.
        KeyDown += (_, e) => { if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; } else if (e.Key == Key.Escape && full) { ToggleFullscreen(); e.Handled = true; } };
        // Nothing is loaded unless Store.Load succeeds. A failure leaves the in-memory defaults
        // and does not write to the store until Connect saves an account.
        Loaded += async (_, _) => { try { state = Store.Load(); recentItems.AddRange(state.Recent ?? new()); recentSearches.AddRange(state.Searches ?? new()); foreach (var item in state.Progress ?? new()) progress[item.Key] = item.Value; await Load("Home"); } catch { unreadable = true; status.Text = "Saved account could not be opened. Existing data was left unchanged."; } };
        // While a player exists, each 30-second tick saves progress, rechecks access and stops
        // playback when access is no longer allowed or the check fails. Guide rows are refreshed
        // whether or not a player exists.
        timer.Tick += async (_, _) => { clock.Text = DateTime.Now.ToShortTimeString(); if (mediaPlayer is not null) { CaptureProgress(); SaveHistory(); var allowed = false; try { await Check(); allowed = Protocol.Allowed(state.Access, Protocol.Now); } catch { } if (!allowed) { StopPlayback(); status.Text = "Check your Sidekick access before playback."; } } await LoadVisibleGuide(); }; timer.Start();
        // Setting closed and raising both counters makes in-flight guide and detail tasks drop
        // their results. Progress is captured before the player is stopped, and the VideoView is
        // detached before the player and LibVLC are disposed.
        Closed += (_, _) => { closed = true; generation++; selectionGeneration++; timer.Stop(); CaptureProgress(); SaveHistory(); video.MediaPlayer = null; mediaPlayer?.Stop(); mediaPlayer?.Dispose(); vlc?.Dispose(); api.Dispose(); };
    }
    private static Brush ColorBrush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    private static void Place(Grid parent, UIElement element, int row) { Grid.SetRow(element, row); parent.Children.Add(element); }
    /// <summary>
    /// The action runs from the Click event, so async lambdas passed here are not awaited by the
    /// button.
    /// </summary>
    public static Button Button(string text, Action action) { var button = new Button { Content = text, Background = Panel, Foreground = Ink, Padding = new(12, 10, 12, 10), Margin = new(0, 0, 6, 0), BorderThickness = new(0), Cursor = Cursors.Hand }; button.Click += (_, _) => action(); return button; }
    /// <summary>
    /// Null when no row is selected or the selection is not a LibraryRow.
    /// </summary>
    private Item? Selected => (list.SelectedItem as LibraryRow)?.Item;
    /// <summary>
    /// The active section's button gets inverted colours. Sections with no button, such as Search,
    /// leave every button plain.
    /// </summary>
    private void MarkNavigation() { foreach (var pair in navigation) { pair.Value.Background = pair.Key == section ? Ink : Panel; pair.Value.Foreground = pair.Key == section ? Back : Ink; } }
    /// <summary>
    /// Single-flight wrapper. A call made while another is running returns at once and is dropped,
    /// not queued. InvalidOperationException messages are shown verbatim, which is how OpenSelected
    /// and Load report user-facing conditions, while ApiFailure and any other exception get fixed
    /// messages.
    /// </summary>
    private async Task Run(Func<Task> action) { if (busy) return; busy = true; try { await action(); } catch (InvalidOperationException exception) { status.Text = exception.Message; } catch (ApiFailure) { status.Text = "The service rejected this request. Check your account and try again."; } catch { status.Text = "Could not complete the request. Check your connection and try again."; } finally { busy = false; } }
    /// <summary>
    /// Raising both counters discards guide and detail results from the previous view. Clearing the
    /// search box raises TextChanged, which runs Filter against the just-emptied list before any
    /// data arrives.
    /// </summary>
    private async Task Load(string kind, bool refresh = false) => await Run(async () => { section = kind; title.Text = kind == "TV" ? "Live TV" : kind; guideHeading.Text = kind == "TV" ? "CHANNEL GUIDE" : kind == "Shows" ? "LAST MODIFIED · NEWEST FIRST" : kind.ToUpperInvariant(); MarkNavigation(); generation++; selectionGeneration++; current = new(); list.ItemsSource = null; search.Text = ""; status.Text = "Loading…";
    discovery.Visibility = kind is "Home" or "Search" ? Visibility.Visible : Visibility.Collapsed;
    // Home and Search fetch each of the three catalogs that is missing (or all of them on refresh)
    // when an account exists, then render the discovery view and skip the list setup below.
    if (kind is "Home" or "Search") { if (state.Account is not null) foreach (var content in new[] { "TV", "Movies", "Shows" }) if (refresh || !cache.ContainsKey(content)) cache[content] = await api.Catalog(state.Account, content); RenderDiscovery(); return; }
        // Makes visible again the row 1 to 3 elements that RenderDiscovery collapsed for Home and
        // Search.
        foreach (UIElement ordinary in body.Children) if (ordinary != discovery && Grid.GetRow(ordinary) is > 0 and < 4) ordinary.Visibility = Visibility.Visible;
        // My list shows the stored favorites with a single all-categories entry and needs no
        // account or fetch.
        if (kind == "My list") { current = state.Favorites; category.ItemsSource = new[] { new Group("", "All categories") }; category.SelectedIndex = 0; Filter(); return; }
        detailTitle.Text = title.Text; detailText.Text = kind == "TV" ? "Select a channel to see its program information." : "Select an item to watch or explore episodes."; if (state.Account is null) { status.Text = "Connect your provider in Settings. No content is included."; return; }
        // Refresh drops only this kind's catalog but the whole guide cache, so stale now/next text
        // is refetched.
        if (refresh) { cache.Remove(kind); guideCache.Clear(); }
        if (!cache.ContainsKey(kind)) cache[kind] = await api.Catalog(state.Account, kind);
        // The empty-Id entry is placed first so SelectedIndex 0 means all channels or categories.
        var loaded = cache[kind]; current = loaded.Items; category.ItemsSource = new[] { new Group("", kind == "TV" ? "All channels" : "All categories") }.Concat(loaded.Groups); category.SelectedIndex = 0; Filter();
    });
    /// <summary>
    /// Raising generation makes guide loads already running for the old rows discard their results.
    /// Shows are ordered by Protocol.Newest. Row numbers follow the filtered order, so three
    /// matches are numbered 1, 2 and 3 whatever their catalog positions. The guide load is queued
    /// at Background priority so the DataGrid has generated row containers before visibility is
    /// checked.
    /// </summary>
    private void Filter() { if (section is "Home" or "Search") { RenderDiscovery(); return; } generation++; var group = (category.SelectedItem as Group)?.Id ?? ""; var ordered = section == "Shows" ? Protocol.Newest(current, true) : current; var visible = ordered.Where(i => (group == "" || i.Category == group) && i.Name.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).Select((i, n) => new LibraryRow(i, n + 1)).ToList(); list.ItemsSource = visible; status.Text = $"{visible.Count:N0} items · ↑↓ Browse · Enter Watch / Open · F11 Fullscreen · Sidekick Windows 0.3.0"; Dispatcher.BeginInvoke(async () => await LoadVisibleGuide(), DispatcherPriority.Background); }
    private TextBlock Heading(string text, int size = 22) => new() { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new(0, 12, 0, 12), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Returns while busy because Load would be dropped by Run and the later steps would act on the
    /// previous list. An episode is shown alone, since the section catalog holds shows rather than
    /// episodes. The matching row is then selected by id and kind. For "Shows", OpenSelected then
    /// lists a show's episodes or plays the episode.
    /// </summary>
    private async Task OpenCard(Item item) { if (busy) return; await Load(item.Kind); if (item.Episode) { current = new() { item }; category.ItemsSource = new[] { new Group("", "Continue watching") }; category.SelectedIndex = 0; Filter(); } list.SelectedItem = list.Items.Cast<LibraryRow>().FirstOrDefault(r => r.Item.Id == item.Id && r.Item.Kind == item.Kind); if (item.Kind == "Shows") await OpenSelected(); }

    private Button Card(Item item)
    {
        var panel = new StackPanel { Width = 154 };
        // An artwork value that cannot be turned into an image is ignored and the card shows only
        // text. DecodePixelWidth decodes a reduced bitmap for the small card.
        if (item.Artwork is not null) try { var image = new BitmapImage(); image.BeginInit(); image.UriSource = new(item.Artwork); image.DecodePixelWidth = 180; image.EndInit(); panel.Children.Add(new Image { Source = image, Height = 170, Stretch = Stretch.UniformToFill }); } catch { }
        panel.Children.Add(new TextBlock { Text = item.Name, TextWrapping = TextWrapping.Wrap, MaxHeight = 42, Margin = new(4, 8, 4, 4) });
        panel.Children.Add(new TextBlock { Text = item.Kind, Foreground = Brushes.LightGray, FontSize = 11 });
        var button = Button("", async () =>
        {
            // Clicking a search result records the query. For example, with "news" already stored,
            // clicking a result for "News" removes the old entry, inserts "News" at index 0 and
            // trims the list to 10.
            if (section == "Search" && !string.IsNullOrWhiteSpace(search.Text)) { recentSearches.RemoveAll(q => q.Equals(search.Text, StringComparison.OrdinalIgnoreCase)); recentSearches.Insert(0, search.Text); if (recentSearches.Count > 10) recentSearches.RemoveAt(10); SaveHistory(); }
            await OpenCard(item);
        });
        button.Content = panel; return button;
    }

    private void Lane(string label, IEnumerable<Item> source)
    {
        // At most 20 cards per lane. An empty source adds neither a heading nor a row.
        var items = source.Take(20).ToList(); if (items.Count == 0) return; discoveryContent.Children.Add(Heading(label));
        var row = new StackPanel { Orientation = Orientation.Horizontal }; foreach (var item in items) row.Children.Add(Card(item)); discoveryContent.Children.Add(new ScrollViewer { Content = row, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
    }

    private void RenderDiscovery()
    {
        // The same check runs when called from ToggleFullscreen, so leaving fullscreen collapses
        // the list rows again on Home and Search.
        discoveryContent.Children.Clear(); foreach (UIElement ordinary in body.Children) if (ordinary != discovery && Grid.GetRow(ordinary) is > 0 and < 4) ordinary.Visibility = section is "Home" or "Search" ? Visibility.Collapsed : Visibility.Visible;
        discoveryContent.Children.Add(Heading(section == "Home" ? "Welcome home." : "Find something to watch", 32));
        // Combines every cached catalog. A kind that has not been fetched contributes nothing, so
        // without an account the lanes built from it are empty.
        var all = new[] { "TV", "Movies", "Shows" }.SelectMany(k => cache.TryGetValue(k, out var loaded) ? loaded.Items : new List<Item>()).ToList();
        if (section == "Home")
        {
            discoveryContent.Children.Add(Button("⌕  Search your library", async () => { await Load("Search"); search.Focus(); }));
            // The most recently played item is featured. With no history, the first catalog item
            // is used, and with neither, the box is omitted.
            var featured = recentItems.FirstOrDefault() ?? all.FirstOrDefault();
            if (featured is not null) { var box = new StackPanel { Margin = new(20) }; box.Children.Add(new TextBlock { Text = "FROM YOUR PLAYLIST", Foreground = Mint }); box.Children.Add(Heading(featured.Name, 30)); box.Children.Add(Button("Browse " + featured.Kind, async () => await OpenCard(featured))); discoveryContent.Children.Add(new Border { Background = Panel, CornerRadius = new(14), Margin = new(0, 18, 0, 12), Child = box }); }
            // Only non-TV items with a positive stored position appear, so finished items, which
            // CaptureProgress stores as 0, drop out.
            Lane("Continue watching", recentItems.Where(i => i.Kind != "TV" && progress.GetValueOrDefault(MediaKey(i)) > 0));
            Lane("Recently watched channels", recentItems.Where(i => i.Kind == "TV"));
            Lane("My list", state.Favorites);
            Lane("Recently added movies", Protocol.Newest(all.Where(i => i.Kind == "Movies"), false));
            Lane("Recently updated shows", Protocol.Newest(all.Where(i => i.Kind == "Shows"), true));
            Lane("Live TV", all.Where(i => i.Kind == "TV"));
            if (state.Account is null) discoveryContent.Children.Add(Button("Connect your provider", AccountDialog));
        }
        else
        {
            discoveryContent.Children.Add(new TextBlock { Text = "Search your channels, movies and shows using the search box above.", Foreground = Brushes.LightGray });
            // Each filter button sets searchKind and re-renders, which highlights the chosen
            // button. Clear empties the box, and TextChanged then rebuilds this view.
            var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 14, 0, 14) }; foreach (var kind in new[] { "All", "TV", "Movies", "Shows" }) { var b = Button(kind == "TV" ? "Live TV" : kind, () => { searchKind = kind; RenderDiscovery(); }); if (searchKind == kind) { b.Background = Mint; b.Foreground = Back; } filters.Children.Add(b); } filters.Children.Add(Button("Clear", () => search.Text = ""));
            discoveryContent.Children.Add(filters);
            // An empty query shows recent searches as buttons that refill the box. Otherwise
            // results match the trimmed query by name, case-insensitively. All matches are counted
            // but only the first 200 are turned into cards.
            if (string.IsNullOrWhiteSpace(search.Text)) { discoveryContent.Children.Add(Heading("Recent searches")); foreach (var query in recentSearches) discoveryContent.Children.Add(Button(query, () => search.Text = query)); }
            else { var results = all.Where(i => (searchKind == "All" || i.Kind == searchKind) && i.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList(); discoveryContent.Children.Add(Heading($"{results.Count} results")); var grid = new WrapPanel(); foreach (var item in results.Take(200)) grid.Children.Add(Card(item)); discoveryContent.Children.Add(grid); if (results.Count == 0) discoveryContent.Children.Add(Heading("No matching titles. Try another name or choose All.", 16)); if (results.Count > 200) discoveryContent.Children.Add(Heading("Showing 200 results. Refine your search to find more.", 14)); }
        }
        status.Text = "Your library · Sidekick Windows 0.3.0 Preview";
    }

    /// <summary>
    /// Returns an empty list without any request when no account is connected.
    /// </summary>
    private async Task<List<GuideEntry>> Guide(Item item)
    {
        var account = state.Account; if (account is null) return new();
        // Cached guide entries are reused for 120 seconds. The check is repeated
        // after the gate is acquired, so requests that queued for the same channel reuse the first
        // fetch.
        if (guideCache.TryGetValue(item.Id, out var cached) && Protocol.Now - cached.loadedAt < 120) return cached.entries;
        // Waiting here queues behind at most two active fetches.
        await guideGate.WaitAsync();
        try
        {
            // If the account changed or the window closed while waiting, nothing is fetched and an
            // empty list is returned.
            if (account != state.Account || closed) return new();
            if (guideCache.TryGetValue(item.Id, out cached) && Protocol.Now - cached.loadedAt < 120) return cached.entries;
            var guide = await api.Guide(account, item);
            // The result is cached only when the account is unchanged and the window is still
            // open, so a fetch made for a previous account is not reused. Past 300 entries the
            // cache is emptied rather than trimmed.
            if (account == state.Account && !closed) { if (guideCache.Count > 300) guideCache.Clear(); guideCache[item.Id] = (Protocol.Now, guide); }
            return guide;
        }
        finally { guideGate.Release(); }
    }
    /// <summary>
    /// Coalesces overlapping guide loads. Any number of calls made during a pass set guideAgain
    /// once, and the finally block then runs exactly one more pass.
    /// </summary>
    private bool guideLoading, guideAgain;
    private async Task LoadVisibleGuide()
    {
        if (closed || state.Account is null) return;
        if (guideLoading) { guideAgain = true; return; }
        // The generation captured here is what each row update is checked against.
        guideLoading = true; var version = generation;
        try
        {
            // Only TV rows whose container exists and is visible are fetched, at most 24 per pass.
            // Rows scrolled out of view are left for a later pass.
            var visible = list.Items.Cast<LibraryRow>().Where(r => r.Item.Kind == "TV")
                .Where(r => list.ItemContainerGenerator.ContainerFromItem(r) is DataGridRow row && row.IsVisible).Take(24).ToList();
            await Task.WhenAll(visible.Select(async row =>
            {
                // A result is applied only if no Filter or Load has run since the pass started. A
                // missing current or next entry gets placeholder text.
                try { var entries = await Guide(row.Item); if (version != generation || closed) return; var (current, next) = Protocol.NowNext(entries, Protocol.Now); row.Now = current?.Title ?? "No program information"; row.Next = next?.Title ?? "—"; }
                catch { if (version == generation) { row.Now = "Guide unavailable"; row.Next = "—"; } }
            }));
        }
        finally { guideLoading = false; if (guideAgain && !closed) { guideAgain = false; await LoadVisibleGuide(); } }
    }
    private async Task SelectDetail()
    {
        // The request number is raised even when nothing is selected, so an earlier fetch for a
        // different row cannot overwrite the details.
        var item = Selected; var request = ++selectionGeneration; if (item is null) return; detailTitle.Text = item.Name;
        // Only channels fetch guide data. Other kinds get fixed text and return.
        detailText.Text = item.Kind == "TV" ? "Loading program information…" : item.Kind == "Shows" && !item.Episode ? "Open this show to choose an episode." : "Ready to watch."; if (item.Kind != "TV") return;
        // The description and next title are shown only if this is still the latest selection and
        // the window is open.
        try { var (current, next) = Protocol.NowNext(await Guide(item), Protocol.Now); if (request != selectionGeneration || closed) return; detailText.Text = current is null ? "No current program information supplied by your provider." : current.Title + "\n\n" + current.Description + (next is null ? "" : "\n\nNext: " + next.Title); }
        catch { if (request == selectionGeneration) detailText.Text = "Program information is currently unavailable."; }
    }
    private void SaveFavorite()
    {
        var item = Selected; if (item is null) return;
        // Toggles the selected item. An entry with the same id, kind and episode flag is removed,
        // and otherwise the item is added. State is replaced only after Store.Save succeeds, so a
        // failed save leaves the in-memory favorites unchanged. In My list or Home the view is
        // rebuilt from the new list.
        try { var items = state.Favorites.ToList(); if (items.RemoveAll(i => i.Id == item.Id && i.Kind == item.Kind && i.Episode == item.Episode) == 0) items.Add(item); var updated = state with { Favorites = items }; Store.Save(updated); state = updated; if (section is "My list" or "Home") { current = items; Filter(); } status.Text = "My list updated."; }
        catch { status.Text = "Your favorites could not be saved."; }
    }
    /// <summary>
    /// A show that is not an episode loads its episode list. Anything else passes the access check,
    /// lazily creates the LibVLC objects once, and plays. The error handler is marshalled with the
    /// Dispatcher because LibVLC raises events off the UI thread. CaptureProgress runs before Stop
    /// so the previous item keeps its position. The stored milliseconds become whole seconds for
    /// start-time, so 125,400 becomes ":start-time=125". Recent items are deduplicated by id and
    /// kind and capped at 40.
    /// </summary>
    private async Task OpenSelected() { var item = Selected; if (item is null || state.Account is null) return; await Run(async () => { if (item.Kind == "Shows" && !item.Episode) { generation++; current = await api.Episodes(state.Account, item); title.Text = item.Name; search.Text = ""; category.ItemsSource = new[] { new Group("", "All episodes") }; category.SelectedIndex = 0; Filter(); return; } await Check(); if (!Protocol.Allowed(state.Access, Protocol.Now)) throw new InvalidOperationException("Activate this PC in Settings before playback."); if (mediaPlayer is null) { LibVLCSharp.Shared.Core.Initialize(); vlc = new("--no-video-title-show", "--http-user-agent=SidekickPlayerWindows/0.3.0"); mediaPlayer = new(vlc); video.MediaPlayer = mediaPlayer; mediaPlayer.Volume = (int)volume.Value; mediaPlayer.EncounteredError += (_, _) => _ = Dispatcher.BeginInvoke(() => { if (!closed) { StopPlayback(); status.Text = "This video could not be played. Try another item or check your provider."; } }); } CaptureProgress(); mediaPlayer.Stop(); playingItem = item; placeholder.Visibility = Visibility.Collapsed; using var media = new LibVLCSharp.Shared.Media(vlc!, Protocol.Stream(state.Account, item)); if (item.Kind != "TV" && progress.GetValueOrDefault(MediaKey(item)) > 0) media.AddOption(":start-time=" + (progress[MediaKey(item)] / 1_000).ToString(CultureInfo.InvariantCulture)); mediaPlayer.Play(media); recentItems.RemoveAll(i => i.Id == item.Id && i.Kind == item.Kind); recentItems.Insert(0, item); if (recentItems.Count > 40) recentItems.RemoveAt(40); SaveHistory(); status.Text = $"Playing: {item.Name} · F11 Fullscreen"; }); }
    /// <summary>
    /// Progress is captured while playingItem is still set, because CaptureProgress returns early
    /// once it is null.
    /// </summary>
    private void StopPlayback() { CaptureProgress(); SaveHistory(); playingItem = null; mediaPlayer?.Stop(); placeholder.Visibility = Visibility.Visible; }
    private void ToggleFullscreen()
    {
        // The window is set to Normal before the style changes and maximized afterwards, so the
        // maximize is applied to the borderless frame. Leaving fullscreen reverses these steps and
        // restores priorState.
        if (!full) { priorState = WindowState; WindowState = WindowState.Normal; WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; }
        else { WindowState = WindowState.Normal; WindowStyle = WindowStyle.SingleBorderWindow; WindowState = priorState; }
        full = !full;
        // Hides everything except the player row in the body and everything except the body in the
        // shell. Leaving fullscreen makes all of them visible again, including discovery.
        foreach (UIElement child in body.Children) if (child != hero) child.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        foreach (UIElement child in shell.Children) if (child != body) child.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        shell.ColumnDefinitions[0].Width = new(full ? 0 : 200);
        body.Margin = full ? new(0) : normalMargin;
        hero.ColumnDefinitions[0].Width = full ? new(1, GridUnitType.Star) : new(370);
        hero.ColumnDefinitions[1].Width = full ? new(0) : new(1, GridUnitType.Star);
        detail.Visibility = full ? Visibility.Collapsed : Visibility.Visible;
        // Fullscreen gives row 1 all the height and collapses the others to 0. Leaving it restores
        // the constructor's row heights by index.
        for (var i = 0; i < 5; i++) body.RowDefinitions[i].Height = full ? (i == 1 ? new(1, GridUnitType.Star) : new(0)) : new GridLength[] { new(70), new(224), new(54), new(1, GridUnitType.Star), new(34) }[i];
        // Undoes the blanket visibility set above: discovery is hidden outside Home and Search,
        // and RenderDiscovery collapses the list rows again inside them.
        if (!full) { discovery.Visibility = section is "Home" or "Search" ? Visibility.Visible : Visibility.Collapsed; if (section is "Home" or "Search") RenderDiscovery(); }
    }
    private async Task Check()
    {
        // Skips a check that is already running and does nothing when no access has been stored.
        // Callers then decide from Protocol.Allowed on the existing state.
        if (checking || state.Access is null)
        {
            return;
        }

        checking = true;

        try
        {
            // The token is escaped before being placed in the query string.
            var json = await api.Fetch(
                new Uri(Service + "check?token=" + Uri.EscapeDataString(state.Access.Token)),
                new object(),
                null);

            // The response is validated and stored with the same token that was checked.
            Accept(json, state.Access.Token);
        }
        finally
        {
            checking = false;
        }
    }

    private void Accept(JsonElement json, string token)
    {
        // A null or undeserializable lease throws InvalidOperationException, whose message Run or
        // the dialog shows. The new Access records both Protocol.Now and Protocol.Uptime at
        // acceptance.
        var lease = json.Deserialize<Lease>(Protocol.Json) ?? throw new InvalidOperationException("Invalid access response.");
        var access = new Access(token, lease, Protocol.Now, Protocol.Uptime);

        if (!Protocol.Allowed(access, Protocol.Now))
        {
            throw new InvalidOperationException("Sidekick access is not active.");
        }

        // State is replaced only after Store.Save succeeds, so a failed save keeps the previous
        // access in memory.
        var updated = state with { Access = access }; Store.Save(updated); state = updated;
    }

    private void AccountDialog()
    {
        // Refused while Run is busy, so the account cannot change under a load in progress.
        if (busy) { status.Text = "Wait for the library to finish loading, then open your account."; return; }
        // Playback and the timer stop while the dialog is open, so no tick rechecks access or
        // reloads the guide in the background. The timer is restarted when the dialog closes.
        StopPlayback(); timer.Stop();
        var window = new Window { Title = "Your Sidekick", Owner = this, Width = 530, Height = 690, MinHeight = 520, Background = Back, Foreground = Brushes.White, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var dialog = new DockPanel { Margin = new(24) }; window.Content = dialog;
        var footer = new StackPanel { }; DockPanel.SetDock(footer, Dock.Bottom); dialog.Children.Add(footer);
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Orange, Margin = new(0, 10, 0, 10) };
        footer.Children.Add(note);
        var form = new StackPanel { }; dialog.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        form.Children.Add(Button("My Sidekick account", () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://billing.media-service.example/") { UseShellExecute = true }))); form.Children.Add(new TextBlock { Text = "Make it your Sidekick.", FontSize = 26, FontWeight = FontWeights.Bold }); form.Children.Add(new TextBlock { Text = state.Access?.Lease.Label ?? "Device not activated", Margin = new(0, 12, 0, 0) });
        // Fields are prefilled from the stored account. The password box is never prefilled.
        TextBox code = Field("Sidekick activation code (if this PC is not activated)", ""), address = Field("Provider address", state.Account?.Address ?? ""), user = Field("Provider username", state.Account?.Username ?? "");
        form.Children.Add(new TextBlock { Text = "Provider password", Margin = new(0, 14, 0, 6) }); var password = new PasswordBox { Padding = new(10), FontSize = 16 }; form.Children.Add(password);
        form.Children.Add(new TextBlock { Text = "Use HTTPS when your provider supports it. HTTP sends login details without encryption.\n\nCredentials are encrypted for your Windows user. This PC uses one space in your existing Sidekick allowance. Sidekick supplies no content.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray, Margin = new(0, 20, 0, 10) });
        // A local function, callable before its declaration. It appends a label and box to form in
        // call order, which sets the field order.
        TextBox Field(string label, string text) { form.Children.Add(new TextBlock { Text = label, Margin = new(0, 14, 0, 6) }); TextBox box = new() { Text = text, Padding = new(10), FontSize = 16 }; form.Children.Add(box); return box; }
        // Prevents double submission. Together with the Closing handler, it keeps the dialog open
        // until a connect attempt ends.
        bool connecting = false;
        var connect = Button("Connect", async () => { if (connecting) return; connecting = true; form.IsEnabled = false; footer.IsEnabled = false; note.Text = "Connecting…"; try
            {
                var normalized = Protocol.Normalize(address.Text);
                var username = user.Text.Trim();
                // A blank password reuses the stored one, so the address or username can be
                // changed without retyping it.
                var typedPassword = password.Password.Length > 0 ? password.Password : state.Account?.Password ?? "";
                var candidate = new Account(normalized, username, typedPassword);
                if (candidate.Username.Length == 0 || candidate.Password.Length == 0) throw new InvalidOperationException("Enter your provider username and password.");
                // Authenticate through the server before saving. An existing
                // Sidekick license remains active while changed credentials are tested.
                await api.Authenticate(candidate);
                // Activation runs only when the current access is not allowed. The code must have
                // at least 8 characters after trimming, and the token stored with the access comes
                // from the response's "token" field.
                if (!Protocol.Allowed(state.Access, Protocol.Now))
                { if (code.Text.Trim().Length < 8) throw new InvalidOperationException("Enter your complete Sidekick activation code."); var json = await api.Fetch(new Uri(Service + "activate"), new { token = code.Text.Trim(), device = state.DeviceId, label = "Sidekick Windows PC", model = "Windows-0.3.0" }, null); Accept(json, Protocol.Field(json, "token")); }
                // Favorites survive only when the stored account equals the candidate. Caches and
                // history are cleared for the new account and unreadable is reset so saving
                // resumes. connecting is cleared before Close so the Closing handler does not
                // cancel it.
                var updated = state with { Account = candidate, Favorites = state.Account == candidate ? state.Favorites : new() }; Store.Save(updated); state = updated; unreadable = false; cache.Clear(); guideCache.Clear(); recentItems.Clear(); recentSearches.Clear(); progress.Clear(); SaveHistory(); password.Clear(); connecting = false; window.Close(); await Load("TV");
            }
            catch (InvalidOperationException exception) { note.Text = exception.Message; }
            catch (ApiFailure exception) { note.Text = exception.Status == 409 ? "All device spaces are in use. Release an unused device in your Sidekick account." : "The service did not accept this request. Check your details."; }
            catch { note.Text = "Unable to connect. Check your connection and try again."; }
            finally { connecting = false; form.IsEnabled = true; footer.IsEnabled = true; } }); footer.Children.Add(connect);
        // Cancels closing while a connect attempt is in flight.
        window.Closing += (_, e) => { if (connecting) e.Cancel = true; };
        // The timer restarts even if ShowDialog throws.
        try { window.ShowDialog(); } finally { timer.Start(); }
    }
}
