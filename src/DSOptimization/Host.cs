using System.Collections.Generic;

namespace DSOptimization
{
    /// <summary>The definition the plug-in optimises: its inputs, and its outputs after each solution.</summary>
    public interface IOptimizationHost
    {
        IList<HostSlider> Sliders { get; }
        IList<HostGeometry> Geometries { get; }
        IList<string> ObjectiveNames { get; }
        IList<string> ConstraintNames { get; }
        /// <summary>The objectives of the last solution, in the order of ObjectiveNames.</summary>
        IList<double> ObjectiveValues { get; }
        /// <summary>The constraints of the last solution, in the order of ConstraintNames.</summary>
        IList<double> ConstraintValues { get; }
        /// <summary>Set while a run may disable the components that no objective or constraint needs.</summary>
        bool DisableUnused { get; set; }
        void NewSolution(bool expireAllObjects);
    }

    /// <summary>A number slider; the definition reads Value when it solves.</summary>
    public class HostSlider
    {
        public string Name { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double Value { get; set; }
    }

    /// <summary>A geometry whose control points (x, y, z) the definition reads when it solves.</summary>
    public class HostGeometry
    {
        public string Name { get; set; }
        public List<double[]> ControlPoints { get; set; } = new List<double[]>();
    }

    public static class GhDocuments
    {
        static IOptimizationHost _active;

        internal static void Register(IOptimizationHost host) => _active = host;

        /// <summary>The definition of the most recently made Design, or null.</summary>
        public static IOptimizationHost Active() => _active;
    }
}
