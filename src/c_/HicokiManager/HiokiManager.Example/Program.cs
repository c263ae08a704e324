// Does the test executive's part: opens the meter, then runs a sequence of HiokiManager steps.
// Usage: dotnet run --project src/c_/HicokiManager/HiokiManager.Example -- PORT SEQUENCE.json
using System.Text.Json;
using HiokiManager.Descriptor;
using HiokiManager.Services;
using HiokiManager.Tests;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB.Models;
using Serilog;

// Set up first, so any later logging through Serilog's static Log.Logger goes to the console.
Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

var settings = new HardwareSerializableDescriptor { Name = "Hioki", Enabled = true };
// args[0] is the meter's serial port and args[1] the sequence file; with fewer arguments the
// indexing throws IndexOutOfRangeException.
settings.Data["port"] = args[0];
settings.Data["baudrate"] = "9600";

var hiokiService = new HiokiService();
hiokiService.OpenDevices([new HiokiDescriptor(settings)]);
ServiceManager.RegisterService(hiokiService);
ServiceManager.RegisterService(new LockService());

var package = new HiokiTestMethods();
package.NestDevices.Add(new Aquarius());
var descriptor = package.GetTestMethodPackageDescriptor();

// The file holds a JSON array of objects with Method and Parameters; System.Text.Json matches
// these names case-sensitively by default.
var steps = JsonSerializer.Deserialize<List<Step>>(File.ReadAllText(args[1]))!;
foreach (var step in steps)
{
    var result = descriptor.RunTestMethod(step.Method, new StepExecutionInput(step.Parameters));
    Console.WriteLine($"{step.Method}: {(result.Passed ? "PASS" : "FAIL")} {result.Message}");
}

// Lists what the steps saved, such as a resistance stored under its "Save to Variable" name.
foreach (var (name, value) in VariableManager.Variables)
{
    Console.WriteLine($"{name} = {value}");
}

hiokiService.CloseDevices();

record Step(string Method, List<StepParameter> Parameters);
