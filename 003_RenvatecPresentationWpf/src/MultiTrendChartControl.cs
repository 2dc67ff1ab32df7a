/*
 * Draws up to twelve task trend series as lines in one shared plot area, repainting from OnRender
 * on a timer and on every mouse interaction. Wheel and drag input change the zoom and pan fields,
 * and VisiblePoints turns these into a window over each series' newest 600 finite samples.
 * Rendering and the tooltip both call VisiblePoints, so they agree on which samples are shown. All
 * series share one vertical scale taken from the global minimum and maximum. Each series is
 * stretched across the full width by sample index, not by timestamp.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Renvatec.Presentation.Wpf;

/// <summary>WPF Visual 精简绘制多设备任务曲线，避免为每个布局更新创建 DrawingVisual。</summary>
public sealed class MultiTrendChartControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws when a new sequence is assigned; changes to samples inside the same
    /// tasks rely on the repaint timer instead.
    /// </summary>
    public static readonly DependencyProperty SeriesSourceProperty = DependencyProperty.Register(
        nameof(SeriesSource), typeof(IEnumerable<PollingTaskViewModel>), typeof(MultiTrendChartControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Indexed by a task's position in SeriesSource, and its length also caps how many tasks are
    /// considered, so a task past the twelfth is never drawn or listed in the tooltip.
    /// </summary>
    private static readonly Color[] SeriesColors = [Colors.DodgerBlue, Colors.OrangeRed, Colors.SeaGreen, Colors.MediumPurple, Colors.Goldenrod, Colors.DeepPink, Colors.Teal, Colors.SlateBlue, Colors.Brown, Colors.DarkCyan, Colors.Crimson, Colors.OliveDrab];
    /// <summary>
    /// Fraction from 0 to 1 choosing the window shown when zoomed: 0 shows the oldest retained
    /// samples and 1 the newest.
    /// </summary>
    private double _pan;
    /// <summary>
    /// Factor from 1 to 30 that divides each series' sample count to give the number of visible
    /// samples.
    /// </summary>
    private double _zoom = 1;
    private Point? _cursor;
    private Point? _dragStart;
    /// <summary>
    /// Pan value captured at mouse down, so each drag move is applied relative to it rather than
    /// accumulating.
    /// </summary>
    private double _dragPanStart;

    public MultiTrendChartControl()
    {
        Focusable = true;
        ClipToBounds = true;
        // Repaints every 500 ms at Background priority so newly polled samples appear even when no
        // property changes; the Unloaded handler stops the timer and Loaded starts it again.
        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, (_, _) => InvalidateVisual(), Dispatcher);
        timer.Start();
        Loaded += (_, _) => timer.Start();
        Unloaded += (_, _) => timer.Stop();
    }

    public IEnumerable<PollingTaskViewModel>? SeriesSource
    {
        get => (IEnumerable<PollingTaskViewModel>?)GetValue(SeriesSourceProperty);
        set => SetValue(SeriesSourceProperty, value);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each wheel notch multiplies or divides by 1.35, for example 1 to 1.35 to 1.8225. Zooming
        // out from 1 clamps back to exactly 1, and the pan reset then applies.
        _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.35 : 1 / 1.35), 1, 30);
        if (_zoom == 1) _pan = 0;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // A double click resets the view and does not start a drag.
        if (e.ClickCount == 2) { _zoom = 1; _pan = 0; InvalidateVisual(); return; }
        _dragStart = e.GetPosition(this);
        _dragPanStart = _pan;
        // Capture keeps moves arriving during a drag outside the control, and OnMouseLeave keeps
        // the cursor line while captured.
        CaptureMouse();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        _dragStart = null;
        ReleaseMouseCapture();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        _cursor = position;
        if (_dragStart is { } start && e.LeftButton == MouseButtonState.Pressed && _zoom > 1)
        {
            // Drag distance is a fraction of the width, and dragging left moves toward newer
            // samples. For example, with a width of 500 and a pan of 0.2, dragging 100 px left
            // gives 0.4. Math.Max guards against a zero width.
            _pan = Math.Clamp(_dragPanStart + (start.X - position.X) / Math.Max(1, ActualWidth), 0, 1);
        }
        UpdateToolTip(position);
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (!IsMouseCaptured) _cursor = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        context.DrawRectangle(Brushes.White, new Pen(Brushes.LightGray, 1), new Rect(RenderSize));
        // The colour index is taken before hidden tasks are filtered out, so each task keeps its
        // colour. Series with fewer than two samples are dropped because they cannot form a line.
        var series = (SeriesSource ?? []).Take(SeriesColors.Length).Select((task, index) => (task, index)).Where(item => item.task.IsTrendVisible)
            .Select(item => (item.task, item.index, points: VisiblePoints(item.task.TrendPoints))).Where(item => item.points.Length > 1).ToArray();
        // Below 40 px in either dimension, only the background and border are drawn.
        if (series.Length == 0 || ActualWidth < 40 || ActualHeight < 40) return;
        var min = series.Min(item => item.points.Min(point => point.Value));
        var max = series.Max(item => item.points.Max(point => point.Value));
        // Flat data would divide by zero, so the range is widened. For example, if all values are
        // 5, the range becomes 4 to 6 and the line sits mid-height.
        if (Math.Abs(max - min) < 1e-12) { min--; max++; }
        foreach (var item in series)
        {
            var geometry = new StreamGeometry();
            using (var drawing = geometry.Open())
            {
                for (var pointIndex = 0; pointIndex < item.points.Length; pointIndex++)
                {
                    // Points are mapped inside 10 px margins. With 3 points and a width of 220, x
                    // is 10, 110 and 210. y is inverted so that max is at the top.
                    var x = 10 + (pointIndex * (ActualWidth - 20) / (item.points.Length - 1));
                    var y = 10 + ((max - item.points[pointIndex].Value) * (ActualHeight - 20) / (max - min));
                    var point = new Point(x, y);
                    // A new figure starts whenever the point id or configuration version changes,
                    // leaving a gap instead of joining unrelated data.
                    if (pointIndex == 0 || item.points[pointIndex].PointId != item.points[pointIndex - 1].PointId ||
                        item.points[pointIndex].ConfigurationVersion != item.points[pointIndex - 1].ConfigurationVersion)
                        drawing.BeginFigure(point, false, false);
                    else drawing.LineTo(point, true, false);
                }
            }
            context.DrawGeometry(null, new Pen(new SolidColorBrush(SeriesColors[item.index]), 1.5), geometry);
        }
        if (_cursor is { } cursor && cursor.X >= 10 && cursor.X <= ActualWidth - 10)
        {
            var x = Math.Clamp(cursor.X, 10, ActualWidth - 10);
            context.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(150, 71, 84, 103)), 1), new Point(x, 10), new Point(x, ActualHeight - 10));
        }
        // The label range covers the samples of every drawn series together.
        DrawLabels(context, series.SelectMany(item => item.points).ToArray(), min, max);
    }

    private TrendPoint[] VisiblePoints(IEnumerable<TrendPoint> source)
    {
        // Non-finite values are removed before the 600 cap, so the cap counts only plottable
        // samples.
        var points = source.Where(point => double.IsFinite(point.Value)).TakeLast(600).ToArray();
        if (points.Length < 2 || _zoom <= 1) return points;
        // For example, 600 samples at zoom 1.35 give ceil(444.4) = 445 visible. A pan of 1 then
        // starts at 155, which selects the newest 445.
        var visible = Math.Clamp((int)Math.Ceiling(points.Length / _zoom), 2, points.Length);
        var start = (int)Math.Round(_pan * (points.Length - visible));
        return points.Skip(start).Take(visible).ToArray();
    }

    private void UpdateToolTip(Point position)
    {
        var series = (SeriesSource ?? []).Take(SeriesColors.Length).Where(task => task.IsTrendVisible).ToArray();
        if (series.Length == 0 || ActualWidth <= 20) { ToolTip = null; return; }
        // The cursor is mapped to a 0 to 1 ratio inside the margins and then to the nearest index
        // in each series' own window. For example, with a width of 220 and x of 110, the ratio is
        // 0.5, and 445 samples give index 222.
        var ratio = Math.Clamp((position.X - 10) / (ActualWidth - 20), 0, 1);
        DateTimeOffset? sample = null;
        var items = new List<string>();
        foreach (var task in series)
        {
            var points = VisiblePoints(task.TrendPoints);
            if (points.Length == 0) continue;
            var point = points[(int)Math.Round(ratio * (points.Length - 1))];
            // The timestamp comes from the first series with samples; other series match by
            // position, so their times may differ.
            sample ??= point.Timestamp;
            items.Add($"{task.Name} / {point.PointName}: {point.Value:G8} {point.Unit}");
        }
        // The tooltip is cleared when no visible series had any samples.
        ToolTip = sample is null ? null : Localization.AppLanguageManager.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\n{1}\n缩放 {2:F1}x", "{0:yyyy-MM-dd HH:mm:ss.fff}\n{1}\nZoom {2:F1}x", sample, string.Join("\n", items), _zoom);
    }

    private void DrawLabels(DrawingContext context, IReadOnlyList<TrendPoint> points, double min, double max)
    {
        if (points.Count == 0) return;
        // FormattedText needs the pixels-per-dip value to size the text correctly on scaled
        // displays.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface("Segoe UI");
        var text = new FormattedText($"{min:G5} — {max:G5}  |  {points.Min(item => item.Timestamp):HH:mm:ss} — {points.Max(item => item.Timestamp):HH:mm:ss}",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, Brushes.SlateGray, dpi);
        // The label sits 22 px above the bottom edge but never above y = 10.
        context.DrawText(text, new Point(10, Math.Max(10, ActualHeight - 22)));
    }
}
