/*
 * Builds an Eto panel for a Radical optimization view model: a row of command buttons above three
 * side-by-side areas, which hold the variable editors, the convergence charts and a hidden
 * settings panel. Start queues the model's Optimize call on the thread pool behind any earlier
 * run. Stop and CancelRunning tell the model the run is over and cancel the
 * CancellationTokenSource it holds. Reset and Best rewrite every slider and geometry variable,
 * refresh the geometries, clear the model's graphs and rebuild the charts, while Export writes log
 * and raw CSV files under a timestamped path.
 */
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using DSOptimization;

namespace PELRETO.Optimization.UI
{
    /// <summary>
    /// Apart from the buttons and the task chain, the panel keeps no run state of its own;
    /// variables, graphs and the cancellation source live on the view model.
    /// </summary>
    public class RadicalPanel : Panel
    {
        private readonly Radical.RadicalVM _vm;
        private readonly Scrollable _chartScroll;
        private readonly Scrollable _variableScroll;
        private readonly Panel _settingsHost;
        /// <summary>
        /// The same instance is wrapped by _chartScroll, so ReloadCharts clears and refills it in
        /// place instead of swapping the scroller's content.
        /// </summary>
        private readonly DynamicLayout _charts = new()
        {
            Padding = new Padding(8),
            DefaultSpacing = new Size(6, 6)
        };

        private Button _start;
        private Button _stop;
        // The latest run; a new one starts only once it has returned.
        private System.Threading.Tasks.Task _run = System.Threading.Tasks.Task.CompletedTask;

