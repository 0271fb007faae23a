/*
 * Opens the Radical, Stepper or combined optimizer window for a host. Each entry point first sets
 * the UI invoker and calls NLoptNative.Register. It then builds a Design with view models and
 * panels on it, and wraps them in a form owned by Rhino's main window. Startup notices appear only
 * after the form has been shown. Closing the form runs a cleanup action that cancels any running
 * Radical panel work and tells each view model the window is closing.
 */
using System;
using DSOptimization;
using Eto.Drawing;
using Eto.Forms;
using Radical;
using Rhino.UI;
using Stepper;

namespace PELRETO.Optimization.UI;

public static class OptimizationWindows
{
    public static void ShowRadical(IOptimizationHost host)
    {
        Prepare();
        var design = new Design(host);
        var viewModel = new RadicalVM(design, host);
        var panel = new RadicalPanel(viewModel);
        // On close, the Radical panel's running work is cancelled before the view model is
        // notified.
        var form = Create("Radical", panel, () => { panel.CancelRunning(); viewModel.OnWindowClosing(); });
        Show(form);
        panel.ShowStartupNotices(form);
    }

    public static void ShowStepper(IOptimizationHost host)
    {
        Prepare();
        var design = new Design(host);
        var viewModel = new StepperVM(design, host);
        var panel = new StepperPanel(viewModel);
        var form = Create("Stepper", panel, () => viewModel.OnWindowClosing());
        // Key presses on the form are offered to the Stepper panel together with the form.
        form.KeyDown += (sender, e) => panel.TryHandleKey(e, form);
        Show(form);
        panel.ShowStartupNotices(form);
    }

    public static void ShowDSOptimize(IOptimizationHost host)
    {
        Prepare();
        var design = new Design(host);
        // Both view models are built on the same Design instance, so the two tabs work on one
        // design.
        var stepper = new StepperVM(design, host);
        var radical = new RadicalVM(design, host);
        var stepperPanel = new StepperPanel(stepper);
        var radicalPanel = new RadicalPanel(radical);
        var tabs = new TabControl();
        tabs.Pages.Add(new TabPage { Text = "Stepper", Content = stepperPanel });
        tabs.Pages.Add(new TabPage { Text = "Radical", Content = radicalPanel });
        var form = Create("DS Optimizer", tabs, () =>
        {
            radicalPanel.CancelRunning();
            radical.OnWindowClosing();
            stepper.OnWindowClosing();
        });
        // Only the Stepper panel receives the form's key presses; the Radical tab gets none.
        form.KeyDown += (sender, e) => stepperPanel.TryHandleKey(e, form);
        Show(form);
        stepperPanel.ShowStartupNotices(form);
        radicalPanel.ShowStartupNotices(form);
    }

    private static void Prepare()
    {
        // Runs on every window opening, before the Design or any view model is created.
        UiInvoke.Current = RhinoUiInvoker.Instance;
        NLoptNative.Register();
    }

    private static Form Create(string title, Control content, Action onClosed)
    {
        var form = new Form
        {
            Title = title,
            ClientSize = new Size(1180, 760),
            MinimumSize = new Size(860, 520),
            Content = content,
            Owner = RhinoEtoApp.MainWindow
        };
        // Cleanup is tied to Closed, so it runs after the form has actually closed.
        form.Closed += (a, e) => onClosed();
        return form;
    }

    private static void Show(Form form)
    {
        // If Show throws, the form is disposed and the exception is rethrown, so the caller's
        // startup notices are skipped.
        try
        {
            form.Show();
        }
        catch
        {
            form.Dispose();
            throw;
        }
    }
}
