/*
 * Tests of the Radical panel, which minimises the first objective with NLopt on a background run
 * while the UI records every evaluation in charts. Open builds the window and pulls the panel's
 * private view model, and Run clicks Start and blocks until IsRunning turns false. The tests then
 * check the host's values, the charts, the exported files, the settings dropdowns and when the
 * host's unused components are disabled.
 */
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using PELRETO.Optimization.UI;
using Radical;
using Xunit;

namespace Tests;

public class RadicalTests
{
    readonly SampleDefinition _host = new();
    RadicalPanel _panel;
    RadicalVM _vm;

    /// <summary>
    /// Calling this again replaces the panel and view model, so a test can change the host and
    /// reopen.
    /// </summary>
    RadicalPanel Open()
    {
        _panel = (RadicalPanel)Ui.Open(() => OptimizationWindows.ShowRadical(_host), "Radical").Content;
        _vm = Ui.Field<RadicalVM>(_panel, "_vm");
        return _panel;
    }

    void Run()
    {
        Ui.Button(_panel, "Start").PerformClick();
        Ui.WaitUntil(() => !_panel.IsRunning);
    }

    /// <summary>The settings' dropdowns: refresh mode, algorithm, secondary algorithm.</summary>
    DropDown Setting(int index) => Ui.All<DropDown>(Ui.All<RadicalSettingsPanel>(_panel).Single()).ElementAt(index);

    /// <summary>
    /// The chart of the objective being minimised; it gains one value per evaluation.
    /// </summary>
    GraphVM Main => _vm.Graphs["Main"][0];

    [Fact]
    public void RunLowersTheObjectiveAndKeepsTheConstraint()
    {
        Open();
        var start = _host.ObjectiveValues[0];
        // The starting design gives Span = 2 + 8 = 10, so a limit of 9 can only be kept by moving
        // the sliders.
        Ui.Type(Ui.Box(Ui.Row(_panel, "Span"), 1), "9");
        var previews = _host.PreviewRuns;
        Run();

        // The start is (2-6)² + (8-4)² + (3-2.5)² = 32.25, so the run must bring Cost below 22.25.
        Assert.True(_host.ObjectiveValues[0] < start - 10, "objective lowered");
        Assert.True(_host.ConstraintValues[0] <= 9 + 1e-6, "constraint kept");
        var evaluations = Main.ChartValues.Count;
        Assert.True(evaluations > 10);
        // The constraint chart records a value at every evaluation, just as the objective chart
        // does.
        Assert.Equal(evaluations, _vm.Constraints[0].GraphVM.ChartValues.Count);
        Assert.Equal(_host.ConstraintValues[0], _vm.Constraints[0].CurrentValue);
        Assert.StartsWith("Best: ", Main.FinalOptimizedValueString);
        Assert.All(_vm.Design.Variables, v => Assert.True(v.ChangesEnabled));
        // Unused components were disabled during the run, and are not once it ended.
        Assert.Equal(previews + 1, _host.PreviewRuns);
        Assert.False(_host.DisableUnused);

        // "Block component disabling" keeps every component running.
        Ui.All<CheckBox>(_panel).Single(c => c.Text == "Block component disabling").Checked = true;
        _vm.ClearGraphs();
        previews = _host.PreviewRuns;
        Run();
        // With disabling blocked, every evaluation also runs the preview, giving more preview runs
        // than chart points.
        Assert.True(_host.PreviewRuns - previews > Main.ChartValues.Count);
    }