        public RadicalPanel(Radical.RadicalVM vm)
        {
            _vm = vm;
            _chartScroll = new Scrollable { Content = _charts, ExpandContentWidth = true };
            // BuildVariables does more than create controls: it also appends group variables to
            // the model's GroupVars.
            _variableScroll = new Scrollable { Content = BuildVariables(), ExpandContentWidth = true, Width = 520 };
            _settingsHost = new Panel { Content = new RadicalSettingsPanel(vm), Width = 280, Visible = false };

            // Runs after _vm is set, because it reads the model's graphs and constraints to fill
            // _charts.
            ReloadCharts();

            _start = new Button { Text = "Start" };
            _stop = new Button { Text = "Stop", Visible = false };
            var reset = new Button { Text = "Reset" };
            var best = new Button { Text = "Best" };
            var export = new Button { Text = "Export CSV" };
            var variables = new Button { Text = "Variables" };
            var settings = new Button { Text = "Settings" };

            _start.Click += OnStart;
            _stop.Click += OnStop;
            reset.Click += (a, e) => ResetToOriginal();
            best.Click += (a, e) => ApplyBest();
            export.Click += OnExport;
            // Only visibility is toggled, so the editors keep their state while they are hidden.
            variables.Click += (a, e) => _variableScroll.Visible = !_variableScroll.Visible;
            settings.Click += (a, e) => _settingsHost.Visible = !_settingsHost.Visible;

            var buttons = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Padding(8, 8, 8, 0),
                Items = { _start, _stop, reset, best, export, variables, settings }
            };

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(4, 4),
                Padding = new Padding(4)
            };
            layout.Add(buttons);
            layout.BeginHorizontal();
            layout.Add(_variableScroll);
            // Only the chart area scales in both directions, so it takes the remaining space
            // beside the fixed 520-wide variable area and the 280-wide settings host.
            layout.Add(_chartScroll, true, true);
            layout.Add(_settingsHost);
            layout.EndHorizontal();
            Content = layout;
        }

        public void ShowStartupNotices(Control parent)
        {
            // OpenDialog works as a one-shot flag: it is cleared after the notice, so the notice
            // is shown once per model.
            if (!_vm.OpenDialog) return;
            MessageBox.Show(parent,
                "You've entered multiple objectives.\n\nRadical does not support multi-objective optimization and will consider only your first objective.",
                "Notice");
            _vm.OpenDialog = false;
        }

        /// <summary>
        /// The Stop button's visibility is the running flag: OnStart shows it before awaiting, and
        /// OnStop, CancelRunning and the end of OnStart hide it again.
        /// </summary>
        public bool IsRunning => _stop.Visible;

        public void CancelRunning()
        {
            if (!IsRunning) return;
            // The view model is told first, then the token is cancelled, matching the order in
            // OnStop.
            _vm.OptimizationFinished();
            if (_vm.Cancellation != null)
                _vm.Cancellation.Cancel();
            _stop.Visible = false;
            _start.Visible = true;
        }

        private Control BuildVariables()
        {
            var block = new DynamicLayout { Padding = new Padding(8), DefaultSpacing = new Size(4, 4) };
            // Records whether any section was added, so a model with no variables gets a message
            // instead of a blank block.
            var any = false;

            if (_vm.Constraints != null && _vm.Constraints.Count > 0)
            {
                any = true;
                var rows = new DynamicLayout();
                rows.Add(new Label { Text = "Name, current value, include, comparison, limit" });
                foreach (var constraint in _vm.Constraints)
                    rows.Add(VariableEditors.ConstraintRow(constraint, ReloadCharts));
                block.Add(new Expander { Header = "Constraints", Expanded = true, Content = rows });
            }

            if (_vm.NumVars != null && _vm.NumVars.Count > 0)
            {
                any = true;
                var rows = new DynamicLayout();
                // A group with Direction Undefined and geometry index 0 covers all sliders, and it
                // is registered in GroupVars like the per-direction groups.
                var all = new GroupVarVM(_vm, (int)VarVM.Direction.Undefined, 0);
                _vm.GroupVars.Add(all);
                rows.Add(new Label { Text = "Group" });
                rows.Add(VariableEditors.Header());
                rows.Add(VariableEditors.GroupRow(all, "All Variables"));
                rows.Add(new Label { Text = "Single variables" });
                rows.Add(VariableEditors.Header());
                foreach (var variable in _vm.NumVars)
                    rows.Add(VariableEditors.VariableRow(variable));
                block.Add(new Expander { Header = "Sliders", Expanded = true, Content = rows });
            }

            if (_vm.GeoVars != null && _vm.GeoVars.Count > 0)
            {
                any = true;
                var geos = new DynamicLayout();
                for (int g = 0; g < _vm.GeoVars.Count; g++)
                {
                    var geometry = _vm.GeoVars[g];
                    // Null or empty geometries are skipped, but g still advances, so the index
                    // passed to AddDirection stays the geometry's position in GeoVars.
                    if (geometry == null || geometry.Count == 0) continue;
                    // The title is the first variable's name up to its first dot, so "Surface.3"
                    // gives "Surface". A name starting with a dot is kept whole, and a null name
                    // gives "Geometry".
                    var title = geometry[0].Name ?? "Geometry";
                    var dot = title.IndexOf('.');
                    if (dot > 0) title = title[..dot];

                    var rows = new DynamicLayout();
                    rows.Add(VariableEditors.Header());
                    AddDirection(rows, _vm, g, geometry, VarVM.Direction.X, "X Variables");
                    AddDirection(rows, _vm, g, geometry, VarVM.Direction.Y, "Y Variables");
                    AddDirection(rows, _vm, g, geometry, VarVM.Direction.Z, "Z Variables");
                    rows.Add(new Label { Text = "Control points" });
                    foreach (var variable in geometry)
                        rows.Add(VariableEditors.VariableRow(variable));
                    geos.Add(new Expander { Header = title, Expanded = true, Content = rows });
                }
                block.Add(new Expander { Header = "Geometries", Expanded = true, Content = geos });
            }

            if (!any) block.Add(new Label { Text = "No variables are connected." });
            return block;
        }

        /// <summary>Adds a group row for one direction, but only if that direction has variables.</summary>
        private static void AddDirection(DynamicLayout block, Radical.RadicalVM vm, int geoIndex,
            System.Collections.Generic.List<VarVM> geometry, VarVM.Direction direction, string title)
        {
            // Dir is stored as an int, so the enum is cast before comparing.
            if (!geometry.Any(v => v.Dir == (int)direction)) return;
            var movement = new GroupVarVM(vm, (int)direction, geoIndex);
            vm.GroupVars.Add(movement);
            block.Add(VariableEditors.GroupRow(movement, title));
        }

        private void ReloadCharts()
        {
            _charts.Clear();
            // Only the first graph under the "Main" key is charted, at a fixed height of 420.
            if (_vm.Graphs != null && _vm.Graphs.ContainsKey("Main") && _vm.Graphs["Main"].Count > 0)
            {
                var graph = _vm.Graphs["Main"][0];
                graph.AvailableHeight = 420;
                _charts.Add(new ConvergenceChart(graph, _vm));
            }
            if (_vm.Constraints != null)
            {
                foreach (var constraint in _vm.Constraints)
                {
                    // A constraint gets its own chart only when it has a graph, is active and its
                    // graph is set to Visible.
                    if (constraint.GraphVM != null && constraint.IsActive &&
                        constraint.GraphVM.GraphVisibility == DSOptimization.UiVisibility.Visible)
                        _charts.Add(new ConvergenceChart(constraint.GraphVM, _vm));
                }
            }
            // Builds the controls for the rows added since Clear; the refilled layout is not shown
            // without this call.
            _charts.Create();
        }

        private async void OnStart(object sender, System.EventArgs e)
        {
            // Without a design or any active variable, only a message is shown, and the buttons
            // stay as they were.
            if (_vm.Design == null || !_vm.Design.ActiveVariables.Any())
            {
                MessageBox.Show(this, "No variables selected!", "Radical");
                return;
            }
            _start.Visible = false;
            _stop.Visible = true;
            // The new source is stored on the model so that OnStop and CancelRunning cancel this
            // run. The local copy is kept for the ownership check after the await.
            var cancellation = _vm.Cancellation = new System.Threading.CancellationTokenSource();
            try
            {
                // ContinueWith chains after the previous run whatever its outcome, so Optimize
                // never overlaps an earlier run, and TaskScheduler.Default puts it on the thread
                // pool. LazyCancellation keeps a cancelled continuation from completing before its
                // antecedent, so _run still finishes in order. Awaiting a cancelled continuation
                // throws an OperationCanceledException, which is caught below.
                await (_run = _run.ContinueWith(_ => _vm.Optimize(), cancellation.Token,
                    System.Threading.Tasks.TaskContinuationOptions.LazyCancellation, System.Threading.Tasks.TaskScheduler.Default));
            }
            catch (System.OperationCanceledException) { /* stopped by the user */ }
            catch (System.AggregateException ae) when (ae.InnerExceptions.All(inner => inner is System.OperationCanceledException))
            {
                // stopped by the user
            }
            catch (System.AggregateException ae)
            {
                // GetBaseException reports the innermost cause rather than the aggregate wrapper.
                MessageBox.Show(this, ae.GetBaseException().Message, "Radical");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Radical");
            }
            // Runs after success, cancellation or error, so the Start button returns and the charts
            // show whatever the run recorded, unless Start was pressed again meanwhile.
            if (_vm.Cancellation != cancellation) return;
            _stop.Visible = false;
            _start.Visible = true;
            ReloadCharts();
        }

        private void OnStop(object sender, System.EventArgs e)
        {
            // The model is told the run has finished before its token is cancelled.
            _vm.OptimizationFinished();
            if (_vm.Cancellation != null) _vm.Cancellation.Cancel();
            _stop.Visible = false;
            _start.Visible = true;
        }

        private void ResetToOriginal()
        {
            _vm.ResetObjective();
            foreach (var variable in _vm.NumVars) variable.ResetValue();
            foreach (var geometry in _vm.GeoVars)
                foreach (var variable in geometry) variable.ResetValue();
            // Geometries are refreshed after every variable has its new value, so each geometry
            // updates once and then the document re-solves.
            UpdateGeometries();
            _vm.UpdateCurrentScoreDisplay();
            _vm.ClearGraphs();
            ReloadCharts();
        }

        private void ApplyBest()
        {
            foreach (var variable in _vm.NumVars) variable.SetBestSolution();
            foreach (var geometry in _vm.GeoVars)
                foreach (var variable in geometry) variable.SetBestSolution();
            UpdateGeometries();
            _vm.UpdateCurrentScoreDisplay();
            // Graphs are cleared so the charts restart from the applied best values.
            _vm.ClearGraphs();
            ReloadCharts();
        }

        private void UpdateGeometries()
        {
            foreach (var geometry in _vm.Design.Geometries)
                geometry.Update();
            // NewSolution(false) is marshalled onto the UI thread through UiInvoke, and it is
            // skipped when there is no active document.
            UiInvoke.Invoke(() => GhDocuments.Active()?.NewSolution(false));
        }

        private void OnExport(object sender, System.EventArgs e)
        {
            var owner = ParentWindow;
            var folderDialog = new SelectFolderDialog { Title = "Choose a folder for the CSV export" };
            if (folderDialog.ShowDialog(owner) != DialogResult.Ok || string.IsNullOrWhiteSpace(folderDialog.Directory))
                return;
            var name = AskFileName(owner);
            if (string.IsNullOrWhiteSpace(name)) return;
            // The base path is the chosen name, an underscore and a 14-digit local timestamp
            // running from year to second, with no extension. Both export methods receive the same
            // base path.
            var path = Path.Combine(folderDialog.Directory, name + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
            try
            {
                // Both writes share one try block, so if the log export throws, the raw export is
                // not attempted and only the message is shown.
                _vm.ExportCSV_Log(path);
                _vm.ExportCSV_Raw(path);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Export CSV");
            }
        }

        /// <summary>Shows a text box for the file name.</summary>
        internal static string AskFileName(Window owner)
        {
            var dialog = new Dialog { Title = "CSV file name", ClientSize = new Size(420, 120), Padding = 12 };
            var name = new TextBox { Text = "Untitled" };
            // The name stays null when Cancel is pressed or the window is closed, and OnExport
            // treats null the same as cancelling.
            string chosen = null;
            var ok = new Button { Text = "Export" };
            var cancel = new Button { Text = "Cancel" };
            ok.Click += (a, e) => { chosen = name.Text; dialog.Close(); };
            cancel.Click += (a, e) => dialog.Close();
            dialog.Content = new StackLayout
            {
                Spacing = 8,
                Items =
                {
                    new Label { Text = "File name" },
                    name,
                    new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { ok, cancel } }
                }
            };
            // ShowModal blocks until one of the two handlers closes the dialog, so chosen is set
            // by the time it returns.
            dialog.ShowModal(owner);
            return chosen;
        }
    }
}
