/*
 * Tests of the Stepper panel, which takes one step at a time on the chosen objective: up, down or
 * along an iso-performance direction. It can also compute the gradient by solving the definition
 * again. The constructor opens a new window for each test. Click presses a button and waits on the
 * panel's private _busy flag, because the work runs in the background. Readout finds a label by
 * its "name  value" text, with two spaces. The tests check the host's values, the step count, the
 * history slider and the exported files.
 */
using System;
using System.Linq;
using Eto.Forms;
using Grasshopper;
using PELRETO.Optimization.UI;
using Stepper;
using Xunit;

namespace Tests;

public class StepperTests
{
    readonly SampleDefinition _host = new();
    readonly Form _form;
    readonly StepperPanel _panel;
    readonly StepperVM _vm;

    public StepperTests()
    {
        _form = Ui.Open(() => OptimizationWindows.ShowStepper(_host), "Stepper");
        _panel = (StepperPanel)_form.Content;
        _vm = Ui.Field<StepperVM>(_panel, "_vm");
    }

    void Click(string button)
    {
        Ui.Button(_panel, button).PerformClick();
        Ui.WaitUntil(() => !Ui.Field<bool>(_panel, "_busy"));
    }

    string Readout(string name) => Ui.All<Label>(_panel).First(l => l.Text.StartsWith(name + "  ")).Text;

    [Fact]
    public void StepsRaiseAndLowerTheChosenObjective()
    {
        var cost = _host.ObjectiveValues[0];
        Click("STEP UP");
        Assert.True(_host.ObjectiveValues[0] > cost);
        cost = _host.ObjectiveValues[0];
        Click("STEP DOWN");
        Assert.True(_host.ObjectiveValues[0] < cost);

        // Key 1 steps up the objective chosen in the dropdown.
        Ui.All<DropDown>(_panel).First().SelectedIndex = 1;
        var length = _host.ObjectiveValues[1];
        Ui.Call(_form, "OnKeyDown", new KeyEventArgs(Keys.D1, KeyEventType.KeyDown, null));
        Ui.WaitUntil(() => !Ui.Field<bool>(_panel, "_busy"));
        Assert.True(_host.ObjectiveValues[1] > length);
        // Each of the three steps counts, whichever way it went and whichever objective it moved.
        Assert.Equal(3, _vm.NumSteps);
    }

    [Fact]
    public void IsoStepKeepsEveryObjectiveLevel()
    {
        var before = _host.ObjectiveValues.ToArray();
        Click("ISO-STEP");
        Assert.Equal(1, _vm.NumSteps);
        Assert.NotEqual(2, _host.Sliders[0].Value);
        // The iso-step moves Width while both objectives stay within 0.5 of where they were.
        Assert.All(before.Zip(_host.ObjectiveValues), p => Assert.True(Math.Abs(p.First - p.Second) < 0.5));

        // With the curve left out, two variables for two objectives are too few.
        foreach (var axis in new[] { "X Variables", "Y Variables", "Z Variables" })
            Ui.All<CheckBox>(Ui.Group(_panel, axis)).Single().Checked = false;
        // With the curve's axes unticked, only Width and Height are left for two objectives, so no
        // step is taken and the count stays at 1.
        Click("ISO-STEP");
        Assert.Contains("[Notice] The isoperformance step is unavailable", Ui.Output);
        Assert.Equal(1, _vm.NumSteps);
    }

    [Fact]
    public void GradientFillsTheReadoutsOfTheChosenObjective()
    {
        var previews = _host.PreviewRuns;
        Click("CALCULATE GRADIENT");
        // These match a forward difference with a step of 0.1: ((2.1-6)² - (2-6)²)/0.1 = -7.90,
        // and ((8.1-4)² - 16)/0.1 = 8.10.
        Assert.Equal("Width  -7.90", Readout("Width"));
        Assert.Equal("Height  8.10", Readout("Height"));
        Assert.Equal(0, _vm.NumSteps);
        // The gradient's solutions ran with components disabled, so the preview never ran.
        Assert.Equal(previews, _host.PreviewRuns);

        // The other objective, with component disabling blocked: every solution runs the preview.
        Ui.All<DropDown>(_panel).First().SelectedIndex = 1;
        Ui.All<CheckBox>(_panel).Single(c => c.Text == "Block component disabling").Checked = true;
        Click("CALCULATE GRADIENT");
        // Length = width·height/10 + curve length, so its slope in Width is 8/10 = 0.80.
        Assert.Equal("Width  0.80", Readout("Width"));
        Assert.True(_host.PreviewRuns - previews > _vm.Variables.Count);
    }

    [Fact]
    public void HistoryBrowsesStepsAndResetReturnsToOne()
    {
        Click("STEP UP");
        Click("STEP UP");
        // By default the readout is normalised by the starting value of 32.25.
        Assert.Equal("Cost  " + (_host.ObjectiveValues[0] / 32.25).ToString("0.00"), Readout("Cost"));
        // After two steps the history covers steps 0 to 2.
        var history = Ui.All<Slider>(_panel).Single(s => s.MaxValue == 2);
        history.Value = 0;
        Assert.Equal(0, _vm.ObjectiveChart_Norm.GraphStep);
        Assert.Equal("Cost  1.00", Readout("Cost"));
        Ui.All<CheckBox>(_panel).Single(c => c.Text == "Absolute values").Checked = true;
        Assert.Equal("Cost  32.25", Readout("Cost"));

        // Reset restores the starting values and records this as a new step, so it becomes step 3
        // with an absolute Cost of 32.25.
        Ui.Button(_panel, "Reset").PerformClick();
        Assert.Equal(2, _host.Sliders[0].Value);
        Assert.Equal(32.25, _host.ObjectiveValues[0]);
        Assert.Equal(3, _vm.NumSteps);
        Assert.Equal(3, history.MaxValue);
        Assert.Equal(32.25, _vm.ObjectiveEvolution_Abs[0][3]);
    }

    [Fact]
    public void ExportWritesLogAndRawFiles()
    {
        Click("STEP UP");
        var (log, raw) = Ui.Export(_panel);
        Assert.Equal("Step,Time,Cost,Length,Cost (normalised),Length (normalised)", log[0]);
        Assert.Equal("Step,Width,Height,Curve.X0,Curve.Y0,Curve.Z0,Curve.X1,Curve.Y1,Curve.Z1,Curve.X2,Curve.Y2,Curve.Z2,Cost,Length", raw[0]);
        // The header is followed by one row for step 0 and one for step 1.
        Assert.Equal(3, log.Length);
        Assert.Equal(3, raw.Length);
        Assert.StartsWith("0,2,8,0,0,0,0,0,0,0,0,0,32.25,", raw[1]);
    }
}
