/*
 * Opens each optimization window through the Ui helpers on a new SampleDefinition, then checks the
 * form's content type, the notices printed while it opened and how its controls behave. The last
 * test types into one tab and reads the other tab and the host's slider, showing that both tabs
 * edit the same variables.
 */
using System.Linq;
using Eto.Forms;
using Grasshopper;
using PELRETO.Optimization.UI;
using Xunit;

namespace Tests;

public class WindowTests
{
    [Fact]
    public void RadicalOpensWithTheMultipleObjectivesNotice()
    {
        // Ui.Open clears the captured output first, so the notices checked below come only from
        // opening this window.
        var form = Ui.Open(() => OptimizationWindows.ShowRadical(new SampleDefinition()), "Radical");
        Assert.IsType<RadicalPanel>(form.Content);
        Assert.Contains("window shown: Radical", Ui.Output);
        Assert.Contains("[Notice] You've entered multiple objectives.", Ui.Output);
    }

    [Fact]
    public void StepperOpensWithTheConstraintNotice()
    {
        var form = Ui.Open(() => OptimizationWindows.ShowStepper(new SampleDefinition()), "Stepper");
        Assert.IsType<StepperPanel>(form.Content);
        Assert.Contains("window shown: Stepper", Ui.Output);
        Assert.Contains("[Notice] Stepper does not support constrained optimization", Ui.Output);
        // Every button sits in the top row.
        var top = Ui.Button(form.Content, "Reset").Parent;
        Assert.All(new[] { "STEP UP", "ISO-STEP", "STEP DOWN", "CALCULATE GRADIENT" }, text => Assert.Same(top, Ui.Button(form.Content, text).Parent));
    }

    [Fact]
    public void DSOptimizerTabsShareTheirVariables()
    {
        var host = new SampleDefinition();
        var form = Ui.Open(() => OptimizationWindows.ShowDSOptimize(host), "DS Optimizer");
        var pages = ((TabControl)form.Content).Pages;
        Assert.Equal(new[] { "Stepper", "Radical" }, pages.Select(p => p.Text));
        Assert.Contains("[Notice] Stepper does not support", Ui.Output);
        Assert.Contains("[Notice] You've entered multiple objectives.", Ui.Output);

        // Box index 1 is the Width row's value box; Ui.Type sets "3" and presses Enter on the
        // Stepper tab.
        Ui.Type(Ui.Box(Ui.Row(pages[0], "Width"), 1), "3");
        // The Radical tab shows the new value with two decimals.
        Assert.Equal("3.00", Ui.Box(Ui.Row(pages[1], "Width"), 1).Text);
        Assert.Equal(3, host.Sliders[0].Value);
    }
}
