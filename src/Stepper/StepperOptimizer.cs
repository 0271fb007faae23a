using System.Collections.Generic;
using System.Linq;
using DSOptimization;

namespace Stepper
{
    /// <summary>Finite-difference gradients of every objective, and the solutions a step needs.</summary>
    public class StepperOptimizer
    {
        public enum Direction { Increase, Decrease, Isoperformance }

        readonly Design _design;
        readonly double _fdStepSize;
        readonly bool _disablingAllowed;

        public StepperOptimizer(Design design, double fdStepSize, bool disablingAllowed)
        {
            _design = design;
            _fdStepSize = fdStepSize;
            _disablingAllowed = disablingAllowed;
        }

        /// <summary>
        /// [objective][variable] over Design.Variables: a forward difference of fdStepSize times the
        /// variable's range (backward where that passes Max), 0 for an inactive variable.
        /// </summary>
        public List<List<double>> CalculateGradient()
        {
            var start = Evaluate();
            var gradient = start.Select(_ => new List<double>()).ToList();
            foreach (var variable in _design.Variables)
            {
                if (!variable.IsActive)
                {
                    foreach (var objective in gradient) objective.Add(0);
                    continue;
                }
                var x = variable.Value;
                var h = _fdStepSize * (variable.Max - variable.Min);
                if (x + h > variable.Max) h = -h;
                variable.Value = x + h;
                var moved = Evaluate();
                variable.Value = x;
                for (var o = 0; o < gradient.Count; o++) gradient[o].Add((moved[o] - start[o]) / h);
            }
            Evaluate();
            return gradient;
        }

        /// <summary>Solves the design with its current values and returns every objective.</summary>
        public List<double> Evaluate()
        {
            _design.Host.DisableUnused = _disablingAllowed;
            try
            {
                _design.Solve();
                return _design.Host.ObjectiveValues.ToList();
            }
            finally
            {
                _design.Host.DisableUnused = false;
            }
        }
    }
}
