/*
 * Builds and runs a Godot overlay with three parts: a draggable, resizable stats panel with
 * SUMMARY, DETAIL and DEBUG tabs, a separate draggable HANDS window, and one card tooltip shared
 * by every thumbnail. Init defers Build, which frees any earlier canvases, clears every widget
 * reference, creates fresh canvas layers and nodes, and starts a 0.05 s Timer that calls OnTick.
 * OnTick handles the F10 toggle and the multiplayer auto-show on every tick. About every 0.25 s it
 * calls Rebuild, but only when StatsTracker.Dirty is set or the updater reports activity. Rebuild
 * empties _content and refills it from StatsTracker counters and RunManager state, and
 * RebuildHands does the same for the hands window. All state is held in static fields that the
 * signal handlers and the rebuild methods share, so node references are valid only between one
 * Build and the next.
 */
using Godot;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Runs;
using System;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// Static class, so there is only ever one set of widget references and interaction flags, and
/// every lambda connected to a signal reads and writes these same fields.
/// </summary>
public static class StatsHud
{
    /// <summary>
    /// Matches on the upper-cased id, so "defect" and "Defect" both give "Defect". An id with no
    /// case here is returned exactly as passed, with its original casing.
    /// </summary>
    static string FormatCharacter(string character) => character.ToUpperInvariant() switch
    {
        "IRONCLAD" => "Ironclad",
        "SILENT"   => "Silent",
        "DEFECT"   => "Defect",
        "WATCHER"  => "Watcher",
        "REGENT"   => "Regent",
        "NECROBINDER" => "Necrobinder",
        "COOP"     => "Co-op",
        _          => character
    };

    /// <summary>
    /// Turns an id into readable words. It strips every character suffix, splits on underscores and
    /// title-cases each part. For example "BODY_SLAM_IRONCLAD" becomes "BODY_SLAM", then
    /// ["BODY","SLAM"], then "Body Slam". The suffixes are removed wherever they occur, not only at
    /// the end. An empty part from a double underscore becomes "", which leaves a double space.
    /// </summary>
    static string FormatId(string id)
    {
        // Null or empty ids are returned as they are, before the Replace chain runs.
        if (string.IsNullOrEmpty(id)) return id;
        return id.Replace("_IRONCLAD", "").Replace("_SILENT", "")
                  .Replace("_DEFECT", "").Replace("_WATCHER", "")
                  .Replace("_REGENT", "").Replace("_NECROBINDER", "")
                  .Split('_')
                  .Select(w => w.Length > 0 ? char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant() : "")
                  .Aggregate((a, b) => a + " " + b);
    }

    /// <summary>
    /// Main-panel drag state. _dragStart holds the cursor's offset from the panel's top-left corner
    /// at the moment of the press.
    /// </summary>
    static bool     _dragging     = false;
    static Vector2  _dragStart    = Vector2.Zero;
    /// <summary>
    /// Resize state. _resizeAnchorX is the panel's left edge captured when the grip is pressed, and
    /// the new width is measured from it.
    /// </summary>
    static bool     _resizing     = false;
    static float    _resizeAnchorX = 0f;
    /// <summary>
    /// Starts true, so the overlay is hidden until F10 is pressed or the multiplayer auto-show
    /// fires. Build does not reset it, so a rebuilt overlay keeps the last F10 state.
    /// </summary>
    static bool     _userHidden   = true;
    /// <summary>
    /// Key state from the previous tick. Comparing against it makes a held F10 toggle the overlay
    /// once rather than on every tick.
    /// </summary>
    static bool     _f10WasPressed = false;
    /// <summary>
    /// Main-window node references. Build nulls all of them and creates them again, and later code
    /// checks IsInstanceValid before touching the ones that may have been freed.
    /// </summary>
    static CanvasLayer? _canvas;
    static PanelContainer? _panel;
    static Label? _titleLabel;
    static VBoxContainer? _content;
    static Button? _summaryTabBtn;
    static Button? _detailTabBtn;
    static Button? _debugTabBtn;
    static Button? _handsToggleBtn;
    /// <summary>
    /// Seconds of tick time counted toward the next throttled pass in OnTick.
    /// </summary>
    static double _displayAccum   = 0.0;
    // Multiplayer auto-show: once >1 player seen, unhide even if user presses F10
    static bool   _multiplayerAutoShown = false;
    /// <summary>
    /// Selected main tab: 0 is summary, 1 is detail, and any other value shows the debug tab. Build
    /// does not reset it, so the chosen tab survives a rebuild.
    /// </summary>
    static int    _activeTab = 0;
    /// <summary>
    /// Holds the list position of the selected player tab on the detail view. BuildRunRows compares
    /// it with PlayerInfo.Index.
    /// </summary>
    static int    _activeDetailPlayer = 0;

    // Hands window
    static CanvasLayer? _handsCanvas;
    /// <summary>
    /// Hands-window nodes. They sit on their own canvas layer, so hiding the main canvas with F10
    /// does not hide them.
    /// </summary>
    static PanelContainer? _handsPanel;
    static VBoxContainer? _handsContent;
    static bool _handsVisible = false;
    static bool _handsDragging = false;
    static Vector2 _handsDragStart = Vector2.Zero;
    /// <summary>
    /// Minimum width of the hands panel. Nothing here changes it, so the window only grows as wide
    /// as its content demands.
    /// </summary>
    static float _handsPanelW = 320f;
    /// <summary>
    /// Portraits keyed by card id entry. A null is stored too when the portrait could not be read,
    /// so a failed lookup is not retried. Nothing clears this cache, not even Build.
    /// </summary>
    static Dictionary<string, Texture2D?> _portraitCache = new();

    // Card filter
    static string _cardFilter = "ALL";
    /// <summary>
    /// Buttons for the hand filter. _cardFilter holds one of "ALL", "Attack", "Skill", "Power" or
    /// "AMP", the same strings that CardMatchesFilter switches on.
    /// </summary>
    static Button? _filterAllBtn;
    static Button? _filterAttackBtn;
    static Button? _filterSkillBtn;
    static Button? _filterPowerBtn;
    static Button? _filterAmpBtn;

    // Tooltip (owned by the hud, shared across all card thumbnails)
    static PanelContainer? _tooltip;
    /// <summary>
    /// Emptied and refilled by every ShowTooltip call.
    /// </summary>
    static VBoxContainer? _tooltipContent;
    static bool _tooltipVisible = false;
    /// <summary>
    /// Seconds the tooltip has been visible. OnTick adds 0.25 on each throttled pass and hides the
    /// tooltip once this exceeds 8.
    /// </summary>
    static double _tooltipAge = 0.0;

    // Debug tab: hands timing diagnostics
    static bool _handsTestEnabled = false;
    /// <summary>
    /// Milliseconds spent in each RebuildHands call while the timing test runs. StartHandsTest
    /// empties it.
    /// </summary>
    static List<double> _handsTimingLogs = new();

    // FPS overlay (created hidden)
    static Label? _fpsOverlayLabel;
    // Debug tab status label
    static Label? _debugTestStatusLabel;

    // Fonts (loaded in Build via GD.Load)
    static Font? _bold;
    /// <summary>
    /// Set in Build. Many label calls pass _bold! or _regular!, and Lbl only applies a font when
    /// one is given.
    /// </summary>
    static Font? _regular;

    // Layout
    const int CardW = 56, CardH = 78;

    // Dynamic layout (resize support)
    static float _panelWidth = 295f;
    /// <summary>
    /// MinPanelWidth also serves as the minimum width of tooltip text, so tooltips are never
    /// narrower than 180.
    /// </summary>
    const float MinPanelWidth = 180f, MaxPanelWidth = 600f;
    /// <summary>
    /// Normal and small font sizes used by almost every label.
    /// </summary>
    const int Fsz = 13, FszSm = 11;

    // Palette
    static readonly Color BgColor      = new(0.05f, 0.05f, 0.11f, 0.93f);
    static readonly Color BorderCol    = new(0.35f, 0.35f, 0.62f, 0.85f);
    static readonly Color HandleBg     = new(0.09f, 0.09f, 0.20f, 1f);
    static readonly Color HandleBdr    = new(0.40f, 0.40f, 0.70f, 0.5f);
    static readonly Color GoldColor    = new(1.00f, 0.85f, 0.38f, 1f);
    static readonly Color CreamColor   = new(0.95f, 0.92f, 0.85f, 1f);
    static readonly Color MutedColor   = new(0.60f, 0.60f, 0.70f, 1f);
    /// <summary>
    /// Besides the damage sections, these colours mark card types: attacks use TakenColor, skills
    /// use BlockColor and powers use GoldColor.
    /// </summary>
    static readonly Color DealtColor   = new(0.30f, 0.92f, 0.52f, 1f);
    static readonly Color TakenColor   = new(0.93f, 0.32f, 0.38f, 1f);
    static readonly Color BlockColor   = new(0.50f, 0.67f, 0.95f, 1f);
    static readonly Color HpGreen      = new(0.25f, 0.80f, 0.38f, 1f);
    static readonly Color HpRed        = new(0.93f, 0.38f, 0.18f, 1f);
    static readonly Color EmptyColor   = new(0.14f, 0.14f, 0.22f, 1f);
    static readonly Color SepColor     = new(0.25f, 0.25f, 0.45f, 0.65f);
    static readonly Color ShadowCol    = new(0f, 0f, 0f, 0.8f);

    /// <summary>
    /// Queues Build with CallDeferred, so it runs at idle time in the frame instead of inside the
    /// caller. Clearing _multiplayerAutoShown lets a later Init auto-show the overlay again once
    /// more than one player is tracked.
    /// </summary>
    public static void Init()
    {
        Callable.From(() =>
        {
            _multiplayerAutoShown = false;
            Build();
        }).CallDeferred();
    }

