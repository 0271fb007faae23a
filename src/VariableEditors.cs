/*
 * Builds Eto table rows that edit view-model objects for single variables, variable groups and
 * constraints, plus a shared header and a number formatter. Typed numbers go through Commit, so
 * they reach the model only on Enter or focus loss, and the box is then rewritten from the model.
 * Variable and group rows pair a MappedSlider with a local sync routine that repaints every
 * control from the model after each model PropertyChanged or slider move. An updating flag stops
 * that repaint from feeding slider and checkbox events back into the model. Constraint rows push
 * edits straight to the model and refresh only the current value and enabled state.
 */
using System.Globalization;
using DSOptimization;
using System;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;

namespace PELRETO.Optimization.UI;

/// <summary>
/// Generic (Eto) row editors for the variable, group and constraint lists.
/// Value fields are free-typed but COMMITTED only on Enter or focus loss.
/// </summary>
public static class VariableEditors
{
    /// <summary>
    /// A slider that MAPS its own 0..1000 track onto an arbitrary value range.
    /// </summary>
    sealed class MappedSlider
    {
        /// <summary>
        /// The integer track runs 0..1000, so values chosen by dragging move in steps of one
        /// thousandth of the range.
        /// </summary>
        public readonly Eto.Forms.Slider Control = new Eto.Forms.Slider
        {
            MinValue = 0, MaxValue = 1000, Width = 120
        };

        /// <summary>
        /// Bounds saved by Set for Read; before any Set both are zero, so Read returns 0.
        /// </summary>
        double _min, _max;

        public void Set(double min, double max, double value)
        {
            _min = min;
            _max = max;
            double span = max - min;
            // An empty or inverted range (max <= min) pins the thumb at 0 and avoids dividing by a
            // zero or negative span.
            if (span < 1e-12) { Control.Value = 0; return; }
            // Example: min 10, max 20, value 12.5 gives t 0.25 and track 250; values outside the
            // bounds clamp to the ends.
            double t = (value - min) / span;
            if (t < 0) t = 0;
            if (t > 1) t = 1;
            Control.Value = (int)Math.Round(t * 1000);
        }

        public double Read()
        {
            double span = _max - _min;
            // Matches Set's degenerate case: with the thumb pinned at 0, the reading is the
            // minimum.
            if (span < 1e-12) return _min;
            // Example: track 250 on 10..20 reads back as 10 + 0.25 * 10 = 12.5.
            return _min + Control.Value / 1000.0 * span;
        }
    }

    /// <summary>
    /// Column widths mirror VariableRow: 140 for the name, 72 for numbers, a 24 spacer above the
    /// checkbox and 120 above the slider.
    /// </summary>
    public static Control Header() => new TableLayout
    {
        Spacing = new Size(6, 0),
        Rows =
        {
            Row(Label("Name", true), Label("Value"), new Eto.Forms.Panel { Width = 24 },
                Label("Min"), new Eto.Forms.Panel { Width = 120 }, Label("Max"))
        }
    };

