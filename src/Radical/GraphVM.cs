using DSOptimization;

namespace Radical
{
    /// <summary>What the editors and charts show during a run.</summary>
    public enum RefreshMode
    {
        /// <summary>Editors and charts follow every evaluation.</summary>
        Live = 1,
        /// <summary>Charts follow every evaluation; editors update when the run ends.</summary>
        LiveDataOnly,
        /// <summary>Editors and charts update when the run ends.</summary>
        Silent
    }

    /// <summary>One convergence chart: the objective, or a constraint.</summary>
    public class GraphVM : ChartVM
    {
        string _finalOptimizedValueString;
        int _mouseIteration;
        UiVisibility _chartLineVisibility = UiVisibility.Collapsed, _graphAxisLabelsVisibility, _graphVisibility;

        public GraphVM(string name)
        {
            LineGraphName = name;
        }

        public ChartValues<double> ChartValues { get; } = new ChartValues<double>();
        public string LineGraphName { get; }
        public string FinalOptimizedValueString { get => _finalOptimizedValueString; set => Set(ref _finalOptimizedValueString, value); }
        /// <summary>The iteration the marker line stands at.</summary>
        public int MouseIteration { get => _mouseIteration; set => Set(ref _mouseIteration, value); }
        public UiVisibility ChartLineVisibility { get => _chartLineVisibility; set => Set(ref _chartLineVisibility, value); }
        public UiVisibility GraphAxisLabelsVisibility { get => _graphAxisLabelsVisibility; set => Set(ref _graphAxisLabelsVisibility, value); }
        public UiVisibility GraphVisibility { get => _graphVisibility; set => Set(ref _graphVisibility, value); }
        public double AvailableHeight { get; set; }

        public bool DisplayLine() => ChartValues.Count > 0;
    }
}