    /// <summary>
    /// Can run more than once. It first tears down the previous overlay, then creates the main
    /// panel, tab row, content area, resize grip, tooltip and hands window, and finally starts the
    /// tick timer and fills the panel with Rebuild.
    /// </summary>
    static void Build()
    {
        // QueueFree frees the node at the end of the frame. The references are nulled at once so
        // that no handler keeps using a node that is being freed.
        if (_canvas != null && GodotObject.IsInstanceValid(_canvas))
            _canvas.QueueFree();
        _canvas = null; _panel = null; _titleLabel = null;
        _content = null; _summaryTabBtn = null; _detailTabBtn = null; _debugTabBtn = null;
        _handsToggleBtn = null;
        if (_handsCanvas != null && GodotObject.IsInstanceValid(_handsCanvas))
            _handsCanvas.QueueFree();
        _handsPanel = null; _handsContent = null; _handsCanvas = null; _handsVisible = false;
        _filterAllBtn = null; _filterAttackBtn = null; _filterSkillBtn = null; _filterPowerBtn = null; _filterAmpBtn = null;
        // The tooltip lives under the old canvas, so it is freed with that canvas and only its
        // references and flags need resetting.
        _tooltip = null; _tooltipContent = null; _tooltipVisible = false; _tooltipAge = 0.0;

        // Every Build cleans up after the previous update and starts an asynchronous check. OnTick
        // later reads the updater's state flags to decide when to redraw.
        AutoUpdater.CleanupPreviousUpdate();
        AutoUpdater.CheckAsync();

        var game = NGame.Instance;
        // Returns before any node exists. _canvas and _content stay null, so OnTick and Rebuild do
        // nothing until a later Build succeeds.
        if (game == null) { GD.PrintErr("[StatsHud] NGame.Instance is null"); return; }

        // Loaded before any label is made, because Lbl, MakeTabButton and BuildHandsWindow read
        // these fonts.
        var bold    = GD.Load<Font>("res://themes/kreon_bold.ttf");
        var regular = GD.Load<Font>("res://themes/kreon_regular.ttf");
        _bold = bold; _regular = regular;

        // Roots
        _canvas = new CanvasLayer { Layer = 100 };
        // Visibility follows _userHidden, so an overlay rebuilt while hidden stays hidden.
        _canvas.Visible = !_userHidden;
        // The canvas is parented to the game node, which keeps the overlay across whatever sits
        // below that node.
        game.AddChild(_canvas);

        // FPS overlay — direct child of the canvas, created hidden
        _fpsOverlayLabel = new Label
        {
            Text = "",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Bottom
        };
        // Nothing in this class sets the label's text or shows it, so it stays an empty, hidden
        // label anchored at bottom centre.
        _fpsOverlayLabel.AddThemeFontOverride("font", bold);
        _fpsOverlayLabel.AddThemeFontSizeOverride("font_size", 16);
        _fpsOverlayLabel.Modulate = new Color(0.40f, 0.85f, 0.90f, 1f);
        _fpsOverlayLabel.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        _fpsOverlayLabel.OffsetBottom = 12f;
        _fpsOverlayLabel.Visible = false;
        _canvas.AddChild(_fpsOverlayLabel);

        // Full-screen root whose Ignore filter lets clicks outside the panels fall through to the
        // game.
        var root = new Control();
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.MouseFilter = Control.MouseFilterEnum.Ignore;
        _canvas.AddChild(root);

        // Main panel
        _panel = new PanelContainer();
        // Stop keeps clicks on the panel from reaching the game underneath.
        _panel.MouseFilter = Control.MouseFilterEnum.Stop;
        // All anchors sit at the top-left, so OffsetLeft and OffsetTop are plain screen
        // coordinates. The drag handlers write to them directly.
        _panel.AnchorLeft = 0f; _panel.AnchorRight = 0f;
        _panel.AnchorTop = 0f; _panel.AnchorBottom = 0f;
        _panel.GrowHorizontal = Control.GrowDirection.End;
        _panel.GrowVertical   = Control.GrowDirection.End;
        _panel.CustomMinimumSize = new Vector2(_panelWidth, 0f);
        // Falls back to 1920x1080 if there is no viewport. The panel starts 12 px from the right
        // edge: at width 1920 with the default width of 295, OffsetLeft is 1920 - 295 - 12 = 1613.
        var rect = game.GetViewport()?.GetVisibleRect() ?? new Rect2(0, 0, 1920, 1080);
        _panel.OffsetLeft = rect.Size.X - _panelWidth - 12f;
        _panel.OffsetTop  = 12f;

        var panelStyle = new StyleBoxFlat { BgColor = BgColor, BorderColor = BorderCol };
        panelStyle.SetBorderWidthAll(1);
        panelStyle.SetCornerRadiusAll(8);
        panelStyle.SetContentMarginAll(0);
        _panel.AddThemeStyleboxOverride("panel", panelStyle);
        root.AddChild(_panel);

        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 0);
        _panel.AddChild(outer);

        // ── Title bar — drag handle ──────────────────────────────────
        var handle = new PanelContainer();
        handle.MouseFilter = Control.MouseFilterEnum.Stop;
        handle.MouseDefaultCursorShape = Control.CursorShape.Move;
        // Mouse input on the title bar drives dragging through OnHandleInput.
        handle.Connect(Control.SignalName.GuiInput, Callable.From<InputEvent>(e => OnHandleInput(e)));
        var hs = new StyleBoxFlat { BgColor = HandleBg, BorderColor = HandleBdr };
        hs.SetBorderWidthAll(0);
        hs.BorderWidthBottom = 1;
        // Only the top corners are rounded, to match the panel's radius of 8.
        hs.CornerRadiusTopLeft = hs.CornerRadiusTopRight = 8;
        hs.SetContentMarginAll(8f);
        hs.ContentMarginLeft = 10f;
        handle.AddThemeStyleboxOverride("panel", hs);
        outer.AddChild(handle);

        var titleRow = new HBoxContainer();
        handle.AddChild(titleRow);

        // Rebuild overwrites this text on each pass to show the combat turn, the run summary or
        // the waiting state.
        _titleLabel = Lbl("⚔  COMBAT STATS", bold, Fsz, GoldColor);
        _titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleRow.AddChild(_titleLabel);

        var hint = Lbl("F10", regular, 10, MutedColor);
        hint.VerticalAlignment = VerticalAlignment.Center;
        titleRow.AddChild(hint);

        // Tab row: SUMMARY | DETAIL | DEBUG
        BuildTabRow(outer);

        // ── Content ─────────────────────────────────────────────────
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        outer.AddChild(margin);

        // The only container Rebuild empties and refills. The tab row and title bar above it are
        // built once per Build.
        _content = new VBoxContainer();
        _content.AddThemeConstantOverride("separation", 3);
        _content.MouseFilter = Control.MouseFilterEnum.Stop;
        margin.AddChild(_content);

        // ── Resize grip — bottom-right corner ───────────────────────
        // Layout: invisible expander pushes grip to the right edge.
        var gripRow = new HBoxContainer();
        gripRow.AddThemeConstantOverride("separation", 0);

        // Expanding filler that pushes the grip to the right end of its row.
        var gripExpander = new Control();
        gripExpander.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        gripRow.AddChild(gripExpander);

        var grip = new Label { Text = "◢" };
        grip.AddThemeFontSizeOverride("font_size", 10);
        grip.AddThemeColorOverride("font_color", new Color(0.4f, 0.4f, 0.65f, 0.7f));
        grip.MouseDefaultCursorShape = Control.CursorShape.Fdiagsize;
        // Labels ignore the mouse by default in Godot. Stop is what lets the grip receive the
        // GuiInput events that OnGripInput needs.
        grip.MouseFilter = Control.MouseFilterEnum.Stop;
        grip.Connect(Control.SignalName.GuiInput, Callable.From<InputEvent>(e => OnGripInput(e)));
        gripRow.AddChild(grip);

        outer.AddChild(gripRow);