    [Fact]
    public void StopAndClosingEndALongRun()
    {
        var form = Open().ParentWindow;
        // With one constraint, the algorithm list is LN_COBYLA and GN_ISRES, so index 1 picks
        // GN_ISRES.
        Setting(1).SelectedIndex = 1; // GN_ISRES, which runs to its evaluation limit
        // The first stepper is raised to 1e6, so a run that stops below 100000 evaluations was
        // ended by Stop or by closing, not by a limit.
        Ui.All<NumericStepper>(_panel).First().Value = 1e6;
        Ui.Button(_panel, "Start").PerformClick();
        Ui.WaitUntil(() => Main.ChartValues.Count > 20);
        Ui.Button(_panel, "Stop").PerformClick();
        // Start returns as soon as Stop is clicked, without waiting for the run to finish.
        Assert.True(Ui.Button(_panel, "Start").Visible);
        Assert.All(_vm.Design.Variables, v => Assert.True(v.ChangesEnabled));
        var count = Stopped();

        Ui.Button(_panel, "Start").PerformClick();
        Ui.WaitUntil(() => Main.ChartValues.Count > count + 20);

        // Start right after Stop, before the stopped run has returned: the new run keeps Stop shown.
        Rhino.RhinoApp.InvokeOnUiThread(new System.Action(() =>
        {
            System.Threading.Thread.Sleep(200); // the run now waits for the UI thread to redraw
            Ui.Button(_panel, "Stop").PerformClick();
            count = Main.ChartValues.Count;
            Ui.Button(_panel, "Start").PerformClick();
        }));
        Ui.WaitUntil(() => Main.ChartValues.Count > count + 20);
        // The new run is still going, and the variable editors stay locked while it runs.
        Assert.True(_panel.IsRunning);
        Assert.All(_vm.Design.Variables, v => Assert.False(v.ChangesEnabled));
        // Closing the window must end the run and switch components back on.
        form.Close();
        Stopped();
        Assert.False(_host.DisableUnused);
    }

    /// <summary>Waits until the chart stops growing, and returns its length, far below the run's limit.</summary>
    int Stopped()
    {
        // Samples the chart every 200 ms until two samples agree.
        int count;
        do
        {
            count = Main.ChartValues.Count;
            System.Threading.Thread.Sleep(200);
        } while (count != Main.ChartValues.Count);
        Assert.True(count < 100000, "the run stopped early");
        return count;
    }

    [Fact]
    public void RefreshModeDecidesWhatFollowsEachEvaluation()
    {
        Open();
        int editorUpdates = 0, redraws = 0;
        _vm.Design.Variables[0].PropertyChanged += (s, e) => editorUpdates++;
        Main.RedrawRequested += (s, e) => redraws++;
        // Live (0) updates the editors and redraws the charts at each evaluation, mode 1 only
        // redraws the charts, and Silent (2) does neither; "more than one per evaluation" is the
        // sign that a mode follows every evaluation.
        foreach (var (mode, editorsFollow, chartsFollow) in new[] { (0, true, true), (1, false, true), (2, false, false) })
        {
            Setting(0).SelectedIndex = mode;
            var evaluations = Main.ChartValues.Count;
            editorUpdates = redraws = 0;
            Run();
            // The charts are not cleared between modes, so this counts only the new evaluations.
            evaluations = Main.ChartValues.Count - evaluations;
            Assert.Equal(editorsFollow, editorUpdates > evaluations);
            Assert.Equal(chartsFollow, redraws > evaluations);
        }
    }

    [Fact]
    public void ResetAndBestApplyTheirValues()
    {
        Open();
        var start = _host.ObjectiveValues[0];
        Run();
        var best = _host.ObjectiveValues[0];
        var width = _host.Sliders[0].Value;

        // Reset restores the starting sliders, so the objective is back at 32.25, and it also
        // empties the chart and switches the label to Current.
        Ui.Button(_panel, "Reset").PerformClick();
        Assert.Equal(2, _host.Sliders[0].Value);
        Assert.Equal(start, _host.ObjectiveValues[0]);
        Assert.Equal(0, Main.ChartValues.Count);
        Assert.StartsWith("Current: ", Main.FinalOptimizedValueString);
        Assert.Equal("2.00", Ui.Box(Ui.Row(_panel, "Width"), 1).Text);

        Ui.Button(_panel, "Best").PerformClick();
        Assert.Equal(width, _host.Sliders[0].Value);
        // Best reapplies the best sliders, and the solution comes out the same to nine decimal
        // places.
        Assert.Equal(best, _host.ObjectiveValues[0], 9);
    }

