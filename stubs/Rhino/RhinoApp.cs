// Stand-in for RhinoCommon (Rhino's plug-in API): only the members the plug-in calls.
// Rhino has one UI thread; here a static lock plays that part and the delegate runs at once.
using System;
using Eto.Forms;

namespace Rhino
{
    public static class RhinoApp
    {
        static readonly object UiThread = new object();

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            lock (UiThread)
            {
                method.DynamicInvoke(args);
            }
        }
    }
}

namespace Rhino.UI
{
    public static class RhinoEtoApp
    {
        static readonly Lazy<Form> Main = new Lazy<Form>(() => new Form { Title = "Rhino" });

        /// <summary>Rhino's main window, made on first use.</summary>
        public static Form MainWindow => Main.Value;
    }
}
