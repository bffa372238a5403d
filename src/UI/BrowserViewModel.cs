/*
 * View model behind a family-library browser window. It loads a catalog from the store, then
 * filters, sorts and pages families into Visible, and drives source scans, preview generation,
 * import and placement through the host. It also handles material reading, painting and editing,
 * collections, multi-selection and persisted settings. Shared state is the catalog in Data, a
 * cache of per-family view models keyed by Id, and the section/collectionId pair that decides
 * which list is shown; most mutations end with Save followed by UpdateFacets and Refresh. Three
 * dispatcher timers debounce filtering, rescans and saves, and optional host capabilities are
 * found by type-testing the host against extra interfaces. Once Dispose has run, most entry points
 * return early.
 */
#nullable disable
using Talnozo.Compatibility;
using Talnozo.Core;
using Talnozo.Licensing;
using Talnozo.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Talnozo.UI;

/// <summary>
/// Owns timers, file watchers, cancellation sources, the thumbnail cache and the account pane, all
/// released in Dispose. Because it captures the current dispatcher, it must be constructed on the
/// UI thread.
/// </summary>
public sealed class BrowserViewModel : Observable, IDisposable
{
    /// <summary>
    /// Captured during construction. OnUi, ScheduleRescan, QueueVisiblePreviews and
    /// NotifyFeatureDenied post work back through it, so it must be the UI thread's dispatcher.
    /// </summary>
    private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
    /// <summary>
    /// DelayFilter restarts this timer on every filter edit, so Refresh runs once, 100 ms after the
    /// last change, instead of once per keystroke.
    /// </summary>
    private readonly DispatcherTimer filterTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Settle delay before a rescan. Source edits and watcher events restart it, and its tick stops
    /// it before scanning, so a burst of changes produces one Rescan.
    /// </summary>
    private readonly DispatcherTimer sourceTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Restarted by ScheduleSave. Its tick calls Save, which stops the timer, so each burst of
    /// changes leads to a single write.
    /// </summary>
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// One watcher per enabled folder source that exists on disk. RebuildWatchers discards and
    /// recreates the whole list.
    /// </summary>
    private readonly List<FileSystemWatcher> watchers = new();
    /// <summary>
    /// Cache of card view models by family Id, so the same instance is reused across refreshes.
    /// Sync compares items by reference, and selection lives on these instances, so it survives
    /// filtering and paging. Only ReloadTransferredCatalog clears it.
    /// </summary>
    private readonly Dictionary<string, FamilyViewModel> familyModels = new();
    /// <summary>
    /// Each Rescan cancels and replaces this source, so only the newest scan keeps running.
    /// </summary>
    private CancellationTokenSource scanCancellation = new();
    /// <summary>
    /// Generate replaces this per pass. NavigateTo, CancelCommand and Dispose cancel the current
    /// one.
    /// </summary>
    private CancellationTokenSource previewCancellation = new();
    /// <summary>
    /// The section value doubles as a Text key in Heading. The category, room and tag filters hold
    /// display text: the translated "All…" string means no filter.
    /// </summary>
    private string section = "Library", query = "", category = "", room = "", tag = "", status = "";
    /// <summary>
    /// Count of filtered families turned into cards. It starts at one batch, LoadMoreFamilies grows
    /// it, and Refresh(true) resets it.
    /// </summary>
    private int visibleLimit = FamilyBatchSize;
    private const int FamilyBatchSize = 48;
    private double availableWidth = 306;
    /// <summary>
    /// favoritesMaterials chooses whether the Favorites section lists materials or families.
    /// materialsRead becomes true after the first successful ReadMaterials.
    /// </summary>
    private bool readingMaterials, favoritesMaterials, materialsRead;
    /// <summary>
    /// Set while a preview pass is posted but not yet run, so repeated QueueVisiblePreviews calls
    /// collapse into one post.
    /// </summary>
    private bool previewQueued;
    private readonly IRevitHost host;
    private bool disposed;
    private bool shown;
    /// <summary>
    /// Null while no collection is open. With section "Collections" a non-null id shows that
    /// collection's families in the library view; null shows the collections overview.
    /// </summary>
    private string collectionId;
    private bool filtersOpen;
    /// <summary>
    /// View-supplied callbacks. Each is invoked with ?. so an unset one makes its command do
    /// nothing.
    /// </summary>
    public Action<FamilyViewModel> DetailsRequested;
    public Action<bool> ThemeChanged;
    public Action PickFolder;
    public Action PickFiles;
    public Action CreateCollection;
    public Action BatchEditRequested;
    // Resolves a collection and the on-screen rectangle of its sidebar entry at click
    // time; the icon picker is shown anchored there.
    public Action<Collection, Rect> CollectionIconRequested;
    /// <summary>
    /// While true, Import, PaintProjectMaterial and OpenProjectMaterial return without acting.
    /// </summary>
    private bool isTransferring;
    private bool selectionMode;
    /// <summary>
    /// Id of the last clicked card, used as the start of a Shift+Click range. Cleared by
    /// ClearSelection.
    /// </summary>
    private string selectionAnchor;
    public Action<FamilyViewModel> RenameRequested;
    public Action<FamilyViewModel, Point> RenameAtRequested;
    public Action<FamilyViewModel, Rect> DetailsAtRequested;
    // Resolves the type to load when a family carries several.
    public Func<FamilyViewModel, Task<string>> ChooseType;
    public Action<IReadOnlyList<FamilyViewModel>> CollectionPickerRequested;
    public Action<MaterialEditState> MaterialEditorRequested;
    /// <summary>
    /// Guards PaintProjectMaterial against a second concurrent paint request.
    /// </summary>
    private bool paintingMaterial;
    /// <summary>
    /// True while the OpenProjectMaterial loop is draining requests; pendingMaterial holds the
    /// latest request not yet handled.
    /// </summary>
    private bool openingMaterial;
    private ProjectMaterial pendingMaterial;
    public ObservableCollection<FamilyViewModel> Visible { get; } = new();
    public ObservableCollection<SourceViewModel> Sources { get; } = new();
    public ObservableCollection<CollectionViewModel> Collections { get; } = new();
    public ObservableCollection<string> Categories { get; } = new();
    public ObservableCollection<string> Rooms { get; } = new();
    public ObservableCollection<string> Tags { get; } = new();
    /// <summary>
    /// Full list from the last read. VisibleMaterials is its filtered, sorted projection, rebuilt
    /// by RefreshMaterials.
    /// </summary>
    private List<MaterialViewModel> materials = new();
    public ObservableCollection<MaterialViewModel> VisibleMaterials { get; } = new();
    private string materialQuery = "";
    /// <summary>
    /// Context key the current materials were read for. EnsureMaterials rereads when the host
    /// reports a different key.
    /// </summary>
    private string loadedMaterialContext = "";
    public string MaterialsDocument { get; private set; } = "";
    public FeatureGateService Features { get; private set; } = new FeatureGateService(false);