    public static Control VariableRow(VarVM variable)
    {
        var name = new TextBox { Text = variable.Name, Width = 140 };
        var value = Box(variable.Value);
        var min = Box(variable.Min);
        var max = Box(variable.Max);
        var active = new CheckBox { Checked = variable.IsActive, ToolTip = "Include in optimization" };
        var slider = new MappedSlider();
        slider.Set(variable.Min, variable.Max, variable.Value);
        // True while sync rewrites the controls, so change events raised by those writes are not
        // sent back to the model.
        bool updating = false;

        // The name is stored only on focus loss; a null text becomes an empty string.
        name.LostFocus += (s, e) => variable.Name = name.Text ?? "";
        Commit(value, v => variable.Value = v, () => variable.Value);
        Commit(min, v => variable.Min = v, () => variable.Min);
        Commit(max, v => variable.Max = v, () => variable.Max);
        active.CheckedChanged += (s, e) => { if (!updating) variable.IsActive = active.Checked ?? false; };

        // Changing the thumb inside sync re-enters this handler; with updating set, nothing is
        // written and the inner sync returns at once.
        slider.Control.ValueChanged += (s, e) =>
        {
            if (!updating) variable.Value = slider.Read();
            // Snaps the thumb and boxes back to whatever value the model kept after the write.
            sync();
        };

        void sync()
        {
            if (updating) return;
            updating = true;
            name.Text = variable.Name;
            value.Text = variable.Value.ToString("0.00", CultureInfo.CurrentCulture);
            min.Text = variable.Min.ToString("0.00", CultureInfo.CurrentCulture);
            max.Text = variable.Max.ToString("0.00", CultureInfo.CurrentCulture);
            active.Checked = variable.IsActive;
            active.Enabled = variable.ChangesEnabled;
            slider.Control.Enabled = variable.ChangesEnabled;
            // Placed after the bounds are written so the thumb is positioned against the model's
            // current range.
            slider.Set(variable.Min, variable.Max, variable.Value);
            updating = false;
        }

        variable.PropertyChanged += (s, e) =>
        {
            if (variable.OpenDialog)
            {
                // Cleared before the modal box opens, so a nested PropertyChanged arriving while
                // it is shown does not open it again.
                variable.OpenDialog = false;
                MessageBox.Show("That value is outside the current bounds.", "Variable", MessageBoxType.Warning);
            }
            sync();
        };

        return new TableLayout
        {
            Spacing = new Size(6, 2),
            Rows = { Row(name, value, active, min, slider.Control, max) }
        };
    }

    public static Control GroupRow(GroupVarVM group, string title)
    {
        var name = new Label { Text = title, VerticalAlignment = VerticalAlignment.Center, Width = 140 };
        var value = Box(group.Value);
        var min = Box(group.Min);
        var max = Box(group.Max);
        // Starts checked whatever the members' state, and sync never rewrites it.
        var active = new CheckBox { Checked = true, ToolTip = "Activate or deactivate every variable in this group" };
        var slider = new MappedSlider();
        slider.Set(group.Min, group.Max, group.Value);
        bool updating = false;

        Commit(value, v => group.Value = v, () => group.Value);
        Commit(min, v => group.Min = v, () => group.Min);
        Commit(max, v => group.Max = v, () => group.Max);

        active.CheckedChanged += (s, e) =>
        {
            // A null member list makes the checkbox do nothing.
            if (updating || group.MyVars == null) return;
            foreach (var v in group.MyVars)
                v.IsActive = active.Checked ?? false;
        };

        slider.Control.ValueChanged += (s, e) =>
        {
            if (!updating) group.Value = slider.Read();
            sync();
        };

        void sync()
        {
            if (updating) return;
            updating = true;
            value.Text = group.Value.ToString("0.00", CultureInfo.CurrentCulture);
            min.Text = group.Min.ToString("0.00", CultureInfo.CurrentCulture);
            max.Text = group.Max.ToString("0.00", CultureInfo.CurrentCulture);
            slider.Control.Enabled = group.ChangesEnabled;
            active.Enabled = group.ChangesEnabled;
            slider.Set(group.Min, group.Max, group.Value);
            updating = false;
        }

        group.PropertyChanged += (s, e) =>
        {
            if (group.OpenDialog)
            {
                group.OpenDialog = false;
                MessageBox.Show(
                    "One or more variables could not be updated. Only those with compatible bounds were updated.",
                    "Heads Up", MessageBoxType.Warning);
            }
            sync();
        };

        return new TableLayout
        {
            Spacing = new Size(6, 2),
            Rows = { Row(name, value, active, min, slider.Control, max) }
        };
    }

