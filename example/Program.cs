// The start: plays Rhino's part. It opens the plug-in's window named by the argument on the stand-in
// definition, in the headless Eto platform, which prints what a user would see.
using System;
using System.Linq;
using Eto.Forms;
using Grasshopper;
using PELRETO.Optimization.UI;
using Rhino.UI;

new Application(new HeadlessPlatform());
var definition = new SampleDefinition();
switch (args.FirstOrDefault())
{
    case "radical":
        OptimizationWindows.ShowRadical(definition);
        break;
    case "stepper":
        OptimizationWindows.ShowStepper(definition);
        break;
    case "both":
        OptimizationWindows.ShowDSOptimize(definition);
        break;
    default:
        Console.Error.WriteLine("usage: dotnet run --project example -- radical|stepper|both");
        return 1;
}
return 0;
