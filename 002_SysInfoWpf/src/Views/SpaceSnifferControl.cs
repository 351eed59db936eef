/*
 * Draws a zoomable, squarified treemap of a SpaceNode tree by painting everything itself in
 * OnRender, and handles hover tooltips, clicks, a context menu and moving items to the Recycle
 * Bin. SetTree installs a tree, and ZoomInto, GoBack, GoForward, GoUp and GoHome move _viewNode
 * using two history stacks; each change calls InvalidateVisual so OnRender runs again. OnRender
 * parses FilterText, builds a filtered copy of the viewed subtree if needed, then
 * RenderTreemapChildren uses PickVisible and Squarify at each level and records every drawn tile
 * in _hitBoxes. The mouse handlers read _hitBoxes through HitTestBox, so hit testing always
 * matches the most recent render. Events report view, selection, hover and status text to the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.VisualBasic.FileIO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using RecycleOption = Microsoft.VisualBasic.FileIO.RecycleOption;
using ToolTip = System.Windows.Controls.ToolTip;
using SysInfoWpf.Services;
using static SysInfoWpf.Services.StorageToolsService;
using UserControl = System.Windows.Controls.UserControl;

namespace SysInfoWpf.Views
{
    /// <summary>
    /// Has no child visuals or templates: every rectangle and label is drawn in OnRender, and the
    /// only link between drawing and input is the _hitBoxes list that each render rebuilds.
    /// </summary>
    public sealed class SpaceSnifferControl : FrameworkElement
    {
        /// <summary>
        /// Root of the whole tree passed to SetTree; stays null until then, and OnRender shows a
        /// prompt instead of a map.
        /// </summary>
        private SpaceNode? _rootNode;
        /// <summary>
        /// Node whose children fill the control; ViewNode falls back to _rootNode when this is
        /// null.
        /// </summary>
        private SpaceNode? _viewNode;
        /// <summary>
        /// Back history: ZoomInto and GoForward push the current view here, and GoBack pops it;
        /// entries can be node objects from an earlier tree, so they pass through ResolveLive when
        /// popped.
        /// </summary>
        private readonly Stack<SpaceNode> _backStack = new();
        /// <summary>
        /// Forward history, filled only by GoBack and cleared by every ZoomInto, so any new zoom
        /// discards the forward path.
        /// </summary>
        private readonly Stack<SpaceNode> _forwardStack = new();
        /// <summary>
        /// Tiles drawn in the last render, in drawing order: a folder tile is added before its
        /// nested tiles, so scanning from the end meets deeper tiles first.
        /// </summary>
        private readonly List<LayoutBox> _hitBoxes = new();
        /// <summary>
        /// Compared by reference in OnMouseMove to skip repaints while the pointer stays on one
        /// tile; navigation clears it because the next render replaces every box.
        /// </summary>
        private LayoutBox? _hoveredBox;
        /// <summary>
        /// Outlined with SelectPen only when a box in _hitBoxes holds this same object, so the
        /// outline appears only while that node is drawn.
        /// </summary>
        private SpaceNode? _selectedNode;
        /// <summary>
        /// Opened and closed by hand in the mouse handlers rather than attached as the element's
        /// ToolTip, and its content is rebuilt for each newly hovered tile.
        /// </summary>
        private readonly ToolTip _tip;
        /// <summary>
        /// Deepest nesting level drawn as an expanded folder; the MaxDepth setter keeps it between
        /// 1 and 5.
        /// </summary>
        private int _maxDepth = 3;
        /// <summary>
        /// Selects the modern or classic folder palette and whether file tiles are colored by
        /// extension.
        /// </summary>
        private bool _colorByType = true;
        /// <summary>
        /// Trimmed raw filter text; it is parsed again on every render instead of being cached.
        /// </summary>
        private string _filterText = "";

        public event Action<SpaceNode>? ViewNodeChanged;
        public event Action<SpaceNode>? NodeSelected;
        public event Action<SpaceNode?>? NodeHovered;
        public event Action<string>? StatusMessage;

        /// <summary>
        /// One drawn tile; IsContainer is true when the tile was drawn as an expanded folder with a
        /// header and nested tiles, which HitTestBox uses to decide whether the folder or something
        /// inside it gets the click.
        /// </summary>
        private sealed class LayoutBox
        {
            public Rect Bounds;
            public SpaceNode Node = null!;
            public int Depth;
            public bool IsContainer;
        }

        /// <summary>
        /// Conditions from the filter text: size bounds and extension and keyword lists; a file
        /// must pass every kind that is set, but only one extension and one keyword need to match.
        /// </summary>
        private sealed class ParsedFilter
        {
            public long MinBytes = 0;
            public long MaxBytes = long.MaxValue;
            public readonly List<string> Extensions = new();
            public readonly List<string> Keywords = new();
            /// <summary>
            /// The defaults mean no restriction, so OnRender skips ApplyFilterTree entirely when
            /// this is true.
            /// </summary>
            public bool IsEmpty => MinBytes <= 0 && MaxBytes == long.MaxValue && Extensions.Count == 0 && Keywords.Count == 0;
        }

        /// <summary>
        /// Each folder palette holds five brushes indexed by nesting depth, with the index capped
        /// at the last entry; Fill paints a folder's body and Header its title strip.
        /// </summary>
        private static readonly Brush[] FolderFillModern;
        private static readonly Brush[] FolderHeaderModern;
        private static readonly Brush[] FolderFillClassic;
        private static readonly Brush[] FolderHeaderClassic;
        // Static pens — created once at type-init instead of per-box on every render frame.
        private static readonly Pen FolderBorderModernPen;
        private static readonly Pen FolderBorderClassicPen;
        private static readonly Pen InnerHighlightPen;
        private static readonly Brush FileBlueBrush;
        private static readonly Brush FileSmallGroupBrush;
        private static readonly Pen FileBorderPen;
        private static readonly Brush TypeVideoBrush;
        private static readonly Brush TypeArchiveBrush;
        private static readonly Brush TypeExeBrush;
        private static readonly Brush TypeDocBrush;
        private static readonly Brush TypeImageBrush;
        private static readonly Brush TypeAudioBrush;
        private static readonly Brush FreeSpaceFill;
        private static readonly Pen FreeSpacePen;
        private static readonly Brush RootBarBrush;
        private static readonly Brush LeftReadyStripeBrush;
        private static readonly Pen HoverPen;
        private static readonly Pen SelectPen;
        private static readonly Brush HoverOverlay;
        private static readonly Typeface UiBoldTypeface;
        private static readonly Brush CushionBrush;

        /// <summary>
        /// Frozen brushes are immutable, so WPF need not track changes on them and every render can
        /// share the same instances; the same brush is returned for chaining.
        /// </summary>
        private static Brush Freeze(Brush b)
        {
            if (b.CanFreeze) b.Freeze();
            return b;
        }

        /// <summary>
        /// Freezes both the inner brush and the pen so the shared static pens are immutable like
        /// the brushes.
        /// </summary>
        private static Pen FreezePen(Color c, double thickness)
        {
            var p = new Pen(Freeze(new SolidColorBrush(c)), thickness);
            if (p.CanFreeze) p.Freeze();
            return p;
        }

        /// <summary>
        /// Theme-aware surface behind the treemap (null = legacy near-white root bar).
        /// An explicit value always wins over the window resource default.
        /// </summary>
        public Brush ThemeSurface
        {
            get => (Brush)GetValue(ThemeSurfaceProperty);
            set => SetValue(ThemeSurfaceProperty, value);
        }

        /// <summary>
        /// Brush for the centered prompt text; when it resolves to null, DrawCenteredPrompt uses a
        /// fixed color.
        /// </summary>
        public Brush ThemeMutedText
        {
            get => (Brush)GetValue(ThemeMutedTextProperty);
            set => SetValue(ThemeMutedTextProperty, value);
        }

        /// <summary>
        /// AffectsRender makes any change repaint, including a change that arrives through the
        /// resource reference set in the constructor.
        /// </summary>
        public static readonly DependencyProperty ThemeSurfaceProperty =
            DependencyProperty.Register(nameof(ThemeSurface), typeof(Brush), typeof(SpaceSnifferControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ThemeMutedTextProperty =
            DependencyProperty.Register(nameof(ThemeMutedText), typeof(Brush), typeof(SpaceSnifferControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Clamps to 1..5: setting 7 stores 5 and setting 0 stores 1, which is what stops
        /// Ctrl+wheel at either end.
        /// </summary>
        public int MaxDepth
        {
            get => _maxDepth;
            set { _maxDepth = Math.Max(1, Math.Min(5, value)); InvalidateVisual(); }
        }

        public bool ColorByType
        {
            get => _colorByType;
            set { _colorByType = value; InvalidateVisual(); }
        }

        /// <summary>
        /// Null becomes an empty string, and surrounding spaces are removed before the next render
        /// parses it.
        /// </summary>
        public string FilterText
        {
            get => _filterText;
            set { _filterText = (value ?? "").Trim(); InvalidateVisual(); }
        }

        public SpaceNode? RootNode => _rootNode;
        /// <summary>
        /// Returns the root when no zoom target is set; before SetTree both are null and the result
        /// is null, which is why callers such as CanGoUp use ?. on it.
        /// </summary>
        public SpaceNode ViewNode => _viewNode ?? _rootNode!;
        public SpaceNode? SelectedNode => _selectedNode;
        public bool CanGoBack => _backStack.Count > 0;
        public bool CanGoForward => _forwardStack.Count > 0;
        /// <summary>
        /// Reflects the viewed node, not the selected one; the context menu relies on this for its
        /// go-up item.
        /// </summary>
        public bool CanGoUp => ViewNode?.Parent != null;

        /// <summary>
        /// Builds every shared brush, pen and typeface once for the type, so rendering allocates
        /// only label text brushes.
        /// </summary>
        static SpaceSnifferControl()
        {
            FolderFillModern = new[]
            {
                Freeze(new SolidColorBrush(Color.FromRgb(0xEC, 0xF1, 0xF8))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xE0, 0xE8, 0xF4))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xD4, 0xDF, 0xEE))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xC8, 0xD6, 0xE8))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xBD, 0xCD, 0xE2)))
            };
            FolderHeaderModern = new[]
            {
                Freeze(new SolidColorBrush(Color.FromRgb(0xD8, 0xE2, 0xEF))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xCA, 0xD7, 0xE8))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xBC, 0xCC, 0xE1))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xAF, 0xC1, 0xDA))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xA2, 0xB6, 0xD2)))
            };
            FolderFillClassic = new[]
            {
                Freeze(new SolidColorBrush(Color.FromRgb(0xDE, 0xB6, 0x80))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xD0, 0xA5, 0x6C))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xC2, 0x95, 0x5A))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xB4, 0x86, 0x4A))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xA6, 0x78, 0x3E)))
            };
            FolderHeaderClassic = new[]
            {
                Freeze(new SolidColorBrush(Color.FromRgb(0xCE, 0xA2, 0x68))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xC0, 0x92, 0x56))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xB2, 0x83, 0x48))),
                Freeze(new SolidColorBrush(Color.FromRgb(0xA4, 0x75, 0x3A))),
                Freeze(new SolidColorBrush(Color.FromRgb(0x96, 0x68, 0x30)))
            };
            FolderBorderModernPen = FreezePen(Color.FromRgb(0x94, 0xA3, 0xB8), 1.0);
            FolderBorderClassicPen = FreezePen(Color.FromRgb(0x6E, 0x4E, 0x26), 1.0);
            InnerHighlightPen = FreezePen(Color.FromArgb(0x78, 0xFF, 0xFF, 0xFF), 1.0);
            FileBlueBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x7D, 0xB3, 0xE8)));
            FileSmallGroupBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xA5, 0xC4, 0xE6)));
            FileBorderPen = FreezePen(Color.FromRgb(0x47, 0x72, 0xA3), 1.0);
            TypeVideoBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA)));
            TypeArchiveBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xFB, 0xB0, 0x40)));
            TypeExeBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xA7, 0x8B, 0xFA)));
            TypeDocBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x4A, 0xD2, 0x95)));
            TypeImageBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xF4, 0x82, 0xBC)));
            TypeAudioBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x38, 0xCE, 0xD4)));
            FreeSpaceFill = Freeze(new SolidColorBrush(Color.FromRgb(0xA7, 0xE0, 0xB8)));
            FreeSpacePen = FreezePen(Color.FromRgb(0x34, 0x8A, 0x52), 1.0);
            RootBarBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xF1, 0xF5, 0xF9)));
            LeftReadyStripeBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81)));
            HoverPen = FreezePen(Color.FromRgb(0x02, 0x84, 0xC7), 2.2);
            SelectPen = FreezePen(Color.FromRgb(0x0F, 0x17, 0x2A), 2.0);
            HoverOverlay = Freeze(new SolidColorBrush(Color.FromArgb(0x20, 0x38, 0xBD, 0xF8)));
            // The comma-separated family list gives WPF fallback fonts when the first one is
            // missing.
            UiBoldTypeface = new Typeface(new FontFamily("Segoe UI, Tahoma, Arial"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            // Cushion gradient: translucent white at the top-left fading to clear in the middle,
            // then translucent black toward the bottom-right, drawn diagonally over leaf tiles for
            // a raised look.
            var cushionStops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0x46, 0xFF, 0xFF, 0xFF), 0.0),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 0.45),
                new GradientStop(Color.FromArgb(0x00, 0x00, 0x00, 0x00), 0.55),
                new GradientStop(Color.FromArgb(0x3C, 0x00, 0x00, 0x00), 1.0)
            };
            CushionBrush = Freeze(new LinearGradientBrush(cushionStops, new Point(0, 0), new Point(1, 1)));
        }

        /// <summary>
        /// Sets up the control and wires the mouse handlers; the tooltip delays apply to this
        /// element through ToolTipService.
        /// </summary>
        public SpaceSnifferControl()
        {
            // Seed from the host window's resource tokens (still overridable per instance).
            SetResourceReference(ThemeSurfaceProperty, "SurfaceBrush");
            // A resource reference keeps following the host's resource until an explicit value is
            // set, which then takes precedence.
            SetResourceReference(ThemeMutedTextProperty, "TextMutedBrush");
            // Clipping keeps any drawing inside the control; Focusable allows the Focus call on
            // left click.
            ClipToBounds = true;
            Focusable = true;
            Cursor = Cursors.Arrow;
            _tip = new ToolTip { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };
            ToolTipService.SetInitialShowDelay(this, 60);
            ToolTipService.SetShowDuration(this, 30000);
            MouseMove += OnMouseMove;
            MouseLeave += OnMouseLeave;
            MouseLeftButtonDown += OnMouseLeftButtonDown;
            MouseRightButtonUp += OnMouseRightButtonUp;
            MouseWheel += OnMouseWheel;
            // Resizing triggers a full repaint, so the treemap is laid out again for the new size.
            SizeChanged += (_, _) => InvalidateVisual();
        }

        /// <summary>
        /// With preserveViewPath and a current view, the same folder is looked up by path in the
        /// new tree, so a rescan keeps the user's place and keeps history; otherwise the view goes
        /// back to the root and both stacks are cleared. Either way selection is set to the view,
        /// hover is cleared and ViewNodeChanged fires once.
        /// </summary>
        public void SetTree(SpaceNode root, bool preserveViewPath = false)
        {
            // The path is read before _rootNode is replaced, because after that _viewNode still
            // refers to the old tree.
            var keepPath = preserveViewPath ? _viewNode?.FullPath : null;
            _rootNode = root;
            if (!preserveViewPath || string.IsNullOrEmpty(keepPath) || root == null)
            {
                _viewNode = root;
                _backStack.Clear();
                _forwardStack.Clear();
            }
            else
            {
                // If the folder no longer exists in the new tree, the view falls back to the root
                // but history is kept.
                _viewNode = FindByPath(root, keepPath) ?? root;
            }
            _selectedNode = _viewNode;
            _hoveredBox = null;
            InvalidateVisual();
            ViewNodeChanged?.Invoke(_viewNode);
        }

        /// <summary>
        /// Depth-first search with case-insensitive comparison that only descends into directory
        /// children whose FullPath is a prefix of the target, so usually just one chain of folders
        /// is visited; returns null when no node matches.
        /// </summary>
        private static SpaceNode? FindByPath(SpaceNode node, string path)
        {
            if (node == null) return null;
            if (string.Equals(node.FullPath, path, StringComparison.OrdinalIgnoreCase)) return node;
            if (node.Children != null)
            {
                foreach (var child in node.Children)
                {
                    if (!child.IsDirectory) continue;
                    if (path.StartsWith(child.FullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        var found = FindByPath(child, path);
                        if (found != null) return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps a node that may come from an earlier tree or a filtered copy to the node with the
        /// same path in the current root, falling back to the input when nothing matches; zooming
        /// and deleting go through this so they act on nodes that are actually rendered and
        /// updated.
        /// </summary>
        private SpaceNode ResolveLive(SpaceNode node)
        {
            if (node == null || _rootNode == null) return node!;
            return FindByPath(_rootNode, node.FullPath) ?? node;
        }

        /// <summary>
        /// Ignores null, files and the current view; otherwise pushes the current view onto the
        /// back stack and clears forward history, like a browser.
        /// </summary>
        public void ZoomInto(SpaceNode target)
        {
            if (target == null || !target.IsDirectory || target == ViewNode) return;
            if (ViewNode != null) _backStack.Push(ViewNode);
            _forwardStack.Clear();
            _viewNode = target;
            _selectedNode = target;
            _hoveredBox = null;
            InvalidateVisual();
            ViewNodeChanged?.Invoke(_viewNode!);
            StatusMessage?.Invoke($"Đang xem nhánh: {target.FullPath} ({target.SizeText})");
        }

        /// <summary>
        /// Moves the current view onto the forward stack before restoring the popped one, so
        /// GoForward can return to it.
        /// </summary>
        public void GoBack()
        {
            if (_backStack.Count == 0) return;
            if (_viewNode != null) _forwardStack.Push(_viewNode);
            _viewNode = ResolveLive(_backStack.Pop());
            _selectedNode = _viewNode;
            _hoveredBox = null;
            InvalidateVisual();
            ViewNodeChanged?.Invoke(_viewNode!);
        }

        public void GoForward()
        {
            if (_forwardStack.Count == 0) return;
            if (_viewNode != null) _backStack.Push(_viewNode);
            _viewNode = ResolveLive(_forwardStack.Pop());
            _selectedNode = _viewNode;
            _hoveredBox = null;
            InvalidateVisual();
            ViewNodeChanged?.Invoke(_viewNode!);
        }

        /// <summary>
        /// Goes through ZoomInto, so going up adds a new back entry and clears forward history
        /// rather than popping the stack.
        /// </summary>
        public void GoUp()
        {
            if (ViewNode?.Parent == null) return;
            ZoomInto(ViewNode.Parent);
        }

        /// <summary>
        /// Compared by reference, so after SetTree with a preserved path the root of the new tree
        /// counts as different from a view that has the same path but belongs to the old tree.
        /// </summary>
        public void GoHome()
        {
            if (_rootNode == null || ReferenceEquals(_viewNode, _rootNode)) return;
            ZoomInto(_rootNode);
        }

        /// <summary>
        /// Splits on ';' or ',' and classifies each token: '&gt;' or '&lt;' followed by a number
        /// with optional TB, GB, MB, KB or B suffix gives a size bound, "*.ext" or ".ext" an
        /// extension, anything else a name keyword. Example: "&gt;100MB; *.mp4, backup" gives
        /// MinBytes 104857600, Extensions [".mp4"] and Keywords ["backup"].
        /// </summary>
        private static ParsedFilter ParseFilter(string raw)
        {
            var pf = new ParsedFilter();
            if (string.IsNullOrWhiteSpace(raw)) return pf;
            foreach (var tok in raw.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = tok.Trim();
                if (t.Length == 0) continue;
                if (t.StartsWith(">", StringComparison.Ordinal) || t.StartsWith("<", StringComparison.Ordinal))
                {
                    // Repeated bounds tighten the range: ">1GB;>2GB" keeps the larger minimum, and
                    // several '<' tokens keep the smallest maximum.
                    var greater = t[0] == '>';
                    var body = t.Substring(1).Trim().ToUpperInvariant();
                    double multiplier = 1.0;
                    // Two-letter units are tested before the bare "B", so "5MB" is not cut down to
                    // "5M"; units are powers of 1024.
                    if (body.EndsWith("TB")) { multiplier = 1099511627776.0; body = body.Substring(0, body.Length - 2).Trim(); }
                    else if (body.EndsWith("GB")) { multiplier = 1073741824.0; body = body.Substring(0, body.Length - 2).Trim(); }
                    else if (body.EndsWith("MB")) { multiplier = 1048576.0; body = body.Substring(0, body.Length - 2).Trim(); }
                    else if (body.EndsWith("KB")) { multiplier = 1024.0; body = body.Substring(0, body.Length - 2).Trim(); }
                    else if (body.EndsWith("B")) { body = body.Substring(0, body.Length - 1).Trim(); }
                    // Invariant culture makes ">1.5GB" mean 1.5 × 1073741824 = 1610612736 bytes
                    // under any UI culture; a token whose number does not parse is dropped without
                    // effect.
                    if (double.TryParse(body, NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                    {
                        // The cast truncates, so a fractional byte count rounds toward zero.
                        var bytes = (long)(v * multiplier);
                        if (greater) pf.MinBytes = Math.Max(pf.MinBytes, bytes);
                        else pf.MaxBytes = Math.Min(pf.MaxBytes, bytes);
                    }
                }
                else if (t.StartsWith("*.", StringComparison.Ordinal))
                {
                    // "*.MP4" becomes ".mp4", the same form as a token typed as ".mp4".
                    pf.Extensions.Add(t.Substring(1).ToLowerInvariant());
                }
                else if (t.StartsWith(".", StringComparison.Ordinal))
                {
                    pf.Extensions.Add(t.ToLowerInvariant());
                }
                else
                {
                    // Keywords match as lowercase substrings of the file name, not of the path.
                    pf.Keywords.Add(t.ToLowerInvariant());
                }
            }
            return pf;
        }

        /// <summary>
        /// Never changes the original tree: matching files are returned as they are, and each
        /// directory with any match becomes a new SpaceNode whose Bytes and FileCount are summed
        /// from the kept children only. Free-space nodes always drop out while a filter is active.
        /// Example: a folder holding a 300 MB .mp4 and a 1 MB .txt, filtered by "*.mp4", becomes a
        /// copy with one child and 300 MB.
        /// </summary>
        private static SpaceNode? ApplyFilterTree(SpaceNode node, ParsedFilter pf)
        {
            if (node == null || pf.IsEmpty) return node;
            if (!node.IsDirectory)
            {
                if (node.IsFreeSpace) return null;
                // Size bounds are checked on files only; directories are judged only by what
                // survives beneath them.
                if (node.Bytes < pf.MinBytes || node.Bytes > pf.MaxBytes) return null;
                if (pf.Extensions.Count > 0)
                {
                    var ext = (node.Extension ?? "").ToLowerInvariant();
                    if (!pf.Extensions.Contains(ext)) return null;
                }
                if (pf.Keywords.Count > 0)
                {
                    var name = (node.Name ?? "").ToLowerInvariant();
                    if (!pf.Keywords.Any(k => name.Contains(k))) return null;
                }
                return node;
            }
            // Directory — gather matching children
            var filteredKids = new List<SpaceNode>();
            long totalBytes = 0;
            long totalFiles = 0;
            if (node.Children != null)
            {
                foreach (var c in node.Children)
                {
                    var kept = ApplyFilterTree(c, pf);
                    // Zero-byte results are dropped so they never take a tile or count toward the
                    // totals.
                    if (kept != null && kept.Bytes > 0)
                    {
                        filteredKids.Add(kept);
                        totalBytes += kept.Bytes;
                        totalFiles += kept.FileCount;
                    }
                }
            }
            // A directory with nothing left returns null, which removes it from its parent's copy
            // as well.
            if (filteredKids.Count == 0) return null;
            filteredKids.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));
            // The copy keeps the original Parent, FolderCount and Incomplete flag; only the
            // children list and the totals reflect the filter.
            return new SpaceNode
            {
                Name = node.Name,
                FullPath = node.FullPath,
                IsDirectory = true,
                Bytes = totalBytes,
                FileCount = totalFiles,
                FolderCount = node.FolderCount,
                Incomplete = node.Incomplete,
                Parent = node.Parent,
                Children = filteredKids
            };
        }

        /// <summary>
        /// Paints the whole control: background, prompts when there is nothing to show, the
        /// filtered or unfiltered view with its header bar, the nested tiles, then the selection
        /// outline and hover overlay on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Cleared first so hit testing matches exactly what this render draws; the early
            // returns below leave it empty, so clicks then find no tile.
            _hitBoxes.Clear();

            var width = ActualWidth;
            var height = ActualHeight;
            if (width < 20 || height < 20) return;

            var folderFills = _colorByType ? FolderFillModern : FolderFillClassic;
            var folderHeaders = _colorByType ? FolderHeaderModern : FolderHeaderClassic;
            var folderPen = _colorByType ? FolderBorderModernPen : FolderBorderClassicPen;

            var area = new Rect(0, 0, width, height);
            dc.DrawRectangle(ThemeSurface ?? RootBarBrush, folderPen, area);

            var view = ViewNode;
            // Distinguishes "no tree yet" from an empty view folder through the two prompt texts.
            if (view == null || view.Bytes <= 0)
            {
                DrawCenteredPrompt(dc, area, _rootNode == null
                    ? "Chọn một thẻ ổ đĩa phía trên hoặc bấm nút  [Quét]  để vẽ bản đồ khối trực quan"
                    : "Thư mục đang chọn trống hoặc đang bắt đầu đọc dữ liệu...");
                return;
            }

            // Apply typed filter to the currently displayed subtree.
            var pf = ParseFilter(_filterText);
            // The filtered copy is rebuilt on each render from the view node, so filter changes
            // need no extra state.
            var displayedRoot = pf.IsEmpty ? view : ApplyFilterTree(view, pf);
            if (displayedRoot == null || displayedRoot.Bytes <= 0)
            {
                DrawCenteredPrompt(dc, area, "Không có tệp nào khớp bộ lọc \"" + _filterText + "\". Hãy bấm [Xóa lọc] để xem toàn bộ.");
                return;
            }

            // A 4-pixel stripe at the left; the chart starts at x = 8 to leave room for it.
            dc.DrawRectangle(LeftReadyStripeBrush, null, new Rect(2, 2, 4, Math.Max(0.0, height - 4)));
            var chartArea = new Rect(8, 2, Math.Max(0.0, width - 10), Math.Max(0.0, height - 4));
            dc.DrawRectangle(folderFills[0], folderPen, chartArea);
            // The root header strip is 20 pixels tall, which is why contentRect below starts 22
            // pixels down.
            dc.DrawRectangle(folderHeaders[0], null, new Rect(chartArea.X + 1, chartArea.Y + 1, Math.Max(0.0, chartArea.Width - 2), 20));

            // Collect visible children
            var visibleChildren = new List<SpaceNode>();
            if (displayedRoot.Children != null)
            {
                foreach (var child in displayedRoot.Children)
                {
                    if (child.Bytes > 0) visibleChildren.Add(child);
                }
            }
            // Biggest first; PickVisible sorts again, but this order also decides which children
            // survive its 300-item cap.
            visibleChildren.Sort((a, b) => b.Bytes.CompareTo(a.Bytes));

            var headerText = LanguageManager.IsEnglish
                ? $"{displayedRoot.FullPath}  —  {StorageToolsService.FormatBytes(displayedRoot.Bytes)} ({displayedRoot.FileCount:N0} files)"
                  + (pf.IsEmpty ? "" : "  ·  Filter: " + _filterText)
                : $"{displayedRoot.FullPath}  —  {StorageToolsService.FormatBytes(displayedRoot.Bytes)} ({displayedRoot.FileCount:N0} tệp)"
                  + (pf.IsEmpty ? "" : "  ·  Đang lọc: " + _filterText);
            DrawHeaderLabel(dc, new Rect(chartArea.X + 6, chartArea.Y + 2, Math.Max(0.0, chartArea.Width - 12), 18), headerText, true);

            // Inset 3 pixels on each side, 22 at the top and 3 at the bottom, so a 600×400 chart
            // area yields 594×375 for tiles.
            var contentRect = new Rect(chartArea.X + 3, chartArea.Y + 22, Math.Max(0.0, chartArea.Width - 6), Math.Max(0.0, chartArea.Height - 25));
            if (contentRect.Width > 4 && contentRect.Height > 4 && visibleChildren.Count > 0)
                RenderTreemapChildren(dc, visibleChildren, contentRect, depth: 1, folderFills, folderHeaders, folderPen);

            // Selection highlight
            if (_selectedNode != null)
            {
                var selBox = _hitBoxes.LastOrDefault(b => ReferenceEquals(b.Node, _selectedNode));
                if (selBox != null) dc.DrawRectangle(null, SelectPen, selBox.Bounds);
            }

            // Drawn last so the hover tint and border cover the tile and its label.
            if (_hoveredBox != null)
            {
                dc.DrawRectangle(HoverOverlay, HoverPen, _hoveredBox.Bounds);
            }
        }

        /// <summary>
        /// Lays out one level with PickVisible and Squarify, then draws each tile as free space, an
        /// expanded folder (recursing into its own children), a flat folder or a file. Depth is 1
        /// for the view's children and rises by one per nested level.
        /// </summary>
        private void RenderTreemapChildren(DrawingContext dc, List<SpaceNode> children, Rect bounds, int depth,
            Brush[] folderFills, Brush[] folderHeaders, Pen folderPen)
        {
            if (bounds.Width < 6 || bounds.Height < 6 || children == null || children.Count == 0) return;
            var visible = PickVisible(children, bounds);
            var tiles = Squarify(visible, bounds);

            for (int i = 0; i < tiles.Count; i++)
            {
                var (node, rect) = tiles[i];
                // Tiles smaller than 5 pixels in either direction are neither drawn nor
                // hit-testable.
                if (rect.Width < 5 || rect.Height < 5) continue;

                // The 0.75-pixel inset leaves a visible gap between neighbouring tiles when the
                // tile is big enough to spare it.
                var innerRect = (rect.Width > 6 && rect.Height > 6)
                    ? new Rect(rect.X + 0.75, rect.Y + 0.75, rect.Width - 1.5, rect.Height - 1.5)
                    : rect;

                // A folder is expanded only while depth is below MaxDepth and its tile leaves room
                // for a header and content: with MaxDepth 3, tiles at depths 1 and 2 can expand
                // and depth-3 tiles are always drawn flat.
                bool goDeeper = node.IsDirectory && depth < _maxDepth && node.Children != null
                                && node.Children.Count > 0 && innerRect.Width >= 56 && innerRect.Height >= 44;

                // Recorded before any recursion, so a container always precedes its nested tiles
                // in _hitBoxes, which HitTestBox's backward scan depends on.
                _hitBoxes.Add(new LayoutBox { Bounds = innerRect, Node = node, Depth = depth, IsContainer = goDeeper });

                if (node.IsFreeSpace)
                {
                    dc.DrawRectangle(FreeSpaceFill, FreeSpacePen, innerRect);
                    DrawLeafLabel(dc, innerRect, node.Name, StorageToolsService.FormatBytes(node.Bytes), Color.FromRgb(0x12, 0x38, 0x1E));
                    continue;
                }

                if (goDeeper)
                {
                    // Depth 1 uses palette index 1, because index 0 is the chart background behind
                    // the view's children; depth 5 and beyond reuse index 4.
                    int cIdx = Math.Min(depth, folderFills.Length - 1);
                    dc.DrawRectangle(folderFills[cIdx], folderPen, innerRect);
                    // Header height is 22% of the tile height bounded to 15..19 pixels: a 44-pixel
                    // tile gets 15 (9.68 raised), a 100-pixel tile gets 19 (22 lowered).
                    double hdrH = Math.Min(19.0, Math.Max(15.0, innerRect.Height * 0.22));
                    var hdrRect = new Rect(innerRect.X + 1, innerRect.Y + 1, Math.Max(0, innerRect.Width - 2), hdrH);
                    dc.DrawRectangle(folderHeaders[cIdx], null, hdrRect);
                    var title = $"{node.Name} — {node.SizeText}";
                    DrawHeaderLabel(dc, new Rect(innerRect.X + 5, innerRect.Y + 1, Math.Max(0, innerRect.Width - 10), hdrH), title, false);
                    // Nested content sits below the header with a 3-pixel margin, and recursion
                    // happens only if at least 12×12 pixels remain.
                    var childContent = new Rect(innerRect.X + 3, innerRect.Y + hdrH + 2, Math.Max(0, innerRect.Width - 6), Math.Max(0, innerRect.Height - hdrH - 5));
                    if (childContent.Width >= 12 && childContent.Height >= 12)
                    {
                        var filteredKids = node.Children.Where(c => c.Bytes > 0).ToList();
                        RenderTreemapChildren(dc, filteredKids, childContent, depth + 1, folderFills, folderHeaders, folderPen);
                    }
                    continue;
                }

                // Folders that are not expanded are drawn like files, with cushion shading and a
                // label, but still zoom on double-click because they are directories.
                if (node.IsDirectory)
                {
                    int cIdx = Math.Min(depth, folderFills.Length - 1);
                    dc.DrawRectangle(folderFills[cIdx], folderPen, innerRect);
                    if (innerRect.Width > 10 && innerRect.Height > 10)
                        dc.DrawRectangle(CushionBrush, null, innerRect);
                    if (innerRect.Width > 8 && innerRect.Height > 8)
                        dc.DrawRectangle(null, InnerHighlightPen, new Rect(innerRect.X + 1, innerRect.Y + 1, innerRect.Width - 2, innerRect.Height - 2));
                    DrawLeafLabel(dc, innerRect, node.Name, node.SizeText, Color.FromRgb(0x0F, 0x17, 0x2A));
                    continue;
                }

                // File — color by extension if enabled, otherwise uniform blue.
                var fileBrush = GetFileBrush(node);
                dc.DrawRectangle(fileBrush, FileBorderPen, innerRect);
                if (innerRect.Width > 10 && innerRect.Height > 10)
                    dc.DrawRectangle(CushionBrush, null, innerRect);
                if (innerRect.Width > 8 && innerRect.Height > 8)
                    dc.DrawRectangle(null, InnerHighlightPen, new Rect(innerRect.X + 1, innerRect.Y + 1, innerRect.Width - 2, innerRect.Height - 2));
                DrawLeafLabel(dc, innerRect, node.Name, node.SizeText, Color.FromRgb(0x0F, 0x17, 0x2A));
            }
        }

        /// <summary>
        /// Keeps items, largest first, whose proportional area in bounds would be at least 36
        /// square pixels, up to 300 of them, and merges the rest into one group node. Example: in
        /// 600×400 = 240000 px² with 10 GB total, a 1 MB item expects about 23.4 px² and is merged,
        /// while a 100 MB item expects about 2344 px² and is kept.
        /// </summary>
        private static List<SpaceNode> PickVisible(List<SpaceNode> children, Rect bounds)
        {
            var sorted = children.Where(c => c.Bytes > 0).OrderByDescending(c => c.Bytes).ToList();
            double area = 0;
            foreach (var c in sorted) area += c.Bytes;
            // With no positive sizes there is nothing to scale, so the empty sorted list is
            // returned.
            if (area <= 0) return sorted;
            double boundsArea = bounds.Width * bounds.Height;

            var keep = new List<SpaceNode>();
            long lumpBytes = 0;
            long lumpFiles = 0;
            int dropped = 0;
            foreach (var c in sorted)
            {
                if (keep.Count < 300)
                {
                    // Expected area is measured against the total of all items, so once one item
                    // falls below the threshold every smaller item after it does too.
                    double expected = boundsArea * c.Bytes / area;
                    if (expected >= 36.0)
                    {
                        keep.Add(c);
                        continue;
                    }
                }
                lumpBytes += c.Bytes;
                // Folders and existing groups add their own FileCount to the merged count; a plain
                // file adds one.
                lumpFiles += c.IsDirectory || c.IsGroupedSmallFiles ? c.FileCount : 1;
                dropped++;
            }
            // A single leftover item is added back as itself, since a group of one would only hide
            // its name.
            if (dropped == 1)
            {
                keep.Add(sorted.First(c => !keep.Contains(c)));
            }
            else if (dropped > 1)
            {
                // The group node takes the parent's path so OpenInExplorer opens that folder; it
                // is not a directory, so it cannot be zoomed, and a fresh instance is built on
                // every render.
                keep.Add(new SpaceNode
                {
                    Name = LanguageManager.IsEnglish ? $"({dropped:N0} smaller items)" : $"({dropped:N0} mục nhỏ khác)",
                    FullPath = sorted[0].Parent?.FullPath ?? "",
                    IsGroupedSmallFiles = true,
                    Bytes = lumpBytes,
                    FileCount = lumpFiles,
                    Extension = ".other",
                    Parent = sorted[0].Parent
                });
            }
            return keep;
        }

        /// <summary>
        /// Grouped nodes come first, then the uniform brush when color by type is off, and
        /// otherwise an exact, case-sensitive comparison of the extension string against fixed
        /// lists, with unlisted extensions using the uniform brush.
        /// </summary>
        private Brush GetFileBrush(SpaceNode node)
        {
            if (node.IsGroupedSmallFiles)
            {
                return FileSmallGroupBrush;
            }

            if (!_colorByType)
            {
                return FileBlueBrush;
            }

            var ext = node.Extension ?? "";
            switch (ext)
            {
                case ".mp4":
                case ".mkv":
                case ".avi":
                case ".mov":
                case ".wmv":
                case ".webm":
                    return TypeVideoBrush;
                case ".mp3":
                case ".wav":
                case ".flac":
                case ".aac":
                case ".ogg":
                case ".m4a":
                    return TypeAudioBrush;
                case ".zip":
                case ".rar":
                case ".7z":
                case ".iso":
                case ".tar":
                case ".gz":
                case ".vhd":
                case ".vhdx":
                    return TypeArchiveBrush;
                case ".exe":
                case ".msi":
                case ".dll":
                case ".sys":
                case ".bat":
                case ".cmd":
                    return TypeExeBrush;
                case ".pdf":
                case ".doc":
                case ".docx":
                case ".xls":
                case ".xlsx":
                case ".ppt":
                case ".pptx":
                case ".txt":
                case ".md":
                    return TypeDocBrush;
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".gif":
                case ".webp":
                case ".bmp":
                case ".svg":
                case ".psd":
                    return TypeImageBrush;
                default:
                    return FileBlueBrush;
            }
        }

        /// <summary>
        /// Turns byte counts into pixel areas proportional to their share of bounds, then fills the
        /// rectangle row by row: items join the current row while that does not make its worst
        /// aspect ratio worse, and otherwise the row is placed along the shorter side and the next
        /// row starts in what is left. Example: 100×100 with sizes 2:1:1 gives areas 5000, 2500,
        /// 2500 and tiles at (0,0,50,100), (50,0,50,50) and (50,50,50,50).
        /// </summary>
        private static List<(SpaceNode node, Rect rect)> Squarify(List<SpaceNode> items, Rect bounds)
        {
            var result = new List<(SpaceNode, Rect)>(items.Count);
            if (items.Count == 0 || bounds.Width <= 0 || bounds.Height <= 0) return result;

            double total = 0;
            for (int i = 0; i < items.Count; i++) total += Math.Max(0, items[i].Bytes);
            if (total <= 0) return result;

            double boundsArea = bounds.Width * bounds.Height;
            var areas = new double[items.Count];
            for (int i = 0; i < items.Count; i++)
                areas[i] = Math.Max(0, items[i].Bytes) / total * boundsArea;

            Rect remaining = bounds;
            var rowIndices = new List<int>();
            double rowSum = 0;
            int i2 = 0;

            while (i2 < items.Count)
            {
                // Once the leftover space is under a pixel in either direction, the remaining
                // items get no tile.
                if (remaining.Width < 1 || remaining.Height < 1) break;
                double shortSide = Math.Min(remaining.Width, remaining.Height);
                double itemArea = areas[i2];
                // Areas of 0.01 px² or less are skipped outright and produce no tile.
                if (itemArea <= 0.01) { i2++; continue; }

                if (rowIndices.Count == 0)
                {
                    rowIndices.Add(i2);
                    rowSum = itemArea;
                    i2++;
                    continue;
                }

                // Both ratios are measured against the current shorter side; in the example above
                // the first row [5000] scores 2 and adding 2500 scores 2.25, so the row is closed.
                double currentRatio = WorstAspectRatio(rowIndices, areas, rowSum, shortSide);
                rowIndices.Add(i2);
                if (WorstAspectRatio(rowIndices, areas, rowSum + itemArea, shortSide) <= currentRatio)
                {
                    rowSum += itemArea;
                    i2++;
                }
                else
                {
                    // The item is removed from the row again and i2 is not advanced, so the same
                    // item starts the next row.
                    rowIndices.RemoveAt(rowIndices.Count - 1);
                    remaining = LayoutRow(items, areas, rowIndices, rowSum, remaining, result);
                    rowIndices.Clear();
                    rowSum = 0;
                }
            }

            // Places the last open row, which the loop never flushes on its own.
            if (rowIndices.Count > 0 && remaining.Width >= 0.5 && remaining.Height >= 0.5)
            {
                LayoutRow(items, areas, rowIndices, rowSum, remaining, result);
            }
            return result;
        }

        /// <summary>
        /// For a row of total area s laid against side w, its worst rectangle's aspect ratio is
        /// max(w²·largest / s², s² / (w²·smallest)); degenerate input yields double.MaxValue so
        /// such a row never looks better.
        /// </summary>
        private static double WorstAspectRatio(List<int> row, double[] areas, double sumArea, double sideLength)
        {
            if (row.Count == 0 || sumArea <= 0 || sideLength <= 0) return double.MaxValue;
            double min = double.MaxValue, max = 0;
            for (int i = 0; i < row.Count; i++)
            {
                double a = areas[row[i]];
                if (a < min) min = a;
                if (a > max) max = a;
            }
            if (min <= 0) return double.MaxValue;
            double sumSq = sumArea * sumArea;
            double side2 = sideLength * sideLength;
            return Math.Max(side2 * max / sumSq, sumSq / (side2 * min));
        }

        /// <summary>
        /// When the rectangle is at least as wide as it is tall, the row becomes a column at its
        /// left edge sumArea / height wide with items stacked downward; otherwise it becomes a
        /// strip across the top with items placed rightward. Each item's length follows its share
        /// of the row, and the rectangle left over is returned for the next row.
        /// </summary>
        private static Rect LayoutRow(List<SpaceNode> items, double[] areas, List<int> row, double sumArea, Rect rect, List<(SpaceNode, Rect)> output)
        {
            bool horizontal = rect.Width >= rect.Height;
            double side = horizontal ? rect.Height : rect.Width;
            double rowDepth = side > 0 ? sumArea / side : 0;

            if (horizontal)
            {
                rowDepth = Math.Min(rect.Width, Math.Max(0, rowDepth));
                double y = rect.Y;
                for (int k = 0; k < row.Count; k++)
                {
                    int idx = row[k];
                    // The last item takes all remaining length, so rounding never leaves a gap at
                    // the end of the row.
                    double itemH = k == row.Count - 1
                        ? Math.Max(0, rect.Bottom - y)
                        : (sumArea > 0 ? rect.Height * (areas[idx] / sumArea) : 0);
                    itemH = Math.Min(Math.Max(0, rect.Bottom - y), itemH);
                    output.Add((items[idx], new Rect(rect.X, y, rowDepth, itemH)));
                    y += itemH;
                }
                return new Rect(rect.X + rowDepth, rect.Y, Math.Max(0, rect.Width - rowDepth), rect.Height);
            }
            else
            {
                rowDepth = Math.Min(rect.Height, Math.Max(0, rowDepth));
                double x = rect.X;
                for (int k = 0; k < row.Count; k++)
                {
                    int idx = row[k];
                    double itemW = k == row.Count - 1
                        ? Math.Max(0, rect.Right - x)
                        : (sumArea > 0 ? rect.Width * (areas[idx] / sumArea) : 0);
                    itemW = Math.Min(Math.Max(0, rect.Right - x), itemW);
                    output.Add((items[idx], new Rect(x, rect.Y, itemW, rowDepth)));
                    x += itemW;
                }
                return new Rect(rect.X, rect.Y + rowDepth, rect.Width, Math.Max(0, rect.Height - rowDepth));
            }
        }

        /// <summary>
        /// Skipped below 32×12 pixels; the text is passed through translation, kept to one line
        /// with an ellipsis, and centered vertically, at 12 pt for the root header and 11.2 pt for
        /// nested folders.
        /// </summary>
        private void DrawHeaderLabel(DrawingContext dc, Rect rect, string text, bool isRoot)
        {
            if (rect.Width < 32 || rect.Height < 12) return;
            text = LanguageManager.Translate(text ?? "");
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var ft = new FormattedText(
                text,
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, UiBoldTypeface,
                isRoot ? 12.0 : 11.2,
                Freeze(new SolidColorBrush(Color.FromRgb(0x0F, 0x17, 0x2A))), dpi)
            {
                MaxTextWidth = Math.Max(1, rect.Width),
                MaxTextHeight = Math.Max(1, rect.Height),
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            dc.DrawText(ft, new Point(rect.X, rect.Y + Math.Max(0, (rect.Height - ft.Height) / 2)));
        }

        /// <summary>
        /// Skipped below 38×20 pixels; tiles at least 36 pixels tall show name and size on two
        /// lines. Font size steps with tile size: 14 pt from 160×70, 12.5 pt from 90×44, else 11
        /// pt, so a 100×50 tile gets two lines at 12.5 pt.
        /// </summary>
        private void DrawLeafLabel(DrawingContext dc, Rect rect, string name, string sizeText, Color fg)
        {
            if (rect.Width < 38 || rect.Height < 20) return;
            name = LanguageManager.Translate(name ?? "");
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            double textBlockWidth = Math.Max(1, rect.Width - 6);
            var brush = Freeze(new SolidColorBrush(fg));
            var ft = new FormattedText(
                rect.Height >= 36 ? $"{name}\n{sizeText}" : name,
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                UiBoldTypeface,
                rect.Width >= 160 && rect.Height >= 70 ? 14.0 : (rect.Width >= 90 && rect.Height >= 44 ? 12.5 : 11.0),
                brush, dpi)
            {
                MaxTextWidth = textBlockWidth,
                MaxTextHeight = Math.Max(1, rect.Height - 4),
                MaxLineCount = rect.Height >= 36 ? 2 : 1,
                Trimming = TextTrimming.CharacterEllipsis,
                TextAlignment = TextAlignment.Center
            };
            // Centered vertically but never closer than 2 pixels to the top when the text is
            // taller than the tile.
            double textY = rect.Y + Math.Max(2, (rect.Height - ft.Height) / 2);
            dc.DrawText(ft, new Point(rect.X + 3, textY));
        }

        /// <summary>
        /// Text wraps to the width minus 40 (never below 60) starting 20 pixels in, so it is
        /// centered horizontally, and sits at least 10 pixels below the top.
        /// </summary>
        private void DrawCenteredPrompt(DrawingContext dc, Rect rect, string message)
        {
            message = LanguageManager.Translate(message ?? "");
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var ft = new FormattedText(
                message,
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, UiBoldTypeface, 14.0,
                ThemeMutedText ?? Freeze(new SolidColorBrush(Color.FromRgb(0x47, 0x55, 0x69))), dpi)
            {
                MaxTextWidth = Math.Max(60, rect.Width - 40),
                TextAlignment = TextAlignment.Center
            };
            dc.DrawText(ft, new Point(rect.X + 20, rect.Y + Math.Max(10, (rect.Height - ft.Height) / 2)));
        }

        /// <summary>
        /// The first pass returns the innermost non-container tile under the point, or a container
        /// only when the point is within 20 pixels of its top, its header band. The second pass
        /// catches points in a container's body that no nested tile covers, such as gaps or skipped
        /// items, and returns the deepest container there.
        /// </summary>
        private LayoutBox? HitTestBox(Point pt)
        {
            // Prefer the deepest non-container box first (so clicks on leaves hit leaves).
            for (int i = _hitBoxes.Count - 1; i >= 0; i--)
            {
                var b = _hitBoxes[i];
                if (!b.Bounds.Contains(pt)) continue;
                if (!b.IsContainer) return b;
                if (pt.Y <= b.Bounds.Y + 20) return b;
            }
            for (int i = _hitBoxes.Count - 1; i >= 0; i--)
            {
                if (_hitBoxes[i].Bounds.Contains(pt)) return _hitBoxes[i];
            }
            return null;
        }

        /// <summary>
        /// Returns early while the pointer stays in the same box, so the tooltip and the repaint
        /// happen only when the hovered tile changes.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            var box = HitTestBox(e.GetPosition(this));
            if (ReferenceEquals(box, _hoveredBox)) return;
            _hoveredBox = box;
            InvalidateVisual();
            if (box?.Node != null)
            {
                var n = box.Node;
                // The percentage uses the unfiltered view's size: a 2 GB tile in an 8 GB view
                // shows 25.0%.
                var pct = ViewNode != null && ViewNode.Bytes > 0 ? (100.0 * n.Bytes / ViewNode.Bytes) : 0.0;
                _tip.Content = LanguageManager.IsEnglish
                    ? $"{LanguageManager.Translate(n.Name)}\n" +
                      $"Type: {(n.IsFreeSpace ? "Free space on drive" : n.IsDirectory ? $"Folder ({n.FileCount:N0} files, {n.FolderCount:N0} subfolders)" : n.IsGroupedSmallFiles ? $"Group of {n.FileCount:N0} small files in folder" : "File (" + (string.IsNullOrEmpty(n.Extension) ? "no extension" : n.Extension) + ")")}\n" +
                      $"Size: {n.SizeText} ({pct:0.0}% of current branch)\n" +
                      $"Path: {n.FullPath}" + (n.IsDirectory ? "\n\nDouble-click to zoom into this folder · Right-click for menu" : "\n\nDouble-click to reveal file in Explorer · Right-click for menu")
                    : $"{n.Name}\n" +
                      $"Loại: {(n.IsFreeSpace ? "Dung lượng trống trên ổ đĩa" : n.IsDirectory ? $"Thư mục ({n.FileCount:N0} tệp, {n.FolderCount:N0} thư mục con)" : n.IsGroupedSmallFiles ? $"Nhóm {n.FileCount:N0} tệp nhỏ trong cùng thư mục" : "Tệp tin (" + (string.IsNullOrEmpty(n.Extension) ? "không đuôi" : n.Extension) + ")")}\n" +
                      $"Dung lượng: {n.SizeText} ({pct:0.0}% nhánh đang xem)\n" +
                      $"Đường dẫn: {n.FullPath}" + (n.IsDirectory ? "\n\nNhấp đúp chuột để phóng to vào thư mục này · Chuột phải để mở menu" : "\n\nNhấp đúp chuột để mở vị trí tệp trong Explorer · Chuột phải để mở menu");
                // Opened explicitly because the tooltip is not attached to the element, and
                // NodeHovered follows so the host can mirror the hover.
                _tip.IsOpen = true;
                NodeHovered?.Invoke(n);
            }
            else
            {
                _tip.IsOpen = false;
                NodeHovered?.Invoke(null);
            }
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Repaints only if something was hovered, which removes the overlay.
            if (_hoveredBox != null) { _hoveredBox = null; InvalidateVisual(); }
            _tip.IsOpen = false;
        }

        /// <summary>
        /// Takes focus, selects the clicked tile and raises NodeSelected on every click; on a
        /// double-click the first click has already selected the tile.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Focus();
            var pt = e.GetPosition(this);
            var box = HitTestBox(pt);
            if (box?.Node == null) return;
            _selectedNode = box.Node;
            InvalidateVisual();
            NodeSelected?.Invoke(_selectedNode);

            if (e.ClickCount == 2)
            {
                // Folders zoom through ResolveLive so a filtered copy maps to the live node;
                // grouped nodes are not directories and open their parent folder in Explorer; free
                // space does nothing.
                if (box.Node.IsDirectory) ZoomInto(ResolveLive(box.Node));
                else if (!box.Node.IsFreeSpace) OpenInExplorer(box.Node);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Each wheel event with Ctrl changes the depth by exactly one whatever the delta, clamped
        /// by MaxDepth; without Ctrl the event is left unhandled.
        /// </summary>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                MaxDepth = _maxDepth + (e.Delta > 0 ? 1 : -1);
                StatusMessage?.Invoke($"Độ sâu hiển thị bản đồ khối: {_maxDepth} cấp.");
                e.Handled = true;
            }
        }

        private void OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            var pt = e.GetPosition(this);
            var box = HitTestBox(pt);
            // A right click outside any tile acts on the viewed node.
            var node = box?.Node ?? ViewNode;
            if (node == null) return;
            _selectedNode = node;
            InvalidateVisual();
            NodeSelected?.Invoke(node);

            // A new menu is built each time, so its items reflect the node and navigation state at
            // the moment of the click.
            var menu = new ContextMenu();
            if (node.IsDirectory && !ReferenceEquals(node, ViewNode))
            {
                var zoomItem = new MenuItem
                {
                    Header = LanguageManager.IsEnglish
                        ? $"Zoom into \"{node.Name}\" ({node.SizeText})"
                        : $"Phóng to vào \"{node.Name}\" ({node.SizeText})"
                };
                zoomItem.Click += (s, a) => ZoomInto(ResolveLive(node));
                menu.Items.Add(zoomItem);
            }
            if (CanGoUp)
            {
                var upItem = new MenuItem { Header = "Lên thư mục cha 1 cấp" };
                upItem.Click += (s, a) => GoUp();
                menu.Items.Add(upItem);
            }
            if (!node.IsFreeSpace)
            {
                var openItem = new MenuItem { Header = "Mở vị trí trong File Explorer" };
                openItem.Click += (s, a) => OpenInExplorer(node);
                menu.Items.Add(openItem);

                var copyItem = new MenuItem { Header = "Sao chép đường dẫn & dung lượng" };
                copyItem.Click += (s, a) =>
                {
                    // Setting the clipboard can throw while another process holds it; the error is
                    // ignored and no status is sent.
                    try { System.Windows.Clipboard.SetText(node.FullPath + " (" + node.SizeText + ")"); StatusMessage?.Invoke("Đã sao chép vào Clipboard: " + node.FullPath); }
                    catch { /* clipboard busy */ }
                };
                menu.Items.Add(copyItem);

                // Grouped nodes and the root are left out, since a group is no single entry on
                // disk and the root is the whole scanned location.
                if (!node.IsGroupedSmallFiles && !ReferenceEquals(node, _rootNode))
                {
                    menu.Items.Add(new Separator());
                    var recycleItem = new MenuItem
                    {
                        Header = "Chuyển vào Thùng rác Windows (có xác nhận)..."
                    };
                    recycleItem.Click += (s, a) => RecycleNodeWithConfirmation(node);
                    menu.Items.Add(recycleItem);
                }
            }
            menu.PlacementTarget = this;
            menu.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// Folders and grouped nodes, whose path is their parent folder, go to
        /// ShellLaunch.OpenFolder, and files to ShellLaunch.SelectInExplorer, each only if the path
        /// exists; any exception is swallowed.
        /// </summary>
        public static void OpenInExplorer(SpaceNode node)
        {
            if (node == null || string.IsNullOrEmpty(node.FullPath)) return;
            try
            {
                if (node.IsDirectory || node.IsGroupedSmallFiles)
                {
                    if (Directory.Exists(node.FullPath))
                        ShellLaunch.OpenFolder(node.FullPath);
                }
                else if (File.Exists(node.FullPath))
                {
                    ShellLaunch.SelectInExplorer(node.FullPath);
                }
            }
            catch { /* best-effort, no exception propagates to UI */ }
        }

        /// <summary>
        /// Set while a deletion runs so a second menu click during the await cannot start another
        /// one.
        /// </summary>
        private bool _recycleBusy;

        /// <summary>
        /// Asks for confirmation, lets ToolsWindow.ConfirmIfNoRecycleBin switch to permanent
        /// deletion or cancel, deletes through RunStaAsync, and then removes the node from the
        /// in-memory tree. Being async void, it catches its own exceptions and shows them in an
        /// alert.
        /// </summary>
        private async void RecycleNodeWithConfirmation(SpaceNode node)
        {
            if (node == null || node.IsFreeSpace || node.IsGroupedSmallFiles || _recycleBusy) return;
            var owner = Window.GetWindow(this);
            var kind = node.IsDirectory ? "thư mục" : "tệp tin";
            var message = $"Tên {kind}: {node.Name}\nDung lượng: {node.SizeText}\nĐường dẫn: {node.FullPath}\n\nMục này sẽ được chuyển vào Thùng rác Windows (có thể khôi phục lại từ Recycle Bin nếu cần).";
            bool ok = ToolsFluentDialog.ShowConfirm(
                owner,
                "Xác nhận chuyển vào Thùng rác",
                "Chuyển " + kind + " đã chọn vào Recycle Bin",
                message,
                "Chuyển vào Thùng rác",
                isDanger: true);
            if (!ok) return;

            // No Recycle Bin backend on this volume: offer permanent deletion instead.
            if (!ToolsWindow.ConfirmIfNoRecycleBin(owner, node.FullPath, out bool permanent)) return;

            _recycleBusy = true;
            try
            {
                // Path and type are copied into locals so the delegate passed to RunStaAsync does
                // not read the node.
                string path = node.FullPath;
                bool isDir = node.IsDirectory;
                var option = permanent ? RecycleOption.DeletePermanently : RecycleOption.SendToRecycleBin;
                bool gone = false;
                await ToolsWindow.RunStaAsync(() =>
                {
                    if (isDir)
                    {
                        // A path that is already gone leaves gone false, so no message is shown
                        // and the tree is not touched.
                        if (!Directory.Exists(path)) return;
                        // ThrowException means a cancel in a shell dialog raises an exception,
                        // which ends up in the alert below.
                        FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, option, UICancelOption.ThrowException);
                    }
                    else
                    {
                        if (!File.Exists(path)) return;
                        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, option, UICancelOption.ThrowException);
                    }
                    gone = true;
                });
                if (!gone) return;

                StatusMessage?.Invoke(permanent
                    ? LanguageManager.IsEnglish ? $"Permanently deleted \"{node.Name}\" ({node.SizeText})." : $"Đã xóa vĩnh viễn \"{node.Name}\" ({node.SizeText})."
                    : $"Đã chuyển \"{node.Name}\" ({node.SizeText}) vào Thùng rác.");
                // The node from the menu may be a filtered copy or from an earlier tree, so it is
                // resolved to the live node whose parent list is actually rendered.
                var live = ResolveLive(node);
                if (live.Parent?.Children != null)
                {
                    live.Parent.Children.Remove(live);
                    // Every ancestor up to the root loses the removed size, floored at zero:
                    // deleting a 2 GB file two folders deep lowers its folder, that folder's
                    // parent and the root by 2 GB each.
                    for (SpaceNode? up = live.Parent; up != null; up = up.Parent)
                    {
                        up.Bytes = Math.Max(0, up.Bytes - live.Bytes);
                    }
                    InvalidateVisual();
                    // Raised even though the view is unchanged, so the host can refresh totals
                    // that depend on the tree.
                    ViewNodeChanged?.Invoke(ViewNode);
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message, including a cancel from the shell dialog, in a
                // danger-styled alert.
                ToolsFluentDialog.ShowAlert(
                    owner,
                    "Thùng rác Windows",
                    "Không thể chuyển mục này vào Thùng rác",
                    ex.Message,
                    isDanger: true);
            }
            finally { _recycleBusy = false; }
        }
    }
}