    /// <summary>
    /// Order matters here. Data must load before Strings is built from Settings.Language, and the
    /// filter sentinels must be set before UpdateFacets validates them. The initial Refresh runs
    /// without scanning; the first scan waits for OnShown. The PlacementChanged subscription is
    /// removed again in Dispose.
    /// </summary>
    public BrowserViewModel(CatalogStore store, IRevitHost host, FeatureGateService features = null)
    {
        Features = features ?? new FeatureGateService(false);
        Store = store; this.host = host; Data = store.Load();
        if (host is IPlacementUiHost placementUi) placementUi.PlacementChanged += PlacementChanged;
        Thumbnails = new ThumbnailCache(Path.Combine(store.Root, "previews", "display-original-v2"));
        Text = new Strings(Settings.Language);
        // The notice gets a lambda for the entry controller rather than a value, so Account, and
        // the default pane it may create, is only touched when the notice asks for it.
        LicenseNotice = new(Text, () => Account.EntryController, Features,
            () => NavigateTo("Settings"));
        if (host is ILocalizedHost local) local.Language = Language;
        // Start with every facet filter on its translated "All…" entry, which Filtered treats as
        // no filter.
        category = Text["AllCategories"]; room = Text["AllRooms"]; tag = Text["AllTags"];

        Navigate = new Command(p => NavigateTo((p?.ToString()) ?? "Library"));
        // Setting the filters restarts filterTimer, but the explicit Refresh stops it and applies
        // the reset at once.
        ResetFiltersCommand = new Command(_ => { Query = ""; Category = Text["AllCategories"]; Room = Text["AllRooms"]; Tag = Text["AllTags"]; Refresh(); });
        // Zoom moves in steps of 0.05, and the InterfaceScale setter clamps the result. At 1.35,
        // zooming in clamps back to 1.35, so nothing changes and nothing is saved.
        ZoomInCommand = new Command(_ => InterfaceScale += .05);
        ZoomOutCommand = new Command(_ => InterfaceScale -= .05);
        ResetZoomCommand = new Command(_ => InterfaceScale = 1);
        // Only the parameter "dark" selects the dark theme; null or any other value selects light.
        ThemeCommand = new Command(p => Dark = (p?.ToString() ?? "light") == "dark");
        // Cannot run while a read is in progress or when the host has no material support.
        // Failures are reported through Error.
        ReadMaterialsCommand = new AsyncCommand(_ => ReadMaterials(), Error, _ => !IsReadingMaterials && host is IMaterialHost);
        OpenMaterialEditorCommand = new AsyncCommand(async _ =>
        {
            if (!RequireFeature(Feature.EditMaterial)) return;
            if (host is IMaterialHost materialHost) await materialHost.OpenMaterialEditor();
        }, Error, _ => host is IMaterialHost);
        // The parameter "materials" switches Favorites to materials and anything else to families.
        // Both lists are refreshed because LibraryVisible and MaterialsVisible both depend on the
        // flag, and materials are read on first use.
        FavoriteKindCommand = new Command(p =>
        {
            favoritesMaterials = (p?.ToString() ?? "families") == "materials";
            Changed(nameof(FavoritesMaterials));
            AnnounceSection();
            Refresh();
            RefreshMaterials();
            if (favoritesMaterials) EnsureMaterials();
        });
        // Disabled while IsScanning, so a manual refresh cannot restart a scan in progress.
        RefreshCommand = new AsyncCommand(_ => Rescan(), Error, _ => !IsScanning);
        ModeCommand = new Command(p =>
        {
            // The mode string is stored as given. IsList checks for "list" and TileWidth for
            // "large"; any other value is laid out as the plain grid.
            Settings.Mode = p?.ToString() ?? "grid";
            Changed(nameof(Mode)); Changed(nameof(IsList)); LayoutChanged(); Save();
        });
        AddFolderCommand = new Command(_ => PickFolder?.Invoke());
        AddFilesCommand = new Command(_ => PickFiles?.Invoke());
        AddCollectionCommand = new Command(_ => CreateCollection?.Invoke());
        BatchCommand = new Command(_ => BatchEditRequested?.Invoke());
        // A parameter that is not a CollectionViewModel leaves collectionId null, which shows the
        // collections overview.
        OpenCollectionCommand = new Command(p => { ClearSelection(); SelectionMode = false; section = "Collections"; collectionId = (p as CollectionViewModel)?.Data.Id; AnnounceSection(); Refresh(); });
        BackCommand = new Command(_ => { ClearSelection(); SelectionMode = false; collectionId = null; AnnounceSection(); Refresh(); });
        GenerateCommand = new AsyncCommand(_ => Generate(false, true), Error, _ => !IsGenerating);
        RegenerateCommand = new AsyncCommand(_ => Generate(true, true), Error, _ => !IsGenerating);
        // Signals both kinds of work and shows "Stopping" until they observe it. Rescan ends
        // silently on cancellation, while Generate sets the Stopped status.
        CancelCommand = new Command(_ => { scanCancellation.Cancel(); previewCancellation.Cancel(); Status = Text["Stopping"]; });
        OpenDataCommand = new Command(_ =>
        {
            try { Process.Start(new ProcessStartInfo(Store.Root) { UseShellExecute = true }); }
            catch (Exception ex) { Error(ex); }
        });
        // Stop before Refresh, so one debounced change produces one refresh.
        filterTimer.Tick += (_, _) => { filterTimer.Stop(); Refresh(); };
        saveTimer.Tick += (_, _) => Save();
        // This async void handler catches here because an exception escaping it would not be
        // observed anywhere.
        sourceTimer.Tick += async (_, _) => { sourceTimer.Stop(); try { await Rescan(); } catch (Exception ex) { Error(ex); } };
        foreach (var source in Data.Sources) Sources.Add(new(source, this));
        // UpdateFacets runs first, so filter values are valid before the first filtering pass.
        UpdateFacets(); Refresh(resetVisible: true); RebuildWatchers();
        if (Store.Notice.Length > 0) Status = Store.Notice;
    }

    /// <summary>
    /// Acts only on the first call. Setting shown also unblocks QueueVisiblePreviews, which returns
    /// early until then. An initial scan starts only when sources exist.
    /// </summary>
    public void OnShown()
    {
        if (shown) return;
        shown = true;
        if (Sources.Count > 0) RefreshCommand.Execute(null);
    }

    // Installs the account sign-in panel wired to the given controller.
    public void ConfigureAccount(AccountPanelController controller)
    {
        // Disposes any earlier pane, including the default one Account creates lazily, before
        // installing the new one.
        account?.Dispose();
        account = new AccountPaneViewModel(Text, controller, Features);
        Changed(nameof(Account));
        Changed(nameof(AccountIntegrationReady));
    }

    private void DisposeAccount()
    {
        account?.Dispose();
        account = null;
    }
    private AccountPaneViewModel account;

    public Catalog Data { get; private set; }
    public readonly CatalogStore Store;
    public ThumbnailCache Thumbnails { get; }
    public Strings Text { get; }
    public LicenseAccessNoticeViewModel LicenseNotice { get; private set; }
    public IReadOnlyList<LanguageOption> Languages => Strings.Languages;

    /// <summary>
    /// Lazily builds a default pane if ConfigureAccount has not run yet, so bindings always get a
    /// pane; ConfigureAccount later replaces it.
    /// </summary>
    public AccountPaneViewModel Account => account ??= new AccountPaneViewModel(Text, new(null, new AccountDispatcher(Dispatcher.CurrentDispatcher), new CleanAccountBrowser()), Features);
    public bool AccountIntegrationReady => Account.Available;
    public IEnumerable<string> LanguageNames => Languages.Select(l => l.Name);
    public string LanguageName
    {
        // First throws if the stored code is missing from Languages. The setter below only accepts
        // codes present in this mapping.
        get => Languages.First(l => l.Code == Language).Name;
        set { if (Languages.FirstOrDefault(l => l.Name == value) is { } language) Language = language.Code; }
    }
    public string Language
    {
        get => Settings.Language;
        set
        {
            // Only the codes en, ru and ro are accepted. An unsupported code or the current one
            // changes nothing.
            bool supported = value is "en" or "ru" or "ro";
            if (!supported || value == Settings.Language) return;
            // Only a filter still pointing at its translated sentinel must follow its own translation.
            bool categoryAll = category == Text["AllCategories"], roomAll = room == Text["AllRooms"], tagAll = tag == Text["AllTags"];
            // The sentinel checks above used the old translation. Once Text switches, any filter
            // still on its "All…" entry is rewritten to the new translation, while a real
            // selection such as a named category is kept.
            Settings.Language = value; Text.Use(value);
            if (host is ILocalizedHost local) local.Language = value;
            if (categoryAll) category = Text["AllCategories"];
            if (roomAll) room = Text["AllRooms"];
            if (tagAll) tag = Text["AllTags"];
            // Refresh(true) resets paging. The status is cleared because it may hold text in the
            // previous language.
            Changed(nameof(Language)); Changed(nameof(LanguageName)); Status = ""; UpdateFacets(); AnnounceSection(); Refresh(true); RefreshMaterials();
            Save();
            // Labels inside cached cards and collection tiles are localized, so their bindings are
            // re-raised.
            foreach (var family in familyModels.Values) family.Changed(nameof(FamilyViewModel.VersionLabel));
            foreach (var collection in Collections) collection.Changed(nameof(CollectionViewModel.CountLabel));
        }
    }
    public Settings Settings => Data.Settings;

    public bool Dark
    {
        get => Settings.Dark;
        // Theme changes are saved immediately, and ThemeChanged lets the view swap resources.
        set { if (Settings.Dark == value) return; Settings.Dark = value; Changed(nameof(Dark)); ThemeChanged?.Invoke(value); Save(); }
    }
    public double InterfaceScale
    {
        get => Settings.InterfaceScale;
        set
        {
            // A non-finite zoom would break the scaled layout and be kept in the saved settings.
            if (!RuntimeCompat.IsFinite(value)) return;
            // The value is clamped to 0.75–1.35 and rounded to two decimals, so 1.337 becomes 1.34
            // and 0.5 becomes 0.75. The save is debounced because zoom changes tend to arrive in
            // bursts.
            value = Math.Round(RuntimeCompat.Clamp(value, .75, 1.35), 2);
            if (Settings.InterfaceScale == value) return;
            Settings.InterfaceScale = value; Changed(nameof(InterfaceScale)); Changed(nameof(ZoomLabel)); ScheduleSave();
        }
    }
    /// <summary>
    /// Percent format with no decimals for the current culture, so a scale of 1.05 is shown as 105
    /// percent.
    /// </summary>
    public string ZoomLabel => $"{InterfaceScale:P0}";
    public bool Motion { get => Settings.Motion; set { Settings.Motion = value; Changed(nameof(Motion)); MotionChanged(); Save(); } }

