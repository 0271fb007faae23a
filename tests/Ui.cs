using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Eto.Forms;
using Rhino.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Drives the windows as a user would, on the headless platform.</summary>
static class Ui
{
    static readonly List<Form> Forms = new();
    static readonly StringWriter Printed = new();

    static Ui()
    {
        new Application(new HeadlessPlatform());
        Eto.Platform.Instance.WidgetCreated += (s, e) => { if (e.Instance is Form form) Forms.Add(form); };
        Console.SetOut(TextWriter.Synchronized(Printed));
    }

    /// <summary>What the windows printed (message boxes among it) since the last Open.</summary>
    public static string Output => Printed.ToString();

    public static Form Open(Action show, string title)
    {
        Printed.GetStringBuilder().Clear();
        show();
        return Forms.Last(f => f.Title == title);
    }

    public static IEnumerable<T> All<T>(Control root) => ((Container)root).Children.OfType<T>();

    public static Button Button(Control root, string text) => All<Button>(root).First(b => b.Text == text);

    /// <summary>The editor row whose name box reads name.</summary>
    public static Container Row(Control root, string name) => (Container)All<TextBox>(root).First(b => b.Text == name).Parent;

    /// <summary>The group row titled title.</summary>
    public static Container Group(Control root, string title) => (Container)All<Label>(root).First(l => l.Text == title).Parent;

    /// <summary>The index-th text box of a row: a variable's name, value, min and max; a group's value, min and max.</summary>
    public static TextBox Box(Container row, int index) => All<TextBox>(row).ElementAt(index);

    /// <summary>Types text into the box and presses Enter.</summary>
    public static void Type(TextBox box, string text)
    {
        box.Text = text;
        Call(box, "OnKeyDown", new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown, null));
    }

    /// <summary>Calls a protected event raiser such as OnKeyDown.</summary>
    public static void Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, args.Select(a => a.GetType()).ToArray())
            .Invoke(target, args);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    public static void WaitUntil(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>Clicks Export CSV, picks the folder and the name "run"; returns the log and raw files' lines.</summary>
    public static (string[] Log, string[] Raw) Export(Control root)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        HeadlessPlatform.DialogHook = widget =>
        {
            if (widget is SelectFolderDialog select) select.Directory = folder;
            else
            {
                All<TextBox>((Dialog)widget).Single().Text = "run";
                Button((Dialog)widget, "Export").PerformClick();
            }
            return DialogResult.Ok;
        };
        try
        {
            Button(root, "Export CSV").PerformClick();
        }
        finally
        {
            HeadlessPlatform.DialogHook = null;
        }
        return (File.ReadAllLines(Directory.GetFiles(folder, "run_*_log.csv").Single()),
            File.ReadAllLines(Directory.GetFiles(folder, "run_*_raw.csv").Single()));
    }
}
