/*
 * Draws one or several numeric series as line charts on an Eto drawable, with one shared vertical
 * scale and one shared iteration axis. One constructor binds a single-series graph view model plus
 * a Radical view model. The other binds a multi-series Stepper view model. In both cases the view
 * model's redraw and property-change events trigger a repaint. Each paint recomputes the plot
 * layout fields and the longest series length, and mouse moves use them to turn the cursor's x
 * position into an iteration index that is written back to the single-series view model.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace PELRETO.Optimization.UI;

public class ConvergenceChart : Drawable
{
    /// <summary>
    /// After construction exactly one of _single and _many is set. OnPaint and the mouse handlers
    /// branch on which one is non-null.
    /// </summary>
    private readonly Radical.GraphVM _single;
    private readonly Stepper.StepperGraphVM _many;
    private readonly Radical.RadicalVM _radical;
    /// <summary>
    /// Plot layout and longest series length are rewritten by each DrawSeries call and read by XAt,
    /// YAt and IndexAt between paints.
    /// </summary>
    private float _left = 52f, _top = 22f, _plotW = 1f, _plotH = 1f;
    private int _count = 1;

    public ConvergenceChart(Radical.GraphVM graph, Radical.RadicalVM radical)
    {
        _single = graph;
        _radical = radical;
        graph.RedrawRequested += (a, e) => Invalidate();
        graph.PropertyChanged += (a, e) => Invalidate();
        Size = new Size(480, 220);
        BackgroundColor = Colors.White;
    }

    public ConvergenceChart(Stepper.StepperGraphVM graph)
    {
        _many = graph;
        graph.RedrawRequested += (a, e) => Invalidate();
        graph.PropertyChanged += (a, e) => Invalidate();
        Size = new Size(480, 260);
        BackgroundColor = Colors.White;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_single is null || !_single.DisplayLine() || _count < 1)
            return;
        // The hovered index goes to the graph view model, which places the marker, and to the
        // Radical view model, so related graph lines follow the cursor.
        var i = IndexAt(e.Location.X);
        _single.MouseIteration = i;
        _radical?.UpdateGraphLines(i);
        Invalidate();
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // Axis labels are shown only while the pointer is over a single-series chart; PaintSingle
        // reads this visibility.
        if (_single is not null)
            _single.GraphAxisLabelsVisibility = DSOptimization.UiVisibility.Visible;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_single is not null)
            _single.GraphAxisLabelsVisibility = DSOptimization.UiVisibility.Collapsed;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var w = Width;
        var h = Height;
        // Below 8 pixels in either direction nothing is drawn, because the fixed margins would
        // leave no usable plot.
        if (w < 8f || h < 8f)
            return;
        g.AntiAlias = true;
        g.FillRectangle(Colors.White, 0, 0, w, h);
        if (_single is not null)
            PaintSingle(g, w, h);
        else if (_many is not null)
            PaintMany(g, w, h);
    }

    private void PaintSingle(Graphics g, float width, float height)
    {
        // A null value collection is drawn as an empty series, which DrawSeries reports as having
        // no samples.
        var values = _single.ChartValues is null ? new double[0] : _single.ChartValues.Snapshot();
        var title = _single.LineGraphName ?? "Series";
        if (!string.IsNullOrEmpty(_single.FinalOptimizedValueString))
            title += "   " + _single.FinalOptimizedValueString;
        // The marker needs the line to be both visible and displayed. Labels are drawn unless
        // visibility is Collapsed, so any other value still shows them.
        DrawSeries(g, width, height, title, new[] { values }, new[] { title }, _single.ChartLineVisibility == DSOptimization.UiVisibility.Visible && _single.DisplayLine(), _single.MouseIteration, _single.GraphAxisLabelsVisibility != DSOptimization.UiVisibility.Collapsed);
    }

    private void PaintMany(Graphics g, float width, float height)
    {
        var series = new List<double[]>();
        if (_many.Data is not null)
            foreach (var s in _many.Data.Snapshot())
                series.Add(s is null ? new double[0] : s.Snapshot());
        // Missing names fall back to 1-based defaults. For example, three series with one name
        // give that name, then "Objective 2" and "Objective 3".
        var names = _many.SeriesNames ?? new List<string>();
        var labels = new string[series.Count];
        for (var i = 0; i < labels.Length; i++)
            labels[i] = i < names.Count ? names[i] : "Objective " + (i + 1);
        // A negative GraphStep hides the marker. Axis labels are always drawn for multi-series
        // charts.
        DrawSeries(g, width, height, "Objectives", series, labels, _many.GraphStep >= 0, _many.GraphStep, true);
    }

    /// <summary>
    /// Series s takes colour s mod 8, so the ninth series reuses DarkOrange.
    /// </summary>
    private static readonly Color[] Palette =
        { Colors.DarkOrange, Colors.SteelBlue, Colors.ForestGreen, Colors.IndianRed, Colors.MediumPurple, Colors.Teal, Colors.Goldenrod, Colors.DimGray };

    private void DrawSeries(Graphics g, float width, float height, string title, IList<double[]> series, IList<string> names, bool showMarker, int markerIndex, bool showAxisLabels)
    {
        var font = SystemFonts.Default();
        g.DrawText(font, Colors.Black, 8f, 2f, title ?? "");
        _left = 52f;
        var right = 12f;
        var bottom = 26f;
        _top = 22f;
        // Margins are 52 left, 12 right, 22 top and 26 bottom. For example, a 480×220 control
        // gives a 416×172 plot.
        _plotW = Math.Max(1f, width - _left - right);
        _plotH = Math.Max(1f, height - _top - bottom);
        using var axis = new Pen(Colors.Gray, 1f);
        g.DrawLine(axis, _left, _top, _left, _top + _plotH);
        g.DrawLine(axis, _left, _top + _plotH, _left + _plotW, _top + _plotH);

        // Minimum and maximum are taken over all non-empty series so they share one vertical
        // scale. _count becomes the longest length, and never less than 1.
        var min = double.MaxValue;
        var max = double.MinValue;
        _count = 1;
        for (var s = 0; s < series.Count; s++)
        {
            var values = series[s];
            if (values is null || values.Length == 0)
                continue;
            _count = Math.Max(_count, values.Length);
            for (var i = 0; i < values.Length; i++)
            {
                if (values[i] < min)
                    min = values[i];
                if (values[i] > max)
                    max = values[i];
            }
        }
        // If min was never lowered, every series was null or empty.
        if (min == double.MaxValue)
        {
            g.DrawText(font, Colors.Gray, _left, _top + 8f, "No samples yet");
            return;
        }

        // A flat series, for example all values equal to 5, gets the range 4 to 6. This keeps YAt
        // from dividing by zero and places the line at mid-height.
        if (Math.Abs(max - min) < 1e-12)
        {
            max = min + 1;
            min -= 1;
        }

        if (showAxisLabels)
        {
            g.DrawText(font, Colors.DimGray, 2f, _top - 2f, max.ToString("0.##"));
            g.DrawText(font, Colors.DimGray, 2f, _top + _plotH - 14f, min.ToString("0.##"));
            g.DrawText(font, Colors.DimGray, _left, _top + _plotH + 4f, "0");
            g.DrawText(font, Colors.DimGray, _left + _plotW - 24f, _top + _plotH + 4f, (_count - 1).ToString());
        }

        // Using at least 1 puts a one-point series at the left edge. With 11 points, denom is 10
        // and index 5 lands at the horizontal middle of the plot.
        var denom = Math.Max(1, _count - 1);
        for (var s = 0; s < series.Count; s++)
        {
            var values = series[s];
            if (values is null || values.Length == 0)
                continue;
            var color = Palette[s % Palette.Length];
            using var pen = new Pen(color, 2f);
            for (var i = 1; i < values.Length; i++)
            {
                var x1 = XAt(i - 1, denom);
                var x2 = XAt(i, denom);
                var y1 = YAt(values[i - 1], min, max);
                var y2 = YAt(values[i], min, max);
                g.DrawLine(pen, x1, y1, x2, y2);
            }
            // Above 80 points, dots are drawn every length/40 points; for example, 200 points give
            // step 5 and 40 dots. Line segments still join every point.
            var step = values.Length > 80 ? Math.Max(1, values.Length / 40) : 1;
            for (var i = 0; i < values.Length; i += step)
            {
                var x = XAt(i, denom);
                var y = YAt(values[i], min, max);
                g.FillEllipse(color, x - 2.5f, y - 2.5f, 5f, 5f);
            }
            if (names is not null && s < names.Count && !string.IsNullOrEmpty(names[s]))
                g.DrawText(font, color, _left + 8f + (s % 4) * 110f, _top + 2f + (s / 4) * 14f, names[s]);
        }

        if (showMarker && _count > 0)
        {
            // The index is clamped into 0.._count-1, so an out-of-range iteration draws the marker
            // at an edge.
            var marker = markerIndex;
            if (marker < 0)
                marker = 0;
            if (marker > _count - 1)
                marker = _count - 1;
            var x = XAt(marker, denom);
            g.DrawLine(Colors.SteelBlue, x, _top, x, _top + _plotH);
        }
    }

    /// <summary>
    /// Maps an index linearly across the plot width, reaching the right edge when index equals
    /// denom.
    /// </summary>
    private float XAt(int index, int denom) => _left + _plotW * index / denom;

    /// <summary>
    /// Screen y grows downward, so max (rel 1) maps to _top and min (rel 0) maps to the plot
    /// bottom.
    /// </summary>
    private float YAt(double value, double min, double max)
    {
        var rel = (float)((value - min) / (max - min));
        return _top + _plotH * (1f - rel);
    }

    /// <summary>
    /// This inverts XAt by clamping relative x to [0,1] and rounding to the nearest index. For
    /// example, with 11 samples and the pointer 43% across, it returns round(4.3) = 4.
    /// </summary>
    private int IndexAt(float x)
    {
        if (_count <= 1)
            return 0;
        var rel = (x - _left) / _plotW;
        if (rel < 0f)
            rel = 0f;
        if (rel > 1f)
            rel = 1f;
        return (int)Math.Round(rel * (_count - 1));
    }
}
