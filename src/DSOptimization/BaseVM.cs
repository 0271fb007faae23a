/*
 * Holds what both optimiser view models share (the design, the host, the group editors and the
 * dialog flags) and writes a run's record as CSV. A subclass supplies the rows through LogRows and
 * RawRows, and WriteCsv writes each row as one line with its cells joined by commas.
 * OnWindowClosing clears the host's DisableUnused flag, so closing the window leaves no component
 * disabled.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DSOptimization
{
    /// <summary>What RadicalVM and StepperVM share: the design, its editors and the CSV exports.</summary>
    public abstract class BaseVM
    {
        protected BaseVM(Design design, IOptimizationHost host)
        {
            Design = design;
            Host = host;
        }

        public Design Design { get; }
        public IOptimizationHost Host { get; }
        /// <summary>
        /// Shares the design's own lists, so an edit made through the view model is the same edit
        /// on the design.
        /// </summary>
        public List<VarVM> NumVars => Design.NumVars;
        public List<List<VarVM>> GeoVars => Design.GeoVars;
        public List<GroupVarVM> GroupVars { get; } = new List<GroupVarVM>();
        public bool OpenDialog { get; set; }
        public bool DisablingNotAllowed { get; set; }

        public void OnWindowClosing() => Host.DisableUnused = false;

        /// <summary>Writes path_log.csv.</summary>
        public void ExportCSV_Log(string path) => WriteCsv(path + "_log.csv", LogRows());

        /// <summary>Writes path_raw.csv.</summary>
        public void ExportCSV_Raw(string path) => WriteCsv(path + "_raw.csv", RawRows());

        /// <summary>The header row, then one row per record.</summary>
        protected abstract IEnumerable<IEnumerable<object>> LogRows();

        protected abstract IEnumerable<IEnumerable<object>> RawRows();

        /// <summary>
        /// Each cell goes through the invariant culture, so 1.5 is written as "1.5" whatever the
        /// machine's culture, and a null cell becomes an empty field.
        /// </summary>
        static void WriteCsv(string file, IEnumerable<IEnumerable<object>> rows) =>
            File.WriteAllLines(file, rows.Select(row => string.Join(",", row.Select(cell => System.Convert.ToString(cell, CultureInfo.InvariantCulture)))));
    }
}
