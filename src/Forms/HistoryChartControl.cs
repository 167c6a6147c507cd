using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ValnoVik.Forms;

/// <summary>
/// Minimal time-series drawn straight on a GDI+ surface. A primary series with an optional
/// secondary one, an absolute Y axis and a fixed time window, so several of these sharing a
/// window line up vertically. Absolute units (not normalised to a peak) are what make the
/// charts comparable with each other.
/// </summary>
public sealed class HistoryChartControl : Control
{
    public HistoryChartControl()
    {
        // Double buffering stops flicker, since every paint clears and redraws the whole surface.
        DoubleBuffered = true;
        BackColor = UiTheme.Panel;
        ForeColor = UiTheme.Text;
        MinimumSize = new Size(200, 120);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color LineColor { get; set; } = UiTheme.Accent;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTimeOffset WindowStart { get; set; } = DateTimeOffset.UtcNow.AddHours(-24);

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DateTimeOffset WindowEnd { get; set; } = DateTimeOffset.UtcNow;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string EmptyText { get; set; } = "No samples yet - history is recorded once a minute while the app runs.";

    /// <summary>Fixed Y ceiling when set (e.g. 100 for percentages); otherwise it tracks the data.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double? FixedMax { get; set; }

    /// <summary>Step rendering instead of straight segments - right for a number that changes rarely.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Step { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color SecondaryColor { get; set; } = UiTheme.MutedText;

    private IReadOnlyList<(DateTimeOffset At, double? Value)> _points = Array.Empty<(DateTimeOffset, double?)>();
    private IReadOnlyList<(DateTimeOffset At, double? Value)> _secondary = Array.Empty<(DateTimeOffset, double?)>();
    private IReadOnlyList<(DateTimeOffset At, Color Color, string Label)> _markers
        = Array.Empty<(DateTimeOffset At, Color Color, string Label)>();

    public void SetPoints(IReadOnlyList<(DateTimeOffset At, double? Value)> points)
    {
        // The list is held as given, not copied, and is read again on every paint.
        _points = points;
        Invalidate();
    }

    public void SetSecondaryPoints(IReadOnlyList<(DateTimeOffset At, double? Value)> points)
    {
        _secondary = points;
        Invalidate();
    }

    /// <summary>Vertical ticks on the time axis - restarts, backups, anything worth pointing at.</summary>
    public void SetMarkers(IReadOnlyList<(DateTimeOffset At, Color Color, string Label)> markers)
    {
        _markers = markers;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        // Left gutter for Y labels, bottom strip for X labels, so the plot itself stays a clean rectangle.
        Rectangle plot = new(48, 26, Math.Max(10, Width - 64), Math.Max(10, Height - 50));

        using Font titleFont = new("Segoe UI", 9, FontStyle.Bold);
        using Font axisFont = new("Segoe UI", 8);
        using SolidBrush textBrush = new(ForeColor);
        using SolidBrush mutedBrush = new(UiTheme.MutedText);
        using Pen gridPen = new(UiTheme.Border);

        g.DrawString(Title, titleFont, textBrush, 8, 4);

        // Nulls are dropped only for scaling; the series still keep them so the line breaks at
        // those points.
        List<double> values = _points
            .Concat(_secondary)
            .Where(p => p.Value.HasValue)
            .Select(p => p.Value!.Value)
            .ToList();
        // Without FixedMax the ceiling is 15% above the largest value, rounded up and never below
        // 1; e.g. a peak of 42 gives ceil(48.3) = 49. Both series share this scale, so they stay
        // comparable.
        double max = FixedMax ?? Math.Max(1, values.Count == 0 ? 1 : Math.Ceiling(values.Max() * 1.15));

        for (int i = 0; i <= 4; i++)
        {
            int y = plot.Bottom - plot.Height * i / 4;
            g.DrawLine(gridPen, plot.Left, y, plot.Right, y);
            // Labels are offset 7 px up so the text sits centred on its grid line.
            g.DrawString((max * i / 4).ToString("0.#"), axisFont, mutedBrush, 4, y - 7);
        }

        g.DrawString(WindowStart.ToLocalTime().ToString("MM-dd HH:mm"), axisFont, mutedBrush, plot.Left, plot.Bottom + 4);
        string endLabel = WindowEnd.ToLocalTime().ToString("MM-dd HH:mm");
        g.DrawString(endLabel, axisFont, mutedBrush, plot.Right - g.MeasureString(endLabel, axisFont).Width, plot.Bottom + 4);

        // The grid and the window labels are drawn before this exit, so an empty chart keeps its
        // frame next to the message.
        if (values.Count == 0)
        {
            g.DrawString(EmptyText, axisFont, mutedBrush, plot.Left + 8, plot.Top + plot.Height / 2 - 8);
            return;
        }

        // The window length is floored at one second so the X mapping never divides by zero when
        // the window is empty or reversed.
        double span = Math.Max(1, (WindowEnd - WindowStart).TotalSeconds);

        foreach ((DateTimeOffset at, Color color, string label) in _markers)
        {
            // Markers outside the window are skipped rather than clamped, so they never pile up on
            // the border.
            if (at < WindowStart || at > WindowEnd)
            {
                continue;
            }

            float x = plot.Left + (float)((at - WindowStart).TotalSeconds / span * plot.Width);
            using Pen marker = new(Color.FromArgb(170, color), 1f) { DashStyle = DashStyle.Dash };
            using SolidBrush labelBrush = new(color);
            g.DrawLine(marker, x, plot.Top, x, plot.Bottom);
            g.DrawString(label, axisFont, labelBrush, x + 2, plot.Top);
        }

        // Secondary first so the primary line draws over it.
        if (_secondary.Count > 0)
        {
            using Pen secondaryPen = new(Color.FromArgb(150, SecondaryColor), 1f);
            DrawSeries(g, secondaryPen, _secondary, plot, max, span);
        }

        using Pen pen = new(LineColor, 2f);
        DrawSeries(g, pen, _points, plot, max, span);
    }

    private void DrawSeries(Graphics g, Pen pen, IReadOnlyList<(DateTimeOffset At, double? Value)> series, Rectangle plot, double max, double span)
    {
        PointF? previous = null;

        // A gap much wider than the usual spacing between samples (and at least 90 seconds)
        // breaks the line rather than sloping confidently across the hole.
        double maxGapSeconds = series.Count > 1
            ? Math.Max(90, (series[^1].At - series[0].At).TotalSeconds / Math.Max(1, series.Count - 1) * 3)
            : double.MaxValue;
        DateTimeOffset? lastAt = null;

        foreach ((DateTimeOffset at, double? value) in series)
        {
            // The gap check runs before the null check and still advances lastAt, so a null sample
            // counts as a sample when measuring spacing.
            if (lastAt is { } prev && (at - prev).TotalSeconds > maxGapSeconds)
            {
                previous = null;
            }

            lastAt = at;

            // A null value is an explicit hole: the next real sample starts a new segment rather
            // than joining across it.
            if (value is null)
            {
                previous = null;
                continue;
            }

            float x = plot.Left + (float)((at - WindowStart).TotalSeconds / span * plot.Width);
            // Values outside 0..max are pinned to the plot edge instead of drawing outside it,
            // which also covers a FixedMax lower than the data.
            float y = plot.Bottom - (float)(Math.Clamp(value.Value / max, 0, 1) * plot.Height);
            // Only X is clamped, so a sample outside the window is drawn on the left or right
            // border and still joins the line.
            PointF point = new(Math.Clamp(x, plot.Left, plot.Right), y);

            if (previous is { } from)
            {
                if (Step)
                {
                    g.DrawLine(pen, from.X, from.Y, point.X, from.Y); // horizontal at the old level,
                    g.DrawLine(pen, point.X, from.Y, point.X, point.Y); // then up/down to the new one
                }
                else
                {
                    g.DrawLine(pen, from, point);
                }
            }

            previous = point;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The plot rectangle depends on Width and Height, so a resize has to trigger a full
        // repaint.
        Invalidate();
    }
}
