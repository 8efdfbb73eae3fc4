/*
 * Plots the CPU and GPU temperature histories as lines over fading filled areas. SetData swaps in
 * a new list and requests a redraw. OnRender derives a Y range from the data, draws the labelled
 * gridlines, then draws each series. Samples sit in TelemetryHistory.Capacity fixed slots,
 * right-aligned, so the newest sample is always at the right edge.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RiseTemp.Shared;

namespace RiseTemp.UI.Controls;

/// <summary>Histórico de temperaturas (GPU + CPU) com área preenchida e escala automática.</summary>
public sealed class HistoryChart : FrameworkElement
{
    private IReadOnlyList<Telemetry> _data = Array.Empty<Telemetry>();

    public void SetData(IReadOnlyList<Telemetry> data)
    {
        _data = data;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 40 || h < 30) return;
        // The plot leaves a 6 px top margin and a 4 px bottom margin.
        double plotH = h - 6 - 4;
        var gridColor = Palette.Hex("#1A2230");

        double lo = 100, hi = 0;
        bool any = false;
        foreach (var t in _data)
            foreach (int? v in new int?[] { t.CpuTemp, t.GpuTemp })
                if (v is int x) { lo = Math.Min(lo, x); hi = Math.Max(hi, x); any = true; }
        // With no readings at all, the axis defaults to 30 to 70 degrees.
        if (!any) { lo = 30; hi = 70; }
        lo = Math.Max(0, Math.Floor((lo - 5) / 10) * 10);
        // Pads by 5 and snaps to tens, with a span of at least 30; for example, readings from 42
        // to 67 give an axis from 30 to 80.
        hi = Math.Max(lo + 30, Math.Ceiling((hi + 5) / 10) * 10);

        double Y(double v) => 6 + plotH * (1 - (v - lo) / (hi - lo));
        double plotW = w - 30;
        double PlotX(int i) => 30 + plotW * i / (TelemetryHistory.Capacity - 1.0);

        // eixo Y + gridlines
        var grid = Draw.Pen(gridColor, 1);
        for (double tv = lo; tv <= hi + 0.1; tv += 10)
        {
            // Rounding plus 0.5 puts each 1 px gridline on a pixel centre, so it stays crisp.
            double gy = Math.Round(Y(tv)) + 0.5;
            dc.DrawLine(grid, new Point(30, gy), new Point(w, gy));
            Draw.Text(dc, this, $"{tv:0}°", 10, Palette.Brush(Palette.Hex("#4B5768")), new Point(24, gy), Draw.Regular, 1, 0.5);
        }

        if (_data.Count < 2) return;
        // A short history is shifted right by the number of empty slots.
        int offset = TelemetryHistory.Capacity - _data.Count;
        // GPU is drawn first, so the CPU series lies on top.
        Series(t => t.GpuTemp, Palette.Gpu);
        Series(t => t.CpuTemp, Palette.Cpu);

        void Series(Func<Telemetry, int?> pick, Color c)
        {
            var line = new StreamGeometry();
            var fill = new StreamGeometry();
            Point? last = null;
            using (var lc = line.Open())
            using (var fc = fill.Open())
            {
                Point? gapAnchor = null;
                for (int i = 0; i < _data.Count; i++)
                {
                    var v = pick(_data[i]);
                    // A missing value drops the fill to the baseline and ends the segment; the
                    // next value starts a new figure.
                    if (v is not int x) { if (gapAnchor is Point ga) fc.LineTo(new Point(ga.X, h - 4), false, false); gapAnchor = null; continue; }
                    var p = new Point(PlotX(offset + i), Y(x));
                    // Each fill figure starts on the baseline and is closed and filled.
                    if (gapAnchor is null) { lc.BeginFigure(p, false, false); fc.BeginFigure(new Point(p.X, h - 4), true, true); fc.LineTo(p, false, false); }
                    else { lc.LineTo(p, true, true); fc.LineTo(p, false, false); }
                    gapAnchor = p; last = p;
                }
                if (gapAnchor is Point ga2) fc.LineTo(new Point(ga2.X, h - 4), false, false);
            }
            if (last is null) return;
            var g = new LinearGradientBrush(Palette.WithAlpha(c, 0.28), Palette.WithAlpha(c, 0), 90);
            g.Freeze();
            dc.DrawGeometry(g, null, fill);
            dc.DrawGeometry(null, Draw.Pen(c, 2), line);
            // The end marker is drawn only when the newest sample has a value for this series.
            if (pick(_data[^1]) is int) { dc.DrawEllipse(Palette.Brush(c, 0.25), null, last!.Value, 6, 6); dc.DrawEllipse(Palette.Brush(c), null, last.Value, 3, 3); }
        }
    }
}
