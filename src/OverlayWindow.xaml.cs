/*
 * Draws remote pointers, freehand ink, shapes and text labels on the Root canvas of a
 * click-through window pinned topmost over one monitor. Every incoming BridgeMessage carries 0..1
 * coordinates that Norm scales to the canvas size at the moment it arrives. Per-user state lives
 * in case-insensitive dictionaries keyed by the sender's user name, or "ctrl" when it is null.
 * Kept ink sits in _allInk and kept shapes and text in _allMarks, which EraseAt and ClearInk walk.
 * Other items remove themselves through FadeAndRemove. Win32 styles are applied in
 * SourceInitialized, once the window handle exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;

namespace SolnoVia;

/// <summary>
/// The per-monitor transparent click-through overlay. Owns all the drawing state for its
/// monitor: per-user arrows (pose), per-user live strokes + freehand marks, snap shapes and
/// text labels. Everything is normalized 0..1 → this window's pixels.
/// </summary>
public partial class OverlayWindow : Window
{
    // Transient content fades after this long.
    private static readonly TimeSpan TransientLifetime = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Each pose update restarts a timer of this length, so a pointer goes transparent 3.5 s after
    /// its last update.
    /// </summary>
    private static readonly TimeSpan CursorIdle = TimeSpan.FromSeconds(3.5);
    /// <summary>
    /// Static, so all overlay windows share it. It is keyed by the raw colour string, or the
    /// fallback, and entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> BrushCache = [];

    private MonitorBounds _bounds;

    /// <summary>
    /// The handle-dependent styling waits for SourceInitialized, because no HWND exists while the
    /// constructor runs.
    /// </summary>
    public OverlayWindow(MonitorBounds bounds)
    {
        _bounds = bounds;
        InitializeComponent();
        SourceInitialized += OnSourceInitialized;
    }

    /// <summary>
    /// Before the window is loaded this only updates the field, and PositionOverMonitor is not
    /// called.
    /// </summary>
    public void Retarget(MonitorBounds bounds)
    {
        _bounds = bounds;
        if (IsLoaded) PositionOverMonitor();
    }

    // ------------------------------------------------- window setup (interop)

    private const int GWL_EXSTYLE = -20;
    /// <summary>
    /// Win32 extended-style bits, OR'd into the existing style in OnSourceInitialized.
    /// </summary>
    private const int WS_EX_LAYERED = 0x00080000;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    /// <summary>
    /// Passed as the insert-after handle, this puts the window in the topmost z-order band.
    /// </summary>
    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        // The handle exists by now because SourceInitialized fires after the HWND is created.
        var hwnd = new WindowInteropHelper(this).Handle;
        // Click-through (input goes to the window underneath), hide from
        // alt-tab/taskbar, never activate. Layered is required for WS_EX_TRANSPARENT to work.
        int style = GetWindowLong(hwnd, GWL_EXSTYLE);
        // OR-ing keeps every style bit already set and only adds the four listed.
        style |= WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
        SetWindowLong(hwnd, GWL_EXSTYLE, style);
        PositionOverMonitor();
    }

    /// <summary>Positions and sizes the window over its monitor as topmost, without
    /// activating it.</summary>
    private void PositionOverMonitor()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        // SetWindowPos takes the monitor bounds as integer screen coordinates. SWP_NOACTIVATE
        // keeps focus with the user's current window, and SWP_SHOWWINDOW makes the overlay
        // visible.
        SetWindowPos(hwnd, HWND_TOPMOST, _bounds.Left, _bounds.Top,
            _bounds.Width, _bounds.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    // ---------------------------------------------------------- cursor pose

    private sealed class CursorVisual
    {
        public required Path Arrow;
        public required Border LabelChip;
        public required TextBlock Label;
        /// <summary>
        /// Created lazily on the first pose for that user and reused afterwards.
        /// </summary>
        public DispatcherTimer? IdleTimer;
    }

    /// <summary>
    /// The comparer is case-insensitive, so users "A" and "a" share one pointer. Entries are never
    /// removed, so a pointer only hides through its idle fade.
    /// </summary>
    private readonly Dictionary<string, CursorVisual> _cursors = new(StringComparer.OrdinalIgnoreCase);

    public void ApplyCursor(BridgeMessage m)
    {
        var p = Norm(m.X, m.Y);
        var who = m.User ?? "ctrl";
        if (!_cursors.TryGetValue(who, out var cv)) { cv = CreateCursor(); _cursors[who] = cv; }

        var brush = Brush(m.Color, "#f472b6");
        cv.Arrow.Fill = brush;
        cv.LabelChip.Background = brush;
        // A message without a label keeps the earlier text, and the chip stays collapsed until
        // some label has arrived.
        if (!string.IsNullOrWhiteSpace(m.Label)) cv.Label.Text = m.Label;
        cv.LabelChip.Visibility = string.IsNullOrWhiteSpace(cv.Label.Text) ? Visibility.Collapsed : Visibility.Visible;

        cv.Arrow.Opacity = 1;
        cv.LabelChip.Opacity = 1;
        // The arrow path starts at 0,0, so this puts its tip on the point. The chip's 18,16 offset
        // clears the arrow's roughly 12×18 px outline.
        Canvas.SetLeft(cv.Arrow, p.X);
        Canvas.SetTop(cv.Arrow, p.Y);
        Canvas.SetLeft(cv.LabelChip, p.X + 18);
        Canvas.SetTop(cv.LabelChip, p.Y + 16);

        if (m.Click == 1) SpawnRipple(p, brush);

        // Idle fade: the cursor hides once no pose update has arrived for a while.
        (cv.IdleTimer ??= NewTimer(CursorIdle, () =>
        {
            cv.Arrow.Opacity = 0;
            cv.LabelChip.Opacity = 0;
        })).Stop();
        cv.IdleTimer.Start();
    }

    // ------------------------------------------------------------ ink (lines)

    private readonly Dictionary<string, Polyline> _activeStrokes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds both kept and fading strokes. A fading stroke leaves this list only when its fade
    /// completes.
    /// </summary>
    private readonly List<Polyline> _allInk = [];   // ink polylines for erase + clear
    /// <summary>
    /// Only kept shapes and text are stored here, each tagged with MarkAnchors for erase
    /// hit-testing.
    /// </summary>
    private readonly List<FrameworkElement> _allMarks = [];

    public void ApplyInk(BridgeMessage m)
    {
        var who = m.User ?? "ctrl";
        var p = Norm(m.X, m.Y);
        // A new polyline starts on Start==1 or when the user has no open stroke. A Start in
        // mid-stroke leaves the old line in _allInk and only replaces the dictionary entry.
        if (m.Start == 1 || !_activeStrokes.TryGetValue(who, out var line))
        {
            line = new Polyline
            {
                Stroke = Brush(m.Color, "#f472b6"),
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
                Tag = (m.Persist == 1),   // persist point-path ink
            };
            Root.Children.Add(line);
            _allInk.Add(line);
            _activeStrokes[who] = line;
        }
        // Points are stored in pixels at arrival time, so a later resize does not rescale existing
        // ink.
        line.Points.Add(p);
    }

    /// <summary>
    /// An unknown user is ignored. A kept line stays until EraseAt or ClearInk, while any other
    /// line fades over 500 ms and then leaves _allInk.
    /// </summary>
    public void EndInk(string? user)
    {
        var who = user ?? "ctrl";
        if (!_activeStrokes.TryGetValue(who, out var line)) return;
        _activeStrokes.Remove(who);
        if (line.Tag is bool persist && !persist) FadeAndRemove(line, () => _allInk.Remove(line));
    }

    /// <summary>
    /// Transient shapes and text are not in _allMarks, so they keep fading on their own, and
    /// pointers are left in place. Iterating over copies lets the loops remove from the collections
    /// they walk.
    /// </summary>
    public void ClearInk()
    {
        foreach (var l in _allInk.ToList()) Root.Children.Remove(l);
        _allInk.Clear();
        _activeStrokes.Clear();
        foreach (var e in _allMarks.ToList()) Root.Children.Remove(e);
        _allMarks.Clear();
    }

    /// <summary>Erase: remove every persisted ink polyline / named mark with a
    /// point within 18px of the normalized (x,y).</summary>
    public void EraseAt(double nx, double ny)
    {
        // Each stored point is tested, not the segments between points, so a sparse line is hit
        // only near its recorded points.
        var p = Norm(nx, ny);
        const double r = 18;
        foreach (var line in _allInk.ToList())
            foreach (var pt in line.Points)
                if (Near(pt, p, r)) { Root.Children.Remove(line); _allInk.Remove(line); break; }
        // Marks are hit only at their two anchors. Text has both anchors at its top-left corner.
        foreach (var el in _allMarks.ToList())
            if (el.Tag is MarkAnchors a && (Near(a.A, p, r) || Near(a.B, p, r)))
                { Root.Children.Remove(el); _allMarks.Remove(el); }
    }

    /// <summary>
    /// Square test, not a circle. For q=(110,95), p=(100,100), r=18, dx=10 and dy=5 are both within
    /// 18, so the result is true.
    /// </summary>
    private static bool Near(Point q, Point p, double r) =>
        Math.Abs(q.X - p.X) <= r && Math.Abs(q.Y - p.Y) <= r;

    // ----------------------------------------------------- snap shapes / text

    public void AddShape(BridgeMessage m)
    {
        var a = Norm(m.Ax, m.Ay);
        var b = Norm(m.Bx, m.By);
        var brush = Brush(m.Color, "#f472b6");
        // Any other Kind, including null, falls back to a straight line.
        FrameworkElement? el = m.Kind switch
        {
            "rect" => BuildRect(a, b, brush),
            "ellipse" => BuildEllipse(a, b, brush),
            "arrow" => BuildArrow(a, b, brush),
            _ => BuildLine(a, b, brush),
        };
        if (el is null) return;
        Root.Children.Add(el);
        // Transient shapes wait 4 s, fade for 500 ms and are then removed. They are never tracked,
        // so erase and clear do not see them.
        if (m.Persist != 1) FadeAndRemove(el, null, TransientLifetime);
        else { el.Tag = new MarkAnchors(a, b); _allMarks.Add(el); }
    }

    public void AddText(BridgeMessage m)
    {
        // Blank text draws nothing.
        if (string.IsNullOrWhiteSpace(m.Text)) return;
        var p = Norm(m.X, m.Y);
        var tb = new TextBlock
        {
            Text = m.Text,
            Foreground = Brush(m.Color, "#f472b6"),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1, Opacity = 0.7 },
        };
        // The point marks the text's top-left corner.
        Canvas.SetLeft(tb, p.X);
        Canvas.SetTop(tb, p.Y);
        Root.Children.Add(tb);
        if (m.Persist != 1) FadeAndRemove(tb, null, TransientLifetime);
        else { tb.Tag = new MarkAnchors(p, p); _allMarks.Add(tb); }
    }

    private static Line BuildLine(Point a, Point b, Brush brush) => new()
    {
        X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
        Stroke = brush, StrokeThickness = 3,
        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Min and Abs let the two anchors be any opposite corners. For a=(300,200) and b=(100,250) the
    /// rectangle is placed at (100,200) with size 200×50.
    /// </summary>
    private static Rectangle BuildRect(Point a, Point b, Brush brush)
    {
        var r = new Rectangle
        {
            Width = Math.Abs(b.X - a.X),
            Height = Math.Abs(b.Y - a.Y),
            Stroke = brush, StrokeThickness = 3, IsHitTestVisible = false,
        };
        Canvas.SetLeft(r, Math.Min(a.X, b.X));
        Canvas.SetTop(r, Math.Min(a.Y, b.Y));
        return r;
    }

    /// <summary>
    /// Same bounding-box rule as BuildRect, so the ellipse fills that box.
    /// </summary>
    private static Ellipse BuildEllipse(Point a, Point b, Brush brush)
    {
        var e = new Ellipse
        {
            Width = Math.Abs(b.X - a.X),
            Height = Math.Abs(b.Y - a.Y),
            Stroke = brush, StrokeThickness = 3, IsHitTestVisible = false,
        };
        Canvas.SetLeft(e, Math.Min(a.X, b.X));
        Canvas.SetTop(e, Math.Min(a.Y, b.Y));
        return e;
    }

    /// <summary>
    /// The two head strokes are 14 px long, turned ±π/7 from the reversed shaft. For a=(0,0) and
    /// b=(100,0), angle is 0 and the strokes end at about (87.4, 6.1) and (87.4, -6.1).
    /// </summary>
    private static Path BuildArrow(Point a, Point b, Brush brush)
    {
        // Shaft + a single arrowhead at b.
        var geom = new StreamGeometry();
        using (var ctx = geom.Open())
        {
            ctx.BeginFigure(a, isFilled: false, isClosed: false);
            ctx.LineTo(b, isStroked: true, isSmoothJoin: false);
            double angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
            const double head = 14;
            var left = new Point(b.X - head * Math.Cos(angle - Math.PI / 7),
                                 b.Y - head * Math.Sin(angle - Math.PI / 7));
            var right = new Point(b.X - head * Math.Cos(angle + Math.PI / 7),
                                  b.Y - head * Math.Sin(angle + Math.PI / 7));
            // Each head stroke is its own figure starting at b, so both strokes begin at the tip.
            ctx.BeginFigure(b, isFilled: false, isClosed: false);
            ctx.LineTo(left, isStroked: true, isSmoothJoin: false);
            ctx.BeginFigure(b, isFilled: false, isClosed: false);
            ctx.LineTo(right, isStroked: true, isSmoothJoin: false);
        }
        // Freezing makes the geometry read-only, so WPF does not track it for changes.
        geom.Freeze();
        return new Path
        {
            Data = geom,
            Stroke = brush, StrokeThickness = 3,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false,
        };
    }

    // ------------------------------------------------------------ cursor art

    private CursorVisual CreateCursor()
    {
        // Pointer-arrow silhouette, hot pink fill + white stroke.
        var arrow = new Path
        {
            Data = Geometry.Parse("M0,0 L0,16 L4.5,12.5 L7.5,18.5 L10,17 L7,11 L12,11 Z"),
            Fill = Brushes.HotPink,
            Stroke = Brushes.White,
            StrokeThickness = 1,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 3, ShadowDepth = 1, Opacity = 0.6 },
        };

        var label = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
        };
        var chip = new Border
        {
            Child = label,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 2),
            Background = Brushes.HotPink,
            IsHitTestVisible = false,
        };

        // Z-index 1000 keeps pointers above ink, shapes and text, which use the default z-index of
        // 0.
        Root.Children.Add(arrow);
        Root.Children.Add(chip);
        Panel.SetZIndex(arrow, 1000);
        Panel.SetZIndex(chip, 1000);
        return new CursorVisual { Arrow = arrow, LabelChip = chip, Label = label };
    }

    /// <summary>
    /// The 14 px circle is offset by 7 so it is centred on p. The centred RenderTransformOrigin
    /// makes it scale 3.2× around p over 600 ms while it fades from 0.9 to 0.
    /// </summary>
    private void SpawnRipple(Point p, Brush brush)
    {
        var ripple = new Ellipse
        {
            Width = 14, Height = 14,
            Stroke = brush, StrokeThickness = 2,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        Canvas.SetLeft(ripple, p.X - 7);
        Canvas.SetTop(ripple, p.Y - 7);
        var scale = new ScaleTransform(1, 1);
        ripple.RenderTransform = scale;
        Root.Children.Add(ripple);
        var grow = new DoubleAnimation(1, 3.2, TimeSpan.FromMilliseconds(600));
        var fadeOut = new DoubleAnimation(0.9, 0, TimeSpan.FromMilliseconds(600));
        // The ripple is removed from Root when its fade completes.
        fadeOut.Completed += (_, _) => Root.Children.Remove(ripple);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        ripple.BeginAnimation(OpacityProperty, fadeOut);
    }

    // ----------------------------------------------------------------- helpers

    /// <summary>Normalized 0..1 + OUR monitor's width/height → this window's pixel coords.</summary>
    private Point Norm(double nx, double ny)
    {
        // If Root has not been laid out, the window size is used instead. For example, nx=0.25 on
        // a 1920 px wide canvas gives x=480, and a zero size maps every point to (0,0).
        double w = Root.ActualWidth > 0 ? Root.ActualWidth : ActualWidth;
        double h = Root.ActualHeight > 0 ? Root.ActualHeight : ActualHeight;
        return new Point(nx * w, ny * h);
    }

    /// <summary>
    /// BeginTime delays the 500 ms fade by after. On completion the element is removed and onDone
    /// runs.
    /// </summary>
    private void FadeAndRemove(UIElement el, Action? onDone, TimeSpan? after = null)
    {
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500))
        { BeginTime = after ?? TimeSpan.Zero };
        fade.Completed += (_, _) => { Root.Children.Remove(el); onDone?.Invoke(); };
        el.BeginAnimation(OpacityProperty, fade);
    }

    private DispatcherTimer NewTimer(TimeSpan interval, Action tick)
    {
        var t = new DispatcherTimer { Interval = interval };
        // Stopping inside Tick makes the timer one-shot until the next Start.
        t.Tick += (_, _) => { t.Stop(); tick(); };
        return t;
    }

    private static Brush Brush(string? hex, string fallback)
    {
        var key = string.IsNullOrWhiteSpace(hex) ? fallback : hex;
        if (BrushCache.TryGetValue(key, out var b)) return b;
        try
        {
            // An unparseable colour falls back to the fallback colour, which is then cached under
            // the bad key, so that key is never parsed again.
            b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(key));
        }
        catch
        {
            b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback));
        }
        // Frozen brushes are read-only, which lets one cached instance serve every element and
        // window.
        b.Freeze();
        BrushCache[key] = b;
        return b;
    }

    // Destructure-friendly record so named marks can store their two anchor points for erase hit-testing.
    private sealed record MarkAnchors(Point A, Point B);
}