    /// <summary>
    /// The changed callback is raised only when the active checkbox toggles.
    /// </summary>
    public static Control ConstraintRow(ConstVM constraint, Action changed)
    {
        var name = new TextBox { Text = constraint.Name, Width = 80 };
        // No culture is passed, so the current thread culture formats this text.
        var current = new Label { Text = constraint.CurrentValue.ToString("0.00"), VerticalAlignment = VerticalAlignment.Center, Width = 70 };
        var active = new CheckBox { Checked = constraint.IsActive, ToolTip = "Show this constraint and include it" };
        // The list order gives ConstraintType: 0 less than, 1 greater than, 2 equal to.
        var kind = new DropDown { DataStore = new[] { "Less Than", "Greater Than", "Equal To" }, SelectedIndex = constraint.ConstraintType, Width = 120 };
        var limit = Box(constraint.ConstraintLimit);

        name.LostFocus += (s, e) => constraint.Name = name.Text ?? "";
        Commit(limit, v => constraint.ConstraintLimit = v, () => constraint.ConstraintLimit);

        // An index of -1 (no selection) is ignored and leaves the type unchanged.
        kind.SelectedIndexChanged += (s, e) => { if (kind.SelectedIndex >= 0) constraint.ConstraintType = kind.SelectedIndex; };

        active.CheckedChanged += (s, e) =>
        {
            constraint.IsActive = active.Checked ?? false;
            // The constraint's graph is shown only while the constraint is active.
            constraint.GraphVM.GraphVisibility = constraint.IsActive ? UiVisibility.Visible : UiVisibility.Collapsed;
            changed?.Invoke();
        };

        // Only the current value and the enabled state refresh here; name, type and limit are not
        // rewritten from the model.
        constraint.PropertyChanged += (s, e) =>
        {
            current.Text = constraint.CurrentValue.ToString("0.00");
            active.Enabled = constraint.ChangesEnabled;
            kind.Enabled = constraint.ChangesEnabled;
        };

        // The empty panel fills the sixth cell that Row requires.
        return new TableLayout
        {
            Spacing = new Size(6, 2),
            Rows = { Row(name, current, active, kind, limit, new Eto.Forms.Panel()) }
        };
    }

    /// <summary>
    /// Above 99999 in magnitude the text turns scientific: 123456 gives "1.2e5", while 99999 gives
    /// "99999.00".
    /// </summary>
    public static string FormatReadout(double value) => Math.Abs(value) > 99999 ? value.ToString("0.0e0", CultureInfo.CurrentCulture) : value.ToString("0.00", CultureInfo.CurrentCulture);

    // The commit-on-Enter-or-focus-loss number box.
    static void Commit(TextBox box, Action<double> set, Func<double> get)
    {
        void commit(object s, EventArgs e)
        {
            // The current culture is tried first, then the invariant one; in a comma-decimal
            // culture "1.5" fails the first parse and is read as 1.5 by the second. Text that
            // neither parses leaves the model unchanged.
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)
                || double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                set(v);
            // The box is always rewritten from the getter, so rejected text reverts and any value
            // the model adjusted is shown.
            box.Text = get().ToString("0.00", CultureInfo.CurrentCulture);
        }

        box.LostFocus += commit;
        box.KeyDown += (s, e) => { if (e.Key == Keys.Enter) commit(s, e); };
    }

    static TextBox Box(double value) => new TextBox { Text = value.ToString("0.00", CultureInfo.CurrentCulture), Width = 72 };

    static Label Label(string text, bool expand = false) => new Label { Text = text, Width = expand ? 140 : 72, TextColor = Colors.Gray };

    /// <summary>
    /// Only the first cell scales to take spare width; the other five keep their control widths.
    /// </summary>
    static TableRow Row(Control c0, Control c1, Control c2, Control c3, Control c4, Control c5) => new TableRow
    {
        Cells = { new TableCell(c0, true), new TableCell(c1), new TableCell(c2), new TableCell(c3), new TableCell(c4), new TableCell(c5) }
    };
}
