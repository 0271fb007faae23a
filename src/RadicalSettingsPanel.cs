/*
 * Builds an Eto panel that edits a RadicalVM's optimization settings: refresh mode, iteration
 * count, relative convergence, primary and secondary NLopt algorithms, and two flags. The
 * constructor first replaces zero-valued settings with defaults, so the controls start from usable
 * values. Each control then writes back to the VM when it changes. The advanced checkbox reloads
 * the primary list, and changing the primary algorithm shows or hides the secondary dropdown.
 * `_primaryAlgs` mirrors the primary dropdown's items, so a selected index maps back to an
 * algorithm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DSOptimization;
using Eto.Drawing;
using Eto.Forms;
using NLoptNet;
using Radical;
using Rhino;

namespace PELRETO.Optimization.UI
{
    public class RadicalSettingsPanel : Panel
    {
        readonly RadicalVM _vm;
        readonly DropDown _primary = new DropDown();
        readonly DropDown _secondary = new DropDown();
        readonly Label _secondaryLabel = new Label { Text = "Secondary algorithm" };
        List<NLoptAlgorithm> _primaryAlgs = new List<NLoptAlgorithm>();

        public RadicalSettingsPanel(RadicalVM vm)
        {
            _vm = vm;

            // Zero means unset. For example, 0 iterations becomes 1000, while 250 is kept.
            _vm.Niterations = _vm.Niterations == 0 ? 1000 : _vm.Niterations;
            if (_vm.ConvCrit == 0) _vm.ConvCrit = 1e-3;
            // A zero enum value also counts as unset, so a zero Mode or algorithm gets these
            // defaults.
            if (_vm.Mode == 0) _vm.Mode = RefreshMode.LiveDataOnly;
            if (_vm.PrimaryAlgorithm == 0) _vm.PrimaryAlgorithm = NLoptAlgorithm.LN_COBYLA;
            if (_vm.SecondaryAlgorithm == 0) _vm.SecondaryAlgorithm = NLoptAlgorithm.LN_BOBYQA;

            var mode = new DropDown();
            // `modes` and the display strings are parallel arrays: dropdown index i stands for
            // modes[i].
            var modes = new[] { RefreshMode.Live, RefreshMode.LiveDataOnly, RefreshMode.Silent };
            mode.DataStore = new[] { "Live Geometry and Data", "Live Data", "Silent" };
            // If the VM's mode is not in `modes`, IndexOf returns -1 and Math.Max shows the first
            // entry. The handler is attached after this line, so that fallback is not written to
            // the VM.
            mode.SelectedIndex = Math.Max(0, Array.IndexOf(modes, _vm.Mode));
            mode.SelectedIndexChanged += (_, __) =>
            {
                if (mode.SelectedIndex >= 0 && mode.SelectedIndex < modes.Length) _vm.Mode = modes[mode.SelectedIndex];
            };

            var iterations = new NumericStepper { Value = _vm.Niterations, MinValue = 1, MaxValue = 1e6, DecimalPlaces = 0, Increment = 1 };
            // The stepper keeps whole numbers up to 1e6, so the int cast does not lose a fraction
            // or overflow.
            iterations.ValueChanged += (_, __) => _vm.Niterations = (int)iterations.Value;

            var convergence = new NumericStepper { Value = _vm.ConvCrit, MinValue = 1e-12, MaxValue = 1, DecimalPlaces = 6, Increment = 0.0001 };
            convergence.ValueChanged += (_, __) => _vm.ConvCrit = convergence.Value;

            var advanced = new CheckBox { Text = "Show advanced algorithms", Checked = _vm.AdvancedOptions };
            var disabling = new CheckBox { Text = "Block component disabling", Checked = _vm.DisablingNotAllowed };
            // Reloading the list can reset PrimaryAlgorithm to the first entry if the current
            // algorithm is no longer offered.
            advanced.CheckedChanged += (_, __) => { _vm.AdvancedOptions = advanced.Checked ?? false; FillAlgorithms(); };
            disabling.CheckedChanged += (_, __) => _vm.DisablingNotAllowed = disabling.Checked ?? false;

            _primary.SelectedIndexChanged += (_, __) =>
            {
                // The bounds check skips a selection of -1, which occurs when the list is empty.
                if (_primary.SelectedIndex >= 0 && _primary.SelectedIndex < _primaryAlgs.Count)
                    _vm.PrimaryAlgorithm = _primaryAlgs[_primary.SelectedIndex];
                UpdateSecondaryVisibility();
            };
            _secondary.SelectedIndexChanged += (_, __) =>
            {
                // The list is read from the VM on each change, the same source FillSecondary uses,
                // so indices line up.
                var sec = _vm.AvailableSecondaryAlgs;
                if (_secondary.SelectedIndex >= 0 && _secondary.SelectedIndex < sec.Count)
                    _vm.SecondaryAlgorithm = sec[_secondary.SelectedIndex];
            };

            var help = new Button { Text = "Algorithm help" };
            help.Click += (_, __) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://nlopt.readthedocs.io/en/latest/NLopt_Algorithms/",
                    UseShellExecute = true,
                });
            };

            FillAlgorithms();
            FillSecondary();

            var layout = new DynamicLayout { Padding = new Padding(8), DefaultSpacing = new Size(4, 6) };
            layout.Add(new Label { Text = "Refresh mode" });
            layout.Add(mode);
            layout.Add(new Label { Text = "Iterations" });
            layout.Add(iterations);
            layout.Add(new Label { Text = "Relative convergence" });
            layout.Add(convergence);
            layout.Add(new Label { Text = "Algorithm" });
            layout.Add(_primary);
            layout.Add(_secondaryLabel);
            layout.Add(_secondary);
            layout.Add(advanced);
            layout.Add(disabling);
            layout.Add(help);
            layout.Add(new Label
            {
                Text = "Radical may temporarily disable components that are not needed to recompute the objective. Turn blocking on if that interferes with your definition.",
                Wrap = WrapMode.Word,
            });

            Content = new Scrollable { Content = layout, ExpandContentWidth = true };
            UpdateSecondaryVisibility();
        }

        void FillAlgorithms()
        {
            // A null list becomes empty, leaving the dropdown with nothing selected.
            _primaryAlgs = _vm.AvailableAlgs ?? new List<NLoptAlgorithm>();
            _primary.DataStore = _primaryAlgs.Select(a => a.ToString()).ToList();
            var cur = _primaryAlgs.IndexOf(_vm.PrimaryAlgorithm);
            // If the current primary algorithm is absent from the list, the first available one is
            // chosen and stored in the VM.
            if (cur < 0 && _primaryAlgs.Count > 0)
            {
                cur = 0;
                _vm.PrimaryAlgorithm = _primaryAlgs[0];
            }
            _primary.SelectedIndex = cur;
        }

        void FillSecondary()
        {
            // This list has no null fallback, unlike AvailableAlgs.
            var sec = _vm.AvailableSecondaryAlgs;
            _secondary.DataStore = sec.Select(a => a.ToString()).ToList();
            var cur = sec.IndexOf(_vm.SecondaryAlgorithm);
            // A missing secondary algorithm shows index 0, but SecondaryAlgorithm in the VM stays
            // unchanged.
            _secondary.SelectedIndex = cur < 0 ? 0 : cur;
        }

        void UpdateSecondaryVisibility()
        {
            // The secondary dropdown and its label appear only when the primary algorithm is in
            // DFreeAlgs_ReqSec.
            var needs = _vm.DFreeAlgs_ReqSec.Contains(_vm.PrimaryAlgorithm);
            _secondary.Visible = needs;
            _secondaryLabel.Visible = needs;
        }
    }
}
