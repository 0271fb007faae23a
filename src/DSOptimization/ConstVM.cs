/*
 * View model of one constraint: its name, latest value, whether it is included, its comparison
 * type and limit, and its own convergence chart. Each setter stores its value and then announces
 * the change through Notifier.Set.
 */
using Radical;

namespace DSOptimization
{
    public class ConstVM : Notifier
    {
        string _name;
        double _currentValue, _constraintLimit;
        int _constraintType;
        bool _isActive = true, _changesEnabled = true;

        public ConstVM(string name)
        {
            _name = name;
            // The chart takes the name once, here, so a later change to Name does not rename the
            // chart.
            GraphVM = new GraphVM(name);
        }

        public string Name { get => _name; set => Set(ref _name, value); }
        public double CurrentValue { get => _currentValue; set => Set(ref _currentValue, value); }
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
        /// <summary>0 less than, 1 greater than, 2 equal to ConstraintLimit.</summary>
        public int ConstraintType { get => _constraintType; set => Set(ref _constraintType, value); }
        /// <summary>
        /// RadicalVM measures breakage against this limit: for type 1 it takes limit minus value,
        /// otherwise value minus limit.
        /// </summary>
        public double ConstraintLimit { get => _constraintLimit; set => Set(ref _constraintLimit, value); }
        public bool ChangesEnabled { get => _changesEnabled; set => Set(ref _changesEnabled, value); }
        public GraphVM GraphVM { get; }
    }
}
