/*
 * Tests that drive the Radical and Stepper panels the way a user would, through a fresh
 * SampleDefinition host for each test: they type into text boxes, move sliders, untick checkboxes
 * and click buttons with the Ui helpers, then check the console messages in Ui.Output, the boxes'
 * text and the host's sliders and control points. Row boxes are addressed by index, and a group
 * box edits every row under that group.
 */
using System.Linq;
using Eto.Forms;
using Grasshopper;
using PELRETO.Optimization.UI;
using Xunit;

namespace Tests;

public class EditorTests
{
    readonly SampleDefinition _host = new();

    Control Radical() => Ui.Open(() => OptimizationWindows.ShowRadical(_host), "Radical").Content;

    [Fact]
    public void VariableRowRefusesValuesOutsideItsBounds()
    {
        var panel = Radical();
        var row = Ui.Row(panel, "Width");
        // Width's bounds are 0 to 10, so a value of 20 is refused with a message and the box
        // returns to the current value, 2.00.
        Ui.Type(Ui.Box(row, 1), "20");
        Assert.Contains("[Variable] That value is outside the current bounds.", Ui.Output);
        Assert.Equal("2.00", Ui.Box(row, 1).Text);
        // A lower bound of 5 would sit above Width's value of 2, so it is refused and the box
        // keeps 0.00.
        Ui.Type(Ui.Box(row, 2), "5");
        Assert.Equal("0.00", Ui.Box(row, 2).Text);

        // The slider works in hundredths, so 250 gives the host slider 2.5 and the box 2.50.
        Ui.All<Slider>(row).Single().Value = 250;
        Assert.Equal(2.5, _host.Sliders[0].Value);
        Assert.Equal("2.50", Ui.Box(row, 1).Text);

        // With every variable left out, a run does not start.
        foreach (var group in new[] { "All Variables", "X Variables", "Y Variables", "Z Variables" })
            Ui.All<CheckBox>(Ui.Group(panel, group)).Single().Checked = false;
        Ui.Button(panel, "Start").PerformClick();
        Assert.Contains("[Radical] No variables selected!", Ui.Output);
        Assert.False(((RadicalPanel)panel).IsRunning);
    }

    [Fact]
    public void GroupUpdatesTheMembersItCanAndWarns()
    {
        var panel = Radical();
        Ui.Type(Ui.Box(Ui.Group(panel, "All Variables"), 1), "5");
        Assert.Contains("[Heads Up] One or more variables could not be updated.", Ui.Output);
        // The same bound of 5 is above Width's value of 2 but below Height's value of 8, so only
        // Height takes it, and the group reports the row it could not update.
        Assert.Equal("0.00", Ui.Box(Ui.Row(panel, "Width"), 2).Text);
        Assert.Equal("5.00", Ui.Box(Ui.Row(panel, "Height"), 2).Text);
    }

    [Fact]
    public void ConstraintCheckboxHidesAndShowsItsChart()
    {
        var panel = Radical();
        var include = Ui.All<CheckBox>(Ui.Row(panel, "Span")).Single();
        // Each objective and each included constraint gets its own chart: one for Cost and one for
        // Span.
        Assert.Equal(2, Ui.All<ConvergenceChart>(panel).Count());
        include.Checked = false;
        Assert.Single(Ui.All<ConvergenceChart>(panel));
        include.Checked = true;
        Assert.Equal(2, Ui.All<ConvergenceChart>(panel).Count());
    }

    [Fact]
    public void GeometryGroupMovesTheControlPointsAtTheNextSolution()
    {
        var panel = Ui.Open(() => OptimizationWindows.ShowStepper(_host), "Stepper").Content;
        Ui.Type(Ui.Box(Ui.Group(panel, "Y Variables"), 0), "0.5");
        // The edit has not reached the host yet, so the middle point still has its starting Y of
        // 3.
        Assert.Equal(3, _host.Geometries[0].ControlPoints[1][1]);
        Ui.Button(panel, "CALCULATE GRADIENT").PerformClick();
        Ui.WaitUntil(() => !Ui.Field<bool>(panel, "_busy"));
        // Calculating the gradient runs new solutions, and these apply the 0.5 to every point's Y:
        // 0, 3 and 0 become 0.5, 3.5 and 0.5.
        Assert.Equal(new[] { 0.5, 3.5, 0.5 }, _host.Geometries[0].ControlPoints.Select(p => p[1]));
    }
}
