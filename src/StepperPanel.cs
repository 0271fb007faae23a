/*
 * Hosts the stepper optimizer controls in an Eto.Forms panel: buttons or number keys call Run,
 * which computes the gradient on a worker thread and, unless only the gradient was asked for, has
 * the view model take one step. After a step, the history slider, the objective and gradient
 * readout labels and the chart are refreshed from the view model's evolution series. Three flags
 * are shared across handlers: _busy blocks overlapping runs, _syncingHistory silences the slider
 * handler while code moves it, and _absolute picks the absolute or normalized series for both
 * chart and readouts. The view model owns all data; the panel only reads it and forwards edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DSOptimization;
using Eto.Drawing;
using Eto.Forms;
using Stepper;
namespace PELRETO.Optimization.UI {
    public class StepperPanel : Panel {
        private readonly StepperVM _vm;
        private readonly Panel _chartHost = new Panel();
        private readonly DynamicLayout _gradients = new DynamicLayout();
        private readonly DynamicLayout _objectives = new DynamicLayout();
        private readonly Expander _gradientExpander;
        private readonly Expander _objectiveExpander;
        /// <summary>
        /// Parallel to _vm.Variables and _vm.Objectives by index, filled once by BuildReadouts;
        /// ApplyGradient and RefreshReadouts address labels by that same index.
        /// </summary>
        private readonly List<Label> _gradientLabels = new List<Label>();
        private readonly List<Label> _objectiveLabels = new List<Label>();
        /// <summary>
        /// The slider value is a step index into the evolution series; its range stays 0..0 until a
        /// step or reset sets MaxValue to NumSteps.
        /// </summary>
        private readonly Slider _history = new Slider {
            MinValue = 0,
            MaxValue = 0,
            Width = 280
        };
        private bool _absolute;
        /// <summary>
        /// Set just before the worker task starts and cleared on every exit path after it, so
        /// clicks or keys during a run are dropped.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only while code assigns slider values, so the ValueChanged handler does not also
        /// write TrackedStep and refresh the readouts.
        /// </summary>
        private bool _syncingHistory;
        public StepperPanel(StepperVM vm) {
            _vm = vm;
            // Creates the readout labels and fills them with step-0 values before the expanders
            // that show them are built.
            BuildReadouts();
            ShowChart();
            var stepUp = new Button {
                Text = "STEP UP"
            };
            var isoStep = new Button {
                Text = "ISO-STEP"
            };
            var stepDown = new Button {
                Text = "STEP DOWN"
            };
            var calculateGradient = new Button {
                Text = "CALCULATE GRADIENT"
            };
            var reset = new Button {
                Text = "Reset"
            };
            var export = new Button {
                Text = "Export CSV"
            };
            stepUp.Click += (a, e) => Run(StepperOptimizer.Direction.Increase, false);
            stepDown.Click += (a, e) => Run(StepperOptimizer.Direction.Decrease, false);
            isoStep.Click += (a, e) => Run(StepperOptimizer.Direction.Isoperformance, false);
            // Direction is ignored here, because gradientOnly makes Run return right after the
            // gradient is computed.
            calculateGradient.Click += (a, e) => Run(StepperOptimizer.Direction.Increase, true);
            reset.Click += OnReset;
            export.Click += OnExport;
            var objective = new DropDown {
                DataStore = _vm.ObjectiveNames,
                SelectedIndex = Math.Max(0, _vm.ObjIndex)
            };
            objective.SelectedIndexChanged += (a, e) => {
                // SelectedIndex is -1 when nothing is selected; that case leaves ObjIndex
                // untouched.
                if (objective.SelectedIndex >= 0) {
                    _vm.ObjIndex = objective.SelectedIndex;
                }
            };
            // Scrubbing the history updates the tracked step and the readouts only; the chart is
            // rebuilt after steps, resets and mode changes, not here.
            _history.ValueChanged += (a, e) => {
                if (_syncingHistory) {
                    return;
                }
                _vm.TrackedStep = _history.Value;
                RefreshReadouts(_history.Value);
            };
            // Starts collapsed and is opened after a gradient-only run, where the gradient values
            // are the result the user asked for.
            _gradientExpander = new Expander {
                Header = "Gradients",
                Expanded = false,
                Content = _gradients
            };
            _objectiveExpander = new Expander {
                Header = "Objective data",
                Expanded = true,
                Content = _objectives
            };
            var buttons = new StackLayout {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Padding(8, 8, 8, 0),
                Items = { stepUp, isoStep, stepDown, calculateGradient, reset, export }
            };
            var objectiveRow = new StackLayout {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(8, 4),
                Items = {
                    new Label {
                        Text = "Active objective",
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    objective
                }
            };
            var historyRow = new StackLayout {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(8, 0),
                Items = {
                    new Label {
                        Text = "History",
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    _history
                }
            };
            var variables = new Scrollable {
                Content = BuildVariables(),
                Width = 520,
                ExpandContentWidth = true
            };
            var body = new DynamicLayout {
                Padding = new Padding(4),
                DefaultSpacing = new Size(4, 4)
            };
            body.Add(objectiveRow);
            body.Add(_chartHost, yscale: true);
            body.Add(historyRow);
            body.Add(_objectiveExpander);
            body.Add(_gradientExpander);
            // Buttons span the top; below them one row holds the variable editors (520 wide), the
            // chart and readouts (scaling in both directions) and the settings (280 wide).
            var layout = new DynamicLayout {
                Padding = new Padding(4)
            };
            layout.Add(buttons);
            layout.BeginHorizontal();
            layout.Add(variables);
            layout.Add(new Scrollable {
                Content = body,
                ExpandContentWidth = true
            }, yscale: true, xscale: true);
            layout.Add(new Scrollable {
                Content = BuildSettings(),
                Width = 280,
                ExpandContentWidth = true
            });
            layout.EndHorizontal();
            Content = layout;
        }
        public void ShowStartupNotices(Control parent) {
            // One-shot notice: clearing OpenDialog afterwards makes later calls return at once.
            if (!_vm.OpenDialog) {
                return;
            }
            MessageBox.Show(parent, "Stepper does not support constrained optimization and will ignore constraint inputs. If you would like your constraints to be considered, please use Radical.", "Notice", MessageBoxType.Information);
            _vm.OpenDialog = false;
        }
        public bool TryHandleKey(KeyEventArgs e, Control root) {
            var focus = FindFocus(root);
            // Digits typed into text, numeric or drop-down inputs must reach those inputs, so
            // shortcuts stay off while one of them has focus.
            if (focus is TextBox || focus is NumericStepper || focus is DropDown) {
                return false;
            }
            if (e.Key == Keys.D1) {
                Run(StepperOptimizer.Direction.Increase, false);
            }else if (e.Key == Keys.D2) {
                Run(StepperOptimizer.Direction.Decrease, false);
            }else if (e.Key == Keys.D3 || e.Key == Keys.D4) {
                Run(StepperOptimizer.Direction.Isoperformance, false);
            } else {
                return false;
            }
            // Only mapped keys are marked handled; every other key returns false above so the
            // caller can pass it on.
            e.Handled = true;
            return true;
        }
        private Control BuildSettings() {
            // Step size is bounded to 0.000001..10 and the finite-difference step to 0.0001..0.5,
            // each with four decimals.
            var step = new NumericStepper {
                Value = _vm.StepSize,
                MinValue = 0.000001,
                MaxValue = 10.0,
                DecimalPlaces = 4,
                Increment = 0.01
            };
            step.ValueChanged += (a, e) => _vm.StepSize = step.Value;
            var finite = new NumericStepper {
                Value = _vm.FDStepSize,
                MinValue = 0.0001,
                MaxValue = 0.5,
                DecimalPlaces = 4,
                Increment = 0.01
            };
            finite.ValueChanged += (a, e) => _vm.FDStepSize = finite.Value;
            var absolute = new CheckBox {
                Text = "Absolute values",
                Checked = false
            };
            absolute.CheckedChanged += (a, e) => {
                // Checked is nullable; comparing with true treats the indeterminate null state as
                // unchecked.
                _absolute = absolute.Checked == true;
                // The mode switch rebuilds the chart from the other series and re-reads the
                // readouts at the current slider step.
                ShowChart();
                RefreshReadouts(_history.Value);
            };
            var disabling = new CheckBox {
                Text = "Block component disabling",
                Checked = _vm.DisablingNotAllowed
            };
            disabling.CheckedChanged += (a, e) => _vm.DisablingNotAllowed = disabling.Checked == true;
            var layout = new DynamicLayout {
                Padding = new Padding(8),
                DefaultSpacing = new Size(4, 6)
            };
            layout.Add(new Label {
                Text = "Gradient step size"
            });
            layout.Add(step);
            layout.Add(new Label {
                Text = "Internal / finite-difference step"
            });
            layout.Add(finite);
            layout.Add(new Label {
                Text = "Display mode"
            });
            layout.Add(new Label {
                Text = "Unchecked shows normalized objectives."
            });
            layout.Add(absolute);
            layout.Add(disabling);
            return layout;
        }
        private Control BuildVariables() {
            var layout = new DynamicLayout {
                Padding = new Padding(8),
                DefaultSpacing = new Size(4, 4)
            };
            if (_vm.NumVars != null && _vm.NumVars.Count > 0) {
                // Numeric sliders get one group with direction Undefined and geometry index 0;
                // each group built here or in AddDirection is appended to _vm.GroupVars.
                var group = new GroupVarVM(_vm, (int)VarVM.Direction.Undefined, 0);
                _vm.GroupVars.Add(group);
                var block = new DynamicLayout();
                block.Add(VariableEditors.Header());
                block.Add(VariableEditors.GroupRow(group, "All Variables"));
                foreach (var variable in _vm.NumVars) {
                    block.Add(VariableEditors.VariableRow(variable));
                }
                layout.Add(new Expander {
                    Header = "Sliders",
                    Expanded = true,
                    Content = block
                });
            }
            if (_vm.GeoVars != null) {
                for (var g = 0; g < _vm.GeoVars.Count; g++) {
                    var geometry = _vm.GeoVars[g];
                    if (geometry == null || geometry.Count == 0) {
                        continue;
                    }
                    // The header is the text before the first dot of the first variable's name,
                    // e.g. "Curve.X0" gives "Curve"; a name with no dot, or a dot at index 0, is
                    // kept whole.
                    var name = geometry[0].Name ?? "Geometry";
                    var dot = name.IndexOf('.');
                    if (dot > 0) {
                        name = name.Substring(0, dot);
                    }
                    var block = new DynamicLayout();
                    block.Add(VariableEditors.Header());
                    // Group rows come before the single-variable rows, one per axis that the
                    // geometry actually uses.
                    AddDirection(block, g, geometry, VarVM.Direction.X, "X Variables");
                    AddDirection(block, g, geometry, VarVM.Direction.Y, "Y Variables");
                    AddDirection(block, g, geometry, VarVM.Direction.Z, "Z Variables");
                    foreach (var variable in geometry) {
                        block.Add(VariableEditors.VariableRow(variable));
                    }
                    layout.Add(new Expander {
                        Header = name,
                        Expanded = true,
                        Content = block
                    });
                }
            }
            return layout;
        }
        private void AddDirection(DynamicLayout block, int geoIndex, List<VarVM> geometry, VarVM.Direction direction, string title) {
            // An axis with no variables gets no group, so no empty group row is shown or added to
            // the view model.
            if (!geometry.Any(v => v.Dir == (int)direction)) {
                return;
            }
            var group = new GroupVarVM(_vm, (int)direction, geoIndex);
            _vm.GroupVars.Add(group);
            block.Add(VariableEditors.GroupRow(group, title));
        }
        private void BuildReadouts() {
            if (_vm.Variables != null) {
                foreach (var variable in _vm.Variables) {
                    var label = new Label {
                        Text = variable.Name
                    };
                    _gradientLabels.Add(label);
                    _gradients.Add(label);
                }
            }
            if (_vm.Objectives != null) {
                foreach (var objective in _vm.Objectives) {
                    var label = new Label {
                        Text = objective.Name
                    };
                    _objectiveLabels.Add(label);
                    _objectives.Add(label);
                }
            }
            // Replaces the name-only label text with values from the first step of each series.
            RefreshReadouts(0);
        }
        private void ShowChart() {
            var graph = _absolute ? _vm.ObjectiveChart_Abs : _vm.ObjectiveChart_Norm;
            // A null chart for the chosen mode shows a placeholder label instead of a chart.
            _chartHost.Content = graph != null
                ? new ConvergenceChart(graph)
                : new Label {
                    Text = "No objective chart"
                };
        }
        private async void Run(StepperOptimizer.Direction direction, bool gradientOnly) {
            // Returns silently while a run is in progress or no design is loaded; an empty
            // active-variable set is reported to the user instead.
            if (_busy || _vm.Design == null) {
                return;
            }
            if (!_vm.Design.ActiveVariables.Any()) {
                MessageBox.Show(this, "No variables selected!", "Stepper", MessageBoxType.Information);
                return;
            }
            _busy = true;
            // A new optimizer is built per run, so the current finite-difference size and the
            // disabling setting are read at click time; the third argument is the negation of
            // DisablingNotAllowed.
            var calculator = new StepperOptimizer(_vm.Design, _vm.FDStepSize, !_vm.DisablingNotAllowed);
            List<List<double>> gradient = null;
            try {
                // Gradient and step run off the UI thread; every branch returns the gradient so
                // the labels can show it even when no step was taken.
                gradient = await Task.Run(() => {
                    var data = calculator.CalculateGradient();
                    if (gradientOnly) {
                        return data;
                    }
                    // An impossible isoperformance step is skipped here and reported below on the
                    // UI thread.
                    if (direction == StepperOptimizer.Direction.Isoperformance && !_vm.IsoperformancePossible()) {
                        return data;
                    }
                    _vm.Optimize(direction, data, calculator);
                    return data;
                });
            }catch (Exception e) {
                // On failure only the message is shown and _busy cleared; labels, slider and chart
                // keep their previous state.
                MessageBox.Show(this, e.Message, "Stepper", MessageBoxType.Information);
                _busy = false;
                return;
            }
            if (!gradientOnly && direction == StepperOptimizer.Direction.Isoperformance && !_vm.IsoperformancePossible()) {
                // OpenIsoDialog is true only while the message box is open; the gradient is still
                // shown, but the history and chart are not touched.
                _vm.OpenIsoDialog = true;
                MessageBox.Show(this, "The isoperformance step is unavailable for this setup. You must have two or more variables and more variables than objectives.", "Notice", MessageBoxType.Information);
                _vm.OpenIsoDialog = false;
                ApplyGradient(gradient);
                _busy = false;
                return;
            }
            ApplyGradient(gradient);
            if (gradientOnly) {
                _gradientExpander.Expanded = true;
                _objectiveExpander.Expanded = true;
            }else {
                // Moves the slider to the newest step with its handler muted, then sets
                // TrackedStep directly; e.g. NumSteps 3 gives range 0..3 and value 3, and a
                // negative count clamps to 0.
                _syncingHistory = true;
                _history.MaxValue = Math.Max(0, _vm.NumSteps);
                _history.Value = _history.MaxValue;
                _vm.TrackedStep = _history.Value;
                _syncingHistory = false;
                RefreshReadouts(_history.Value);
                ShowChart();
            }
            _busy = false;
        }
        private void ApplyGradient(List<List<double>> gradientData) {
            // gradientData is indexed by objective, then variable; a null list or out-of-range
            // ObjIndex leaves the labels unchanged.
            if (gradientData == null || _vm.ObjIndex < 0 || _vm.ObjIndex >= gradientData.Count) {
                return;
            }
            var gradient = gradientData[_vm.ObjIndex];
            // Stops at the shorter of the label list and the gradient row, so a length mismatch
            // leaves the remaining labels as they were.
            for (var i = 0; i < _gradientLabels.Count && i < gradient.Count; i++) {
                var name = _vm.Variables != null && i < _vm.Variables.Count ? _vm.Variables[i].Name : "Variable";
                _gradientLabels[i].Text = name + "  " + VariableEditors.FormatReadout(gradient[i]);
            }
        }
        private void RefreshReadouts(int step) {
            for (var i = 0; i < _objectiveLabels.Count && i < _vm.Objectives.Count; i++) {
                // Evolution series are indexed by objective, then step; a step beyond the data
                // reads the last entry, e.g. 3 entries and step 5 read index 2, and an empty
                // series shows 0.
                var evolution = _absolute ? _vm.ObjectiveEvolution_Abs[i] : _vm.ObjectiveEvolution_Norm[i];
                var value = evolution.Count == 0 ? 0 : evolution[Math.Min(step, evolution.Count - 1)];
                _objectiveLabels[i].Text = _vm.Objectives[i].Name + "  " + VariableEditors.FormatReadout(value);
            }
            // Gradient history is indexed objective, variable, step and holds nullable values;
            // out-of-range steps or null entries are skipped, so those labels keep their earlier
            // text.
            if (_vm.GradientEvolution != null && _vm.ObjIndex >= 0 && _vm.ObjIndex < _vm.GradientEvolution.Count) {
                var timeline = _vm.GradientEvolution[_vm.ObjIndex];
                for (var v = 0; v < _gradientLabels.Count && v < timeline.Count; v++) {
                    if (step < 0 || step >= timeline[v].Count || timeline[v][step] == null) {
                        continue;
                    }
                    var name = _vm.Variables != null && v < _vm.Variables.Count ? _vm.Variables[v].Name : "Variable";
                    _gradientLabels[v].Text = name + "  " + VariableEditors.FormatReadout(timeline[v][step].Value);
                }
            }
        }
        private void OnReset(object sender, EventArgs e) {
            // Reset acts only when the slider has been moved back from the newest step; at the
            // newest step it does nothing.
            if (_history.Value == _history.MaxValue) {
                return;
            }
            // Readouts are refreshed at the chosen step before the view model resets.
            RefreshReadouts(_history.Value);
            var time = DateTime.Now;
            _vm.Reset();
            // The evolution data is updated with an empty gradient list and the current time, then
            // the slider range follows the new NumSteps with its handler muted.
            _vm.UpdateEvolutionData(new List<List<double>>(), time);
            _syncingHistory = true;
            _history.MaxValue = Math.Max(0, _vm.NumSteps);
            _syncingHistory = false;
            ShowChart();
        }
        private void OnExport(object sender, EventArgs e) {
            var parent = ParentWindow;
            var dialog = new SelectFolderDialog {
                Title = "Choose a folder for the CSV export"
            };
            // Cancelling either prompt, or picking a blank folder or name, ends the export without
            // writing anything.
            if (dialog.ShowDialog(parent) != DialogResult.Ok || string.IsNullOrWhiteSpace(dialog.Directory)) {
                return;
            }
            var file = RadicalPanel.AskFileName(parent);
            if (string.IsNullOrWhiteSpace(file)) {
                return;
            }
            // The user's name gets a year-to-second timestamp suffix, and both exports receive
            // this same base path.
            var path = System.IO.Path.Combine(dialog.Directory, file + "_" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            try {
                // If the log export throws, the raw export is skipped and only the message is
                // shown.
                _vm.ExportCSV_Log(path);
                _vm.ExportCSV_Raw(path);
            }catch (Exception ex) {
                MessageBox.Show(this, ex.Message, "Export CSV", MessageBoxType.Information);
            }
        }
        /// <summary>
        /// Depth-first search that returns the first focused control found; controls that are not
        /// containers are not searched further.
        /// </summary>
        private static Control FindFocus(Control control) {
            if (control == null) {
                return null;
            }
            if (control.HasFocus) {
                return control;
            }
            if (!(control is Container container)) {
                return null;
            }
            foreach (var child in container.Controls) {
                var result = FindFocus(child);
                if (result != null) {
                    return result;
                }
            }
            return null;
        }
    }
}