    // Animations toggle off while a family is being imported or placed.
    public bool AnimationsEnabled => Motion && !IsImporting && (host as IPlacementUiHost)?.IsPlacing != true;

    private void MotionChanged()
    {
        // AnimationsEnabled and each card's AnimateBusy depend on Motion, IsImporting and the
        // host's placing state, so all are re-raised together.
        Changed(nameof(AnimationsEnabled));
        foreach (var family in familyModels.Values) family.Changed(nameof(FamilyViewModel.AnimateBusy));
    }
    public bool AutoPreview
    {
        get => Settings.AutoPreview;
        // Turning previews on queues a pass for the cards already visible.
        set { Settings.AutoPreview = value; Changed(nameof(AutoPreview)); Save(); if (value) QueueVisiblePreviews(); }
    }
    public bool TransparentPreviews
    {
        get => Settings.TransparentPreviews;
        set
        {
            if (Settings.TransparentPreviews == value) return;
            Settings.TransparentPreviews = value; Changed(nameof(TransparentPreviews));
            // Every cached card gets Updated(true), the same call Inspect makes after reading a
            // preview.
            foreach (var family in familyModels.Values) family.Updated(true);
            ScheduleSave();
        }
    }
    public bool ColorPickerEnabled
    {
        get => Settings.ColorPickerEnabled;
        set { if (Settings.ColorPickerEnabled == value) return; Settings.ColorPickerEnabled = value; Changed(nameof(ColorPickerEnabled)); Save(); }
    }
    public bool IncludeBackups
    {
        get => Settings.IncludeBackups;
        // Scans take this flag as input, so SourceChanged saves and schedules a rescan.
        set { Settings.IncludeBackups = value; Changed(nameof(IncludeBackups)); SourceChanged(); }
    }
    public nint WindowHandle => host.WindowHandle;
    public string Section => section;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the library grid shows for Library, Recent, Favorites
    /// when it lists families, and inside an opened collection.
    /// </summary>
    public bool LibraryVisible => section is "Library" or "Recent" || section == "Favorites" && !favoritesMaterials
        || section == "Collections" && collectionId != null;
    public bool CollectionsVisible => section == "Collections" && collectionId == null;
    public bool SourcesVisible => section == "Sources";
    public bool SettingsVisible => section == "Settings";
    public bool FavoritesVisible => section == "Favorites";
    public bool Empty => LibraryVisible && Visible.Count == 0;
    public bool NeedsSources => Sources.Count == 0;
    /// <summary>
    /// Section-specific text comes first, then the no-sources hint, then the generic no-results
    /// text.
    /// </summary>
    public string EmptyHeading => Text[section == "Favorites" ? "EmptyFavorites" : section == "Recent" ? "EmptyRecent" : NeedsSources ? "EmptyLibrary" : "NoResults"];
    public string EmptyDescription => Text[section == "Favorites" ? "FavoritesHint" : section == "Recent" ? "RecentHint" : NeedsSources ? "AddFolderHint" : "NoResultsHint"];
    public bool HasCollection => collectionId != null;
    /// <summary>
    /// The section name is used as a Text key. Inside a collection the collection's name is shown,
    /// falling back to "Collections" if the id no longer exists.
    /// </summary>
    public string Heading => collectionId is null ? Text[section] : Data.Collections.FirstOrDefault(c => c.Id == collectionId)?.Name ?? Text["Collections"];
    public string Status { get => status; set => Set(ref status, value); }
    public bool IsScanning { get => isScanning; private set => Set(ref isScanning, value); }
    public bool IsGenerating { get => isGenerating; private set => Set(ref isGenerating, value); }
    /// <summary>
    /// MotionChanged runs only when the value actually changes, but command state is requeried on
    /// every assignment.
    /// </summary>
    public bool IsImporting { get => isImporting; private set { if (Set(ref isImporting, value)) MotionChanged(); CommandManager.InvalidateRequerySuggested(); } }
    /// <summary>
    /// Each filter setter schedules a debounced refresh only on a real change. A null Category,
    /// Room or Tag is ignored, so the filter keeps its value.
    /// </summary>
    public string Query { get => query; set { if (Set(ref query, value)) DelayFilter(); } }
    public string Category { get => category; set { if (value != null && Set(ref category, value)) DelayFilter(); } }
    public string Room { get => room; set { if (value != null && Set(ref room, value)) DelayFilter(); } }
    public string Tag { get => tag; set { if (value != null && Set(ref tag, value)) DelayFilter(); } }
    public double PreferredWidth
    {
        get => Settings.CardWidth;
        set
        {
            // Width is clamped to 110–240 before comparing, so an out-of-range value equal after
            // clamping does nothing.
            value = RuntimeCompat.Clamp(value, 110, 240);
            if (Settings.CardWidth == value) return;
            Settings.CardWidth = value; Changed(nameof(PreferredWidth)); Changed(nameof(CardSizeStep)); LayoutChanged(); ScheduleSave();
        }
    }
    // The four card sizes the slider snaps between.
    private static readonly double[] cardSizes = { 110, 150, 195, 240 };

