/*
 * Lets one editor change several variables together. The constructor picks either the design's
 * slider variables or one geometry's variables on a single axis. Each setter passes the new number
 * to every member whose own bounds accept it, skips the others, and then stores the number on the
 * group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DSOptimization
{
    /// <summary>Edits value and bounds of several variables at once: all sliders, or one axis of a geometry.</summary>
    public class GroupVarVM : Notifier
    {
        double _value, _min, _max;
        bool _changesEnabled = true, _openDialog;

        public GroupVarVM(BaseVM vm, int dir, int geoIndex)
        {
            // With dir Undefined the group shares the NumVars list itself and geoIndex is not
            // read.
            MyVars = dir == (int)VarVM.Direction.Undefined ? vm.NumVars : vm.GeoVars[geoIndex].Where(v => v.Dir == dir).ToList();
            // MyVars must be non-empty, because Average, Min and Max throw on an empty sequence.
            // For example, values 0.2 and 0.4 start the group at 0.3, and bounds [0,1] and
            // [-1,0.5] give it [-1,1].
            _value = MyVars.Average(v => v.Value);
            _min = MyVars.Min(v => v.Min);
            _max = MyVars.Max(v => v.Max);
        }

        public List<VarVM> MyVars { get; }

        public double Value
        {
            get => _value;
            set
            {
                // The check copies VarVM.Value's own rule, so an out-of-range member is skipped
                // here rather than refused inside the member. For example, a group value of 5
                // skips a member whose range is [0,3].
                Apply(v => v.Min <= value && value <= v.Max, v => v.Value = value);
                // The group stores the number even when some members were skipped.
                Set(ref _value, value);
            }
        }

        public double Min
        {
            get => _min;
            set
            {
                // A member's Min may not pass its current value. For example, a member at 0.5
                // keeps its Min when the group's new Min is 0.7.
                Apply(v => value <= v.Value, v => v.Min = value);
                Set(ref _min, value);
            }
        }

        public double Max
        {
            get => _max;
            set
            {
                Apply(v => value >= v.Value, v => v.Max = value);
                Set(ref _max, value);
            }
        }

        public bool ChangesEnabled { get => _changesEnabled; set => Set(ref _changesEnabled, value); }
        public bool OpenDialog { get => _openDialog; set => Set(ref _openDialog, value); }

        /// <summary>Sets every member whose bounds allow it; OpenDialog tells that some were skipped.</summary>
        void Apply(Func<VarVM, bool> allowed, Action<VarVM> set)
        {
            var skipped = false;
            foreach (var variable in MyVars)
            {
                if (allowed(variable)) set(variable);
                else skipped = true;
            }
            // This code only ever sets OpenDialog to true; it never clears it.
            if (skipped) OpenDialog = true;
        }
    }
}
