/*
 * Runs stubs/hioki3544.py under python3 as a simulated meter and takes the serial port name from
 * the first line it prints. Parallel test runs are off for the whole assembly, so tests that
 * register services with the static ServiceManager never overlap.
 */
using System.Diagnostics;
using HiokiManager.Descriptor;
using IDEA.CommonModels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HiokiManager.UnitTests;

/// <summary>Starts stubs/hioki3544.py with the given readings and ends it when disposed.</summary>
internal sealed class SimulatedMeter : IDisposable
{
    private readonly Process _process;

    public string Port { get; }

    public SimulatedMeter(params string[] readings)
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the output folder; with no such ancestor, GetDirectoryName gives null at
        // the root and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "stubs", "hioki3544.py")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(root, "stubs", "hioki3544.py"));
        readings.ToList().ForEach(start.ArgumentList.Add);
        _process = Process.Start(start)!;
        // Blocks until the script prints its first line.
        Port = _process.StandardOutput.ReadLine()!;
    }

    public static HiokiDescriptor Descriptor(string port, bool enabled)
    {
        var settings = new HardwareSerializableDescriptor { Name = "Hioki", Enabled = enabled };
        settings.Data["port"] = port;
        settings.Data["baudrate"] = "9600";
        return new HiokiDescriptor(settings);
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
    }
}
