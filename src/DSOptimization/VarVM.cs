/*
 * One design variable. It is either bound to a slider, which receives every accepted value, or a
 * control-point displacement that starts at 0 within [-1,1]. The Value, Min and Max setters keep
 * Min <= Value <= Max by refusing any change that would break that order and raising OpenDialog
 * instead. RadicalVM fills BestValue at each better feasible point, and SetBestSolution moves the
 * variable there.
 */
namespace DSOptimization
{
    public class VarVM : Notifier
    {
        public enum Direction { X, Y, Z, Undefined }

        readonly HostSlider _slider;
        /// <summary>
        /// The starting value; ResetValue returns to it.
        /// </summary>
        readonly double _original;
        string _name;
        double _value, _min, _max;
        bool _isActive = true, _changesEnabled = true, _openDialog;

        /// <summary>A slider variable, which writes its value through to the slider.</summary>
        public VarVM(HostSlider slider) : this(slider.Name, slider.Value, slider.Min, slider.Max, Direction.Undefined)
        {
            _slider = slider;
        }

        /// <summary>A control point's displacement along one axis.</summary>
        public VarVM(string name, Direction dir) : this(name, 0, -1, 1, dir)
        {
        }

        VarVM(string name, double value, double min, double max, Direction dir)
        {
            _name = name;
            _value = _original = value;
            _min = min;
            _max = max;
            Dir = (int)dir;
        }

        public int Dir { get; }

        public string Name { get => _name; set => Set(ref _name, value); }

        /// <summary>A value outside [Min, Max] is refused with OpenDialog.</summary>
        public double Value
        {
            get => _value;
            set
            {
                // A refused value leaves both _value and the slider unchanged. For example, with
                // range [0,10], setting 12 changes nothing and only raises OpenDialog.
                if (value < _min || value > _max) { OpenDialog = true; return; }
                _value = value;
                // Only slider variables write through here. Displacements reach the definition
                // through DesignGeometry.Update when the design is solved.
                if (_slider != null) _slider.Value = value;
                OnPropertyChanged();
            }
        }

        public double Min
        {
            get => _min;
            // A new Min is compared with the value, not with Max. Because the value never exceeds
            // Max, an accepted Min also never exceeds Max.
            set { if (value > _value) OpenDialog = true; else Set(ref _min, value); }
        }

        public double Max
        {
            get => _max;
            set { if (value < _value) OpenDialog = true; else Set(ref _max, value); }
        }

        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
        public bool ChangesEnabled { get => _changesEnabled; set => Set(ref _changesEnabled, value); }
        public bool OpenDialog { get => _openDialog; set => Set(ref _openDialog, value); }

        /// <summary>The value at the best point a Radical run recorded.</summary>
        internal double? BestValue;

        /// <summary>
        /// This goes through the Value setter, so it is refused if the bounds have since been
        /// narrowed past the original value.
        /// </summary>
        public void ResetValue() => Value = _original;

        public void SetBestSolution()
        {
            // BestValue stays null until a Radical run records a feasible point, and until then
            // this does nothing.
            if (BestValue != null) Value = BestValue.Value;
        }
    }
}
