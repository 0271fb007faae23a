// Stand-in for a Grasshopper definition wired to the optimisation component: two number sliders and
// a curve's control points in, two objectives and one constraint out, computed at each solution.
using System;
using System.Collections.Generic;
using System.Linq;
using DSOptimization;

namespace Grasshopper
{
    public class SampleDefinition : IOptimizationHost
    {
        public SampleDefinition()
        {
            NewSolution(true);
        }

        public IList<HostSlider> Sliders { get; } = new List<HostSlider>
        {
            new HostSlider { Name = "Width", Min = 0, Max = 10, Value = 2 },
            new HostSlider { Name = "Height", Min = 0, Max = 10, Value = 8 },
        };

        public IList<HostGeometry> Geometries { get; } = new List<HostGeometry>
        {
            new HostGeometry { Name = "Curve", ControlPoints = { new double[] { 0, 0, 0 }, new double[] { 5, 3, 0 }, new double[] { 10, 0, 0 } } },
        };

        public IList<string> ObjectiveNames { get; } = new List<string> { "Cost", "Length" };
        public IList<string> ConstraintNames { get; } = new List<string> { "Span" };
        public IList<double> ObjectiveValues { get; private set; }
        public IList<double> ConstraintValues { get; private set; }
        public bool DisableUnused { get; set; }

        /// <summary>
        /// Runs of the curve's preview, a display component that no objective or constraint needs:
        /// it is skipped while components may be disabled.
        /// </summary>
        public int PreviewRuns { get; private set; }

        public void NewSolution(bool expireAllObjects)
        {
            var width = Sliders[0].Value;
            var height = Sliders[1].Value;
            var points = Geometries[0].ControlPoints;
            var length = points.Zip(points.Skip(1), (a, b) => Math.Sqrt(a.Zip(b, (p, q) => (p - q) * (p - q)).Sum())).Sum();
            // Cost is lowest at width 6, height 4, with the middle control point 0.5 lower.
            var cost = Math.Pow(width - 6, 2) + Math.Pow(height - 4, 2) + Math.Pow(points[1][1] - 2.5, 2);
            ObjectiveValues = new List<double> { cost, width * height / 10 + length };
            ConstraintValues = new List<double> { width + height };
            if (!DisableUnused) PreviewRuns++;
        }
    }
}
