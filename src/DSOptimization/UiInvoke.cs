using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DSOptimization
{
    /// <summary>Runs an action on the host's UI thread.</summary>
    public interface IUiInvoker
    {
        void Invoke(Action action);
    }

    public static class UiInvoke
    {
        public static IUiInvoker Current { get; set; }

        /// <summary>Runs the action through Current, or inline while none is set.</summary>
        public static void Invoke(Action action)
        {
            if (Current == null) action();
            else Current.Invoke(action);
        }
    }

    public enum UiVisibility
    {
        Visible,
        Collapsed
    }

    /// <summary>Base of the view models: every PropertyChanged is raised through UiInvoke.</summary>
    public abstract class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>While set, changes are stored but not announced (a run that refreshes the editors at its end).</summary>
        internal bool Muted;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            if (!Muted) UiInvoke.Invoke(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
        }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            field = value;
            OnPropertyChanged(name);
        }
    }

    /// <summary>Base of the chart view models, whose charts redraw on RedrawRequested.</summary>
    public abstract class ChartVM : Notifier
    {
        public event EventHandler RedrawRequested;

        public void Redraw() => UiInvoke.Invoke(() => RedrawRequested?.Invoke(this, EventArgs.Empty));
    }
}
