/*
 * Minimises the host's first objective over the active variables with NLopt, on a worker thread.
 * Optimize builds a solver bounded by each variable's Min and Max and registers the objective and
 * each included constraint. Every solver call goes through one local function that writes the
 * point into the design, solves it and records the results. Record keeps the best feasible point
 * in each VarVM.BestValue. When the run ends or is cancelled, the design moves to that point and
 * OptimizationFinished unmutes and re-enables the editors. The record also feeds the charts and
 * both CSV exports.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using DSOptimization;
using NLoptNet;
using static NLoptNet.NLoptAlgorithm;

namespace Radical
{
    /// <summary>Minimises the first objective of the design with NLopt, under its included constraints.</summary>
    public class RadicalVM : BaseVM
    {
        /// <summary>How far a constraint may be violated and still count as kept.</summary>
        const double Tolerance = 1e-6;

        /// <summary>
        /// One entry per solved point: the values of all variables (not only the active ones), the
        /// objective, and every constraint value in ConstraintNames order.
        /// </summary>
        sealed record Evaluation(double[] Variables, double Objective, double[] Constraints);

        readonly ChartValues<Evaluation> _record = new ChartValues<Evaluation>();
        /// <summary>
        /// This stays null until a feasible point is recorded. It persists across runs until
        /// ResetObjective, so a later run only replaces BestValue with a point better than every
        /// earlier one.
        /// </summary>
        double? _bestObjective;

        public RadicalVM(Design design, IOptimizationHost host) : base(design, host)
        {
            Constraints = host.ConstraintNames.Select(name => new ConstVM(name)).ToList();
            // Only the first objective is charted and optimised, and OpenDialog flags a host that
            // has more than one.
            Graphs = new Dictionary<string, List<GraphVM>> { ["Main"] = new List<GraphVM> { new GraphVM(host.ObjectiveNames.FirstOrDefault() ?? "Objective") } };
            OpenDialog = host.ObjectiveNames.Count > 1;
        }

        public List<ConstVM> Constraints { get; }
        public Dictionary<string, List<GraphVM>> Graphs { get; }
        public CancellationTokenSource Cancellation { get; set; }
        public int Niterations { get; set; }
        public double ConvCrit { get; set; }
        public RefreshMode Mode { get; set; }
        public NLoptAlgorithm PrimaryAlgorithm { get; set; }
        public NLoptAlgorithm SecondaryAlgorithm { get; set; }
        public bool AdvancedOptions { get; set; }

        /// <summary>The derivative-free algorithms on offer; with constraints, those that take nonlinear constraints.</summary>
        public List<NLoptAlgorithm> AvailableAlgs
        {
            get
            {
                if (Constraints.Count > 0) return AdvancedOptions ? [LN_COBYLA, GN_ISRES, AUGLAG] : [LN_COBYLA, GN_ISRES];
                List<NLoptAlgorithm> algorithms = [LN_COBYLA, LN_BOBYQA, LN_SBPLX, GN_DIRECT_L, GN_CRS2_LM, GN_ISRES];
                if (AdvancedOptions) algorithms.AddRange([LN_NELDERMEAD, LN_PRAXIS, GN_DIRECT, GN_ESCH, AUGLAG, G_MLSL_LDS]);
                return algorithms;
            }
        }

        /// <summary>The algorithms that need a secondary (local) algorithm.</summary>
        public List<NLoptAlgorithm> DFreeAlgs_ReqSec { get; } = [AUGLAG, G_MLSL_LDS];
        public List<NLoptAlgorithm> AvailableSecondaryAlgs { get; } = [LN_COBYLA, LN_BOBYQA, LN_SBPLX, LN_NELDERMEAD, LN_PRAXIS];

        GraphVM Main => Graphs["Main"][0];
        IEnumerable<GraphVM> AllGraphs => Graphs["Main"].Concat(Constraints.Select(c => c.GraphVM));
        /// <summary>
        /// The notifiers that are muted during a run that is not Live.
        /// </summary>
        IEnumerable<Notifier> Editors => Design.Variables.Concat<Notifier>(Constraints);

        /// <summary>Runs on a worker thread; ends on the best feasible point found.</summary>
        public void Optimize()
        {
            // Without a Cancellation source the token can never be cancelled.
            var token = Cancellation?.Token ?? CancellationToken.None;
            var active = Design.ActiveVariables.ToList();
            SetChangesEnabled(false);
            // In LiveDataOnly and Silent modes, changes are stored but not announced until
            // OptimizationFinished unmutes the editors.
            foreach (var editor in Editors) editor.Muted = Mode != RefreshMode.Live;
            Host.DisableUnused = !DisablingNotAllowed;
            try
            {
                // The solver has one dimension per active variable, and x[i] always maps to
                // active[i]. A secondary algorithm is passed only for AUGLAG and G_MLSL_LDS.
                using var solver = new NLoptSolver(PrimaryAlgorithm, (uint)active.Count, ConvCrit, Niterations,
                    DFreeAlgs_ReqSec.Contains(PrimaryAlgorithm) ? SecondaryAlgorithm : null);
                solver.SetLowerBounds(active.Select(v => v.Min).ToArray());
                solver.SetUpperBounds(active.Select(v => v.Max).ToArray());
                double[] solved = null;
                // The objective and the constraints at one point share one solution.
                void Evaluate(double[] x)
                {
                    // ForceStop makes NLopt end with FORCED_STOP. The catch below takes that case
                    // only when the token was cancelled; any other NLopt failure propagates after
                    // the finally block runs.
                    if (token.IsCancellationRequested) solver.ForceStop();
                    // The solver asks for the objective and each constraint at the same point.
                    // This check turns those calls into one solution and one record.
                    if (solved != null && solved.SequenceEqual(x)) return;
                    solved = x;
                    // Clamping keeps each value inside its bounds, so VarVM.Value never refuses
                    // it. For example, x = 1.0000001 with Max 1 writes 1.
                    for (var i = 0; i < x.Length; i++) active[i].Value = Math.Clamp(x[i], active[i].Min, active[i].Max);
                    Design.Solve();
                    Record();
                }
                solver.SetMinObjective(x => { Evaluate(x); return Host.ObjectiveValues[0]; });
                for (var i = 0; i < Constraints.Count; i++)
                {
                    var constraint = Constraints[i];
                    // The copy matters because the lambda would otherwise capture the shared loop
                    // variable i. By the time NLopt calls the lambda, i would equal
                    // Constraints.Count.
                    var index = i;
                    // An excluded constraint never reaches the solver, and Record does not test it
                    // either.
                    if (!constraint.IsActive) continue;
                    Func<double[], double> function = x => { Evaluate(x); return Violation(constraint, Host.ConstraintValues[index]); };
                    // Types 0 and 1 become "violation <= 0" through Violation's sign, and type 2
                    // becomes "violation = 0", each within Tolerance.
                    if (constraint.ConstraintType == 2) solver.AddEqualZeroConstraint(function, Tolerance);
                    else solver.AddLessOrEqualZeroConstraint(function, Tolerance);
                }
                // The run starts from the current values. The solver's own result is not used,
                // because the best point comes from Record.
                solver.Optimize(active.Select(v => v.Value).ToArray(), out _);
            }
            catch (NLoptException e) when (e.Result == NLoptResult.FORCED_STOP && token.IsCancellationRequested)
            {
                // stopped by the user
            }
            finally
            {
                // The definition is solved whole again, on the best point.
                Host.DisableUnused = false;
                // A variable with no BestValue (no feasible point yet) keeps the last evaluated
                // value.
                foreach (var variable in Design.Variables) variable.SetBestSolution();
                Design.Solve();
                OptimizationFinished();
            }
        }

        /// <summary>Positive where the constraint is broken, zero on its limit.</summary>
        static double Violation(ConstVM constraint, double value) =>
            constraint.ConstraintType == 1 ? constraint.ConstraintLimit - value : value - constraint.ConstraintLimit;

        /// <summary>
        /// For example, with limit 10 and type 0, a value of 10.0000005 gives a violation of 5e-7
        /// and counts as kept. With type 1, a value of 9 gives a violation of 1 and counts as
        /// broken. Type 2 compares the absolute violation instead.
        /// </summary>
        static bool Kept(ConstVM constraint, double value)
        {
            var violation = Violation(constraint, value);
            return (constraint.ConstraintType == 2 ? Math.Abs(violation) : violation) <= Tolerance;
        }

        void Record()
        {
            var objective = Host.ObjectiveValues[0];
            // Copied into an array, so later solutions cannot change what was recorded.
            var constraints = Host.ConstraintValues.ToArray();
            _record.Add(new Evaluation(Design.Variables.Select(v => v.Value).ToArray(), objective, constraints));
            Main.ChartValues.Add(objective);
            for (var i = 0; i < Constraints.Count; i++)
            {
                Constraints[i].GraphVM.ChartValues.Add(constraints[i]);
                Constraints[i].CurrentValue = constraints[i];
            }
            // Only included constraints decide feasibility, the same set the solver was given.
            var feasible = Enumerable.Range(0, Constraints.Count).All(i => !Constraints[i].IsActive || Kept(Constraints[i], constraints[i]));
            // The comparison is strict, so on a tie the earlier point stays best.
            if (feasible && (_bestObjective == null || objective < _bestObjective))
            {
                _bestObjective = objective;
                foreach (var variable in Design.Variables) variable.BestValue = variable.Value;
            }
            // In Silent mode the charts are redrawn only by OptimizationFinished.
            if (Mode != RefreshMode.Silent)
                foreach (var graph in AllGraphs) graph.Redraw();
        }

        void SetChangesEnabled(bool enabled)
        {
            foreach (var variable in Design.Variables) variable.ChangesEnabled = enabled;
            foreach (var group in GroupVars) group.ChangesEnabled = enabled;
            foreach (var constraint in Constraints) constraint.ChangesEnabled = enabled;
        }

        /// <summary>Ends a run: the editors and charts show its outcome and can be changed again.</summary>
        public void OptimizationFinished()
        {
            Host.DisableUnused = false;
            foreach (var editor in Editors) editor.Muted = false;
            SetChangesEnabled(true);
            // This writes "Current: …" first, which the next line replaces with "Best: …" once a
            // feasible point exists.
            UpdateCurrentScoreDisplay();
            if (_bestObjective != null) Main.FinalOptimizedValueString = "Best: " + Format(_bestObjective.Value);
            foreach (var graph in AllGraphs) graph.Redraw();
        }

        /// <summary>Forgets the best value found, so the next run tracks it anew.</summary>
        public void ResetObjective() => _bestObjective = null;

        public void UpdateCurrentScoreDisplay()
        {
            // This needs at least one objective value from the last solution.
            Main.FinalOptimizedValueString = "Current: " + Format(Host.ObjectiveValues[0]);
            for (var i = 0; i < Constraints.Count; i++) Constraints[i].CurrentValue = Host.ConstraintValues[i];
        }

        /// <summary>Empties every chart and the export record.</summary>
        public void ClearGraphs()
        {
            // Clearing the record leaves _bestObjective, so ResetObjective is still needed to
            // track the best point anew.
            _record.Clear();
            foreach (var graph in AllGraphs)
            {
                graph.ChartValues.Clear();
                graph.Redraw();
            }
        }

        /// <summary>Moves the marker of every chart to the iteration.</summary>
        public void UpdateGraphLines(int iteration)
        {
            foreach (var graph in AllGraphs)
            {
                graph.MouseIteration = iteration;
                graph.ChartLineVisibility = UiVisibility.Visible;
                graph.Redraw();
            }
        }

        /// <summary>
        /// Uses the current culture with up to four decimals, for example 3.14159 becomes "3.1416".
        /// The CSV files use the invariant culture instead.
        /// </summary>
        static string Format(double value) => value.ToString("0.####", CultureInfo.CurrentCulture);

        protected override IEnumerable<IEnumerable<object>> LogRows()
        {
            // Columns: iteration, objective, then each constraint in ConstraintNames order.
            yield return new object[] { "Iteration", Main.LineGraphName }.Concat(Constraints.Select(c => c.Name));
            // The snapshot means a run still appending cannot change the rows being written.
            var record = _record.Snapshot();
            for (var i = 0; i < record.Length; i++)
                yield return new object[] { i, record[i].Objective }.Concat(record[i].Constraints.Cast<object>());
        }

        protected override IEnumerable<IEnumerable<object>> RawRows()
        {
            // Columns: iteration, every variable in Design.Variables order, then the objective.
            yield return new object[] { "Iteration" }.Concat(Design.Variables.Select(v => v.Name)).Append(Main.LineGraphName);
            var record = _record.Snapshot();
            for (var i = 0; i < record.Length; i++)
                yield return new object[] { i }.Concat(record[i].Variables.Cast<object>()).Append(record[i].Objective);
        }
    }
}