    [Fact]
    public void ExportWritesLogAndRawFiles()
    {
        Open();
        Run();
        var (log, raw) = Ui.Export(_panel);
        // One row per evaluation, plus the header.
        var rows = Main.ChartValues.Count + 1;
        Assert.Equal("Iteration,Cost,Span", log[0]);
        // Each control point gives an X, a Y and a Z column. The file holds only the minimised
        // objective, Cost.
        Assert.Equal("Iteration,Width,Height,Curve.X0,Curve.Y0,Curve.Z0,Curve.X1,Curve.Y1,Curve.Z1,Curve.X2,Curve.Y2,Curve.Z2,Cost", raw[0]);
        Assert.Equal(rows, log.Length);
        Assert.Equal(rows, raw.Length);
        // The first evaluation is the starting design: Cost 32.25 and Span 2 + 8 = 10.
        Assert.StartsWith("0,32.25,10", log[1]);
    }

    [Fact]
    public void SettingsOfferTheAlgorithmsTheDesignAllows()
    {
        Open();
        var advanced = Ui.All<CheckBox>(_panel).Single(c => c.Text == "Show advanced algorithms");
        // Constraints limit the list to two algorithms, and only algorithms that need one show the
        // secondary dropdown.
        Assert.Equal(new[] { "LN_COBYLA", "GN_ISRES" }, (System.Collections.Generic.IEnumerable<string>)Setting(1).DataStore);
        Assert.False(Setting(2).Visible);
        advanced.Checked = true;
        Setting(1).SelectedIndex = 2;
        Assert.Equal(NLoptNet.NLoptAlgorithm.AUGLAG, _vm.PrimaryAlgorithm);
        Assert.True(Setting(2).Visible);

        Setting(0).SelectedIndex = 0;
        Assert.Equal(RefreshMode.Live, _vm.Mode);
        Setting(0).SelectedIndex = 2;
        Assert.Equal(RefreshMode.Silent, _vm.Mode);

        // Without constraints, every derivative-free algorithm is offered.
        _host.ConstraintNames.Clear();
        // Clearing the host's constraints only shows up in a newly opened window.
        Open();
        Assert.Equal(6, Setting(1).DataStore.Count());
        Ui.All<CheckBox>(_panel).Single(c => c.Text == "Show advanced algorithms").Checked = true;
        // With advanced algorithms shown, the list holds all twelve members of NLoptAlgorithm.
        Assert.Equal(12, Setting(1).DataStore.Count());
    }

    [Fact]
    public void NLoptFailureIsShownAsAMessage()
    {
        _host.ConstraintNames.Clear();
        Open();
        // Without constraints, index 1 is LN_BOBYQA, which ends with ROUNDOFF_LIMITED on this
        // design.
        Setting(1).SelectedIndex = 1; // LN_BOBYQA
        Run();
        Assert.Contains("[Radical] NLopt failed: ROUNDOFF_LIMITED", Ui.Output);
        // After the failure the panel returns to its idle state: Start is shown and the editors
        // are unlocked.
        Assert.True(Ui.Button(_panel, "Start").Visible);
        Assert.All(_vm.Design.Variables, v => Assert.True(v.ChangesEnabled));
    }

    [Fact]
    public void PointerOnTheChartMovesEveryMarker()
    {
        Open();
        Run();
        var chart = Ui.All<ConvergenceChart>(_panel).First();
        // Painting into a 480 by 220 bitmap lays out the chart before the pointer moves. At x =
        // 479, the right edge, the pointer is over the last iteration.
        using var graphics = new Graphics(new Bitmap(480, 220, PixelFormat.Format32bppRgba));
        Ui.Call(chart, "OnPaint", new PaintEventArgs(graphics, new RectangleF(0, 0, 480, 220)));
        Ui.Call(chart, "OnMouseMove", new MouseEventArgs(MouseButtons.None, Keys.None, new PointF(479, 50), null, 0));
        var last = Main.ChartValues.Count - 1;
        // One pointer on the objective chart moves the marker on the constraint chart as well.
        Assert.All(new[] { Main, _vm.Constraints[0].GraphVM }, g =>
        {
            Assert.Equal(last, g.MouseIteration);
            Assert.Equal(DSOptimization.UiVisibility.Visible, g.ChartLineVisibility);
        });
    }
}
