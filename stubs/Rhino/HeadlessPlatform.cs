// Stand-in for the Eto platform that Rhino provides to plug-ins: no real window opens and nothing
// paints by itself. Every handler keeps its property values, and raises the change events a
// desktop platform raises when the code sets a value.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.UI
{
    public class HeadlessPlatform : Platform
    {
        /// <summary>
        /// Answers SelectFolderDialog.ShowDialog and Dialog.ShowModal, given the dialog; unset, the
        /// dialogs are cancelled.
        /// </summary>
        public static Func<Widget, DialogResult> DialogHook;

        public HeadlessPlatform()
        {
            var handlers = typeof(Platform).Assembly.GetTypes()
                .Where(t => t.IsInterface && t.IsNestedPublic && t.Name == "IHandler" && !t.ContainsGenericParameters);
            foreach (var handler in handlers)
                Add(handler, () => DispatchProxy.Create(handler, typeof(HeadlessHandler)));
        }

        public override string ID => "headless";
    }

    public class HeadlessHandler : DispatchProxy
    {
        readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            if (name.StartsWith("get_") && args.Length == 0)
                return Get(name.Substring(4), method.ReturnType);
            if (name.StartsWith("set_") && args.Length == 1)
            {
                Set(name.Substring(4), method.GetParameters()[0].ParameterType, args[0]);
                return null;
            }
            var widget = Get("Widget", typeof(Widget)) as Widget;
            switch (name)
            {
                case "Close":
                    Call(widget, "OnClosed");
                    break;
                case "Show" when widget is Window window:
                    Console.WriteLine("window shown: " + window.Title);
                    break;
                // Unlike Eto's desktop platforms, which show the message box and return the button
                // the user picks, this stub writes the caption and text to the console and always
                // returns Ok.
                case "ShowDialog" when widget == null:
                    // MessageBox is the one dialog without a widget of its own.
                    Console.WriteLine("[" + Get("Caption", typeof(string)) + "] " + Get("Text", typeof(string)));
                    return DialogResult.Ok;
                case "ShowDialog":
                case "ShowModal":
                    // A desktop platform waits for the user here. This stub returns at once, and
                    // without DialogHook the answer is Cancel.
                    var result = HeadlessPlatform.DialogHook?.Invoke(widget) ?? DialogResult.Cancel;
                    return method.ReturnType == typeof(DialogResult) ? result : null;
            }
            return Default(method.ReturnType);
        }

        object Get(string name, Type type)
        {
            if (_values.TryGetValue(name, out var value)) return value;
            if (name == "Enabled" || name == "Visible") return true;
            if ((name == "Width" || name == "Height") && _values.TryGetValue("Size", out var size))
                return name == "Width" ? ((Eto.Drawing.Size)size).Width : ((Eto.Drawing.Size)size).Height;
            return Default(type);
        }

        void Set(string name, Type type, object value)
        {
            var changed = !Equals(Get(name, type), value);
            _values[name] = value;
            if (changed) Call(Get("Widget", typeof(Widget)) as Widget, "On" + name + "Changed");
        }

        static void Call(Widget widget, string method)
        {
            var raise = widget?.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null, new[] { typeof(EventArgs) }, null);
            raise?.Invoke(widget, new object[] { EventArgs.Empty });
        }

        static object Default(Type type) => type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}
