/*
 * Shows NFO text in one of three views: a plain TextBox for embedded previews, a RichTextBox
 * filled with a FlowDocument that can carry hyperlinks for the standalone viewer, or a hosted
 * WinForms classic renderer chosen by config. The NfoContent setter keeps the raw text, normalizes
 * line endings and control characters for the text views, and in standalone mode re-checks the
 * text for broken line endings, which shows a Save As button that writes a repaired copy. Embedded
 * previews can realign a tracklist's duration column from a popup slider, always rebuilding from a
 * saved baseline text. Every copy request goes through one selection resolver that swaps NBSPs for
 * spaces and retries the clipboard. Settings are read from the JSON config file on each use, and
 * standalone windows store their placement there on closing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace Mp3ReleaserModern
{
    public partial class NfoPreviewWindow : Window
    {
        /// <summary>
        /// Fixed at construction; selects standalone behavior (RichTextBox, Save As, saved
        /// placement, Win32 icons, taskbar grouping) or embedded behavior (TextBox, tracklist
        /// popup, DialogResult on close).
        /// </summary>
        private readonly bool _isStandaloneViewer;
        /// <summary>
        /// Path of the file shown, or null; used for the title, for the byte-level broken check, as
        /// the Save As target folder and name, and to detect the encoding used when saving.
        /// </summary>
        private readonly string? _openedFilePath;
        private readonly ClassicNfoRenderer _classicRenderer;
        /// <summary>
        /// This and the next three flags are copies of config values taken while the window is
        /// built; later config changes do not reach an open window.
        /// </summary>
        private bool _linksEnabled;
        private bool _showFilenameInTitle;
        private bool _underlineLinks;
        private bool _classicRenderEnabled;
        /// <summary>
        /// Set by AssessBroken and cleared after a successful save; it controls the Save As hint
        /// and forces the Save As button visible.
        /// </summary>
        private bool _isBroken;
        /// <summary>
        /// Widest line of the last RenderStandaloneDocument, in device-independent pixels;
        /// UpdateStandaloneDocumentLayout widens the FlowDocument page to it so long lines scroll
        /// instead of wrapping.
        /// </summary>
        private double _standaloneContentWidthPx;
        /// <summary>
        /// When true, Save As is shown even for files that are not broken, and saving also expands
        /// tabs to spaces.
        /// </summary>
        private bool _saveAsButtonAlwaysVisible;
        /// <summary>
        /// Sized icons whose handles were given to the window through WM_SETICON and SetClassLong;
        /// they are kept here until replaced or until the window closes, then disposed.
        /// </summary>
        private System.Drawing.Icon? _winIconSmall;
        private System.Drawing.Icon? _winIconBig;
        /// <summary>
        /// Raw content exactly as assigned, before normalization; the standalone getter, the
        /// classic renderer, the string-based broken check, the standalone render and Save As all
        /// start from it.
        /// </summary>
        private string _nfoContent = "";
        /// <summary>
        /// Text that tracklist realignment always starts from, so moving the slider repeatedly
        /// rebuilds from the same source rather than re-padding already padded lines. Empty means
        /// not yet captured.
        /// </summary>
        private string _tracklistLayoutBaselineText = "";
        /// <summary>
        /// True while ApplyTracklistTimeWidth writes the TextBox, so the TextChanged it raises does
        /// not overwrite the baseline and a second apply cannot start meanwhile.
        /// </summary>
        private bool _tracklistLayoutIsApplying;
        /// <summary>
        /// True while SyncClassicScrollBars assigns scrollbar values, so the ValueChanged handlers
        /// do not push those same values back into the renderer.
        /// </summary>
        private bool _updatingClassicScrollBars;

        /// <summary>
        /// Code page 437; the default encoding for Save As, and the fallback when a file cannot be
        /// decoded as strict UTF-8.
        /// </summary>
        private static readonly Encoding NfoEncoding = Encoding.GetEncoding(437);

        /// <summary>
        /// Indexed by character code 0 through 31 in NormalizeNfoText (32 entries). The tab, LF and
        /// CR slots hold those characters themselves; LF and CR are handled before the table is
        /// consulted, so only tabs pass through unchanged.
        /// </summary>
        private static readonly char[] Cp437ControlGlyphs =
        {
            ' ', '☺', '☻', '♥', '♦', '♣', '♠', '•',
            '◘', '\t', '\n', '♂', '♀', '\r', '♫', '☼',
            '►', '◄', '↕', '‼', '¶', '§', '▬', '↨',
            '↑', '↓', '→', '←', '∟', '↔', '▲', '▼'
        };

        private static readonly Regex DomainLikeRegex = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9\.-]*\.(com|net|org)(/.*)?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Yields each run of non-whitespace with its index, so the whitespace between tokens can
        /// be rebuilt as separate runs.
        /// </summary>
        private static readonly Regex NonWhitespaceRegex = new Regex(
            @"\S+",
            RegexOptions.Compiled);

        public NfoPreviewWindow(bool isStandaloneViewer = false, string? openedFilePath = null)
        {
            // Must run first, because every following step touches named XAML elements.
            InitializeComponent();
            // Hidden in both modes; the popup handlers below still guard against missing elements
            // and standalone mode on their own.
            TracklistLayoutBtn.Visibility = Visibility.Collapsed;
            _classicRenderer = new ClassicNfoRenderer
            {
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            ClassicRendererHost.Child = _classicRenderer;
            // The renderer's events are queued on the Dispatcher: the scrollbar sync runs at
            // Background priority after pending layout work, and the context menu opens at Input
            // priority.
            _classicRenderer.ViewMetricsChanged += (_, _) => Dispatcher.BeginInvoke(new Action(SyncClassicScrollBars), System.Windows.Threading.DispatcherPriority.Background);
            // Ctrl+C handled inside the WinForms renderer reaches the same copy path as the WPF
            // Copy command.
            _classicRenderer.CopyRequested += async (_, _) => await CopySelectionToClipboardAsync();
            _classicRenderer.ContextMenuRequested += (_, _) => Dispatcher.BeginInvoke(new Action(OpenClassicRendererContextMenu), System.Windows.Threading.DispatcherPriority.Input);
            _classicRenderer.MouseEnter += ClassicRenderer_MouseEnter;
            _classicRenderer.MouseLeave += ClassicRenderer_MouseLeave;
            // Assigned after the renderer is wired but before ApplyRenderSettingsFromConfig, whose
            // ApplyRenderMode reads _isStandaloneViewer to choose between the TextBox and the
            // RichTextBox.
            _isStandaloneViewer = isStandaloneViewer;
            _openedFilePath = openedFilePath;

            ApplyPreviewBackgroundFromConfig();

            // CTRL+C копирует ТОЛЬКО выделенное
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, Copy_Executed, Copy_CanExecute));
            // Bound on both text controls as well as the window, so Copy raised inside either
            // control reaches the same selection-only handlers.
            NfoPreviewTxt.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, Copy_Executed, Copy_CanExecute));
            NfoPreviewRtb.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, Copy_Executed, Copy_CanExecute));
            // First pass of the render flags; the standalone branch reads the config again in
            // ApplyStandaloneSettings and reapplies the render mode.
            ApplyRenderSettingsFromConfig();

            if (_isStandaloneViewer)
            {
                // Placement is saved on Closing, while the window's size and RestoreBounds are
                // still available; the icon handles are released only after Closed.
                Closing += (_, _) => SaveStandalonePlacement();
                Closed += (_, _) => DisposeWin32Icons();
                ApplyStandaloneSettings();
                // Sets the WPF Icon now; the Win32 part needs a window handle, which does not
                // exist yet, so the same call is repeated on SourceInitialized together with
                // taskbar grouping.
                ApplyStandaloneWindowIconFromConfig();
                SourceInitialized += (_, _) => ApplyStandaloneWindowIconFromConfig();
                SourceInitialized += (_, _) => ApplyTaskbarGroupingFromConfig();
                // At this point _nfoContent is still empty, so only the file-based check can give
                // a real result here; the NfoContent setter repeats the check with the actual
                // text.
                AssessBroken();
                UpdateBrokenUi();
                if (!_classicRenderEnabled)
                {
                    RenderStandaloneDocument();
                }
                // Loaded reapplies the background so resource colors are resolved again, then
                // either syncs the classic scrollbars or recomputes the page width now that the
                // viewport can be measured.
                Loaded += (_, _) =>
                {
                    ApplyPreviewBackgroundFromConfig();
                    if (_classicRenderEnabled)
                    {
                        SyncClassicScrollBars();
                    }
                    else
                    {
                        UpdateStandaloneDocumentLayout();
                    }
                };
                // Resizing changes ViewportWidth, which sets the lower bound of the page width.
                NfoPreviewRtb.SizeChanged += (_, _) => UpdateStandaloneDocumentLayout();
            }
            else
            {
                ApplyRenderMode();
                // Embedded windows only refresh the background and scrollbars on load; they have
                // no FlowDocument layout to maintain.
                Loaded += (_, _) =>
                {
                    ApplyPreviewBackgroundFromConfig();
                    SyncClassicScrollBars();
                };
            }
        }

        /// <summary>
        /// The getter returns the raw text in standalone mode, but in embedded mode the TextBox
        /// text, which is normalized and may carry user edits or tracklist realignment.
        /// </summary>
        public string NfoContent
        {
            get => _isStandaloneViewer ? _nfoContent : NfoPreviewTxt.Text;
            set
            {
                // Null is stored as empty so every reader of _nfoContent can skip null checks.
                _nfoContent = value ?? "";
                string normalized = NormalizeNfoText(_nfoContent);
                // The TextBox gets normalized text (LF endings, glyphs for control characters)
                // while the classic renderer gets the raw assigned value.
                NfoPreviewTxt.Text = normalized;
                _classicRenderer.TextContent = value;

                if (_isStandaloneViewer)
                {
                    // Re-runs the broken check for the new content; if a file path was given, the
                    // verdict still comes from the file bytes.
                    AssessBroken();
                    UpdateBrokenUi();
                }

                if (_isStandaloneViewer && !_classicRenderEnabled)
                {
                    // Only the RichTextBox view is rebuilt here; the classic view has already
                    // received the new text above.
                    RenderStandaloneDocument();
                }
            }
        }

        public bool IsStandaloneViewer => _isStandaloneViewer;

        /// <summary>
        /// Mode resolution: a non-empty NfoViewerBackgroundMode wins; otherwise the boolean
        /// UseWhitePreviewBackground gives White or Preview. White and Dark set fixed brushes; any
        /// other value falls through to theme resources.
        /// </summary>
        internal void ApplyPreviewBackgroundFromConfig()
        {
            ApplyThemeSensitiveButtonStyles();
            ConfigData cfg = ReadConfig();
            string backgroundMode = string.IsNullOrWhiteSpace(cfg.NfoViewerBackgroundMode)
                ? (cfg.UseWhitePreviewBackground ? "White" : "Preview")
                : cfg.NfoViewerBackgroundMode;

            if (string.Equals(backgroundMode, "White", StringComparison.OrdinalIgnoreCase))
            {
                NfoPreviewTxt.Background = Brushes.White;
                NfoPreviewTxt.Foreground = Brushes.Black;
                NfoPreviewTxt.CaretBrush = Brushes.Black;
                NfoPreviewRtb.Background = Brushes.White;
                NfoPreviewRtb.Foreground = Brushes.Black;
                NfoPreviewRtb.CaretBrush = Brushes.Black;
                ApplyClassicRendererChrome(Brushes.White);
                ApplyClassicRendererColors(System.Drawing.Color.White, System.Drawing.Color.Black);
                return;
            }

            if (string.Equals(backgroundMode, "Dark", StringComparison.OrdinalIgnoreCase))
            {
                // One fixed dark brush is shared by both text controls and the renderer chrome,
                // and its color is converted for the WinForms renderer.
                SolidColorBrush darkBackground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF252526")!);
                NfoPreviewTxt.Background = darkBackground;
                NfoPreviewTxt.Foreground = Brushes.White;
                NfoPreviewTxt.CaretBrush = Brushes.White;
                NfoPreviewRtb.Background = darkBackground;
                NfoPreviewRtb.Foreground = Brushes.White;
                NfoPreviewRtb.CaretBrush = Brushes.White;
                ApplyClassicRendererChrome(darkBackground);
                ApplyClassicRendererColors(ToDrawingColor(darkBackground.Color), System.Drawing.Color.White);
                return;
            }

            // Resource references keep the WPF controls following theme changes, whereas the
            // classic renderer receives colors resolved once below, with white background and
            // black text when a key is missing or is not a SolidColorBrush.
            NfoPreviewTxt.SetResourceReference(Control.BackgroundProperty, "ListViewBackgroundBrush");
            NfoPreviewTxt.SetResourceReference(Control.ForegroundProperty, "AppForegroundBrush");
            NfoPreviewTxt.SetResourceReference(TextBoxBase.CaretBrushProperty, "AppForegroundBrush");
            NfoPreviewRtb.SetResourceReference(Control.BackgroundProperty, "ListViewBackgroundBrush");
            NfoPreviewRtb.SetResourceReference(Control.ForegroundProperty, "AppForegroundBrush");
            NfoPreviewRtb.SetResourceReference(TextBoxBase.CaretBrushProperty, "AppForegroundBrush");
            ApplyClassicRendererChromeFromResources();
            ApplyClassicRendererColors(
                ResolveResourceColor("ListViewBackgroundBrush", System.Drawing.Color.White),
                ResolveResourceColor("AppForegroundBrush", System.Drawing.Color.Black));
        }


        /// <summary>
        /// A missing or Default theme clears the buttons' explicit style so they use their default
        /// look; any other theme applies the themed preview style.
        /// </summary>
        private void ApplyThemeSensitiveButtonStyles()
        {
            ConfigData cfg = ReadConfig();
            bool useThemedStyles = !string.Equals(cfg.SelectedTheme ?? "Default", "Default", StringComparison.OrdinalIgnoreCase);
            ApplyButtonThemeStyle(SaveAsBtn, useThemedStyles);
            ApplyButtonThemeStyle(TracklistLayoutBtn, useThemedStyles);
            ApplyButtonThemeStyle(TracklistTimeWidthResetBtn, useThemedStyles);
            ApplyButtonThemeStyle(CloseBtn, useThemedStyles);
        }

        private void ApplyButtonThemeStyle(Button? button, bool useThemedStyles)
        {
            if (button is null) return;
            // TryFindResource yields null when the style is not defined, which also falls back to
            // the default style.
            button.Style = useThemedStyles ? TryFindResource("ThemedPreviewButtonStyle") as Style : null;
        }

        private void ApplyStandaloneWindowIconFromConfig()
        {
            try
            {
                // Embedded previews keep the owner's icon and never reach the Win32 icon calls.
                if (!_isStandaloneViewer)
                {
                    return;
                }

                ConfigData cfg = ReadConfig();
                string? customIcoPath = null;
                if (cfg.NfoViewerCustomIconEnabled)
                {
                    // The custom icon is expected as nfo.ico next to the executable;
                    // ApplyWindowIcons ignores this path when the file does not exist.
                    customIcoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nfo.ico");
                }

                ApplyWindowIcons(customIcoPath);
            }
            catch
            {
                // Non-critical UI enhancement.
            }
        }

        private void ApplyTaskbarGroupingFromConfig()
        {
            try
            {
                if (!_isStandaloneViewer) return;
                ConfigData cfg = ReadConfig();
                // With separate grouping enabled the window gets its own taskbar app id string;
                // otherwise null is passed to TaskbarAppId.Apply.
                TaskbarAppId.Apply(this, cfg.SeparateTaskbarGroups ? "DigitalReleaser.NfoViewer" : null);
            }
            catch
            {
                // Non-critical UI enhancement.
            }
        }

        /// <summary>
        /// Sets taskbar/title-bar icon via WPF Window.Icon and, more importantly, via WM_SETICON+SetClassLong
        /// (often how grouped taskbar buttons actually resolve the icon).
        /// </summary>
        private void ApplyWindowIcons(string? customIcoPath)
        {
            try
            {
                // A custom icon counts only when the path is set and the file exists. If it exists
                // but fails to load, the WPF Icon keeps its previous value while the Win32 step
                // still tries the same file.
                bool hasCustom = !string.IsNullOrWhiteSpace(customIcoPath) && File.Exists(customIcoPath);
                if (hasCustom)
                {
                    ImageSource? icon = TryLoadIcon(customIcoPath!);
                    if (icon != null)
                    {
                        Icon = icon;
                    }
                }
                else
                {
                    // Without a custom icon the WPF Icon is cleared, and the Win32 step uses the
                    // executable's associated icon.
                    Icon = null;
                }

                ApplyWin32WindowIcons(hasCustom ? customIcoPath : null);
            }
            catch
            {
                // best-effort
            }
        }

        private void ApplyWin32WindowIcons(string? customIcoPathOrNull)
        {
            // The handle is zero before SourceInitialized, so calls made from the constructor end
            // here and the SourceInitialized handler does the actual work.
            IntPtr hwnd;
            try
            {
                hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            }
            catch
            {
                return;
            }
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // Prefer custom nfo.ico when provided; otherwise fall back to this executable's associated icon.
            string exePath = Environment.ProcessPath
                             ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
                             ?? "";
            // An existing executable path is required even when a custom icon is supplied; without
            // it no icon is sent at all.
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                return;
            }

            System.Drawing.Icon? source = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(customIcoPathOrNull) && File.Exists(customIcoPathOrNull))
                {
                    source = new System.Drawing.Icon(customIcoPathOrNull);
                }
                else
                {
                    source = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                }

                if (source == null) return;

                // Taskbar/window icons are most reliable when we provide proper small/big variants.
                var small = new System.Drawing.Icon(source, new System.Drawing.Size(16, 16));
                var big = new System.Drawing.Icon(source, new System.Drawing.Size(32, 32));
                // Earlier icons are released only after the new ones have been created, so a
                // failure above leaves the current icons in place.
                DisposeWin32Icons();
                _winIconSmall = small;
                _winIconBig = big;

                // WM_SETICON updates the window; SetClassLong updates the *class* icon used by taskbar grouping logic.
                try { SendMessage(hwnd, WM_SETICON, ICON_SMALL, _winIconSmall.Handle); } catch { }
                try { SendMessage(hwnd, WM_SETICON, ICON_BIG, _winIconBig.Handle); } catch { }
                try { SetClassLong(hwnd, GCLP_HICONSM, _winIconSmall.Handle); } catch { }
                try { SetClassLong(hwnd, GCLP_HICON, _winIconBig.Handle); } catch { }
            }
            catch
            {
                // best-effort
            }
            finally
            {
                try { source?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Win32 constants used below: the WM_SETICON message and the class indexes for the small
        /// and big class icons; ICON_SMALL and ICON_BIG are the wParam values of WM_SETICON.
        /// </summary>
        private const int WM_SETICON = 0x0080;
        private const int GCLP_HICONSM = -34;
        private const int GCLP_HICON = -14;
        private static readonly IntPtr ICON_SMALL = new IntPtr(0);
        private static readonly IntPtr ICON_BIG = new IntPtr(1);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Pointer-sized entry point used in 64-bit processes.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetClassLongPtrW")]
        private static extern IntPtr SetClassLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// Int-sized entry point used in 32-bit processes.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetClassLongW")]
        private static extern int SetClassLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Chooses the entry point by IntPtr.Size: 8 means a 64-bit process and the pointer-sized
        /// call; otherwise the handle is passed as an int, which holds a handle in a 32-bit
        /// process.
        /// </summary>
        private static IntPtr SetClassLong(IntPtr hwnd, int index, IntPtr newLong)
        {
            if (IntPtr.Size == 8)
            {
                return SetClassLongPtr64(hwnd, index, newLong);
            }

            return new IntPtr(SetClassLong32(hwnd, index, newLong.ToInt32()));
        }

        /// <summary>
        /// Nulling the fields after disposing makes a second call do nothing, which matters because
        /// it runs both before new icons are stored and after Closed.
        /// </summary>
        private void DisposeWin32Icons()
        {
            try { _winIconSmall?.Dispose(); } catch { }
            try { _winIconBig?.Dispose(); } catch { }
            _winIconSmall = null;
            _winIconBig = null;
        }

        /// <summary>
        /// OnLoad decodes the pixels at once so the file is not held open, and Freeze makes the
        /// frame immutable. Any failure, including a missing file, returns null.
        /// </summary>
        private static ImageSource? TryLoadIcon(string iconPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
                {
                    return null;
                }

                Uri uri = new Uri(iconPath, UriKind.Absolute);
                BitmapFrame frame = BitmapFrame.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
            catch
            {
                return null;
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult can only be set on a window shown with ShowDialog, so it is attempted
            // only for embedded previews and any exception is ignored; Close runs in both modes.
            if (!_isStandaloneViewer)
            {
                try { DialogResult = true; } catch { }
            }
            Close();
        }

        /// <summary>
        /// In embedded mode, a user edit made while the popup is open becomes the new baseline, so
        /// the next slider move realigns the edited text instead of discarding the edit.
        /// </summary>
        private void NfoPreviewTxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isStandaloneViewer) return;

            // Track layout changes only while popup is open.
            // _tracklistLayoutIsApplying skips the changes made by our own reformatting.
            if (TracklistLayoutPopup is not null && TracklistLayoutPopup.IsOpen && !_tracklistLayoutIsApplying)
            {
                _tracklistLayoutBaselineText = NfoPreviewTxt.Text;
            }
        }

        private void TracklistLayoutBtn_Click(object sender, RoutedEventArgs e)
        {
            // Standalone mode has no tracklist popup behavior; the null check covers a missing
            // popup element.
            if (_isStandaloneViewer) return;
            if (TracklistLayoutPopup is null) return;

            TracklistLayoutPopup.IsOpen = !TracklistLayoutPopup.IsOpen;
            if (TracklistLayoutPopup.IsOpen)
            {
                // The baseline is taken when the popup opens, so realignment works from the text
                // as it stood at that moment.
                _tracklistLayoutBaselineText = NfoPreviewTxt.Text;
                // Deferred to Background priority so the current slider width is applied after the
                // popup has opened; it re-checks IsOpen in case the popup closed in between.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!TracklistLayoutPopup.IsOpen) return;
                        if (TracklistTimeWidthSlider is null) return;
                        int width = (int)Math.Round(TracklistTimeWidthSlider.Value);
                        if (TracklistTimeWidthValue is not null)
                        {
                            TracklistTimeWidthValue.Text = width.ToString();
                        }
                        ApplyTracklistTimeWidth(width);
                    }
                    catch
                    {
                        // ignore
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void TracklistLayoutPopup_Closed(object? sender, EventArgs e)
        {
            // Cleared so the next opening captures a fresh baseline; the realigned text stays in
            // the TextBox.
            _tracklistLayoutBaselineText = "";
        }

        private void TracklistTimeWidthReset_Click(object sender, RoutedEventArgs e)
        {
            if (TracklistTimeWidthSlider is null) return;
            // Setting Value raises ValueChanged, which updates the label and realigns the text
            // when the popup is open; 64 is the width restored by reset.
            TracklistTimeWidthSlider.Value = 64;
        }

        private void TracklistTimeWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Early returns cover standalone mode and any named element that is still null.
            if (_isStandaloneViewer) return;
            if (TracklistTimeWidthSlider is null) return;
            if (TracklistLayoutPopup is null) return;

            int width = (int)Math.Round(TracklistTimeWidthSlider.Value);
            if (TracklistTimeWidthValue is not null)
            {
                TracklistTimeWidthValue.Text = width.ToString();
            }

            // The label follows the slider even while the popup is closed, but the text is only
            // rewritten while it is open.
            if (!TracklistLayoutPopup.IsOpen) return;
            ApplyTracklistTimeWidth(width);
        }

        private void ApplyTracklistTimeWidth(int width)
        {
            // Widths below 10 are ignored. An empty baseline is captured lazily from the current
            // TextBox text before the first rewrite.
            if (_tracklistLayoutIsApplying) return;
            if (width < 10) return;
            if (string.IsNullOrEmpty(_tracklistLayoutBaselineText))
            {
                _tracklistLayoutBaselineText = NfoPreviewTxt.Text;
            }

            try
            {
                _tracklistLayoutIsApplying = true;

                if (NfoPreviewTxt is not null)
                {
                    int caret = NfoPreviewTxt.CaretIndex;
                    string updated = ApplyTracklistTimeColumnWidthToPreviewText(_tracklistLayoutBaselineText, width);
                    NfoPreviewTxt.Text = updated;
                    // The caret index is kept where possible but clamped, since the rewritten text
                    // can be shorter than before.
                    NfoPreviewTxt.CaretIndex = Math.Min(NfoPreviewTxt.Text.Length, caret);
                }
            }
            finally
            {
                _tracklistLayoutIsApplying = false;
            }
        }

        /// <summary>
        /// A separator is a line that, once trimmed, is only '-' and at least 10 long: ten dashes
        /// pass, nine do not, and a dashed line with a space inside does not.
        /// </summary>
        private static bool IsSeparatorLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return false;

            // Detect runs of '-' at least length 10.
            string trimmed = line.Trim();
            if (trimmed.Length < 10) return false;
            for (int i = 0; i < trimmed.Length; i++)
            {
                if (trimmed[i] != '-') return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the separator-bounded block holding the most track lines and realigns every line
        /// inside it to the given width; text with fewer than two separators or no track lines is
        /// returned unchanged.
        /// </summary>
        private static string ApplyTracklistTimeColumnWidthToPreviewText(string text, int width)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // Line endings are unified so the split works on one character; the result is joined
            // with CRLF, so an LF-only text comes back with CRLF endings everywhere.
            List<string> lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').ToList();
            List<int> separatorIdxs = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (IsSeparatorLine(lines[i])) separatorIdxs.Add(i);
            }

            if (separatorIdxs.Count < 2) return text;

            // Choose the block between two separator lines that holds the most track lines.
            int bestStart = -1;
            int bestEnd = -1;
            int bestCount = 0;

            for (int i = 0; i < separatorIdxs.Count - 1; i++)
            {
                int start = separatorIdxs[i];
                for (int j = i + 1; j < separatorIdxs.Count; j++)
                {
                    int end = separatorIdxs[j];
                    if (end <= start + 1) continue;

                    int count = 0;
                    for (int k = start + 1; k < end; k++)
                    {
                        if (LooksLikeTrackLine(lines[k])) count++;
                    }
                    // Strict comparison keeps the earliest pair when two blocks tie.
                    if (count > bestCount)
                    {
                        bestCount = count;
                        bestStart = start;
                        bestEnd = end;
                    }
                }
            }

            if (bestCount == 0 || bestStart < 0 || bestEnd < 0) return text;

            // Every line in the chosen block is passed on; lines without a trailing duration come
            // back unchanged, and a line ending in a duration is realigned even without a
            // track-number prefix.
            for (int i = bestStart + 1; i < bestEnd; i++)
            {
                lines[i] = ReformatTracklistLine(lines[i], width);
            }

            return string.Join("\r\n", lines);

            // A track line is one whose text before any " | " suffix ends with a duration and
            // starts with a numbered prefix.
            static bool LooksLikeTrackLine(string line)
            {
                if (string.IsNullOrWhiteSpace(line)) return false;

                string core = line;
                int sepIdx = line.IndexOf(" | ", StringComparison.Ordinal);
                if (sepIdx >= 0)
                {
                    core = line.Substring(0, sepIdx);
                }

                string coreTrim = core.TrimEnd();
                if (!TrackDurationAtEndRegex.IsMatch(coreTrim)) return false;
                return TrackLinePrefixRegex.IsMatch(coreTrim);
            }
        }

        /// <summary>
        /// Splits off a trailing duration after at least one whitespace character. Example: "01.
        /// Intro   1:02:33" gives text "01. Intro" and dur "1:02:33"; the lazy text group leaves
        /// all spaces to the separator.
        /// </summary>
        private static readonly Regex TrackDurationAtEndRegex = new Regex(
            @"^(?<text>.*?)(?:\s+)(?<dur>(?:\d{1,2}:)?\d{1,2}:\d{2})$",
            RegexOptions.Compiled);

        /// <summary>
        /// Accepts prefixes such as "12. " or "A1. ": up to three digits, or up to four letters
        /// with up to three digits, then a dot and whitespace.
        /// </summary>
        private static readonly Regex TrackLinePrefixRegex = new Regex(
            @"^\s*(?:\d{1,3}|[A-Za-z]{1,4}\d{0,3})\.\s+",
            RegexOptions.Compiled);

        /// <summary>
        /// Places the duration so it ends at column width, keeping any " | " suffix after it. Lines
        /// with no trailing duration are returned as they are.
        /// </summary>
        private static string ReformatTracklistLine(string line, int width)
        {
            if (string.IsNullOrWhiteSpace(line)) return line;

            string suffix = "";
            string core = line;
            int sepIdx = line.IndexOf(" | ", StringComparison.Ordinal);
            if (sepIdx >= 0)
            {
                core = line.Substring(0, sepIdx);
                suffix = line.Substring(sepIdx);
            }

            string coreTrim = core.TrimEnd();
            var m = TrackDurationAtEndRegex.Match(coreTrim);
            if (!m.Success)
            {
                return line;
            }

            string textPart = m.Groups["text"].Value;
            string dur = m.Groups["dur"].Value;
            // One column is kept for the separating space. Example: width 64 with "3:45" gives 59,
            // so "01. Intro" is padded to 59 characters, then a space and the duration fill
            // columns 60 to 64.
            int padWidth = width - dur.Length - 1;
            // When the width cannot even hold the duration plus a space, a single space separates
            // text and duration.
            if (padWidth <= 0)
            {
                return textPart.TrimEnd() + " " + dur + suffix;
            }

            string left = textPart.TrimEnd();
            // Text already as wide as the pad area also gets a single space, so that duration
            // sticks out past the column.
            if (left.Length >= padWidth)
            {
                return left + " " + dur + suffix;
            }

            return left.PadRight(padWidth) + " " + dur + suffix;
        }

        /// <summary>
        /// Copies the standalone config flags into fields, sets the title (optionally with the file
        /// name), applies the render mode, and restores the saved window bounds.
        /// </summary>
        private void ApplyStandaloneSettings()
        {
            ConfigData cfg = ReadConfig();
            _linksEnabled = cfg.NfoViewerLinksEnabled;
            _showFilenameInTitle = cfg.NfoViewerShowFilenameInTitle;
            _underlineLinks = cfg.NfoViewerUnderlineLinks;
            _classicRenderEnabled = cfg.ClassicRenderEnabled;
            _saveAsButtonAlwaysVisible = cfg.NfoViewerSaveAsButtonEnabled;
            _classicRenderer.LinksEnabled = _linksEnabled;
            _classicRenderer.UnderlineLinks = _underlineLinks;

            string title = "NFO Viewer";
            if (_showFilenameInTitle && !string.IsNullOrWhiteSpace(_openedFilePath))
            {
                title += " | " + Path.GetFileName(_openedFilePath);
            }
            Title = title;
            ApplyRenderMode();

            // Bounds are restored only when both left and top were saved; a missing width or
            // height keeps the window's current value through GetSavedBounds.
            if (cfg.NfoViewerWindowLeft.HasValue && cfg.NfoViewerWindowTop.HasValue)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                (double left, double top, double width, double height) = GetSavedBounds(cfg);
                Left = left;
                Top = top;
                Width = width;
                Height = height;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// Rebuilds the RichTextBox content as one paragraph of runs and hyperlinks with a
        /// LineBreak between lines, measures the widest line, then updates the page width.
        /// </summary>
        private void RenderStandaloneDocument()
        {
            FlowDocument document = new FlowDocument
            {
                PagePadding = new Thickness(0),
                FontFamily = new FontFamily("Lucida Console"),
                FontSize = 12.0,
                PageWidth = 1
            };

            Paragraph paragraph = new Paragraph
            {
                Margin = new Thickness(0)
            };

            string text = NormalizeNfoText(_nfoContent ?? "");
            // After normalization all line endings are LF, so splitting on '\n' gives one entry
            // per displayed line.
            string[] lines = text.Split('\n');

            _standaloneContentWidthPx = MeasureMaxLineWidthPx(lines);

            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                // Tabs are expanded before tokenizing so every token index refers to the expanded
                // line, which is what gets displayed.
                string line = ExpandTabs(lines[lineIndex], 8);
                int previousEnd = 0;
                MatchCollection tokenMatches = NonWhitespaceRegex.Matches(line);
                foreach (Match tokenMatch in tokenMatches)
                {
                    string token = tokenMatch.Value;
                    int urlOffset = -1;
                    if (!token.Contains("@"))
                    {
                        int httpIndex = token.IndexOf("http", StringComparison.OrdinalIgnoreCase);
                        int wwwIndex = token.IndexOf("www.", StringComparison.OrdinalIgnoreCase);
                        if (httpIndex >= 0)
                        {
                            urlOffset = httpIndex;
                        }
                        else if (wwwIndex >= 0 && token.Length > wwwIndex + 4 && char.IsLetterOrDigit(token[wwwIndex + 4]))
                        {
                            urlOffset = wwwIndex;
                        }
                        else
                        {
                            string candidate = token.TrimStart('.');
                            if (DomainLikeRegex.IsMatch(candidate))
                            {
                                // Finds where the candidate starts after the stripped leading
                                // dots.
                                urlOffset = token.IndexOf(candidate, StringComparison.Ordinal);
                            }
                        }
                    }

                    // The token is split at the URL start, so a prefix such as an opening
                    // parenthesis goes into the gap run together with the preceding whitespace.
                    int tokenStart = tokenMatch.Index + (urlOffset >= 0 ? urlOffset : 0);
                    if (tokenStart > previousEnd)
                    {
                        paragraph.Inlines.Add(new Run(PreserveSpaces(line.Substring(previousEnd, tokenStart - previousEnd))));
                    }

                    if (urlOffset >= 0)
                    {
                        // Trailing punctuation is trimmed from the link; because previousEnd stops
                        // at the trimmed end, that punctuation is emitted later as plain text.
                        // Example: "(http...)," becomes "(" as plain text, the link, then "),".
                        string urlToken = token.Substring(urlOffset).TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '>', '\'', '\"', '`');
                        string? normalizedUrl = NormalizeUrl(urlToken);
                        // NormalizeUrl rejects text such as http not followed by ://, unless the
                        // rest is domain-like; rejected or disabled links are shown as plain text.
                        if (_linksEnabled && normalizedUrl is not null)
                        {
                            Hyperlink hyperlink = new Hyperlink(new Run(urlToken))
                            {
                                Foreground = Brushes.Blue,
                                TextDecorations = _underlineLinks ? TextDecorations.Underline : null,
                                Cursor = System.Windows.Input.Cursors.Hand
                            };
                            hyperlink.Click += (_, _) =>
                            {
                                try
                                {
                                    // Shell execution opens the URL with the system's default
                                    // handler; launch failures are ignored.
                                    Process.Start(new ProcessStartInfo
                                    {
                                        FileName = normalizedUrl,
                                        UseShellExecute = true
                                    });
                                }
                                catch
                                {
                                    // ignore browser launch errors
                                }
                            };
                            paragraph.Inlines.Add(hyperlink);
                            previousEnd = tokenStart + urlToken.Length;
                        }
                        else
                        {
                            // The unlinked remainder starts at the URL offset, because the prefix
                            // has already been emitted in the gap run.
                            paragraph.Inlines.Add(new Run(PreserveSpaces(token.Substring(urlOffset))));
                            previousEnd = tokenMatch.Index + tokenMatch.Length;
                        }
                    }
                    else
                    {
                        paragraph.Inlines.Add(new Run(PreserveSpaces(token)));
                        previousEnd = tokenMatch.Index + tokenMatch.Length;
                    }
                }

                // Whitespace after the last token, or a whole line without tokens, is emitted with
                // NBSPs so padding is kept.
                if (previousEnd < line.Length)
                {
                    paragraph.Inlines.Add(new Run(PreserveSpaces(line.Substring(previousEnd))));
                }

                // A break goes between lines but not after the last one, so the document has
                // exactly as many lines as the split produced.
                if (lineIndex < lines.Length - 1)
                {
                    paragraph.Inlines.Add(new LineBreak());
                }
            }

            document.Blocks.Add(paragraph);
            NfoPreviewRtb.Document = document;
            UpdateStandaloneDocumentLayout();
        }

        /// <summary>
        /// Replaces spaces with NBSP (U+00A0) so the RichTextBox keeps the NFO's column padding intact.
        /// </summary>
        private static string PreserveSpaces(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s.IndexOf(' ') < 0) return s;
            return s.Replace(' ', '\u00A0');
        }

        /// <summary>
        /// Widest horizontal footprint of any line (uses same font metrics as RichTextBox).
        /// </summary>
        private double MeasureMaxLineWidthPx(string[] lines)
        {
            try
            {
                if (lines.Length == 0) return 0;

                // The DPI scale keeps the measured widths consistent with how the text is drawn on
                // this monitor.
                double pixelsPerDip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
                // Measures with the RichTextBox's own font family and size.
                Typeface typeface = new Typeface(NfoPreviewRtb.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                double maxWidth = 0.0;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines are transformed exactly as in RenderStandaloneDocument (tabs expanded,
                    // spaces made NBSP) so the measured width matches the displayed runs.
                    string expanded = PreserveSpaces(ExpandTabs(lines[i], 8));
                    if (expanded.Length == 0) continue;
                    var ft = new FormattedText(
                        expanded,
                        CultureInfo.InvariantCulture,
                        System.Windows.FlowDirection.LeftToRight,
                        typeface,
                        NfoPreviewRtb.FontSize,
                        Brushes.Black,
                        pixelsPerDip);
                    // The trailing-whitespace width is used so that padded line endings also widen
                    // the page.
                    if (ft.WidthIncludingTrailingWhitespace > maxWidth)
                        maxWidth = ft.WidthIncludingTrailingWhitespace;
                }
                return maxWidth;
            }
            catch
            {
                // A failure yields 0, in which case the page width simply follows the viewport.
                return 0;
            }
        }

        /// <summary>
        /// With an existing file the check works on the raw bytes; otherwise it works on the
        /// content string with the same rules.
        /// </summary>
        private void AssessBroken()
        {
            // NFO is "broken" if it has \r\r\n line endings or no line endings at all.
            _isBroken = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(_openedFilePath) && File.Exists(_openedFilePath))
                {
                    byte[] bytes = File.ReadAllBytes(_openedFilePath);
                    int crLineEndingCount = 0;
                    int pureLfCount = 0;
                    int crCrLfCount = 0;
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        byte b = bytes[i];
                        if (b == 0x0D)
                        {
                            // A CR CR LF triple is consumed as one unit so its trailing CR LF is
                            // not counted again as an ordinary pair. Example: bytes CR CR LF A
                            // give crCrLfCount 1 and no other endings.
                            if (i + 2 < bytes.Length && bytes[i + 1] == 0x0D && bytes[i + 2] == 0x0A)
                            {
                                crCrLfCount++;
                                i += 2;
                            }
                            else if (i + 1 < bytes.Length && bytes[i + 1] == 0x0A)
                            {
                                crLineEndingCount++;
                                i++;
                            }
                            else
                            {
                                crLineEndingCount++;
                            }
                        }
                        else if (b == 0x0A)
                        {
                            pureLfCount++;
                        }
                    }
                    bool noLineEndings = crLineEndingCount == 0 && pureLfCount == 0 && crCrLfCount == 0;
                    // CR CR LF triples count as broken, and so does text with no CR or LF at all.
                    // CR LF pairs and lone CRs (counted in crLineEndingCount) and lone LFs
                    // (pureLfCount) do not. So a file of only CR CR LF endings is broken, a plain
                    // CR LF file is not, and an empty file is broken because it has no line endings.
                    _isBroken = crCrLfCount > 0 || noLineEndings;
                }
                else
                {
                    // Without a file, the check looks for "\r\r\n" anywhere and for text that has
                    // neither CR nor LF, so empty content also counts as broken.
                    string content = _nfoContent ?? "";
                    bool hasCrCrLf = content.Contains("\r\r\n");
                    bool noLineEndings = !content.Contains('\r') && !content.Contains('\n');
                    _isBroken = hasCrCrLf || noLineEndings;
                }
            }
            catch
            {
                // Read failures count as not broken, which hides the hint rather than showing a
                // false one.
                _isBroken = false;
            }
        }

        private void UpdateBrokenUi()
        {
            // The button shows for broken files or when always-visible is configured, while the
            // hint appears only for broken files.
            bool showSave = _isBroken || _saveAsButtonAlwaysVisible;
            SaveAsBtn.Visibility = showSave ? Visibility.Visible : Visibility.Collapsed;
            SaveAsHint.Visibility = _isBroken ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Example: "release.nfo" is saved as "release_fixed.nfo" in the same folder,
                // "readme" with no extension becomes "readme_fixed.nfo", and with no file opened
                // the result is "nfo_fixed.nfo" in the application folder.
                string src = _openedFilePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nfo.nfo");
                string dir = Path.GetDirectoryName(src) ?? AppDomain.CurrentDomain.BaseDirectory;
                string baseName = Path.GetFileNameWithoutExtension(src);
                string ext = Path.GetExtension(src);
                string fixedPath = Path.Combine(dir, baseName + "_fixed" + (string.IsNullOrEmpty(ext) ? ".nfo" : ext));

                // The saved text is the normalized one: CR runs collapsed into single line breaks,
                // and control characters written as their glyphs rather than the original bytes.
                string content = NormalizeNfoText(_nfoContent ?? "");
                if (_saveAsButtonAlwaysVisible)
                {
                    // When save button is enabled, also expand tabs.
                    string[] lines = content.Split('\n');
                    for (int i = 0; i < lines.Length; i++) lines[i] = ExpandTabs(lines[i], 8);
                    // With always-visible Save As, each line has its tabs expanded to 8-column
                    // stops before joining with CRLF; otherwise tabs are kept and only LF becomes
                    // CRLF.
                    content = string.Join("\r\n", lines);
                }
                else
                {
                    content = content.Replace("\n", "\r\n");
                }
                // An opened file keeps its detected encoding; without a file, any language other
                // than English writes UTF-8 without a BOM and English writes code page 437.
                Encoding encodingToWrite = NfoEncoding;
                if (!string.IsNullOrWhiteSpace(_openedFilePath) && File.Exists(_openedFilePath))
                {
                    encodingToWrite = DetectNfoEncodingFromFile(_openedFilePath);
                }
                else
                {
                    ConfigData cfg = ReadConfig();
                    encodingToWrite = !string.Equals(cfg.SelectedLanguage, "English", StringComparison.OrdinalIgnoreCase)
                        ? new UTF8Encoding(false)
                        : NfoEncoding;
                }

                // An existing _fixed file is overwritten without asking.
                File.WriteAllText(fixedPath, content, encodingToWrite);
                // Once saved, the hint disappears, and the button hides unless always-visible is
                // configured.
                _isBroken = false;
                UpdateBrokenUi();

                MessageBox.Show(
                    "Saved fixed NFO:\n" + fixedPath,
                    "NFO Viewer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Save failed:\n" + ex.Message,
                    "NFO Viewer",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns strict UTF-8 when the whole file decodes without errors, otherwise code page
        /// 437. A pure ASCII file decodes cleanly and so gets UTF-8; a read failure also gives code
        /// page 437.
        /// </summary>
        internal static Encoding DetectNfoEncodingFromFile(string filePath)
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                try
                {
                    var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
                    string utf8 = strictUtf8.GetString(bytes);
                    // The strict decoder throws on malformed bytes; a file that decodes but
                    // contains the replacement character also falls back to code page 437.
                    if (!utf8.Contains('\uFFFD'))
                    {
                        return strictUtf8;
                    }
                }
                catch
                {
                }

            }
            catch
            {
            }

            return NfoEncoding;
        }

        /// <summary>
        /// Expands tabs to the next multiple of tabSize columns; text without tabs, an empty string
        /// or a non-positive size is returned as is.
        /// </summary>
        private static string ExpandTabs(string s, int tabSize)
        {
            if (string.IsNullOrEmpty(s) || tabSize <= 0) return s;
            // Fast path: no tabs.
            if (s.IndexOf('\t') < 0) return s;

            var sb = new StringBuilder(s.Length + 16);
            int col = 0;
            foreach (char c in s)
            {
                if (c == '\t')
                {
                    // Example with tabSize 8: "ab\tc" reaches the tab at column 2, pads 6 spaces,
                    // and puts c at column 8; a tab at column 8 pads a full 8.
                    int pad = tabSize - (col % tabSize);
                    sb.Append(' ', pad);
                    col += pad;
                }
                else
                {
                    sb.Append(c);
                    col++;
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Sets the FlowDocument page width from the viewport and the measured widest line; used
        /// only in standalone mode without the classic renderer.
        /// </summary>
        private void UpdateStandaloneDocumentLayout()
        {
            if (!_isStandaloneViewer || _classicRenderEnabled)
            {
                return;
            }

            FlowDocument? document = NfoPreviewRtb.Document;
            if (document == null) return;

            // Example: viewport 800 with a widest line of 950 gives a page of 951, so the view
            // scrolls horizontally; viewport 1200 gives 1200 and no scrolling.
            double viewportWidth = NfoPreviewRtb.ViewportWidth;
            if (double.IsNaN(viewportWidth) || viewportWidth <= 0)
            {
                // Before the RichTextBox is measured the viewport width is 0 or NaN, so the method
                // reschedules itself at Background priority until a width is available.
                Dispatcher.BeginInvoke(new Action(UpdateStandaloneDocumentLayout), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            // Page width covers the widest line (at least the viewport), so long lines scroll instead of wrapping.
            double maxLineWidth = Math.Max(0, _standaloneContentWidthPx);
            double desiredPageWidth = Math.Max(viewportWidth, maxLineWidth + 1.0);
            // Changes of half a pixel or less are skipped, so repeated size events do not keep
            // resetting an already correct page width.
            if (!double.IsNaN(desiredPageWidth) && !double.IsInfinity(desiredPageWidth) && desiredPageWidth > 0
                && Math.Abs(document.PageWidth - desiredPageWidth) > 0.5)
            {
                document.PageWidth = desiredPageWidth;
            }
        }

        /// <summary>
        /// Turns every CR run, with an optional following LF, into one LF; keeps LF; shows DEL and
        /// other control characters as their code page 437 glyphs. Empty or null input gives an
        /// empty string.
        /// </summary>
        private static string NormalizeNfoText(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // DEL (0x7F) is shown as the CP437 house glyph.
                if (c == (char)0x7F)
                {
                    sb.Append('\u2302');
                }
                else if (c == '\r')
                {
                    // Example: "\r\r\n" and "\r\r" each become one "\n", and "a\rb" becomes
                    // "a\nb". Setting i to j - 1 lets the loop increment continue at the first
                    // character after the run.
                    int j = i;
                    while (j < text.Length && text[j] == '\r') j++;
                    if (j < text.Length && text[j] == '\n') j++;
                    sb.Append('\n');
                    i = j - 1;
                }
                else if (c == '\n')
                {
                    sb.Append('\n');
                }
                else if (c < 0x20)
                {
                    // Only codes below 0x20 other than CR and LF reach here; a tab maps to itself.
                    sb.Append(Cp437ControlGlyphs[c]);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }


        private static string? NormalizeUrl(string token)
        {
            if (token.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                token.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return token;
            }

            if (token.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            {
                return "https://" + token;
            }

            if (DomainLikeRegex.IsMatch(token))
            {
                return "https://" + token;
            }

            return null;
        }

        private static string GetConfigPath()
        {
            return App.GetConfigPath();
        }

        /// <summary>
        /// Reads the config file anew on every call. A missing file is replaced by the defaults,
        /// which are also written; unreadable or invalid JSON gives an empty ConfigData without
        /// writing.
        /// </summary>
        private static ConfigData ReadConfig()
        {
            try
            {
                string configPath = GetConfigPath();
                if (!File.Exists(configPath))
                {
                    ConfigData created = CreateDefaultConfig();
                    WriteConfig(created);
                    return created;
                }

                string json = File.ReadAllText(configPath, Encoding.UTF8);
                // A JSON null document deserializes to null and is replaced by an empty
                // ConfigData.
                return JsonSerializer.Deserialize<ConfigData>(json) ?? new ConfigData();
            }
            catch
            {
                return new ConfigData();
            }
        }

        /// <summary>
        /// Builds the default choice lists written when no config file exists; most lists start
        /// with an empty entry.
        /// </summary>
        private static ConfigData CreateDefaultConfig()
        {
            ConfigData config = new ConfigData
            {
                VaOst = new List<string> { "", "VA", "OST", "Various Artists", "Compilation" },
                Type = new List<string>
                {
                    "", "Album", "Single", "Maxi", "Promo", "EP", "Soundtrack", "Bootleg", "Reissue", "Live",
                    "Compilation", "Bonus-CD", "Bonus-DVD", "Digipak", "Remastered", "Remix", "Retail", "Split",
                    "Deluxe Edition", "Digital Edition", "Limited Edition", "Special Edition", "Super Deluxe Edition",
                    "Expanded Edition", "Premium Edition", "Tour Edition", "Collectors Edition", "The Platinum Collection"
                },
                Source = new List<string> { "", "WEB", "CD", "VINYL", "LP", "VLS", "TAPE", "CDS", "CDM", "CDR", "DVD", "RADIO", "STREAM" },
                Language = new List<string> { "", "BG (Bulgarian)", "IT (Italian)", "FR (French)", "ES (Spanish)", "DE (German)", "JP (Japanese)" }
            };

            int currentYear = DateTime.Now.Year;
            // Twenty-one years ending with the current one, newest first; sorting the strings
            // gives numeric order because every year has four digits.
            config.Year = Enumerable.Range(currentYear - 20, 21)
                .Select(y => y.ToString())
                .OrderByDescending(y => y)
                .ToList();

            config.Labels = new List<string> { "Sony Music", "Universal" };
            config.Genre = new List<string> { "", "Pop", "Rock", "Pop Rock", "Electronic", "Hip-Hop", "Jazz", "Classical", "Metal", "Country", "Folk", "R&B", "Soul", "Blues", "Reggae", "Latin", "World" };
            config.SubGenre = new List<string> { "", "Alternative", "Indie", "Dance", "House", "Trance", "Ambient", "Acoustic", "Instrumental" };
            config.Country = new List<string> { "", "Bulgaria", "USA", "United Kingdom", "Germany", "France", "Italy", "Spain", "Japan" };

            return config;
        }

        /// <summary>
        /// Writes indented UTF-8 JSON; failures are ignored, so callers keep their in-memory
        /// values.
        /// </summary>
        private static void WriteConfig(ConfigData config)
        {
            try
            {
                string configPath = GetConfigPath();
                string json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(configPath, json, Encoding.UTF8);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Each saved value falls back to the window's current value when it is missing.
        /// </summary>
        private (double left, double top, double width, double height) GetSavedBounds(ConfigData config)
        {
            double width = config.NfoViewerWindowWidth ?? Width;
            double height = config.NfoViewerWindowHeight ?? Height;
            double left = config.NfoViewerWindowLeft ?? Left;
            double top = config.NfoViewerWindowTop ?? Top;
            return (left, top, width, height);
        }

        /// <summary>
        /// Re-reads the config so other settings are kept, then stores the window bounds and writes
        /// the whole object back.
        /// </summary>
        private void SaveStandalonePlacement()
        {
            if (!_isStandaloneViewer) return;

            ConfigData config = ReadConfig();
            // A maximized or minimized window stores its RestoreBounds, so the next start uses the
            // normal size rather than the maximized frame.
            Rect restoreBounds = WindowState == WindowState.Normal
                ? new Rect(Left, Top, Width, Height)
                : RestoreBounds;
            config.NfoViewerWindowLeft = restoreBounds.Left;
            config.NfoViewerWindowTop = restoreBounds.Top;
            config.NfoViewerWindowWidth = restoreBounds.Width;
            config.NfoViewerWindowHeight = restoreBounds.Height;
            WriteConfig(config);
        }

        // CTRL+C копирует ТОЛЬКО выделенное; иначе "по игнору"; контекстное меню — тоже копирует только выделенное
        private void Copy_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // With no visible selection, CanExecute stays false and the event is left unhandled,
            // so this window's Ctrl+C copies nothing.
            bool hasClassicSelection = ClassicRendererHost.IsVisible && _classicRenderer.HasSelection;
            bool hasPlainSelection = NfoPreviewTxt.IsVisible && NfoPreviewTxt.SelectionLength > 0;
            bool hasRichSelection = NfoPreviewRtb.IsVisible && NfoPreviewRtb.Selection != null && !NfoPreviewRtb.Selection.IsEmpty;
            if (!hasClassicSelection && !hasPlainSelection && !hasRichSelection)
            {
                return;
            }

            e.CanExecute = true;
            e.Handled = true;
        }

        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            // Fire-and-forget; failures are handled inside the copy method.
            _ = CopySelectionToClipboardAsync();
        }

        private async Task CopySelectionToClipboardAsync()
        {
            string selected = "";
            bool hasSelection = false;

            // The selection is read at ApplicationIdle priority, after higher-priority pending
            // work on the Dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                hasSelection = TryGetSelectedTextForCopy(out selected);
                if (!hasSelection) return;

                // Selected text may contain NBSP from padded columns; put plain ASCII spaces on the clipboard.
                selected = NormalizeCopyText(selected);
                // Normalizing and trimming twice gives the same result as once, so text that was
                // already cleaned on the classic path is unchanged.
                selected = TrimCopyTail(selected);
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

            if (!hasSelection) return;
            // When every retry fails, one last direct attempt is made and its exception is
            // ignored.
            if (!await TrySetClipboardTextWithRetryAsync(selected))
            {
                try { Clipboard.SetText(selected, TextDataFormat.Text); } catch { }
            }
        }

        /// <summary>
        /// Picks the control whose selection is copied: the classic renderer first unless the
        /// standalone RichTextBox also has a selection; then the RichTextBox if the TextBox has no
        /// selection or the RichTextBox has keyboard focus; then the TextBox.
        /// </summary>
        private bool TryGetSelectedTextForCopy(out string selectedText)
        {
            selectedText = "";
            try
            {
                // Only a visible control that currently has an actual selection participates.
                bool classicHasSelection = ClassicRendererHost.IsVisible && _classicRenderer.HasSelection;

                bool richHasSelection = false;
                if (NfoPreviewRtb.IsVisible)
                {
                    TextSelection? rtbSel = NfoPreviewRtb.Selection;
                    richHasSelection = rtbSel != null && !rtbSel.IsEmpty;
                }

                bool txtHasSelection = false;
                if (NfoPreviewTxt.IsVisible)
                {
                    txtHasSelection = NfoPreviewTxt.SelectionLength > 0;
                }

                // The classic renderer wins unless the standalone RichTextBox also has a selection.
                if (classicHasSelection && (!richHasSelection || !_isStandaloneViewer))
                {
                    selectedText = TrimCopyTail(NormalizeCopyText(_classicRenderer.SelectedText));
                    return !string.IsNullOrEmpty(selectedText);
                }
                if (richHasSelection && (!txtHasSelection || NfoPreviewRtb.IsKeyboardFocusWithin))
                {
                    TextSelection? sel = NfoPreviewRtb.Selection;
                    if (sel == null || sel.IsEmpty)
                    {
                        return false;
                    }
                    var range = new TextRange(sel.Start, sel.End);
                    // RichTextBox text keeps its NBSP padding here; the caller converts it to
                    // plain spaces.
                    selectedText = range.Text ?? "";
                    return !string.IsNullOrEmpty(selectedText);
                }
                if (txtHasSelection)
                {
                    // The TextBox selection is returned raw and normalized by the caller.
                    selectedText = NfoPreviewTxt.SelectedText ?? "";
                    return !string.IsNullOrEmpty(selectedText);
                }
            }
            catch
            {
                // ignore
            }

            return false;
        }

        /// <summary>Strips trailing whitespace from the copied text.</summary>
        private static string TrimCopyTail(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.TrimEnd('\u0020', '\u00A0', '\t', '\r', '\n');
        }

        /// <summary>NBSP shifts columns when pasted outside WPF; U+0020 matches ASCII NFO padding for other apps.</summary>
        private static string NormalizeCopyText(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace('\u00A0', '\u0020');
        }

        /// <summary>
        /// Clipboard.SetText can throw COMException (CLIPBRD_E_CANT_OPEN) when the OS clipboard is busy,
        /// so the call is retried a few times.
        /// </summary>
        private static async Task<bool> TrySetClipboardTextWithRetryAsync(string text)
        {
            if (text is null) text = "";
            // Six attempts, each failure followed by a 20 ms wait, about 120 ms in all; any
            // exception other than COMException stops at once and returns false.
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    Clipboard.SetText(text, TextDataFormat.Text);
                    return true;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    await Task.Delay(20);
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the render flags from config, passes the link settings to the classic renderer,
        /// and applies the render mode.
        /// </summary>
        private void ApplyRenderSettingsFromConfig()
        {
            ConfigData cfg = ReadConfig();
            _classicRenderEnabled = cfg.ClassicRenderEnabled;
            _linksEnabled = cfg.NfoViewerLinksEnabled;
            _underlineLinks = cfg.NfoViewerUnderlineLinks;
            _classicRenderer.LinksEnabled = _linksEnabled;
            _classicRenderer.UnderlineLinks = _underlineLinks;
            ApplyRenderMode();
        }

        /// <summary>
        /// Classic mode shows only the renderer border; otherwise standalone windows show the
        /// RichTextBox and embedded previews show the TextBox.
        /// </summary>
        private void ApplyRenderMode()
        {
            if (_classicRenderEnabled)
            {
                NfoPreviewTxt.Visibility = Visibility.Collapsed;
                NfoPreviewRtb.Visibility = Visibility.Collapsed;
                ClassicRendererOuterBorder.Visibility = Visibility.Visible;
                // The classic view receives the raw content, not the normalized text, and its
                // scrollbars are refreshed for that content.
                _classicRenderer.TextContent = _nfoContent ?? "";
                SyncClassicScrollBars();
            }
            else
            {
                ClassicRendererOuterBorder.Visibility = Visibility.Collapsed;
                if (_isStandaloneViewer)
                {
                    NfoPreviewTxt.Visibility = Visibility.Collapsed;
                    NfoPreviewRtb.Visibility = Visibility.Visible;
                }
                else
                {
                    NfoPreviewTxt.Visibility = Visibility.Visible;
                    NfoPreviewRtb.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The WinForms renderer takes System.Drawing colors, so WPF colors are converted before
        /// they arrive here.
        /// </summary>
        private void ApplyClassicRendererColors(System.Drawing.Color background, System.Drawing.Color foreground)
        {
            _classicRenderer.RenderBackColor = background;
            _classicRenderer.RenderForeColor = foreground;
        }

        /// <summary>
        /// Colors only the WPF border around the renderer host.
        /// </summary>
        private void ApplyClassicRendererChrome(Brush background)
        {
            ClassicRendererViewportBorder.Background = background;
        }

        private void ApplyClassicRendererChromeFromResources()
        {
            // A resource reference, so the border follows theme changes without another call.
            ClassicRendererViewportBorder.SetResourceReference(Border.BackgroundProperty, "ListViewBackgroundBrush");
        }

        /// <summary>
        /// Only a SolidColorBrush resource can be turned into one color; anything else, or a
        /// missing key, gives the fallback.
        /// </summary>
        private System.Drawing.Color ResolveResourceColor(string resourceKey, System.Drawing.Color fallback)
        {
            if (TryFindResource(resourceKey) is SolidColorBrush brush)
            {
                return ToDrawingColor(brush.Color);
            }

            return fallback;
        }

        private static System.Drawing.Color ToDrawingColor(Color color)
        {
            // Copies alpha and all three channels unchanged.
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        private void SyncClassicScrollBars()
        {
            // Returns early while either scrollbar element is still null.
            if (ClassicVerticalScrollBar == null || ClassicHorizontalScrollBar == null)
            {
                return;
            }

            _updatingClassicScrollBars = true;
            try
            {
                int maxVertical = Math.Max(0, _classicRenderer.MaxVerticalOffset);
                int maxHorizontal = Math.Max(0, _classicRenderer.MaxHorizontalOffset);
                // At least one row and one column, so the thumb has a size and a page step is
                // never zero.
                int visibleRows = Math.Max(1, _classicRenderer.VisibleRowCount);
                int visibleColumns = Math.Max(1, _classicRenderer.VisibleColumnCount);

                ClassicVerticalScrollBar.Minimum = 0;
                ClassicVerticalScrollBar.Maximum = maxVertical;
                ClassicVerticalScrollBar.ViewportSize = visibleRows;
                ClassicVerticalScrollBar.LargeChange = visibleRows;
                ClassicVerticalScrollBar.SmallChange = 1;
                // The renderer's offset is clamped into the scrollbar range before assignment.
                ClassicVerticalScrollBar.Value = Math.Max(0, Math.Min(maxVertical, _classicRenderer.VerticalOffset));
                // Each scrollbar shows only in classic mode and only when the content exceeds the
                // view in that direction.
                ClassicVerticalScrollBar.Visibility = _classicRenderEnabled && maxVertical > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                ClassicHorizontalScrollBar.Minimum = 0;
                ClassicHorizontalScrollBar.Maximum = maxHorizontal;
                ClassicHorizontalScrollBar.ViewportSize = visibleColumns;
                ClassicHorizontalScrollBar.LargeChange = visibleColumns;
                ClassicHorizontalScrollBar.SmallChange = 1;
                ClassicHorizontalScrollBar.Value = Math.Max(0, Math.Min(maxHorizontal, _classicRenderer.HorizontalOffset));
                ClassicHorizontalScrollBar.Visibility = _classicRenderEnabled && maxHorizontal > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            finally
            {
                _updatingClassicScrollBars = false;
            }
        }

        private void ClassicVerticalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingClassicScrollBars)
            {
                return;
            }

            // Scrollbar values are doubles, so they are rounded to whole rows, for example 12.6
            // becomes 13.
            _classicRenderer.VerticalOffset = (int)Math.Round(e.NewValue);
        }

        private void ClassicHorizontalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_updatingClassicScrollBars)
            {
                return;
            }

            // Columns are rounded the same way as rows.
            _classicRenderer.HorizontalOffset = (int)Math.Round(e.NewValue);
        }

        private void ClassicRendererHost_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Focus moves after the click has been processed, first to the WPF host and then to
            // the WinForms control inside it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Keyboard.Focus(ClassicRendererHost);
                _classicRenderer.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void ClassicRenderer_MouseEnter(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A resource reference so the hover border follows the theme brush.
                ClassicRendererOuterBorder.SetResourceReference(Border.BorderBrushProperty, "BlueFieldBrush");
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void ClassicRenderer_MouseLeave(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clearing the local value restores the border brush from its style or default.
                ClassicRendererOuterBorder.ClearValue(Border.BorderBrushProperty);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OpenClassicRendererContextMenu()
        {
            // Without a context menu on the host nothing opens.
            if (ClassicRendererHost?.ContextMenu == null)
            {
                return;
            }

            ClassicRendererHost.ContextMenu.PlacementTarget = ClassicRendererHost;
            // Opens at the mouse position, next to where the right-click happened.
            ClassicRendererHost.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            ClassicRendererHost.ContextMenu.IsOpen = true;
        }

        private async void CopyContextMenu_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same selection resolver and clipboard retries as Ctrl+C.
            await CopySelectionToClipboardAsync();
        }
    }
}
