/*
 * Runs an action through RhinoApp.InvokeOnUiThread and rethrows, in the caller, any exception that
 * the action raised.
 */
using System;
using Rhino;

namespace PELRETO.Optimization.UI
{
    public sealed class RhinoUiInvoker : DSOptimization.IUiInvoker
    {
        public static readonly RhinoUiInvoker Instance = new RhinoUiInvoker();

        public void Invoke(Action action)
        {
            if (action == null) return;
            // The lambda captures this variable so a failure inside the UI-thread call can be
            // rethrown here.
            Exception error = null;
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            }));
            if (error != null) throw error;
        }
    }
}
