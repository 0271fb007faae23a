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

    /// <summary>The row whose name box reads name: its text boxes (name, value, min, max), checkbox and slider.</summary>
    public static (List<TextBox> Boxes, CheckBox Active, Slider Slider) Row(Control root, string name)
    {
        var row = (Container)All<TextBox>(root).First(b => b.Text == name).Parent;
        return (All<TextBox>(row).ToList(), All<CheckBox>(row).Single(), All<Slider>(row).Single());
    }

    /// <summary>The group row titled title: its value, min and max boxes and its checkbox.</summary>
    public static (List<TextBox> Boxes, CheckBox Active) Group(Control root, string title)
    {
        var row = (Container)All<Label>(root).First(l => l.Text == title).Parent;
        return (All<TextBox>(row).ToList(), All<CheckBox>(row).Single());
    }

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