    public int CardSizeStep
    {
        // Index of the snap size nearest the current width. For 170 the distances are 60, 20, 25
        // and 70, giving step 1 (150).
        get => Enumerable.Range(0, cardSizes.Length).MinBy(i => Math.Abs(cardSizes[i] - PreferredWidth));
        // Out-of-range steps are ignored.
        set { if (value >= 0 && value < cardSizes.Length) PreferredWidth = cardSizes[value]; }
    }
    /// <summary>
    /// Width is floored at 130. Changes under a quarter pixel are ignored, so tiny resize jitter
    /// does not relayout every card.
    /// </summary>
    public double AvailableWidth { get => availableWidth; set { var width = Math.Max(130, value); if (Math.Abs(availableWidth - width) < .25) return; availableWidth = width; LayoutChanged(); } }
    /// <summary>
    /// Columns are floor(available / (preferred + 10)), at least one, and each tile gets its share
    /// minus a 10 px gap, at least 110. For 700 and 150: floor(700/160) = 4, so the tile is 165. In
    /// large mode the width is at least 185: floor(700/195) = 3, so the tile is 223.33.
    /// </summary>
    public double TileWidth => Math.Max(110d, availableWidth / Math.Max(1d, Math.Floor(availableWidth / ((Settings.Mode == "large" ? Math.Max(185, PreferredWidth) : PreferredWidth) + 10))) - 10);
    public bool IsList => Settings.Mode == "list";
    public string Mode => Settings.Mode;
    public bool FiltersOpen { get => filtersOpen; set => Set(ref filtersOpen, value); }
    public string ResultsLabel => Text.Format("Results", ResultCount);
    public int ResultCount { get; private set; }
    public bool HasMoreFamilies => Visible.Count < ResultCount;
    // Every visible card owns composited UI, so the list grows explicitly at its end.
    public void LoadMoreFamilies()
    {
        // With 100 results and a limit of 48, successive calls raise the limit to 96 and then 100.
        // Refresh(false) keeps the grown limit instead of resetting it.
        if (disposed || !LibraryVisible || !HasMoreFamilies) return;
        visibleLimit = Math.Min(ResultCount, visibleLimit + FamilyBatchSize);
        Refresh(false);
    }
    public ICommand Navigate { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ModeCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand AddFilesCommand { get; }
    public ICommand AddCollectionCommand { get; }
    public ICommand OpenCollectionCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand GenerateCommand { get; }
    public ICommand RegenerateCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BatchCommand { get; }
    public ICommand OpenDataCommand { get; }
    public ICommand ResetFiltersCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ResetZoomCommand { get; }
    public ICommand ThemeCommand { get; }
    public ICommand ReadMaterialsCommand { get; }
    public ICommand OpenMaterialEditorCommand { get; }
    public ICommand FavoriteKindCommand { get; }
    public bool IsReadingMaterials { get => readingMaterials; private set { Set(ref readingMaterials, value); Changed(nameof(MaterialsEmpty)); } }
    public bool MaterialsVisible => section == "Materials" || section == "Favorites" && favoritesMaterials;
    public bool FavoritesMaterials => favoritesMaterials;
    public bool MaterialsEmpty => VisibleMaterials.Count == 0 && !IsReadingMaterials;
    public bool CollectionsEmpty => Collections.Count == 0;
    public string MaterialQuery { get => materialQuery; set { if (Set(ref materialQuery, value)) RefreshMaterials(); } }
    public string MaterialResults => Text.Format("Results", VisibleMaterials.Count);

    /// <summary>
    /// Stop then Start restarts the 100 ms countdown from now.
    /// </summary>
    private void DelayFilter() { filterTimer.Stop(); filterTimer.Start(); }
    private void NavigateTo(string value)
    {
        // Returning to the same section is a no-op only when no collection is open; from inside a
        // collection, selecting Collections goes back to the overview.
        if (section == value && collectionId == null) return;
        ClearSelection();
        // Pending filter refreshes and the running preview pass are dropped, because they target
        // the previous view.
        filterTimer.Stop(); section = value; collectionId = null; previewCancellation.Cancel(); AnnounceSection();
        if (LibraryVisible) Refresh(); else if (CollectionsVisible) RebuildCollections();
        // Materials are read lazily, the first time a materials view is shown.
        if (MaterialsVisible) { RefreshMaterials(); EnsureMaterials(); }
    }
    private void AnnounceSection()
    {
        // All bindings that depend on section or collectionId are raised at once, since either can
        // change several of them.
        foreach (var property in new[] { nameof(Section), nameof(LibraryVisible), nameof(CollectionsVisible), nameof(SourcesVisible), nameof(SettingsVisible), nameof(MaterialsVisible), nameof(FavoritesVisible), nameof(Heading), nameof(HasCollection) }) Changed(property);
    }
    /// <summary>
    /// Cards and tiles size themselves from TileWidth, so each is told to recompute after width or
    /// mode changes.
    /// </summary>
    public void LayoutChanged()
    {
        Changed(nameof(TileWidth)); Changed(nameof(IsList));
        foreach (var family in Visible) family.LayoutChanged();
        foreach (var material in materials) material.LayoutChanged();
        foreach (var collection in Collections) collection.LayoutChanged();
    }
    /// <summary>
    /// Filters are applied in order: section, open collection, then facets and text search. A facet
    /// equal to its translated "All…" text passes everything. Search.Matches also receives the
    /// names of the family's collections. Recent sorts newest first; every other view sorts by
    /// display name, ignoring case, in the current culture.
    /// </summary>
    private IEnumerable<Family> Filtered()
    {
        IEnumerable<Family> data = ActiveFamilies();
        if (section == "Favorites") data = data.Where(f => f.Favorite);
        if (section == "Recent") data = data.Where(f => f.LastUsedUtc != null);
        if (collectionId != null) data = data.Where(f => f.CollectionIds.Contains(collectionId));
        data = data.Where(f => (category == Text["AllCategories"] || f.DisplayCategory == category) &&
            (room == Text["AllRooms"] || f.EffectiveRooms.Contains(room)) && (tag == Text["AllTags"] || f.Tags.Contains(tag))
            && Search.Matches(f, query, Data.Collections.Where(c => f.CollectionIds.Contains(c.Id)).Select(c => c.Name)));
        return section == "Recent"
            ? data.OrderByDescending(f => f.LastUsedUtc)
            : data.OrderBy(f => f.DisplayName, StringComparer.CurrentCultureIgnoreCase);
    }
    private IEnumerable<Family> ActiveFamilies()
    {
        // A family counts only if it is not missing and at least one of its source ids belongs to
        // an enabled source; a family with no source ids is excluded.
        var enabled = Data.Sources.Where(s => s.Enabled).Select(s => s.Id).ToHashSet();
        return Data.Families.Where(f => !f.Missing && f.SourceIds.Any(enabled.Contains));
    }

    /// <summary>
    /// Outside the library view it only rebuilds the collections overview when that is visible.
    /// Otherwise it filters, takes up to visibleLimit families, reuses or creates cached models,
    /// and edits Visible in place. It finishes by queueing previews for the new cards.
    /// </summary>
    public void Refresh(bool resetVisible = true)
    {
        if (disposed) return;
        filterTimer.Stop();
        if (!LibraryVisible) { if (CollectionsVisible) RebuildCollections(); Changed(nameof(NeedsSources)); return; }
        if (resetVisible) visibleLimit = FamilyBatchSize;
        var results = Filtered().ToList();
        ResultCount = results.Count;
        var next = new List<FamilyViewModel>();
        foreach (var family in results.Take(visibleLimit))
        {
            if (!familyModels.TryGetValue(family.Id, out var model)) familyModels[family.Id] = model = new(family, this);
            // A card entering the list may have been sized for an earlier width, so it recomputes
            // layout first.
            if (!Visible.Contains(model)) model.LayoutChanged();
            next.Add(model);
        }
        Sync(Visible, next);
        // These labels all derive from Visible and ResultCount, so they are re-raised after every
        // sync.
        Changed(nameof(HasMoreFamilies)); Changed(nameof(ResultsLabel)); Changed(nameof(CollectionsEmpty)); Changed(nameof(ResultCount)); Changed(nameof(Empty));
        CommandManager.InvalidateRequerySuggested();
        Changed(nameof(NeedsSources)); Changed(nameof(EmptyHeading)); Changed(nameof(EmptyDescription));
        QueueVisiblePreviews();
    }

    private void RebuildCollections()
    {
        // Collection tiles count only active families, so members from disabled sources or missing
        // files are not counted.
        var active = ActiveFamilies().ToList();
        var next = new List<CollectionViewModel>();
        foreach (var collection in Data.Collections.OrderBy(c => c.Name))
        {
            var members = active.Where(f => f.CollectionIds.Contains(collection.Id)).ToList();
            // Up to four members serve as cover cards, reusing cached models or creating and
            // caching new ones.
            var covers = members.Take(4).Select(f => familyModels.TryGetValue(f.Id, out var model) ? model : familyModels[f.Id] = new FamilyViewModel(f, this)).ToList();
            var existing = Collections.FirstOrDefault(c => c.Data == collection);
            // An existing tile is kept when its member count and covers are unchanged, so Sync
            // leaves it in place; otherwise a new tile replaces it.
            next.Add(existing != null && existing.Count == members.Count && existing.Covers.SequenceEqual(covers) ? existing : new(collection, covers, members.Count, this));
        }
        Sync(Collections, next); Changed(nameof(CollectionsEmpty)); NotifyCollectionsChanged();
    }
    /// <summary>
    /// Edits target in place toward next, so bound views see moves and inserts rather than a reset.
    /// At each index a differing item is moved from later in the list or inserted, and trailing
    /// leftovers are removed. Example: [A,B,C] toward [C,A]: C moves to 0 giving [C,A,B], A already
    /// matches, and B is removed. Comparison uses the default comparer: references for view models,
    /// values for strings.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> next)
    {
        if (target.SequenceEqual(next)) return;
        for (int i = 0; i < next.Count; i++)
        {
            if (i >= target.Count || !EqualityComparer<T>.Default.Equals(target[i], next[i]))
            {
                int existing = target.IndexOf(next[i]);
                if (existing >= 0) target.Move(existing, i);
                else target.Insert(i, next[i]);
            }
        }
        while (target.Count > next.Count) target.RemoveAt(target.Count - 1);
    }
    public void FavoriteChanged()
    {
        // Only the families list in Favorites filters on the favorite flag, so other views need no
        // refresh; paging is kept.
        if (section == "Favorites" && !favoritesMaterials) Refresh(false);
    }

    private void UpdateFacets()
    {
        // Categories come from non-missing families, while rooms and tags come from every family
        // in the catalog.
        Fill(Categories, Text["AllCategories"], Data.Families.Where(f => !f.Missing).Select(f => f.DisplayCategory));
        Fill(Rooms, Text["AllRooms"], Data.Families.SelectMany(f => f.EffectiveRooms));
        Fill(Tags, Text["AllTags"], Data.Families.SelectMany(f => f.Tags));
        // A selected value that no longer exists falls back to index 0, which Fill makes the
        // "All…" sentinel.
        if (!Categories.Contains(category)) { category = Categories[0]; Changed(nameof(Category)); }
        if (!Rooms.Contains(room)) { room = Rooms[0]; Changed(nameof(Room)); }
        if (!Tags.Contains(tag)) { tag = Tags[0]; Changed(nameof(Tag)); }
        // Raised unconditionally so selectors re-sync to the rebuilt item lists.
        Changed(nameof(Category)); Changed(nameof(Room)); Changed(nameof(Tag));
    }
    private static void Fill(ObservableCollection<string> target, string first, IEnumerable<string> values)
        => Sync(target, new List<string>([first]).Concat(values.Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().OrderBy(v => v)).ToList());

    /// <summary>
    /// Runs action at Background priority on the UI dispatcher and skips it if disposal happened
    /// first. The returned task completes when the posted call has run.
    /// </summary>
    internal Task OnUi(Action action) => dispatcher.InvokeAsync(() => { if (!disposed) action(); }, DispatcherPriority.Background).Task;

    // Debounced, with Save flushing the pending write immediately.
    public void ScheduleSave()
    {
        // Does nothing once disposed; each call pushes the write 350 ms further out.
        if (disposed) return;
        saveTimer.Stop();
        saveTimer.Start();
    }
    public void Save()
    {
        if (disposed) return;
        // This write covers any pending debounced save, so the timer is stopped first.
        saveTimer.Stop();
        try
        {
            Store.SaveReconciled(Data);
            // When the store reports a merge, every cached card and the collections overview are
            // refreshed from the merged data.
            if (Store.LastSaveMerged)
            {
                foreach (var family in familyModels.Values) family.Updated(false);
                RebuildCollections();
                Status = "Changes from the other Revit session were preserved.";
            }
        }
        catch (Exception ex)
        {
            Error(ex);
            // Error has already put the exception message in Status. When the store wrote a
            // recovery copy, that message is replaced with the recovery notice.
            if (Store.LastRecoveryPath.Length > 0)
            {
                Status = "Saving failed. Your changes were preserved in recovery.";
            }
        }
    }
    public bool RequireFeature(Feature requested)
    {
        // On denial the license notice is shown and false is returned, so callers can simply
        // return.
        if (Features.Allows(requested)) return true;
        NotifyFeatureDenied(requested);
        return false;
    }
    public void NotifyFeatureDenied(Feature requested)
    {
        if (disposed) return;
        // May be called from a background thread, so it reposts itself to the UI thread before
        // touching the notice.
        if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => NotifyFeatureDenied(requested)); return; }
        LicenseNotice.Show(requested);
    }
    public void Error(Exception error)
    {
        // Cancellations are silent, and feature denials show the license notice instead of a
        // status message. Everything else is logged, and its message becomes the status.
        if (error is OperationCanceledException) return;
        if (error is FeatureAccessDeniedException denied) { NotifyFeatureDenied(denied.Feature); return; }
        Store.Log(error); Status = error.Message;
    }

    /// <summary>
    /// Saves now and restarts the settle timer, so several quick source edits produce one rescan.
    /// </summary>
    public void SourceChanged() { Save(); sourceTimer.Stop(); sourceTimer.Start(); }

    public void AddSource(string path, bool folder)
    {
        // Drops replaced-path records under the new source. For a folder this means keys starting
        // with the folder plus a backslash, case-insensitive, so adding C:\Lib removes
        // C:\Lib\a.rfa but not C:\Library\a.rfa. For a file only the exact key is dropped. This
        // runs before the duplicate check.
        Data.ReplacedFamilyPaths.RemoveAll(p => folder ? Indexer.PathKey(p).StartsWith(Indexer.PathKey(path).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) : Indexer.PathKey(p) == Indexer.PathKey(path));
        if (Data.Sources.Any(s => Indexer.PathKey(s.Path) == Indexer.PathKey(path))) { Status = Text["SourceExists"]; return; }
        // The full path is stored, while duplicate detection compares Indexer.PathKey values.
        var source = new Source { Path = Path.GetFullPath(path), IsFolder = folder };
        Data.Sources.Add(source);
        Sources.Add(new(source, this));
        SourceChanged();
    }
    public void RemoveSource(Source source)
    {
        Data.Sources.Remove(source);
        // The view model is matched by reference to the removed Source.
        var shown = Sources.FirstOrDefault(s => s.Data == source);
        if (shown != null) Sources.Remove(shown);
        SourceChanged(); Status = Text["SourceRemoved"];
    }
    public void AddCollection(string name)
    {
        // Blank names are ignored. Names are trimmed and compared ignoring case in the current
        // culture, so " Doors " collides with an existing "doors".
        if (string.IsNullOrWhiteSpace(name)) return;
        if (Data.Collections.Any(c => c.Name.Equals(name.Trim(), StringComparison.CurrentCultureIgnoreCase))) { Status = Text["CollectionExists"]; return; }
        Data.Collections.Add(new Collection { Name = name.Trim() });
        Save(); RebuildCollections();
    }

    public async Task Rescan()
    {
        if (disposed) return;
        // Any running scan is cancelled and its source disposed before starting. local keeps this
        // scan's source, so in the finally only the newest scan clears IsScanning, and an older
        // scan that finishes late cannot turn the spinner off.
        scanCancellation.Cancel(); scanCancellation.Dispose(); scanCancellation = new();
        var local = scanCancellation; var token = local.Token;
        IsScanning = true; Status = Text["Scanning"];
        try
        {
            var scan = await Indexer.ScanAsync(Data.Sources, Settings.IncludeBackups, token);
            // Checked again after the await, because a cancellation or Dispose may have happened
            // while the scan ran.
            token.ThrowIfCancellationRequested(); if (disposed) return;
            Indexer.Apply(Data, scan);
            foreach (var family in familyModels.Values) family.Updated(false);
            // Order matters: the data is saved, facets are rebuilt before filtering, and watchers
            // are rebuilt because sources may have changed.
            Save(); UpdateFacets(); Refresh(); RebuildWatchers();
            // Shows the file count plus at most three scan notices joined with " · ".
            Status = Text.Format("LibraryUpdated", scan.Files.Count) + (scan.Notices.Count == 0 ? "" : " · " + string.Join(" · ", scan.Notices.Take(3)));
        }
        catch (OperationCanceledException) { }
        finally { if (ReferenceEquals(local, scanCancellation)) IsScanning = false; }
    }
    private void RebuildWatchers()
    {
        // Every existing watcher is disposed before new ones are created, so no stale folder keeps
        // triggering rescans.
        foreach (var watcher in watchers) watcher.Dispose();
        watchers.Clear();
        foreach (var source in Data.Sources.Where(s => s.Enabled && s.IsFolder && Directory.Exists(s.Path)))
        {
            try
            {
                // Watches only *.rfa files, recursing when the source is recursive. Name,
                // directory, size and write changes all lead to a rescan.
                var watcher = new FileSystemWatcher(source.Path, "*.rfa") { IncludeSubdirectories = source.Recursive, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite };
                FileSystemEventHandler changed = (_, _) => ScheduleRescan();
                watcher.Created += changed; watcher.Changed += changed; watcher.Deleted += changed;
                watcher.Renamed += (_, _) => ScheduleRescan();
                // Watcher errors are logged and still trigger a rescan, so missed events are
                // caught up.
                watcher.Error += (_, e) => { Store.Log(e.GetException()); ScheduleRescan(); };
                // Listed before enabling, so a watcher that fails to enable is still disposed at
                // the next rebuild.
                watchers.Add(watcher);
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { Error(ex); }
        }
    }
    /// <summary>
    /// Watcher events arrive off the UI thread, while sourceTimer is a DispatcherTimer, so
    /// restarting it is posted to the dispatcher. Both sides check disposed because Dispose may run
    /// in between.
    /// </summary>
    private void ScheduleRescan()
    {
        if (disposed) return;
        dispatcher.BeginInvoke(() => { if (disposed) return; sourceTimer.Stop(); sourceTimer.Start(); });
    }

    public async Task Inspect(FamilyViewModel family, bool preview, CancellationToken token)
    {
        // Returns at once for a card that is already busy, so one family is never inspected twice
        // in parallel.
        if (family.Busy) return;
        family.BusyText = Text["ReadingPreview"];
        family.Busy = true;
        try
        {
            var info = await host.Inspect(family.Data, preview, token);
            family.Data.InternalName = info.InternalName; family.Data.RevitCategory = info.Category;
            if (info.SavedYear > 0) family.Data.SavedYear = info.SavedYear;
            family.Data.Types = info.Types;
            // If the previously selected type no longer exists, the first reported type is
            // selected, or an empty string when there are none.
            if (!info.Types.Contains(family.Data.SelectedType)) family.Data.SelectedType = info.Types.FirstOrDefault() ?? "";
            // Preview path and key are stored only when a preview was requested; a metadata-only
            // read leaves the current image untouched.
            if (preview) { family.Data.PreviewImage = info.PreviewPath; family.Data.PreviewKey = info.PreviewKey; }
            family.Data.LastError = info.PreviewNotice;
            if (info.PreviewNotice.Length > 0) Status = info.PreviewNotice;
            family.Updated(preview);
            ScheduleSave();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            family.Data.LastError = ex.Message;
            // A failed preview clears the image and resets PreviewKey to StoredPreviewKey.
            // Generate selects families whose keys differ, so a failing family is not retried on
            // every pass. The error is saved and rethrown to the caller.
            if (preview) { family.Data.PreviewImage = ""; family.Data.PreviewKey = family.Data.StoredPreviewKey; family.Updated(); }
            ScheduleSave();
            throw;
        }
        finally { family.Busy = false; }
    }

    private bool isScanning, isGenerating, isImporting;
    public async Task Import(FamilyViewModel family)
    {
        // Refused while this card is busy, another import runs, or a transfer is active. The
        // permit from BeginOperation is disposed in the outer finally, including on early returns.
        if (family.Busy || IsImporting || IsTransferring) return;
        if (!RequireFeature(Feature.ImportFamily)) return;
        var permit = Features.BeginOperation(Feature.ImportFamily);
        try
        {
            IsImporting = true;
            try
        {
            family.Busy = true; family.BusyText = Text["LoadingFamily"]; Status = Text["LoadingFamily"];
            // Yields at ContextIdle so the busy state is painted before the host call blocks.
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            // When no types are known yet and the host can prepare them, types are read first. An
            // admitted host also receives the permit.
            if (family.Data.Types.Count == 0 && host is IFamilyTypeHost typeHost)
            {
                var inspected = host is IAdmittedFamilyHost admittedType ?
                    await admittedType.PrepareTypes(family.Data, permit) : await typeHost.PrepareTypes(family.Data);
                family.Data.InternalName = inspected.InternalName; family.Data.RevitCategory = inspected.Category;
                family.Data.Types = inspected.Types; family.Data.SavedYear = inspected.SavedYear;
                if (!inspected.Types.Contains(family.Data.SelectedType)) family.Data.SelectedType = inspected.Types.FirstOrDefault() ?? "";
                family.Updated(); Save();
            }
            if (family.Data.Types.Count > 1)
            {
                // The card is not busy while the type picker is open. Without a ChooseType
                // callback, or when the chosen name is not one of the family's types, the import
                // is cancelled with a status.
                family.Busy = false; Status = "";
                var selected = ChooseType is { } choose ? await choose(family) : null;
                if (selected == null || !family.Types.Contains(selected))
                {
                    Status = Text["CancelledType"]; return;
                }
                family.Data.SelectedType = selected; family.BusyText = Text["LoadingFamily"]; family.Busy = true; Status = Text["LoadingFamily"];
                await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            }
            var placement = host is IAdmittedFamilyHost admittedPlacement ?
                await admittedPlacement.Place(family.Data, family.Data.SelectedType, permit) :
                await host.Place(family.Data, family.Data.SelectedType);
            // Metadata returned by placement refreshes the stored family, and facets are rebuilt
            // because the category may have changed.
            if (placement.Metadata is { } metadata)
            {
                family.Data.InternalName = metadata.InternalName; family.Data.RevitCategory = metadata.Category;
                family.Data.Types = metadata.Types; family.Data.SelectedType = placement.SelectedType;
                if (metadata.SavedYear > 0) family.Data.SavedYear = metadata.SavedYear;
                UpdateFacets();
            }
            // LastUsedUtc puts the family into Recent and sets its order there.
            family.Data.LastUsedUtc = DateTime.UtcNow; family.Data.LastError = "";
            Save(); family.Updated(); Status = Text[placement.AlreadyLoaded ? "Reused" : "Loaded"];
            family.FlashReady();
        }
        finally
        { family.ImportAnchor = null; family.Busy = false; IsImporting = false; QueueVisiblePreviews(); }
        }
        finally { permit?.Dispose(); }
    }
    private void QueueVisiblePreviews()
    {
        // No pass is queued before the window is first shown, with auto previews off, outside the
        // library view, during generation or import, when one is already queued, or after
        // disposal.
        if (!shown || !Settings.AutoPreview || !LibraryVisible || IsGenerating || IsImporting || previewQueued || disposed) return;
        previewQueued = true;
        // Posted at Background priority, so the pass starts after pending UI work.
        dispatcher.BeginInvoke(async () =>
        {
            previewQueued = false;
            try { await Generate(false, false); }
            catch (Exception ex) { Error(ex); }
        }, DispatcherPriority.Background);
    }

    private async Task Generate(bool force, bool all)
    {
        // Only one pass runs at a time. Each pass gets a fresh cancellation source, which
        // NavigateTo and CancelCommand can cancel.
        if (IsGenerating || disposed) return;
        previewCancellation.Dispose(); previewCancellation = new();
        var token = previewCancellation.Token;
        // With all set, every active family is covered and cached models are created on demand;
        // otherwise only the visible cards are.
        var source = all ? ActiveFamilies().Select(f => familyModels.TryGetValue(f.Id, out var model) ? model : familyModels[f.Id] = new FamilyViewModel(f, this)) : Visible;
        // A family is a candidate when it is neither busy nor missing, and either force is set, or
        // there is no custom image file and either its preview key differs from the stored key or
        // its preview path points to a file that is gone. A visible pass takes at most four
        // candidates.
        var candidates = source.Where(f => !f.Busy && !f.Data.Missing && (force ||
            (!File.Exists(f.Data.CustomImage) && (f.Data.PreviewKey != f.Data.StoredPreviewKey
            || (f.Data.PreviewImage.Length > 0 && !File.Exists(f.Data.PreviewImage)))))).Take(all ? int.MaxValue : 4).ToList();
        if (candidates.Count == 0) return;
        IsGenerating = true;
        try
        {
            int index = 0;
            foreach (var family in candidates)
            {
                token.ThrowIfCancellationRequested();
                // Busy is checked again because an import may have started on this card during an
                // earlier yield.
                if (family.Busy) continue;
                Status = Text.Format("PreviewProgress", ++index, candidates.Count);
                try { await Inspect(family, true, token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Error(ex); }
                // Yields after each family so the UI stays responsive between host calls.
                await Dispatcher.Yield(DispatcherPriority.Background);
            }
            Status = Text["PreviewsUpdated"];
        }
        catch (OperationCanceledException) { Status = Text["Stopped"]; }
        finally { IsGenerating = false; if (!all && !token.IsCancellationRequested) QueueVisiblePreviews(); }
    }
    public void ApplyFamilyDetails(FamilyViewModel family, string category, string rooms, string tags, string image)
    {
        // Each null argument leaves its field unchanged. Giving rooms also marks them confirmed,
        // and a non-null image triggers a preview update on the card.
        if (category != null) family.Data.Category = category.Trim();
        if (rooms != null) { family.Data.Rooms = Search.Tags(rooms); family.Data.RoomsConfirmed = true; }
        if (tags != null) family.Data.Tags = Search.Tags(tags);
        if (image != null) family.Data.CustomImage = image;
        family.Updated(image != null); Save(); UpdateFacets(); Refresh();
    }
    public void ApplyDetails(FamilyViewModel family, string category, string rooms, string tags, IEnumerable<string> collections)
    {
        // Replaces every field outright, so all arguments must be non-null. Collection membership
        // is replaced by the given ids.
        family.Data.Category = category.Trim(); family.Data.Rooms = Search.Tags(rooms); family.Data.RoomsConfirmed = true;
        family.Data.Tags = Search.Tags(tags); family.Data.CollectionIds = collections.ToList();
        family.Updated(); Save(); UpdateFacets(); Refresh();
    }
    private async Task ReadMaterials()
    {
        if (host is not IMaterialHost materialHost || IsReadingMaterials) return;
        IsReadingMaterials = true; Status = Text["ReadingMaterials"];
        try
        {
            // The context key is read before the await. If the snapshot reports no key of its own,
            // the key at request time is stored.
            string requestedContext = (host as IMaterialContext)?.MaterialContextKey ?? "";
            var snapshot = await materialHost.ReadMaterials();
            materials = snapshot.Materials.Select(m => new MaterialViewModel(m, this)).ToList();
            loadedMaterialContext = snapshot.ContextKey.Length == 0 ? requestedContext : snapshot.ContextKey;
            materialsRead = true;
            MaterialsDocument = snapshot.Document; Changed(nameof(MaterialsDocument));
            // The status is cleared only on success. A failure clears the reading flag and
            // propagates to the command, which reports it through Error.
            RefreshMaterials(); Status = "";
        }
        finally { IsReadingMaterials = false; }
    }
    public void RefreshMaterials()
    {
        string query = Search.Fold(MaterialQuery);
        // Matches the folded query against the folded name and category joined by a space. In
        // Favorites only favorite materials are kept, and results are ordered by name.
        Sync(VisibleMaterials, materials.Where(m => (!FavoritesVisible || m.Favorite) && Search.Fold(m.Data.Name + " " + m.Data.Category).Contains(query)).OrderBy(m => m.Data.Name).ToList());
        Changed(nameof(MaterialsEmpty)); Changed(nameof(MaterialResults));
    }
    private void EnsureMaterials()
    {
        // Reads when nothing has been read yet, or when the host's context key differs from the
        // one the current list was read for.
        if (!materialsRead || host is IMaterialContext context && loadedMaterialContext != context.MaterialContextKey) ReadMaterialsCommand.Execute(null);
    }

    public void BatchTag(IEnumerable<FamilyViewModel> families, string category, string rooms, string tags)
    {
        foreach (var family in families)
        {
            // A blank category leaves each family's category unchanged.
            if (!string.IsNullOrWhiteSpace(category)) family.Data.Category = category.Trim();
            // Rooms and tags are merged, not replaced. Union keeps the first-seen spelling and
            // ignores case, so an existing "Wood" plus an incoming "wood" stays a single "Wood".
            family.Data.Rooms = family.Data.EffectiveRooms.Union(Search.Tags(rooms), StringComparer.CurrentCultureIgnoreCase).ToList();
            family.Data.RoomsConfirmed = true;
            family.Data.Tags = family.Data.Tags.Union(Search.Tags(tags), StringComparer.CurrentCultureIgnoreCase).ToList();
            family.Updated();
            // The family passed in may be a different instance from the cached card for the same
            // Id, so the cached one is updated too.
            if (familyModels.TryGetValue(family.Data.Id, out var model) && !ReferenceEquals(model, family)) model.Updated();
        }
        Save(); UpdateFacets(); Refresh();
    }

    private void PlacementChanged() => MotionChanged();

    public void Dispose()
    {
        // Save runs before disposed is set, because Save returns early once the flag is true.
        if (disposed) return;
        Save();
        disposed = true;
        LicenseNotice.Dispose();
        DisposeAccount();
        if (host is IPlacementUiHost placementUi) placementUi.PlacementChanged -= PlacementChanged;
        // Timers are stopped and operations cancelled, so no tick or continuation acts on the
        // disposed model.
        filterTimer.Stop(); sourceTimer.Stop(); saveTimer.Stop(); scanCancellation.Cancel(); previewCancellation.Cancel();
        Thumbnails.Dispose();
        foreach (var watcher in watchers) watcher.Dispose();
        watchers.Clear();
    }

    public event Action CollectionsChanged;

    /// <summary>
    /// Picks the Romanian or Russian text for those languages and English for any other.
    /// </summary>
    public string CollectionText(string en, string ro, string ru) => Language == "ro" ? ro : Language == "ru" ? ru : en;

    public IReadOnlyList<Collection> PinnedCollections => Data.PinnedCollectionIds
        .Select(id => Data.Collections.FirstOrDefault(c => c.Id == id)).OfType<Collection>().ToList();

    public bool CollectionsExpanded
    {
        get => Settings.CollectionNavExpanded;
        set
        {
            if (Settings.CollectionNavExpanded == value) return;
            Settings.CollectionNavExpanded = value;
            Save(); Changed(nameof(CollectionsExpanded));
        }
    }

    public bool IsCollectionPinned(Collection c) => Data.PinnedCollectionIds.Contains(c.Id);

    internal void NotifyCollectionsChanged() => CollectionsChanged?.Invoke();

    public void ToggleCollectionPin(Collection collection)
    {
        // Collections that no longer exist cannot be pinned.
        if (!Data.Collections.Any(c => c.Id == collection.Id)) return;
        // Remove returns false when the id was not pinned, in which case the collection is pinned
        // instead.
        if (!Data.PinnedCollectionIds.Remove(collection.Id))
        {
            Data.PinnedCollectionIds.Add(collection.Id);
            // Revealing a pin that the collapsed list would hide would be surprising.
            Settings.CollectionNavExpanded = true;
        }
        Save(); NotifyCollectionsChanged();
    }

    // Reorders a pinned collection by dropping it onto (or after) another one.
    public void MovePinnedCollection(string id, string target, bool after)
    {
        // Both ids must already be pinned and must differ.
        if (id == target || !Data.PinnedCollectionIds.Contains(id)
            || !Data.PinnedCollectionIds.Contains(target)) return;
        Data.PinnedCollectionIds.Remove(id);
        // The target index is read after the removal. Moving A after C in [A,B,C]: removal gives
        // [B,C], C is at 1, so A is inserted at 2, giving [B,C,A].
        int at = Data.PinnedCollectionIds.IndexOf(target) + (after ? 1 : 0);
        Data.PinnedCollectionIds.Insert(at, id);
        Save(); NotifyCollectionsChanged();
    }

    public void OpenPinnedCollection(Collection collection)
    {
        if (!Data.Collections.Any(c => c.Id == collection.Id)) return;
        // Selection is cleared because it belongs to the list being left.
        ClearSelection(); SelectionMode = false;
        section = "Collections"; collectionId = collection.Id;
        AnnounceSection(); Refresh(); NotifyCollectionsChanged();
    }

    public bool IsCurrentCollection(Collection c) => collectionId == c.Id;

    public void SetCollectionIcon(Collection collection, string kind, string custom = "")
    {
        var target = Data.Collections.FirstOrDefault(c => c.Id == collection.Id);
        if (target == null) return;
        // Unknown icon kinds fall back to "Room". The custom icon is stored as given.
        target.Icon = RoomIcons.Presets.Any(p => p.Key == kind) ? kind : "Room";
        target.CustomIcon = custom;
        Save(); NotifyCollectionsChanged();
    }

    public string ImportCollectionIcon(string source)
    {
        // An image LoadImage cannot read becomes an InvalidDataException whose message is meant
        // for the user.
        var image = RoomIconView.LoadImage(source)
            ?? throw new InvalidDataException("Choose a valid image up to 5 MB.");
        using var stream = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(stream);
        var bytes = stream.ToArray();
        var folder = Path.Combine(Store.Root, "icons");
        Directory.CreateDirectory(folder);
        // The file name is the lowercase hex SHA-256 of the re-encoded PNG bytes, so importing the
        // same image again reuses one file.
        var output = Path.Combine(folder, RuntimeCompat.Hex(RuntimeCompat.Sha256(bytes)).ToLowerInvariant() + ".png");
        // Writes only when the file does not exist yet. CreateNew refuses to overwrite, and
        // Flush(true) pushes the bytes through to disk.
        if (!File.Exists(output)) using (var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
        return output;
    }

    public bool IsTransferring { get => isTransferring; set { if (Set(ref isTransferring, value)) CommandManager.InvalidateRequerySuggested(); } }

    /// <summary>
    /// Leaving selection mode clears the selection.
    /// </summary>
    public bool SelectionMode { get => selectionMode; set { if (Set(ref selectionMode, value) && !value) ClearSelection(); } }
    /// <summary>
    /// Drawn from the whole cache, so cards selected earlier and now filtered or paged out still
    /// count.
    /// </summary>
    public IEnumerable<FamilyViewModel> SelectedFamilies => familyModels.Values.Where(f => f.Selected);
    public bool HasSelection => SelectedFamilies.Any();
    public string SelectionLabel => Text.Format("SelectedCount", SelectedFamilies.Count());
    /// <summary>
    /// Both command properties create a new Command each time they are read.
    /// </summary>
    public ICommand ClearSelectionCommand => new Command(_ => { SelectionMode = false; ClearSelection(); });
    public ICommand AddSelectedCommand => new Command(_ => ShowCollectionPicker(SelectedFamilies.ToList()), _ => HasSelection);

    public string MaterialEditorMode
    {
        // Any stored value other than "paint" reads as "native". The setter accepts only those two
        // values.
        get => Settings.MaterialEditorMode == "paint" ? "paint" : "native";
        set
        {
            if (value is not ("native" or "paint") || value == MaterialEditorMode) return;
            Settings.MaterialEditorMode = value;
            Changed(nameof(MaterialEditorMode));
            Save();
        }
    }
    public ICommand MaterialEditorModeCommand => new Command(p => MaterialEditorMode = p?.ToString() ?? "native");

    public async Task PaintProjectMaterial(string key, bool remove = false)
    {
        if (paintingMaterial || IsImporting || IsTransferring) return;
        // A host without painting support throws, and a denied feature throws
        // FeatureAccessDeniedException, which Error turns into the license notice.
        if (host is not IMaterialPaintHost paintHost) throw new InvalidOperationException(Text["MaterialEditorUnavailable"]);
        // Removing paint is gated by the RemovePaint feature, and painting by the Paint feature.
        if (!Features.Allows(remove ? Feature.RemovePaint : Feature.Paint))
            throw new FeatureAccessDeniedException(remove ? Feature.RemovePaint : Feature.Paint);
        paintingMaterial = true;
        try
        {
            Status = Text[remove ? "RemovePaintPrompt" : "PaintPrompt"];
            // Status holds the paint prompt until the host call returns; the flag is reset even if
            // it throws.
            await paintHost.PaintFaces(key, remove);
            Status = "";
        }
        finally { paintingMaterial = false; }
    }

    // Ctrl+Click toggles a card in the selection and Shift+Click extends it over the
    // filtered list.
    public bool SelectCard(FamilyViewModel family, ModifierKeys modifiers)
    {
        bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
        bool shift = modifiers.HasFlag(ModifierKeys.Shift);
        // Returns false for a plain click outside selection mode, leaving the click to the caller.
        if (!SelectionMode && !ctrl && !shift) return false;
        if (shift && selectionAnchor != null)
        {
            // Ranges use the full filtered order, not only the loaded page. Anchor at index 5 and
            // click at index 2 selects indexes 2 to 5 inclusive, adding to the existing selection
            // and creating cached models for cards not yet shown.
            var ordered = Filtered().ToList();
            int from = ordered.FindIndex(f => f.Id == selectionAnchor);
            int to = ordered.IndexOf(family.Data);
            if (from >= 0 && to >= 0)
                foreach (var hit in ordered.Skip(Math.Min(from, to)).Take(Math.Abs(to - from) + 1))
                {
                    if (!familyModels.TryGetValue(hit.Id, out var model)) familyModels[hit.Id] = model = new(hit, this);
                    model.Selected = true;
                }
            else family.Selected = true;
        }
        else family.Selected = !family.Selected;
        // The clicked card becomes the anchor for the next Shift+Click.
        selectionAnchor = family.Data.Id;
        SelectionChanged();
        return true;
    }
    private void SelectionChanged()
    {
        // Selection-derived labels and command availability are refreshed together.
        Changed(nameof(HasSelection));
        Changed(nameof(SelectionLabel));
        CommandManager.InvalidateRequerySuggested();
    }
    public void ClearSelection()
    {
        // Clears selection on every cached card, visible or not, and resets the range anchor.
        foreach (var f in SelectedFamilies.ToList()) f.Selected = false;
        selectionAnchor = null;
        SelectionChanged();
    }
    public void ShowCollectionPicker(IReadOnlyList<FamilyViewModel> families)
    { if (families.Count > 0) CollectionPickerRequested?.Invoke(families); }
    public void AssignCollections(IEnumerable<FamilyViewModel> families, IEnumerable<string> ids)
    {
        // Ids of collections that no longer exist are dropped. Union keeps existing memberships
        // and adds no duplicates.
        var chosen = ids.Where(id => Data.Collections.Any(c => c.Id == id)).ToList();
        foreach (var family in families)
            family.Data.CollectionIds = family.Data.CollectionIds.Union(chosen).ToList();
        Save(); ClearSelection(); Refresh(resetVisible: false);
    }

    public void Rename(FamilyViewModel family, string title)
    {
        // A blank title throws with the localized prompt; otherwise the trimmed title is stored
        // and paging is kept.
        if (string.IsNullOrWhiteSpace(title)) throw new InvalidDataException(Text["EnterName"]);
        family.Data.DisplayTitle = title.Trim();
        family.Updated(); Save(); Refresh(resetVisible: false);
    }

    public void RemoveFromCurrentCollection(FamilyViewModel family)
    {
        // Only acts while a collection is open. The card is also deselected because it leaves the
        // current list.
        if (collectionId == null) return;
        family.Data.CollectionIds.Remove(collectionId);
        family.Selected = false;
        Save(); Refresh(resetVisible: false); SelectionChanged();
    }

    // Rapid row changes retain only the last request while one is being opened.
    public async Task OpenProjectMaterial(ProjectMaterial material)
    {
        // The request is stored before the busy check, so when a loop is already running it picks
        // up this latest request and skips any earlier one.
        if (IsImporting || IsTransferring) return;
        pendingMaterial = material;
        if (openingMaterial) return;
        // The local copy keeps the type test below stable for the rest of the method.
        var host = this.host;
        // Hosts without per-material editing only open their general material editor, after the
        // EditMaterial feature check.
        if (host is not IMaterialEditingHost editor)
        {
            if (!Features.Allows(Feature.EditMaterial)) throw new FeatureAccessDeniedException(Feature.EditMaterial);
            if (host is IMaterialHost fallback) await fallback.OpenMaterialEditor();
            return;
        }
        openingMaterial = true;
        try
        {
            while (pendingMaterial is { } next)
            {
                pendingMaterial = null; material = next;
                // An import may have begun after the request was queued.
                if (IsImporting || IsTransferring) break;
                // In paint mode the request is routed to PaintProjectMaterial for the material's
                // key.
                if (MaterialEditorMode == "paint") await PaintProjectMaterial(material.Key);
                else
                {
                    if (!Features.Allows(Feature.EditMaterial)) throw new FeatureAccessDeniedException(Feature.EditMaterial);
                    Status = Text["NativeMaterialOpening"];
                    var result = await editor.OpenSelectedMaterial(material.Key);
                    // An interruption whose detail mentions other-application drops any queued
                    // request.
                    if (result.Code == "Interrupted" && result.Detail.IndexOf("other-application", StringComparison.Ordinal) >= 0)
                        pendingMaterial = null;
                    // The status is written only when no newer request is waiting, so a superseded
                    // result does not overwrite the next one.
                    if (pendingMaterial is null)
                        Status = Text[result.Code == "Selected" ? "NativeMaterialSelected"
                            : result.Code == "Searched" ? "NativeMaterialSearched"
                            : result.Code == "TextOnly" ? "NativeMaterialTextOnly" : "NativeMaterialManual"]
                            + " " + material.Name;
                }
            }
        }
        finally { openingMaterial = false; pendingMaterial = null; }
    }

    public Task<MaterialEditState> ReadProjectMaterial(string key)
        => host is IMaterialEditingHost editor ? editor.ReadMaterial(key)
            : Task.FromException<MaterialEditState>(new InvalidOperationException(Text["MaterialEditorUnavailable"]));

    public async Task SaveProjectMaterial(MaterialEditRequest request)
    {
        // Does nothing when the host cannot edit materials.
        if (host is not IMaterialEditingHost editor) return;
        if (!Features.Allows(Feature.SaveMaterial)) throw new FeatureAccessDeniedException(Feature.SaveMaterial);
        await editor.SaveMaterial(request);
        // A successful native transaction must not be reported as a failure when the
        // later panel refresh is cancelled or temporarily unavailable.
        try { await ReadMaterials(); }
        catch (Exception ex) { Error(ex); }
        // The status is set even when the refresh after saving failed.
        Status = Text["MaterialSaved"];
    }

    public void ReloadTransferredCatalog()
    {
        // The catalog object was replaced, so every cached card and source view model refers to
        // old data and is discarded.
        ClearSelection(); familyModels.Clear(); Visible.Clear(); Sources.Clear();
        foreach (var source in Data.Sources) Sources.Add(new(source, this));
        // Language and theme are reapplied from the incoming settings, and every settings-bound
        // property is raised.
        Text.Use(Settings.Language);
        if (host is ILocalizedHost local) local.Language = Language;
        ThemeChanged?.Invoke(Dark);
        foreach (var property in new[] { nameof(Dark), nameof(Language), nameof(LanguageName), nameof(InterfaceScale), nameof(ZoomLabel),
            nameof(Motion), nameof(AutoPreview), nameof(TransparentPreviews), nameof(IncludeBackups), nameof(ColorPickerEnabled),
            nameof(PreferredWidth), nameof(CardSizeStep), nameof(Mode), nameof(MaterialEditorMode) }) Changed(property);
        // Derived state is rebuilt in the same order as after a scan, and watchers follow the new
        // source list.
        MotionChanged(); LayoutChanged(); UpdateFacets(); AnnounceSection(); Refresh(); RebuildCollections(); RebuildWatchers();
    }

    public void CommitLibraryImport(LibraryBundle bundle, IReadOnlyList<(Family Incoming, Family Existing)> conflicts, bool replace)
    {
        // Merges into a clone and saves that clone first. Data is swapped and the view reloaded
        // only after the save succeeds, so a failed save leaves the current catalog in place.
        var next = LibraryTransfer.Clone(Data);
        LibraryTransfer.Merge(next, bundle, conflicts, replace);
        Store.SaveReconciled(next);
        Data = next;
        ReloadTransferredCatalog();
    }
}