        // ── Tooltip (hover over card thumbnail) ─────────────────────
        var tipLayer = new CanvasLayer { Layer = 102 };
        // On layer 102, above the hands window (101) and the main panel (100). With its Ignore
        // filter the tooltip never takes hover or clicks from what lies beneath it.
        _tooltip = new PanelContainer();
        _tooltip.MouseFilter = Control.MouseFilterEnum.Ignore;
        _tooltip.Visible = false;
        var tipStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.05f, 0.12f, 0.97f),
            BorderColor = BorderCol
        };
        tipStyle.SetBorderWidthAll(1);
        tipStyle.SetCornerRadiusAll(6);
        tipStyle.SetContentMarginAll(8f);
        _tooltip.AddThemeStyleboxOverride("panel", tipStyle);

        _tooltipContent = new VBoxContainer();
        _tooltipContent.AddThemeConstantOverride("separation", 3);
        _tooltip.AddChild(_tooltipContent);
        tipLayer.AddChild(_tooltip);
        // A CanvasLayer draws at its own layer number wherever it is parented, so placing it under
        // root does not limit its drawing order.
        root.AddChild(tipLayer);

        // Called after the fonts have been stored, because the hands window's title and filter
        // labels use them.
        BuildHandsWindow();

        // Tick timer
        var timer = new Timer { WaitTime = 0.05, Autostart = true };
        // The timer is a child of _canvas, so the next Build frees it together with the old canvas
        // and the old tick loop stops.
        _canvas.AddChild(timer);
        timer.Connect(Timer.SignalName.Timeout, Callable.From(OnTick));

        GD.Print("[StatsHud] Overlay attached to NGame");
        // First fill of the content area. Later fills come from OnTick, tab presses and the test
        // buttons.
        Rebuild();
    }

    // ── Drag ──────────────────────────────────────────────────────────

    static void OnHandleInput(InputEvent e)
    {
        // A left press stores the grab offset and a release clears _dragging. While dragging, each
        // motion moves the panel so the grabbed point stays under the cursor. For example, a press
        // at (1700,20) on a panel at (1613,12) stores (87,8), and a later motion to (900,300)
        // moves the panel to (813,292).
        if (_panel == null) return;
        if (e is InputEventMouseButton btn && btn.ButtonIndex == MouseButton.Left)
        {
            // Pressed is false on release, so the same line both starts and ends a drag.
            _dragging = btn.Pressed;
            if (_dragging)
                _dragStart = btn.GlobalPosition - new Vector2(_panel.OffsetLeft, _panel.OffsetTop);
        }
        else if (e is InputEventMouseMotion motion && _dragging)
        {
            var newPos = motion.GlobalPosition - _dragStart;
            _panel.OffsetLeft = newPos.X;
            _panel.OffsetTop  = newPos.Y;
        }
    }

    // ── Resize grip (right-edge, horizontal only) ─────────────────────

    static void OnGripInput(InputEvent e)
    {
        // Resizes horizontally only. The width is cursor X minus the left edge captured at press,
        // clamped to 180–600. With the left edge at 1613, a cursor at 1800 gives 187, and a cursor
        // at 1700 gives 87, which clamps to 180. Only the minimum size is set, so content that
        // needs more room can still widen the panel.
        if (_panel == null) return;
        if (e is InputEventMouseButton btn && btn.ButtonIndex == MouseButton.Left)
        {
            _resizing = btn.Pressed;
            if (_resizing)
            {
                // The left edge is fixed for the whole drag, so the width follows the cursor while
                // the panel does not move.
                _resizeAnchorX = _panel.OffsetLeft;
            }
        }
        else if (e is InputEventMouseMotion motion && _resizing)
        {
            float proposedW = motion.GlobalPosition.X - _resizeAnchorX;
            _panelWidth = Math.Clamp(proposedW, MinPanelWidth, MaxPanelWidth);
            _panel.CustomMinimumSize = new Vector2(_panelWidth, 0f);
            // OffsetLeft stays fixed — width grows rightward
        }
    }

    // ── Tick ───────────────────────────────────────────────────────────

    static void OnTick()
    {
        // Returns quietly when Build failed or the canvas has been freed.
        if (_canvas == null || !GodotObject.IsInstanceValid(_canvas)) return;

        // F10 toggle
        bool f10 = Input.IsPhysicalKeyPressed(Key.F10);
        // Toggles only on the tick where the key goes from up to down.
        if (f10 && !_f10WasPressed) { _userHidden = !_userHidden; _canvas.Visible = !_userHidden; }
        _f10WasPressed = f10;

        // Multiplayer auto-show — overrides F10 hide
        if (!_multiplayerAutoShown && StatsTracker.Players.Count > 1)
        {
            _multiplayerAutoShown = true;
            _userHidden = false;
            _canvas.Visible = true;
        }

        // Throttle rebuild to ~4 FPS regardless of tick rate
        _displayAccum += 0.05;
        // Each tick adds its 0.05 s interval, so everything below runs about once every 0.25 s.
        if (_displayAccum < 0.25) return;
        _displayAccum = 0.0;

        // Tooltip auto-hide after 8 seconds
        if (_tooltipVisible)
        {
            // Ages the tooltip by the throttled period. After more than 8 s it is hidden even if
            // the cursor never left the card.
            _tooltipAge += 0.25;
            if (_tooltipAge > 8.0) HideTooltip();
        }

        // Fallback: seed from RunManager only if no game hook has fired yet
        if (StatsTracker.Players.Count == 0)
        {
            // Retried on every throttled pass until StatsTracker has players, whether they come
            // from this seeding or from game hooks.
            TrySeedFromRunManager();
        }

        // Dirty is cleared before Rebuild runs, so a change made during the rebuild marks the next
        // pass. While the updater is busy or an update is waiting, the panel redraws on every pass
        // so the banner stays current.
        bool forceRebuild = StatsTracker.Dirty;
        if (StatsTracker.Dirty) { StatsTracker.Dirty = false; }
        if (forceRebuild || AutoUpdater.IsDownloading || AutoUpdater.PendingRestart || AutoUpdater.IsUpdateAvailable)
            Rebuild();
    }

    /// <summary>
    /// Creates one PlayerInfo per player in the run state: its list position as the index, two
    /// empty strings, and the character id entry, or "?" when there is none. Any exception is
    /// swallowed, so a failure simply leads to another try on the next throttled pass.
    /// </summary>
    static void TrySeedFromRunManager()
    {
        try
        {
            // The instance or the state may be null, and a null state leaves players null so
            // nothing is seeded.
            var state = MegaCrit.Sts2.Core.Runs.RunManager.Instance?.DebugOnlyGetState();
            var players = state?.Players;
            if (players != null && players.Count > 0)
            {
                StatsTracker.OnRunStart(players.Select((p, i) =>
                {
                    string charId = p.Character?.Id?.Entry ?? "?";
                    return new StatsTracker.PlayerInfo(i, "", "", charId);
                }).ToList());
            }
        }
        catch { }
    }

    // ── Rebuild ────────────────────────────────────────────────────────

    static void Rebuild()
    {
        // Redraws the main panel. It empties _content, draws the active tab, then adds the update
        // banner, the footer with run path and event count, and an upload row when a URL exists.
        // Last it refreshes the hands window if that is visible and StatsTracker.HandsDirty is
        // set.
        if (_content == null || !GodotObject.IsInstanceValid(_content)) return;
        if (_titleLabel == null) return; // fonts not yet loaded, retry next tick
        // Old children are only queued for freeing. They are not detached at once.
        foreach (Node child in _content.GetChildren()) child.QueueFree();

        // With no players only a placeholder is shown, with no footer or upload row. The hands
        // window is redrawn without checking HandsDirty.
        if (StatsTracker.Players.Count == 0)
        {
            _titleLabel.Text = "⚔  SelleVia";
            _content.AddChild(Lbl("Waiting for run...", _regular!, Fsz, MutedColor));
            if (_handsVisible) RebuildHands();
            AddUpdateBanner();
            return;
        }

        // Any _activeTab value other than 0 or 1 shows the debug tab.
        if (_activeTab == 0)
            BuildSummary();
        else if (_activeTab == 1)
            BuildDetail();
        else
            BuildDebug();

        // Update banner at bottom when update available
        AddUpdateBanner();

        // Footer
        AddSep();
        var footer = Row(4);
        // Wraps long paths so they do not force the panel wider than the width set with the grip.
        var pathLabel = Lbl(EventLogger.CurrentRunPath, _regular!, 9, MutedColor);
        pathLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        pathLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        footer.AddChild(pathLabel);
        footer.AddChild(Lbl($"{EventLogger.EventCount} events", _regular!, 9, MutedColor));
        _content.AddChild(footer);

        // Upload result row (shown when URL is available after a run ends)
        if (!string.IsNullOrEmpty(EventLogger.LastUploadedUrl))
        {
            // Shown only once the logger has stored a URL. The Copy button calls
            // CopyUrlToClipboard.
            AddSep();
            var urlRow = Row(4);
            urlRow.AddChild(Lbl("VIEW AT:", _regular!, FszSm, MutedColor));
            var urlLabel = Lbl(EventLogger.LastUploadedUrl, _regular!, FszSm, GoldColor);
            urlLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            urlRow.AddChild(urlLabel);
            // Each rebuild creates a new Theme for this button through MakeButtonTheme.
            var copyBtn = new Button
            {
                Text  = "Copy",
                Theme = MakeButtonTheme(),
            };
            copyBtn.AddThemeFontSizeOverride("font_size", FszSm);
            copyBtn.Connect(Button.SignalName.Pressed,
                Callable.From(CopyUrlToClipboard));
            urlRow.AddChild(copyBtn);
            _content.AddChild(urlRow);
        }

        // Rebuild hands window if anything changed
        if (_handsVisible && StatsTracker.HandsDirty)
        {
            // HandsDirty is cleared only after the hands are redrawn, so changes made while the
            // window is hidden stay pending until it is shown and a pass runs.
            var startTicks = System.DateTime.Now.Ticks;
            RebuildHands();
            StatsTracker.HandsDirty = false;
            // Converts DateTime ticks (10,000 per millisecond) to milliseconds. Only calls slower
            // than 5 ms are printed.
            var ms = (System.DateTime.Now.Ticks - startTicks) / (double)TimeSpan.TicksPerMillisecond;
            if (ms > 5.0) GD.Print($"[HandsTiming] RebuildHands: {ms:F2}ms");
        }
    }

    // ── Summary tab ───────────────────────────────────────────────────

    static void BuildSummary()
    {
        // The in-combat view always shows damage dealt. Each other meter appears only when its
        // totals across all players add up to more than zero. Outside combat the view shows
        // per-player run totals instead.
        if (StatsTracker.InCombat)
        {
            _titleLabel!.Text = $"⚔  COMBAT  ·  Turn {StatsTracker.TurnNumber}";
            AddMeterSection("DAMAGE DEALT", StatsTracker.DealtThisFight, DealtColor);
            if (StatsTracker.TakenThisFight.Values.Sum() > 0)
            {
                AddSep();
                AddMeterSection("DAMAGE TAKEN", StatsTracker.TakenThisFight, TakenColor);
            }
            if (StatsTracker.BlockAbsorbedThisFight.Values.Sum() > 0)
            {
                AddSep();
                AddMeterSection("DAMAGE BLOCKED", StatsTracker.BlockAbsorbedThisFight, BlockColor);
            }
            if (StatsTracker.AmplifiedThisFight.Values.Sum() > 0)
            {
                AddSep();
                AddMeterSection("DAMAGE AMPLIFIED", StatsTracker.AmplifiedThisFight, new Color(1f, 0.65f, 0.2f, 1f));
            }
            if (StatsTracker.PoisonDoomThisFight.Values.Sum() > 0)
            {
                AddSep();
                AddMeterSection("POISON / DOOM", StatsTracker.PoisonDoomThisFight, new Color(0.55f, 0.9f, 0.4f, 1f));
            }
        }
        else
        {
            // No crossed-swords icon here, unlike the combat title.
            _titleLabel!.Text = "  RUN SUMMARY";

            // Per-player stat blocks
            RunState? runState = null;
            // Read once for all players. If reading it fails, runState stays null and no HP bars
            // are drawn.
            try { runState = MegaCrit.Sts2.Core.Runs.RunManager.Instance?.DebugOnlyGetState(); }
            catch { }

            foreach (var p in StatsTracker.Players)
            {
                var nameRow = Row(6);
                // Uses the player name when it has one, otherwise the formatted character. The
                // class tag is added only when a name is shown, so the character never appears
                // twice.
                string displayName = !string.IsNullOrEmpty(p.Name) ? p.Name : FormatCharacter(p.Character);
                nameRow.AddChild(Lbl(displayName, _bold!, Fsz, GoldColor));
                if (!string.IsNullOrEmpty(p.Name))
                {
                    var classTag = Lbl(FormatCharacter(p.Character), _regular!, FszSm, MutedColor);
                    classTag.VerticalAlignment = VerticalAlignment.Bottom;
                    classTag.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                    nameRow.AddChild(classTag);
                }
                _content!.AddChild(nameRow);
                _content.AddChild(Gap(2));

                // HP bar
                if (runState?.Players != null && p.Index < runState.Players.Count)
                {
                    // Checked against the run state's player count first, so the index cannot go
                    // past the end. A missing creature gives MaxHp 0, and then no bar is drawn.
                    var creature = runState.Players[p.Index]?.Creature;
                    int playerHp = creature?.CurrentHp ?? 0;
                    int playerMaxHp = creature?.MaxHp ?? 0;
                    if (playerMaxHp > 0)
                    {
                        var hpRow = Row(6);
                        // Red once HP is at or below 40 % of max. For 28 / 70, 70 × 0.4 = 28, and
                        // 28 > 28 is false, so the bar is red.
                        var hpColor = playerHp > playerMaxHp * 0.4f ? HpGreen : HpRed;
                        var hpBar = MakeBar(playerHp, playerMaxHp, hpColor);
                        hpBar.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                        hpRow.AddChild(hpBar);
                        var hpLbl = Lbl($"{playerHp} / {playerMaxHp}", _regular!, FszSm, CreamColor);
                        // A fixed minimum width keeps HP text right-aligned in one column across
                        // players.
                        hpLbl.CustomMinimumSize = new Vector2(60f, 0);
                        hpLbl.HorizontalAlignment = HorizontalAlignment.Right;
                        hpRow.AddChild(hpLbl);
                        _content.AddChild(hpRow);
                        _content.AddChild(Gap(3));
                    }
                }

                // GetValueOrDefault shows 0 for players with no entry in a counter yet.
                var pDealt = StatsTracker.DealtTotal.GetValueOrDefault(p.Index, 0);
                var pTaken = StatsTracker.TakenTotal.GetValueOrDefault(p.Index, 0);
                var pBlock = StatsTracker.BlockAbsorbedTotal.GetValueOrDefault(p.Index, 0);
                var pCardsPlayed = StatsTracker.CardsPlayedTotal.GetValueOrDefault(p.Index, 0);
                var pGold = StatsTracker.GoldGained.GetValueOrDefault(p.Index, 0);

                // Dealt/taken and cards played always appear. Blocked and gold rows appear only
                // when they are positive.
                StatRow("Dealt / Taken", $"{pDealt:N0} / {pTaken:N0}", DealtColor);
                if (pBlock > 0)  StatRow("Blocked", $"{pBlock:N0}", BlockColor);
                if (pGold > 0)   StatRow("Gold gained", $"+{pGold:N0}", GoldColor);
                StatRow("Cards played", $"{pCardsPlayed}", CreamColor);
                _content.AddChild(Gap(6));
            }
        }
    }

    // ── Detail tab ────────────────────────────────────────────────────

    static void BuildDetail()
    {
        // Picks the per-fight breakdown during combat and the full run breakdown outside it.
        if (StatsTracker.InCombat)
            BuildCombat();
        else
            BuildRun();
    }

    /// <summary>Player name tabs for multiplayer.</summary>
    static void BuildDetailPlayerTabs()
    {
        // Adds one tab button per tracked player, styled like the main tabs. A press stores that
        // player's list position, hides the tooltip and redraws the panel.
        var strip = new PanelContainer();
        var stripStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.07f, 0.16f, 1f),
            BorderColor = HandleBdr
        };
        stripStyle.SetBorderWidthAll(0);
        stripStyle.BorderWidthBottom = 1;
        stripStyle.SetContentMarginAll(0f);
        strip.AddThemeStyleboxOverride("panel", stripStyle);
        _content!.AddChild(strip);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 0);
        strip.AddChild(row);

        for (int i = 0; i < StatsTracker.Players.Count; i++)
        {
            var p = StatsTracker.Players[i];
            var btn = MakeTabButton(
                !string.IsNullOrEmpty(p.Name) ? p.Name : FormatCharacter(p.Character),
                _activeDetailPlayer == i);
            // For-loop variables are shared across iterations in C#, so the index is copied and
            // each lambda keeps its own player.
            int index = i;
            btn.Connect(Button.SignalName.Pressed, Callable.From(() =>
            {
                _activeDetailPlayer = index;
                HideTooltip();
                Rebuild();
            }));
            row.AddChild(btn);
        }
    }

    /// <summary>Wrapper for player tabs on detail tab.</summary>
    static void BuildDetailPlayerTabsIfMulti()
    {
        // With one player there is nothing to choose between, so no tab strip is drawn.
        if (StatsTracker.Players.Count > 1)
            BuildDetailPlayerTabs();
    }

    /// <summary>
    /// Unlike the summary, damage taken is always shown here and poison/doom is not. Below the
    /// meters come the stat rows of the selected player, or of the only player, without card lists.
    /// </summary>
    static void BuildCombat()
    {
        _titleLabel!.Text = $"⚔  COMBAT  ·  Turn {StatsTracker.TurnNumber}";
        AddMeterSection("DAMAGE DEALT", StatsTracker.DealtThisFight, DealtColor);
        AddSep();
        AddMeterSection("DAMAGE TAKEN", StatsTracker.TakenThisFight, TakenColor);
        if (StatsTracker.BlockAbsorbedThisFight.Values.Sum() > 0)
        {
            AddSep();
            AddMeterSection("DAMAGE BLOCKED", StatsTracker.BlockAbsorbedThisFight, BlockColor);
        }
        if (StatsTracker.AmplifiedThisFight.Values.Sum() > 0)
        {
            AddSep();
            AddMeterSection("DAMAGE AMPLIFIED", StatsTracker.AmplifiedThisFight, new Color(1f, 0.65f, 0.2f, 1f));
        }
        AddSep();

        BuildDetailPlayerTabsIfMulti();
        // null means no filter, so a single-player game shows its one player.
        int? detailPlayer = StatsTracker.Players.Count > 1 ? _activeDetailPlayer : null;
        BuildRunRows(false, detailPlayer);
    }

    /// <summary>
    /// Stat rows plus top-card lists, limited to the selected player in multiplayer.
    /// </summary>
    static void BuildRun()
    {
        _titleLabel!.Text = "  RUN SUMMARY";

        BuildDetailPlayerTabsIfMulti();
        int? detailPlayer = StatsTracker.Players.Count > 1 ? _activeDetailPlayer : null;
        BuildRunRows(true, detailPlayer);
    }

    /// <summary>
    /// Draws each player's name, HP bar and totals. When playerIdx has a value, players whose Index
    /// differs are skipped. showCardLists adds the top damage-dealt, damage-source and most-played
    /// lists.
    /// </summary>
    static void BuildRunRows(bool showCardLists = true, int? playerIdx = null)
    {
        // Per-player total stat blocks
        RunState? runState = null;
        try { runState = MegaCrit.Sts2.Core.Runs.RunManager.Instance?.DebugOnlyGetState(); }
        catch { }

        foreach (var p in StatsTracker.Players)
        {
            // Compares against PlayerInfo.Index, not against the player's position in the list.
            if (playerIdx.HasValue && p.Index != playerIdx.Value) continue;
            var nameRow = Row(6);
            string displayName = !string.IsNullOrEmpty(p.Name) ? p.Name : FormatCharacter(p.Character);
            nameRow.AddChild(Lbl(displayName, _bold!, Fsz, GoldColor));
            if (!string.IsNullOrEmpty(p.Name))
            {
                var classTag = Lbl(FormatCharacter(p.Character), _regular!, FszSm, MutedColor);
                classTag.VerticalAlignment = VerticalAlignment.Bottom;
                classTag.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                nameRow.AddChild(classTag);
            }
            _content!.AddChild(nameRow);
            _content.AddChild(Gap(2));

            // HP bar
            if (runState?.Players != null && p.Index < runState.Players.Count)
            {
                var creature = runState.Players[p.Index]?.Creature;

                int playerHp = creature?.CurrentHp ?? 0;
                int playerMaxHp = creature?.MaxHp ?? 0;

                if (playerMaxHp > 0)
                {
                    var hpRow = Row(6);
                    var hpColor = playerHp > playerMaxHp * 0.4f ? HpGreen : HpRed;
                    var hpBar = MakeBar(playerHp, playerMaxHp, hpColor);
                    hpBar.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                    hpRow.AddChild(hpBar);
                    var hpLbl = Lbl($"{playerHp} / {playerMaxHp}", _regular!, FszSm, CreamColor);
                    hpLbl.CustomMinimumSize = new Vector2(60f, 0);
                    hpLbl.HorizontalAlignment = HorizontalAlignment.Right;
                    hpRow.AddChild(hpLbl);
                    _content.AddChild(hpRow);
                    _content.AddChild(Gap(4));
                }
            }

            // Every counter defaults to 0 for players missing from that dictionary.
            var dealt       = StatsTracker.DealtTotal.GetValueOrDefault(p.Index, 0);
            var taken       = StatsTracker.TakenTotal.GetValueOrDefault(p.Index, 0);
            var blocked     = StatsTracker.BlockAbsorbedTotal.GetValueOrDefault(p.Index, 0);
            var amplified   = StatsTracker.AmplifiedTotal.GetValueOrDefault(p.Index, 0);
            var poisonDoom  = StatsTracker.PoisonDoomTotal.GetValueOrDefault(p.Index, 0);
            var cardsPlayed = StatsTracker.CardsPlayedTotal.GetValueOrDefault(p.Index, 0);
            var cardsExhausted = StatsTracker.CardsExhaustedTotal.GetValueOrDefault(p.Index, 0);
            var gold        = StatsTracker.GoldGained.GetValueOrDefault(p.Index, 0);
            var goldSpent   = StatsTracker.GoldSpent.GetValueOrDefault(p.Index, 0);

            // Dealt, taken and blocked always show. Amplified, poison/doom, exhausted and gold
            // rows appear only when they have something to show.
            StatRow("Damage dealt",     $"{dealt:N0}",   DealtColor);
            StatRow("Damage taken",     $"{taken:N0}",   TakenColor);
            StatRow("Damage blocked",   $"{blocked:N0}", BlockColor);
            if (amplified > 0) StatRow("Damage amplified", $"{amplified:N0}", new Color(1f, 0.65f, 0.2f, 1f));
            if (poisonDoom > 0) StatRow("Poison / Doom", $"{poisonDoom:N0}", new Color(0.55f, 0.9f, 0.4f, 1f));
            StatRow("Cards played",     $"{cardsPlayed}", CreamColor);
            if (cardsExhausted > 0) StatRow("Cards exhausted", $"{cardsExhausted}", MutedColor);
            if (gold > 0 || goldSpent > 0)
            {
                // Both values give "+120 / -75", only gains gives "+120", and only spending gives
                // "-75".
                var goldStr = gold > 0 && goldSpent > 0
                    ? $"+{gold:N0} / -{goldSpent:N0}"
                    : gold > 0 ? $"+{gold:N0}" : $"-{goldSpent:N0}";
                StatRow("Gold", goldStr, GoldColor);
            }

            if (showCardLists)
            {
                // Card damage dealt — top cards by damage
                if (StatsTracker.CardDamageDealt.TryGetValue(p.Index, out var dmgDealt) && dmgDealt.Count > 0)
                {
                    // Each list is drawn only when the player has at least one entry in it.
                    _content.AddChild(Gap(5));
                    AddTopList("TOP DAMAGE DEALT", dmgDealt, DealtColor);
                }

                // Damage sources — top cards that caused incoming damage
                if (StatsTracker.DamageSources.TryGetValue(p.Index, out var dmgSrc) && dmgSrc.Count > 0)
                {
                    _content.AddChild(Gap(5));
                    AddTopList("TOP DAMAGE SOURCES", dmgSrc, TakenColor);
                }

                // Card play frequency — top cards by times played
                if (StatsTracker.CardPlayCounts.TryGetValue(p.Index, out var playCounts) && playCounts.Count > 0)
                {
                    _content.AddChild(Gap(5));
                    // Counts get an "x" suffix, so "Strike" played 12 times shows "12x".
                    AddTopList("MOST PLAYED CARDS", playCounts, CreamColor, 5, "x");
                }
            }
        }
    }

    /// <summary>
    /// Shows up to topN entries in descending order. Each bar is scaled to the largest value shown:
    /// with 30 and 15, the first bar is full and the second half full. An empty dictionary draws
    /// nothing, not even the title.
    /// </summary>
    static void AddTopList(string title, Dictionary<string, int> data, Color color, int topN = 5, string suffix = "")
    {
        var sorted = data.OrderByDescending(kv => kv.Value).Take(topN).ToList();
        if (sorted.Count == 0) return;

        int max = sorted[0].Value;
        _content!.AddChild(Lbl(title, _bold!, FszSm, color));
        _content.AddChild(Gap(2));

        foreach (var kv in sorted)
        {
            var barRow = Row(5);
            // Math.Max keeps the bar's range at least 1 when the top value is zero or negative.
            var bar = MakeBar(kv.Value, Math.Max(max, 1), new Color(color, 0.55f));
            bar.CustomMinimumSize = new Vector2(30f, 9f);
            bar.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            barRow.AddChild(bar);
            // Keys are card ids, so FormatId turns them into readable names.
            var name = Lbl(FormatId(kv.Key), _regular!, FszSm, CreamColor);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            barRow.AddChild(name);
            var val = Lbl($"{kv.Value}{suffix}", _bold!, FszSm, color);
            val.CustomMinimumSize = new Vector2(34f, 0);
            val.HorizontalAlignment = HorizontalAlignment.Right;
            barRow.AddChild(val);
            _content.AddChild(barRow);
        }
        _content.AddChild(Gap(2));
    }

    /// <summary>
    /// One row per tracked player, sorted by that player's value. Each bar and percentage is
    /// relative to the sum of every value in data. Players with no entry show 0. Percentages are
    /// truncated: 2 of 3 shows 66 %, and 1 of 3 shows 33 %.
    /// </summary>
    static void AddMeterSection(string title, Dictionary<int, int> data, Color color)
    {
        int total = data.Values.Sum();

        var hdr = Lbl(title, _bold!, FszSm, color);
        _content!.AddChild(hdr);
        _content.AddChild(Gap(2));

        foreach (var (p, val) in StatsTracker.Players.Select(p => (p, data.GetValueOrDefault(p.Index, 0)))
                                                      .OrderByDescending(x => x.Item2))
        {
            // A zero total gives 0 % for everyone and avoids dividing by zero.
            int pct = total > 0 ? (int)(val * 100f / total) : 0;

            var row = Row(6);

            // Falls back to the raw Character string here, not FormatCharacter.
            var nameLbl = Lbl(!string.IsNullOrEmpty(p.Name) ? p.Name : p.Character, _regular!, FszSm, CreamColor);
            nameLbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(nameLbl);

            // The bar's range is the total, so the bar lengths match the percentage column.
            var bar = MakeBar(val, Math.Max(total, 1), color);
            bar.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(bar);

            var valLbl = Lbl($"{val}", _bold!, FszSm, color);
            valLbl.CustomMinimumSize = new Vector2(38f, 0);
            valLbl.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(valLbl);

            var pctLbl = Lbl($"{pct}%", _regular!, FszSm, MutedColor);
            pctLbl.CustomMinimumSize = new Vector2(32f, 0);
            pctLbl.HorizontalAlignment = HorizontalAlignment.Right;
            row.AddChild(pctLbl);

            _content.AddChild(row);
        }
        _content.AddChild(Gap(2));
    }

    /// <summary>
    /// Muted label on the left, taking the free space, and a bold value on the right in the given
    /// colour.
    /// </summary>
    static void StatRow(string label, string value, Color valueColor)
    {
        var row = Row(4);
        var l = Lbl(label, _regular!, FszSm, MutedColor);
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(l);
        var v = Lbl(value, _bold!, FszSm, valueColor);
        v.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(v);
        _content!.AddChild(row);
    }

    /// <summary>
    /// A thin horizontal rule with 4 px of space above and below.
    /// </summary>
    static void AddSep()
    {
        _content!.AddChild(Gap(4));
        var sep = new HSeparator();
        var sepStyle = new StyleBoxFlat { BgColor = SepColor };
        sepStyle.SetContentMarginAll(0);
        sep.AddThemeStyleboxOverride("separator", sepStyle);
        _content.AddChild(sep);
        _content.AddChild(Gap(4));
    }

    /// <summary>
    /// Only the first matching state is shown, in this order: ready to restart, then downloading,
    /// then available. The method draws nothing when none of them applies.
    /// </summary>
    static void AddUpdateBanner()
    {
        if (AutoUpdater.PendingRestart)
        {
            AddSep();
            _content!.AddChild(Lbl($"v{AutoUpdater.LatestVersion} ready — restart to apply", _bold!, FszSm, GoldColor));
            return;
        }
        if (AutoUpdater.IsDownloading)
        {
            AddSep();
            var row = Row(6);
            // DownloadProgress is scaled by 100 and truncated, so 0.427 shows as 42 %.
            var pct = (int)(AutoUpdater.DownloadProgress * 100);
            var bar = MakeBar(pct, 100, GoldColor);
            bar.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(bar);
            row.AddChild(Lbl($"{pct}%", _regular!, FszSm, GoldColor));
            // The text line is added before the progress row, so it appears above the bar.
            _content!.AddChild(Lbl("Downloading update...", _regular!, FszSm, GoldColor));
            _content.AddChild(row);
            return;
        }
        if (AutoUpdater.IsUpdateAvailable)
        {
            AddSep();
            _content!.AddChild(Lbl($"Update available: v{AutoUpdater.LatestVersion} — downloading...", _regular!, FszSm, GoldColor));
            return;
        }
    }

    /// <summary>
    /// MaxValue is at least 1, so a zero max still gives a valid range. A value above the max is
    /// clamped by the range and shows as a full bar.
    /// </summary>
    static ProgressBar MakeBar(int value, int max, Color fillColor)
    {
        var bar = new ProgressBar();
        bar.MinValue = 0;
        bar.MaxValue = Math.Max(max, 1);
        bar.Value = value;
        bar.ShowPercentage = false;
        bar.CustomMinimumSize = new Vector2(0f, 11f);

        var fill = new StyleBoxFlat { BgColor = fillColor };
        fill.SetCornerRadiusAll(3);
        bar.AddThemeStyleboxOverride("fill", fill);

        var bg = new StyleBoxFlat { BgColor = EmptyColor };
        bg.SetCornerRadiusAll(3);
        bar.AddThemeStyleboxOverride("background", bg);

        return bar;
    }

    /// <summary>
    /// Every label gets a 1 px black drop shadow to stay readable over the game. The font override
    /// is skipped when font is null.
    /// </summary>
    static Label Lbl(string text, Font? font, int size, Color color)
    {
        var l = new Label { Text = text };
        if (font != null) l.AddThemeFontOverride("font", font);
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", color);
        l.AddThemeColorOverride("font_shadow_color", ShadowCol);
        l.AddThemeConstantOverride("shadow_offset_x", 1);
        l.AddThemeConstantOverride("shadow_offset_y", 1);
        return l;
    }

    /// <summary>
    /// A horizontal row with the given gap between children.
    /// </summary>
    static HBoxContainer Row(int spacing = 4)
    {
        var r = new HBoxContainer();
        r.AddThemeConstantOverride("separation", spacing);
        return r;
    }

    /// <summary>
    /// Empty control used only as vertical spacing.
    /// </summary>
    static Control Gap(int height) => new Control { CustomMinimumSize = new Vector2(0, height) };

    // ── Tab row ───────────────────────────────────────────────────────

    static void BuildTabRow(VBoxContainer outer)
    {
        // Builds the tab strip once per Build. The three tab buttons come first, a spacer pushes
        // the HANDS toggle to the right end, and the strip has a bottom border that separates it
        // from the content.
        var strip = new PanelContainer();
        var stripStyle = new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.07f, 0.16f, 1f),
            BorderColor = HandleBdr
        };
        stripStyle.SetBorderWidthAll(0);
        stripStyle.BorderWidthBottom = 1;
        stripStyle.SetContentMarginAll(0);
        strip.AddThemeStyleboxOverride("panel", stripStyle);
        outer.AddChild(strip);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 0);
        strip.AddChild(row);

        _summaryTabBtn = MakeTabButton("SUMMARY", _activeTab == 0);
        _detailTabBtn  = MakeTabButton("DETAIL",  _activeTab == 1);
        _debugTabBtn   = MakeTabButton("DEBUG",    _activeTab == 2);

        // Each tab hides the tooltip first, because the thumbnail it belongs to may be discarded.
        // It then restyles all three tabs and redraws the content.
        _summaryTabBtn.Connect(Button.SignalName.Pressed, Callable.From(() => { _activeTab = 0; HideTooltip(); ApplyTabStyles(); Rebuild(); }));
        _detailTabBtn.Connect(Button.SignalName.Pressed, Callable.From(() => { _activeTab = 1; HideTooltip(); ApplyTabStyles(); Rebuild(); }));
        _debugTabBtn.Connect(Button.SignalName.Pressed, Callable.From(() => { _activeTab = 2; HideTooltip(); ApplyTabStyles(); Rebuild(); }));

        row.AddChild(_summaryTabBtn);
        row.AddChild(_detailTabBtn);
        row.AddChild(_debugTabBtn);

        var expand = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddChild(expand);

        // The HANDS button toggles the window's visibility directly, without a panel Rebuild. It
        // redraws the hands only when the window becomes visible.
        _handsToggleBtn = MakeTabButton("HANDS", _handsVisible);
        _handsToggleBtn.Connect(Button.SignalName.Pressed, Callable.From(() =>
        {
            _handsVisible = !_handsVisible;
            if (_handsPanel != null && GodotObject.IsInstanceValid(_handsPanel))
                _handsPanel.Visible = _handsVisible;
            if (_handsToggleBtn != null && GodotObject.IsInstanceValid(_handsToggleBtn))
                ApplyTabButtonStyle(_handsToggleBtn, _handsVisible);
            if (_handsVisible) RebuildHands();
        }));
        row.AddChild(_handsToggleBtn);
    }

    /// <summary>
    /// Tab buttons share the row width equally. FocusMode None stops a click from taking keyboard
    /// focus.
    /// </summary>
    static Button MakeTabButton(string text, bool active)
    {
        var btn = new Button { Text = text };
        btn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        btn.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        btn.FocusMode = Control.FocusModeEnum.None;
        if (_bold != null) btn.AddThemeFontOverride("font", _bold);
        btn.AddThemeFontSizeOverride("font_size", FszSm);
        ApplyTabButtonStyle(btn, active);
        return btn;
    }

    /// <summary>
    /// Creates new style boxes on every call. The active style is used for normal, hover and
    /// pressed alike, so an active tab does not change when hovered.
    /// </summary>
    static void ApplyTabButtonStyle(Button btn, bool active)
    {
        // Active: bright blue
        var sActive = new StyleBoxFlat { BgColor = new Color(0.14f, 0.18f, 0.38f, 1f) };
        sActive.BorderColor = new Color(0.4f, 0.5f, 0.85f, 0.7f);
        sActive.BorderWidthBottom = 2;
        sActive.SetContentMarginAll(6f);
        // Inactive normal: dark
        var sNormal = new StyleBoxFlat { BgColor = new Color(0.09f, 0.09f, 0.18f, 1f) };
        sNormal.SetContentMarginAll(6f);
        // Hover: slightly lighter
        var sHover = new StyleBoxFlat { BgColor = new Color(0.12f, 0.14f, 0.28f, 1f) };
        sHover.SetContentMarginAll(6f);

        if (active)
        {
            btn.AddThemeColorOverride("font_color", CreamColor);
            btn.AddThemeStyleboxOverride("normal",  sActive);
            btn.AddThemeStyleboxOverride("hover",   sActive);
            btn.AddThemeStyleboxOverride("pressed", sActive);
        }
        else
        {
            btn.AddThemeColorOverride("font_color", MutedColor);
            btn.AddThemeStyleboxOverride("normal",  sNormal);
            btn.AddThemeStyleboxOverride("hover",   sHover);
            btn.AddThemeStyleboxOverride("pressed", sNormal);
        }
    }

    /// <summary>
    /// Each button is checked for validity first, because a Build may have freed it.
    /// </summary>
    static void ApplyTabStyles()
    {
        if (_summaryTabBtn != null && GodotObject.IsInstanceValid(_summaryTabBtn))
            ApplyTabButtonStyle(_summaryTabBtn, _activeTab == 0);
        if (_detailTabBtn != null && GodotObject.IsInstanceValid(_detailTabBtn))
            ApplyTabButtonStyle(_detailTabBtn, _activeTab == 1);
        if (_debugTabBtn != null && GodotObject.IsInstanceValid(_debugTabBtn))
            ApplyTabButtonStyle(_debugTabBtn, _activeTab == 2);
    }

    // ── Hands window ─────────────────────────────────────────────────

    static void BuildHandsWindow()
    {
        // Layer 101 puts the hands window above the main panel and below the tooltip. Its anchors
        // are at the top-left, so its offsets are screen coordinates; it starts at (10,230).
        _handsCanvas = new CanvasLayer { Layer = 101 };
        _handsPanel = new PanelContainer();
        _handsPanel.MouseFilter = Control.MouseFilterEnum.Stop;
        _handsPanel.AnchorLeft = 0f; _handsPanel.AnchorRight = 0f;
        _handsPanel.AnchorTop = 0f; _handsPanel.AnchorBottom = 0f;
        _handsPanel.GrowHorizontal = Control.GrowDirection.End;
        _handsPanel.GrowVertical = Control.GrowDirection.End;
        _handsPanel.CustomMinimumSize = new Vector2(_handsPanelW, 0f);
        _handsPanel.Visible = _handsVisible;
        _handsPanel.OffsetLeft = 10f;
        _handsPanel.OffsetTop  = 230f;

        var panelStyle = new StyleBoxFlat { BgColor = BgColor, BorderColor = BorderCol };
        panelStyle.SetBorderWidthAll(1); panelStyle.SetCornerRadiusAll(8);
        panelStyle.SetContentMarginAll(0);
        _handsPanel.AddThemeStyleboxOverride("panel", panelStyle);
        _handsCanvas.AddChild(_handsPanel);
        // Added under the game node rather than under _canvas, so F10 does not hide this window.
        NGame.Instance?.AddChild(_handsCanvas);

        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 0);
        _handsPanel.AddChild(outer);

        // Title bar — drag handle
        var handle = new PanelContainer();
        handle.MouseFilter = Control.MouseFilterEnum.Stop;
        handle.MouseDefaultCursorShape = Control.CursorShape.Move;
        handle.Connect(Control.SignalName.GuiInput, Callable.From<InputEvent>(e => OnHandsHandleInput(e)));
        var hs = new StyleBoxFlat { BgColor = HandleBg, BorderColor = HandleBdr };
        hs.SetBorderWidthAll(0); hs.BorderWidthBottom = 1;
        hs.CornerRadiusTopLeft = hs.CornerRadiusTopRight = 8;
        hs.SetContentMarginAll(8f);
        hs.ContentMarginLeft = 10f;
        handle.AddThemeStyleboxOverride("panel", hs);
        outer.AddChild(handle);

        var titleRow = new HBoxContainer();
        handle.AddChild(titleRow);
        // _bold was assigned earlier in Build, so this label has its font.
        var title = Lbl("HANDS", _bold!, Fsz, GoldColor);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleRow.AddChild(title);

        // Filter row — directly under title bar
        var filterStrip = new PanelContainer();
        var fs = new StyleBoxFlat { BgColor = new Color(0.07f, 0.07f, 0.16f, 1f), BorderColor = HandleBdr };
        fs.BorderWidthBottom = 1;
        fs.SetContentMarginAll(4f);
        filterStrip.AddThemeStyleboxOverride("panel", fs);
        outer.AddChild(filterStrip);

        var filterRow = new HBoxContainer();
        filterRow.AddThemeConstantOverride("separation", 4);
        filterStrip.AddChild(filterRow);

        filterRow.AddChild(Lbl("Filter:", _regular!, FszSm, MutedColor));
        // Only the button from each returned pair is kept; the filter string already lives in the
        // button's press handler.
        _filterAllBtn    = MakeFilterButton("ALL", "ALL",       filterRow).Item1;
        _filterAttackBtn = MakeFilterButton("ATK", "Attack",    filterRow).Item1;
        _filterSkillBtn  = MakeFilterButton("SKL", "Skill",     filterRow).Item1;
        _filterPowerBtn  = MakeFilterButton("PWR", "Power",     filterRow).Item1;
        _filterAmpBtn    = MakeFilterButton("AMP", "AMP",       filterRow).Item1;

        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        outer.AddChild(margin);

        _handsContent = new VBoxContainer();
        _handsContent.AddThemeConstantOverride("separation", 3);
        margin.AddChild(_handsContent);
    }

    // ── Filter row helpers ──────────────────────────────────────────

    static (Button, string) MakeFilterButton(string label, string filter, HBoxContainer row)
    {
        // Creates a button, styles it as active if it matches the current filter, and adds it to
        // the row. The filter string is captured by the press handler, which sets _cardFilter,
        // restyles all five buttons and redraws the hands window without a main-panel Rebuild.
        var btn = new Button { Text = label };
        btn.FocusMode = Control.FocusModeEnum.None;
        if (_regular != null) btn.AddThemeFontOverride("font", _regular);
        btn.AddThemeFontSizeOverride("font_size", FszSm);
        ApplyFilterButtonStyle(btn, _cardFilter == filter);

        btn.Connect(Button.SignalName.Pressed, Callable.From(() =>
        {
            _cardFilter = filter;
            ApplyAllFilterButtonStyles();
            RebuildHands();
        }));
        row.AddChild(btn);
        return (btn, filter);
    }

    /// <summary>
    /// Hover and pressed always use the active look, whichever filter is selected.
    /// </summary>
    static void ApplyFilterButtonStyle(Button btn, bool active)
    {
        var sActive = new StyleBoxFlat
        {
            BgColor = new Color(0.14f, 0.18f, 0.38f, 1f),
            BorderColor = new Color(0.4f, 0.5f, 0.85f, 0.7f)
        };
        sActive.SetBorderWidthAll(1);
        sActive.SetCornerRadiusAll(3);
        sActive.SetContentMarginAll(4f);

        var sNormal = new StyleBoxFlat { BgColor = new Color(0.09f, 0.09f, 0.18f, 1f) };
        sNormal.SetCornerRadiusAll(3);
        sNormal.SetContentMarginAll(4f);

        btn.AddThemeColorOverride("font_color", active ? CreamColor : MutedColor);
        btn.AddThemeStyleboxOverride("normal", active ? sActive : sNormal);
        btn.AddThemeStyleboxOverride("hover", sActive);
        btn.AddThemeStyleboxOverride("pressed", sActive);
    }

    /// <summary>
    /// Highlights only the button whose filter string equals _cardFilter.
    /// </summary>
    static void ApplyAllFilterButtonStyles()
    {
        if (_filterAllBtn != null && GodotObject.IsInstanceValid(_filterAllBtn))
            ApplyFilterButtonStyle(_filterAllBtn, _cardFilter == "ALL");
        if (_filterAttackBtn != null && GodotObject.IsInstanceValid(_filterAttackBtn))
            ApplyFilterButtonStyle(_filterAttackBtn, _cardFilter == "Attack");
        if (_filterSkillBtn != null && GodotObject.IsInstanceValid(_filterSkillBtn))
            ApplyFilterButtonStyle(_filterSkillBtn, _cardFilter == "Skill");
        if (_filterPowerBtn != null && GodotObject.IsInstanceValid(_filterPowerBtn))
            ApplyFilterButtonStyle(_filterPowerBtn, _cardFilter == "Power");
        if (_filterAmpBtn != null && GodotObject.IsInstanceValid(_filterAmpBtn))
            ApplyFilterButtonStyle(_filterAmpBtn, _cardFilter == "AMP");
    }

    /// <summary>Returns true if the card matches the current filter.</summary>
    static bool CardMatchesFilter(MegaCrit.Sts2.Core.Models.CardModel card, string filter)
    {
        // Type filters compare the card type's enum name with the filter string, and "AMP" defers
        // to IsAmpCard. Any other filter, including "ALL", matches every card. A null card, or any
        // exception, counts as no match, so that card is dimmed.
        if (card == null) return false;
        try
        {
            return filter switch
            {
                "Attack" or "Skill" or "Power" => card.Type.ToString() == filter,
                "AMP" => IsAmpCard(card),
                _ => true
            };
        }
        catch { return false; }
    }

    /// <summary>Check if a card applies damage-amplifying debuffs (Vulnerable, Weak).
    /// Heuristic based on card description text.</summary>
    static bool IsAmpCard(MegaCrit.Sts2.Core.Models.CardModel card)
    {
        try
        {
            // Matches the letters anywhere in the upper-cased description, so any word that
            // contains them, including a longer one, counts too.
            var desc = EventLogger.CardDescription(card).ToUpperInvariant();
            return desc.Contains("VULNERABLE") || desc.Contains("WEAK");
        }
        catch { return false; }
    }

    /// <summary>
    /// Same grab-offset dragging as OnHandleInput, applied to the hands panel with its own state
    /// fields.
    /// </summary>
    static void OnHandsHandleInput(InputEvent e)
    {
        if (_handsPanel == null) return;
        if (e is InputEventMouseButton btn && btn.ButtonIndex == MouseButton.Left)
        {
            _handsDragging = btn.Pressed;
            if (_handsDragging)
                _handsDragStart = btn.GlobalPosition - new Vector2(_handsPanel.OffsetLeft, _handsPanel.OffsetTop);
        }
        else if (e is InputEventMouseMotion motion && _handsDragging)
        {
            var newPos = motion.GlobalPosition - _handsDragStart;
            _handsPanel.OffsetLeft = newPos.X;
            _handsPanel.OffsetTop  = newPos.Y;
        }
    }

    /// <summary>
    /// Redraws the hands window. For each tracked player it adds a header with name, energy pips, a
    /// character-specific counter and the card count, then a wrapping grid of thumbnails with
    /// non-matching cards dimmed. When the timing test is on, the time spent is recorded.
    /// </summary>
    static void RebuildHands()
    {
        if (_handsContent == null || !GodotObject.IsInstanceValid(_handsContent)) return;
        // Captured before any work so the recorded time covers the whole redraw.
        var startTicks = System.DateTime.Now.Ticks;

        foreach (Node child in _handsContent.GetChildren()) child.QueueFree();
        // Keeps the filter button highlights in step with _cardFilter on every redraw.
        ApplyAllFilterButtonStyles();

        if (StatsTracker.Players.Count == 0)
        {
            _handsContent.AddChild(Lbl("Waiting for run...", _regular!, Fsz, MutedColor));
            return;
        }

        RunState? runState = null;
        // Read once per redraw and used only for the character counters. A failure leaves it null,
        // and those counters are skipped.
        try { runState = MegaCrit.Sts2.Core.Runs.RunManager.Instance?.DebugOnlyGetState(); }
        catch { }

        for (int pi = 0; pi < StatsTracker.Players.Count; pi++)
        {
            var pInfo = StatsTracker.Players[pi];
            // Copy the list so we can't see partial mid-combat state
            List<MegaCrit.Sts2.Core.Models.CardModel>? cards = StatsTracker.HandCards.TryGetValue(pInfo.Index, out var hand)
                ? hand != null ? hand.ToList() : null
                : null;
            // Zero when the player has no hand entry or a null list.
            int totalCards = cards?.Count ?? 0;

            // ── Player header: name + energy + queue + card count ──

            var header = Row(6);
            string pName = !string.IsNullOrEmpty(pInfo.Name) ? pInfo.Name : FormatCharacter(pInfo.Character);
            header.AddChild(Lbl(pName, _bold!, Fsz, GoldColor));

            if (!string.IsNullOrEmpty(pInfo.Name))
            {
                var charTag = Lbl(FormatCharacter(pInfo.Character), _regular!, FszSm, MutedColor);
                charTag.VerticalAlignment = VerticalAlignment.Bottom;
                charTag.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                header.AddChild(charTag);
            }

            // Energy pips: ●●○ — current/max
            if (StatsTracker.InCombat &&
                StatsTracker.CurrentEnergy.TryGetValue(pInfo.Index, out int energy) &&
                StatsTracker.MaxEnergy.TryGetValue(pInfo.Index, out int maxEnergy) && maxEnergy > 0)
            {
                // Shown only in combat, and only when both current and max energy are known and
                // max is positive.
                header.AddChild(BuildEnergyPips(energy, maxEnergy));
            }

            // Character-specific queue (Regent stars, Defect orbs, Necrobinder pets)
            if (StatsTracker.InCombat)
            {
                // Any exception while reading the combat state is swallowed, so the header simply
                // has no counter.
                try
                {
                    var cs = runState?.Players[pInfo.Index]?.PlayerCombatState;
                    if (cs != null)
                    {
                        // Compared in lower case against the three character ids that have a
                        // counter. Other characters get none.
                        string charLower = pInfo.Character.ToLowerInvariant();
                        if (charLower == "regent")
                        {
                            header.AddChild(Lbl($"★ {cs.Stars}", _bold!, FszSm, GoldColor));
                        }
                        else if (charLower == "defect")
                        {
                            header.AddChild(BuildOrbDisplay(cs.OrbQueue));
                        }
                        else if (charLower == "necrobinder")
                        {
                            int petCount = cs.Pets?.Count ?? 0;
                            header.AddChild(Lbl($"☠ {petCount}", _bold!, FszSm, new Color(0.65f, 0.45f, 0.85f, 1f)));
                        }
                    }
                }
                catch { }
            }

            // Card count — filter-adjusted when a filter is active
            int displayCount = _cardFilter == "ALL"
                ? totalCards
                : cards != null ? cards.Count(c => CardMatchesFilter(c, _cardFilter)) : 0;
            // With "ALL", 1 gives "1 card" and 5 gives "5 cards". With a filter, 2 matches out of
            // 5 gives "2/5".
            string countStr = _cardFilter == "ALL"
                ? $"{totalCards} card{(totalCards != 1 ? "s" : "")}"
                : $"{displayCount}/{totalCards}";
            var countLbl = Lbl(countStr, _regular!, FszSm, MutedColor);
            countLbl.VerticalAlignment = VerticalAlignment.Bottom;
            countLbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(countLbl);

            _handsContent.AddChild(header);
            _handsContent.AddChild(Gap(4));

            // ── Card thumbnails — flow layout (wraps to multiple rows) ──

            if (cards == null || cards.Count == 0)
            {
                // An empty or missing hand gets a placeholder instead of a grid.
                _handsContent.AddChild(Lbl("(empty)", _regular!, FszSm, MutedColor));
            }
            else if (displayCount == 0 && _cardFilter != "ALL")
            {
                // Used when a filter is active and no card matches, for example "(no Power
                // cards)".
                _handsContent.AddChild(Lbl($"(no {_cardFilter} cards)", _regular!, FszSm, MutedColor));
            }
            else
            {
                // Every non-null card is drawn and non-matching ones are dimmed, not removed, so
                // positions in the hand stay visible.
                var cardFlow = new HFlowContainer();
                cardFlow.AddThemeConstantOverride("h_separation", 4);
                cardFlow.AddThemeConstantOverride("v_separation", 4);
                foreach (var card in cards)
                {
                    if (card != null)
                    {
                        bool isDimmed = !CardMatchesFilter(card, _cardFilter);
                        cardFlow.AddChild(BuildCardThumbnail(card, isDimmed));
                    }
                }
                _handsContent.AddChild(cardFlow);
            }

            // Separators go only between players, never after the last one.
            if (pi < StatsTracker.Players.Count - 1)
            {
                _handsContent.AddChild(Gap(8));
                var sep = new HSeparator();
                var sepStyle = new StyleBoxFlat { BgColor = SepColor };
                sepStyle.SetContentMarginAll(0);
                sep.AddThemeStyleboxOverride("separator", sepStyle);
                _handsContent.AddChild(sep);
                _handsContent.AddChild(Gap(4));
            }
        }

        // Entries are logged only while the test runs and only when this method runs, which
        // requires the hands window to be open.
        if (_handsTestEnabled)
        {
            var ms = (System.DateTime.Now.Ticks - startTicks) / (double)TimeSpan.TicksPerMillisecond;
            _handsTimingLogs.Add(ms);
            if (ms > 5.0)  GD.Print($"[HandsTiming] RebuildHands: {ms:F2}ms");
        }
    }

    /// <summary>Build a small card thumbnail panel from a card instance.
    /// Uses the game's actual card portrait if available.</summary>
    static Control BuildCardThumbnail(MegaCrit.Sts2.Core.Models.CardModel card, bool dimmed = false)
    {
        // Color based on card type
        var typeColor = dimmed
            ? new Color(MutedColor, 0.5f)
            : CardTypeColor(card);
        // Builds a fixed-size card tile. The border takes the card type's colour, or a faded muted
        // colour when dimmed. The portrait fills the tile, or the formatted name is shown when
        // there is no portrait. Hovering the tile shows the shared tooltip.
        var panel = new PanelContainer();
        panel.CustomMinimumSize = new Vector2(CardW, CardH);
        panel.MouseFilter = Control.MouseFilterEnum.Stop;
        panel.MouseDefaultCursorShape = Control.CursorShape.PointingHand;

        var style = new StyleBoxFlat { BgColor = new Color(0.08f, 0.08f, 0.16f, 1f), BorderColor = typeColor };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(3);
        style.SetContentMarginAll(1f);
        panel.AddThemeStyleboxOverride("panel", style);

        // Try portrait first (cached by card ID)
        Texture2D? portrait = null;
        string? cardId = card.Id?.Entry;
        // Portraits are read only on a cache miss. A card without an id never looks one up and
        // falls back to the name.
        if (cardId != null && !_portraitCache.TryGetValue(cardId, out portrait))
        {
            // A failing Portrait getter leaves null, which is cached, so that card always shows
            // its name.
            try { portrait = card.Portrait; } catch { }
            _portraitCache[cardId] = portrait;
        }

        if (portrait != null)
        {
            var tex = new TextureRect();
            tex.Texture = portrait;
            tex.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            tex.StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered;
            tex.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            tex.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            // Ignore lets hover events reach the panel underneath, which is what drives the
            // tooltip.
            tex.MouseFilter = Control.MouseFilterEnum.Ignore;
            panel.AddChild(tex);
        }
        else
        {
            // Fallback: card name in the card type color
            var nameLabel = new Label { Text = FormatId(card.Id?.Entry ?? "?") };
            nameLabel.HorizontalAlignment = HorizontalAlignment.Center;
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            nameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            nameLabel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            if (_bold != null) nameLabel.AddThemeFontOverride("font", _bold);
            nameLabel.AddThemeFontSizeOverride("font_size", FszSm);
            nameLabel.AddThemeColorOverride("font_color", typeColor);
            panel.AddChild(nameLabel);
        }

        // Dim non-matching cards with partial opacity
        if (dimmed)
        {
            // Modulate fades the tile and all its children to 30 % opacity on top of the muted
            // border.
            panel.Modulate = new Godot.Color(1f, 1f, 1f, 0.3f);
        }

        // Hover tooltip on the card itself
        panel.Connect(Control.SignalName.MouseEntered,
            Callable.From(() => ShowTooltip(card, panel.GetGlobalRect())));
        // The tooltip's position is taken from the tile's global rect at the moment the cursor
        // enters. Leaving the tile hides the tooltip at once.
        panel.Connect(Control.SignalName.MouseExited,
            Callable.From(() => { HideTooltip(); }));

        return panel;
    }

    /// <summary>
    /// Unknown types, and any exception while reading the type, give the muted colour.
    /// </summary>
    static Color CardTypeColor(MegaCrit.Sts2.Core.Models.CardModel card)
    {
        try
        {
            return card.Type.ToString() switch
            {
                "Attack" => TakenColor,
                "Skill"  => BlockColor,
                "Power"  => GoldColor,
                _        => MutedColor
            };
        }
        catch { }
        return MutedColor;
    }

    // ── Orb / energy display helpers ─────────────────────────────────

    /// <summary>Build a row of ● for filled orb slots, □ for empty orb slots.</summary>
    static Control BuildOrbDisplay(MegaCrit.Sts2.Core.Entities.Orbs.OrbQueue orbQueue)
    {
        // Draws one pip per slot of orb capacity. Slots below Orbs.Count are filled and coloured
        // by the orb id, and the rest are hollow squares. For capacity 3 holding one lightning
        // orb, the row is a yellow ●, then □ and □. Orbs beyond the capacity are not drawn.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 2);
        row.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

        var orbs = orbQueue.Orbs;
        int capacity = orbQueue.Capacity;

        for (int i = 0; i < capacity; i++)
        {
            bool filled = i < orbs.Count;
            string sym  = filled ? "●" : "□";

            Color pipColor;
            if (filled)
            {
                string orbType = orbs[i].Id?.Entry?.ToLowerInvariant() ?? "";
                pipColor = orbType switch
                {
                    "lightning" => new Color(1.00f, 0.88f, 0.20f, 1f),
                    "frost"     => new Color(0.45f, 0.75f, 1.00f, 1f),
                    "dark"      => new Color(0.55f, 0.20f, 0.80f, 1f),
                    "plasma"    => new Color(0.20f, 1.00f, 0.65f, 1f),
                    _           => CreamColor
                };
            }
            else
            {
                pipColor = MutedColor;
            }

            var pip = new Label { Text = sym };
            pip.AddThemeFontSizeOverride("font_size", 10);
            pip.AddThemeColorOverride("font_color", pipColor);
            pip.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(pip);
        }
        return row;
    }

    /// <summary>Build a row of energy pips: ● for current, ○ for remaining.</summary>
    static Control BuildEnergyPips(int current, int max)
    {
        // Draws max pips with the first current ones filled, so current 2 of max 3 gives ●●○.
        // Current energy above max shows only max filled pips.
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 2);
        row.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;

        for (int i = 0; i < max; i++)
        {
            bool active = i < current;
            var pip = new Label { Text = active ? "●" : "○" };
            pip.AddThemeFontSizeOverride("font_size", 10);
            pip.AddThemeColorOverride("font_color", active ? GoldColor : MutedColor);
            pip.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(pip);
        }
        return row;
    }

    // ── Tooltip ──────────────────────────────────────────────────────

    static void ShowTooltip(MegaCrit.Sts2.Core.Models.CardModel card, Rect2 cardRect)
    {
        // Refills the shared tooltip for one card and places it beside the card's rect. It then
        // resets the age so the 8-second auto-hide starts again.
        if (_tooltip == null || !GodotObject.IsInstanceValid(_tooltip)) return;
        if (_tooltipContent == null) return;

        foreach (Node child in _tooltipContent.GetChildren()) child.QueueFree();

        // Populate tooltip content from card model
        string cardName = ""; int cost = -1; string cardType = ""; string rarity = "";
        string cardDesc = ""; bool upgraded = false;
        // Each property is read in its own try, so one failing getter leaves only that part at its
        // default and the rest still shows.
        try { cardName = card.Id?.Entry ?? "?"; } catch { cardName = "?"; }
        try { cost = EventLogger.CardCost(card); } catch { }
        try { cardType = card.Type.ToString(); } catch { }
        try { rarity = card.Rarity.ToString(); } catch { }
        try { cardDesc = EventLogger.CardDescription(card); } catch { }
        try { upgraded = card.IsUpgraded; } catch { }

        // Name + upgrade indicator
        var nameLbl = Lbl(FormatId(cardName) + (upgraded ? "+" : ""), _bold!, Fsz, CreamColor);
        nameLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Gives wrapped text a minimum width of 180 px, so a long name wraps instead of stretching
        // the tooltip.
        nameLbl.CustomMinimumSize = new Vector2(MinPanelWidth, 0f);
        _tooltipContent.AddChild(nameLbl);

        // Cost · Type · Rarity (shortform)
        var info = new[]
        {
            cost >= 0 ? $"Cost: {cost}" : null,
            cardType,
            rarity
        }.Where(s => !string.IsNullOrEmpty(s));
        // Empty parts are dropped, and a cost of -1 is left out, so a card of unknown cost shows
        // only its type and rarity, joined by " · ".
        string infoLine = string.Join(" · ", info);
        if (!string.IsNullOrEmpty(infoLine))
        {
            _tooltipContent.AddChild(Lbl(infoLine, _regular!, FszSm, MutedColor));
        }

        // Description
        if (!string.IsNullOrEmpty(cardDesc))
        {
            _tooltipContent.AddChild(Gap(3));
            var descLbl = Lbl(cardDesc, _regular!, FszSm, CreamColor);
            descLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            descLbl.CustomMinimumSize = new Vector2(MinPanelWidth, 0f);
            _tooltipContent.AddChild(descLbl);
        }

        // Position: to the right of the card thumbnail, clamped to screen
        var screenRect = NGame.Instance?.GetViewport()?.GetVisibleRect()
                        ?? new Rect2(0, 0, 1920, 1080);

        // Placed 8 px right of the card and level with its top edge.
        float px = cardRect.End.X + 8f;
        float py = cardRect.Position.Y;

        // If it would overflow off-screen right, put it to the left
        if (px + 220f > screenRect.Size.X)
            px = cardRect.Position.X - 228f;

        // Clamp vertical
        py = Math.Clamp(py, 0f, screenRect.Size.Y - 120f);

        // The tooltip's anchors are left at their defaults, so these offsets place it in screen
        // coordinates.
        _tooltip.OffsetLeft = px;
        _tooltip.OffsetTop  = py;
        _tooltip.Visible = true;
        _tooltipVisible = true;
        _tooltipAge = 0.0;
    }

    /// <summary>
    /// Also clears the age, so the next ShowTooltip starts a full 8 seconds.
    /// </summary>
    static void HideTooltip()
    {
        if (_tooltip != null && GodotObject.IsInstanceValid(_tooltip))
            _tooltip.Visible = false;
        _tooltipVisible = false;
        _tooltipAge = 0.0;
    }

    // ── Button theme helper ──────────────────────────────────────────

    static Theme MakeButtonTheme()
    {
        // Builds a new Theme on each call. Set on a button, it styles that button and any Button
        // below it through theme inheritance, with gold text in every state.
        var theme = new Theme();
        var normal = new StyleBoxFlat
        {
            BgColor      = new Color(0.15f, 0.12f, 0.08f, 1f),
            BorderColor  = new Color(0.5f,  0.4f,  0.2f, 0.6f),
        };
        normal.SetBorderWidthAll(1); normal.SetCornerRadiusAll(4);
        normal.SetContentMarginAll(4f);

        var hover = new StyleBoxFlat
        {
            BgColor     = new Color(0.25f, 0.2f, 0.12f, 1f),
            BorderColor = GoldColor,
        };
        hover.SetBorderWidthAll(1); hover.SetCornerRadiusAll(4);
        hover.SetContentMarginAll(4f);

        var pressed = new StyleBoxFlat
        {
            BgColor     = new Color(0.30f, 0.25f, 0.15f, 1f),
            BorderColor = GoldColor,
        };
        pressed.SetBorderWidthAll(1); pressed.SetCornerRadiusAll(4);
        pressed.SetContentMarginAll(4f);

        // Apply to "Button" class
        theme.SetStylebox("normal",  "Button", normal);
        theme.SetStylebox("hover",   "Button", hover);
        theme.SetStylebox("pressed", "Button", pressed);

        // Font colors — default to gold, override per-instance as needed
        theme.SetColor("font_color",       "Button", GoldColor);
        theme.SetColor("font_color_hover", "Button", GoldColor);
        theme.SetColor("font_color_pressed","Button", GoldColor);

        return theme;
    }

    // ── Copy URL to clipboard ────────────────────────────────────────

    static void CopyUrlToClipboard()
    {
        // Nothing is copied when no URL has been recorded.
        if (!string.IsNullOrEmpty(EventLogger.LastUploadedUrl))
            DisplayServer.ClipboardSet(EventLogger.LastUploadedUrl);
    }

    // ── Debug tab (Hands timing) ─────────────────────────────────────

    static void BuildDebug()
    {
        // Two states: while the timing test runs it shows a status line and a STOP button,
        // otherwise instructions and a START button. After a stopped test that logged entries, it
        // also shows avg, p50, p95, p99, max and the list of spikes above 10 ms.
        _content!.AddChild(Lbl("HANDS TIMING TEST", _bold!, Fsz + 2, GoldColor));
        _content.AddChild(Lbl("Measures how long RebuildHands() takes each tick.", _regular!, FszSm, MutedColor));
        _content.AddChild(Lbl("Logs entries > 5ms to console.", _regular!, FszSm, MutedColor));
        _content.AddChild(Gap(8));

        AddSep();

        if (_handsTestEnabled)
        {
            // Test is running — show status + stop button
            _debugTestStatusLabel = Lbl("TEST RUNNING... Playing and capturing timings.", _bold!, Fsz, new Color(0.40f, 0.85f, 0.90f, 1f));
            _content.AddChild(_debugTestStatusLabel);
            _content.AddChild(Gap(8));

            var stopBtn = new Button { Text = "■ STOP TEST", Theme = MakeButtonTheme() };
            stopBtn.FocusMode = Control.FocusModeEnum.None;
            stopBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            stopBtn.CustomMinimumSize = new Vector2(0, 32f);
            stopBtn.AddThemeFontSizeOverride("font_size", Fsz);
            stopBtn.Connect(Button.SignalName.Pressed, Callable.From(StopHandsTest));
            _content.AddChild(stopBtn);
        }
        else
        {
            _content.AddChild(Lbl("Press START, play normally, then return here", _regular!, FszSm, MutedColor));
            _content.AddChild(Lbl("and press STOP to see logged timings.", _regular!, FszSm, MutedColor));
            _content.AddChild(Lbl("Check godot.log for console output.", _regular!, FszSm, MutedColor));
            _content.AddChild(Gap(12));

            var startBtn = new Button { Text = "▶ START TEST", Theme = MakeButtonTheme() };
            startBtn.FocusMode = Control.FocusModeEnum.None;
            startBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            startBtn.CustomMinimumSize = new Vector2(0, 32f);
            startBtn.AddThemeFontSizeOverride("font_size", Fsz);
            startBtn.Connect(Button.SignalName.Pressed, Callable.From(StartHandsTest));
            _content.AddChild(startBtn);
        }

        // Show results if any
        if (!_handsTestEnabled && _handsTimingLogs.Count > 0)
        {
            // Shown only after a test has stopped and recorded at least one entry, so the index
            // lookups below always find an element.
            _content.AddChild(Gap(12));
            AddSep();
            _content.AddChild(Lbl($"LAST RESULTS ({_handsTimingLogs.Count} entries):", _bold!, Fsz, GoldColor));
            var resultsSorted = _handsTimingLogs.OrderBy(x => x).ToList();
            var avg = resultsSorted.Average();
            // Percentiles are taken by truncated index into the sorted list. With 20 entries, p50
            // is index 10, p95 is index 19, and p99 is index 19 since (int)19.8 is 19. An index
            // never reaches Count because 0.99 × n < n.
            var p50 = resultsSorted[resultsSorted.Count / 2];
            var p95 = resultsSorted[(int)(resultsSorted.Count * 0.95)];
            var p99 = resultsSorted[(int)(resultsSorted.Count * 0.99)];
            var max = resultsSorted[resultsSorted.Count - 1];
            _content.AddChild(Lbl($"avg={avg:F2}ms  p50={p50:F2}ms  p95={p95:F2}ms  p99={p99:F2}ms  max={max:F2}ms",
                _regular!, FszSm, new Color(0.40f, 0.85f, 0.90f, 1f)));

            // Spikes are listed in ascending order, because they come from the sorted list.
            var spikes = resultsSorted.Where(x => x > 10.0).ToList();
            if (spikes.Count > 0)
            {
                _content.AddChild(Lbl($"Spikes (>10ms): " + string.Join(", ", spikes.Select(x => $"{x:F1}")),
                    _regular!, 10, TakenColor));
            }
        }
    }

    /// <summary>
    /// Clears earlier results before enabling logging, then redraws so the debug tab shows the STOP
    /// button.
    /// </summary>
    static void StartHandsTest()
    {
        _handsTimingLogs.Clear();
        _handsTestEnabled = true;
        GD.Print("[HandsTest] === STARTED ===");
        Rebuild();
    }

    /// <summary>
    /// Redraws so the results section, hidden while the test runs, appears right away.
    /// </summary>
    static void StopHandsTest()
    {
        _handsTestEnabled = false;
        GD.Print($"[HandsTest] === STOPPED: {_handsTimingLogs.Count} entries ===");
        Rebuild();
    }
}
