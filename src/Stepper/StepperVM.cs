/*
 * Steps the design and records each step. The caller passes a gradient over Design.Variables (such
 * as one from StepperOptimizer.CalculateGradient) to Optimize. Optimize moves the active
 * variables, solves through the calculator and appends a new step to every history. Each step
 * stores the objectives both raw and normalised in the two chart series, the gradient per
 * objective and variable, the variable values and the time, all indexed by step. The constructor
 * records step 0 from the design as it stands. TrackedStep picks a step for the charts' marker and
 * for Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSOptimization;

namespace Stepper
{
    public class ObjectiveVM
    {
        public ObjectiveVM(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>One series per objective, with a marker at GraphStep.</summary>
    public class StepperGraphVM : ChartVM
    {
        int _graphStep;

        public StepperGraphVM(List<string> seriesNames)
        {
            SeriesNames = seriesNames;
            // One series per name, in the same order as ObjectiveNames.
            foreach (var _ in seriesNames) Data.Add(new ChartValues<double>());
        }

        public ChartValues<ChartValues<double>> Data { get; } = new ChartValues<ChartValues<double>>();
        public List<string> SeriesNames { get; }
        public int GraphStep { get => _graphStep; set => Set(ref _graphStep, value); }
    }

    /// <summary>Steps the design along the gradient of one objective, or along isoperformance, and records every step.</summary>
    public class StepperVM : BaseVM
    {
        readonly List<double[]> _variableHistory = new List<double[]>();
        readonly List<DateTime> _times = new List<DateTime>();
        int _trackedStep;

        public StepperVM(Design design, IOptimizationHost host) : base(design, host)
        {
            ObjectiveNames = host.ObjectiveNames.ToList();
            Objectives = ObjectiveNames.Select(name => new ObjectiveVM(name)).ToList();
            // OpenDialog flags a host that has constraints, which the stepper does not use.
            OpenDialog = host.ConstraintNames.Count > 0;
            ObjectiveChart_Abs = new StepperGraphVM(ObjectiveNames);
            ObjectiveChart_Norm = new StepperGraphVM(ObjectiveNames);
            // One list per objective and per variable in Design.Variables, inactive variables
            // included.
            GradientEvolution = Objectives.Select(_ => Variables.Select(_ => new List<double?>()).ToList()).ToList();
            // Starting at -1 means the recording of step 0 below brings the count to 0.
            NumSteps = -1;
            Design.Solve();
            // An empty gradient makes step 0's gradient entries null.
            UpdateEvolutionData(new List<List<double>>(), DateTime.Now);
        }

        public List<VarVM> Variables => Design.Variables;
        public List<ObjectiveVM> Objectives { get; }
        public List<string> ObjectiveNames { get; }
        public int ObjIndex { get; set; }
        public double StepSize { get; set; } = 0.05;
        public double FDStepSize { get; set; } = 0.01;
        public bool OpenIsoDialog { get; set; }
        /// <summary>The index of the newest step.</summary>
        public int NumSteps { get; private set; }
        public StepperGraphVM ObjectiveChart_Abs { get; }
        public StepperGraphVM ObjectiveChart_Norm { get; }
        /// <summary>[objective][step]</summary>
        public ChartValues<ChartValues<double>> ObjectiveEvolution_Abs => ObjectiveChart_Abs.Data;
        /// <summary>[objective][step]: the value over its magnitude at step 0, or the value where that is 0.</summary>
        public ChartValues<ChartValues<double>> ObjectiveEvolution_Norm => ObjectiveChart_Norm.Data;
        /// <summary>[objective][variable][step], null where a step has no gradient.</summary>
        public List<List<List<double?>>> GradientEvolution { get; }

        /// <summary>The step the history shows, and the charts mark.</summary>
        public int TrackedStep
        {
            get => _trackedStep;
            // The setter checks no range, and Reset later indexes the history with this value.
            set
            {
                _trackedStep = value;
                ObjectiveChart_Abs.GraphStep = value;
                ObjectiveChart_Norm.GraphStep = value;
            }
        }

        public bool IsoperformancePossible()
        {
            // A level direction must be orthogonal to every objective's gradient within the active
            // variables, so there must be more active variables than objectives. For example, 2
            // objectives need at least 3 active variables.
            var active = Design.ActiveVariables.Count();
            return active >= 2 && active > Objectives.Count;
        }

        /// <summary>
        /// Moves the active variables StepSize along the range-normalised gradient of objective ObjIndex
        /// (Increase up, Decrease down), or along a random direction that keeps every objective level.
        /// </summary>
        public void Optimize(StepperOptimizer.Direction direction, List<List<double>> gradient, StepperOptimizer calculator)
        {
            // The positions of the active variables in Variables; step[k] belongs to
            // Variables[active[k]].
            var active = Enumerable.Range(0, Variables.Count).Where(i => Variables[i].IsActive).ToList();
            // Scales each derivative by its variable's range. For example, a derivative of 2 on a
            // range [0,5] becomes 10.
            double[] Normalised(int objective) => active.Select(i => gradient[objective][i] * Range(Variables[i])).ToArray();
            double[] step;
            if (direction == StepperOptimizer.Direction.Isoperformance)
            {
                var basis = new List<double[]>();
                // Builds an orthonormal basis of the scaled gradients, Gram–Schmidt style. A
                // gradient left with length 1e-12 or less after the removals lies in the span
                // already and adds nothing.
                for (var o = 0; o < gradient.Count; o++)
                {
                    var w = Normalised(o);
                    foreach (var b in basis) Remove(w, b);
                    var length = Length(w);
                    if (length > 1e-12) basis.Add(w.Select(c => c / length).ToArray());
                }
                // A random component in [-1,1) per active variable. Its part along each basis
                // vector is then removed, so to first order no objective changes.
                step = active.Select(_ => Random.Shared.NextDouble() * 2 - 1).ToArray();
                foreach (var b in basis) Remove(step, b);
            }
            else
            {
                step = Normalised(ObjIndex);
                if (direction == StepperOptimizer.Direction.Decrease) step = step.Select(c => -c).ToArray();
            }
            var norm = Length(step);
            // A zero step leaves the variables as they are, but the step is still recorded.
            if (norm > 0)
            {
                for (var k = 0; k < active.Count; k++)
                {
                    var variable = Variables[active[k]];
                    // Each variable moves StepSize × its range × its unit-step component. For
                    // example, StepSize 0.05, range 10 and component 0.6 give +0.3, clamped to
                    // [Min,Max].
                    variable.Value = Math.Clamp(variable.Value + StepSize * step[k] / norm * Range(variable), variable.Min, variable.Max);
                }
            }
            calculator.Evaluate();
            UpdateEvolutionData(gradient, DateTime.Now);
        }

        static double Range(VarVM variable) => variable.Max - variable.Min;

        static double Length(double[] v) => Math.Sqrt(v.Sum(c => c * c));

        /// <summary>Takes the part of v along the unit vector b out of v.</summary>
        static void Remove(double[] v, double[] b)
        {
            // b must have unit length for this to remove exactly its component.
            var dot = v.Zip(b, (x, y) => x * y).Sum();
            for (var i = 0; i < v.Length; i++) v[i] -= dot * b[i];
        }

        /// <summary>Records the current solution as a new step, with the gradient that led to it (or none).</summary>
        public void UpdateEvolutionData(List<List<double>> gradient, DateTime time)
        {
            var values = Host.ObjectiveValues;
            for (var o = 0; o < Objectives.Count; o++)
            {
                // Index 0 is step 0. Dividing by its magnitude keeps the sign: for example, a
                // first value of -4 and a current value of -2 give -0.5.
                ObjectiveEvolution_Abs[o].Add(values[o]);
                var first = ObjectiveEvolution_Abs[o][0];
                ObjectiveEvolution_Norm[o].Add(first == 0 ? values[o] : values[o] / Math.Abs(first));
                for (var v = 0; v < Variables.Count; v++)
                    GradientEvolution[o][v].Add(o < gradient.Count ? gradient[o][v] : null);
            }
            // The values of all variables, which Reset and RawRows read back.
            _variableHistory.Add(Variables.Select(v => v.Value).ToArray());
            _times.Add(time);
            NumSteps++;
            ObjectiveChart_Abs.Redraw();
            ObjectiveChart_Norm.Redraw();
        }

        /// <summary>Returns the variables to their values at TrackedStep and solves again.</summary>
        public void Reset()
        {
            // TrackedStep must be between 0 and NumSteps, or the list index throws.
            var values = _variableHistory[TrackedStep];
            for (var i = 0; i < Variables.Count; i++) Variables[i].Value = values[i];
            Design.Solve();
        }

        protected override IEnumerable<IEnumerable<object>> LogRows()
        {
            yield return new object[] { "Step", "Time" }.Concat(ObjectiveNames).Concat(ObjectiveNames.Select(n => n + " (normalised)"));
            // One row per recorded step, from 0 through NumSteps inclusive.
            for (var s = 0; s <= NumSteps; s++)
                yield return new object[] { s, _times[s].ToString("yyyy-MM-dd HH:mm:ss") }
                    .Concat(Objectives.Select((_, o) => (object)ObjectiveEvolution_Abs[o][s]))
                    .Concat(Objectives.Select((_, o) => (object)ObjectiveEvolution_Norm[o][s]));
        }

        protected override IEnumerable<IEnumerable<object>> RawRows()
        {
            // Columns: step, every variable in Design.Variables order, then each raw objective.
            yield return new object[] { "Step" }.Concat(Variables.Select(v => v.Name)).Concat(ObjectiveNames);
            for (var s = 0; s <= NumSteps; s++)
                yield return new object[] { s }.Concat(_variableHistory[s].Cast<object>())
                    .Concat(Objectives.Select((_, o) => (object)ObjectiveEvolution_Abs[o][s]));
        }
    }
}
