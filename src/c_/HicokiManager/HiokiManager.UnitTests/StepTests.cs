/*
 * Runs step methods by name through the package descriptor, each against a fresh SimulatedMeter,
 * and checks the result, the saved variable and the relay switchings recorded on the Aquarius
 * fixture's Owl. RunStep registers the open HiokiService and a LockService, runs one step and
 * closes the devices in finally, even if the step throws.
 */
using System.Globalization;
using HiokiManager.Services;
using HiokiManager.Tests;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB.Models;

namespace HiokiManager.UnitTests;

public class StepTests
{
    private static StepParameter Channel(string name, string owl, string channel) =>
        new() { Name = name, Data = { ["Owl ID"] = owl, ["Channel"] = channel } };

    private static StepParameter Value(string name, string value) => new() { Name = name, Value = value };

    /// <summary>Runs a step by its method name through the package descriptor, against a simulated meter.</summary>
    private static (StepExecutionResult Result, Owl Owl) RunStep(string method, string[] readings, IEnumerable<StepParameter> parameters)
    {
        using var meter = new SimulatedMeter(readings);
        var service = new HiokiService();
        service.OpenDevices([SimulatedMeter.Descriptor(meter.Port, true)]);
        ServiceManager.RegisterService(service);
        ServiceManager.RegisterService(new LockService());
        var package = new HiokiTestMethods();
        var aquarius = new Aquarius();
        package.NestDevices.Add(aquarius);
        try
        {
            return (package.GetTestMethodPackageDescriptor().RunTestMethod(method, new StepExecutionInput(parameters)), aquarius.Owl);
        }
        finally
        {
            // Runs before the using declaration kills the meter, so the device closes while the
            // meter still runs.
            service.CloseDevices();
        }
    }

    /// <summary>
    /// Channel 1 is Owl 1 channel 3 and Channel 2 is Owl owl2 channel 5; passing "1" for owl2 puts
    /// both channels on one Owl.
    /// </summary>
    private static StepParameter[] ResistanceParameters(string min, string max, string owl2) =>
    [
        Channel("Channel 1", "1", "3"), Channel("Channel 2", owl2, "5"), Value("MinValue", min), Value("MaxValue", max),
        Value("Pause", "0"), Value("Averages", "3"), Value("Save to Variable", "R1")
    ];

    [Fact]
    public void Resistance_AveragesSavesAndSwitchesTheRelays()
    {
        // The readings average to (99 + 100 + 101) / 3 = 100, inside 95 to 105, so R1 holds "100";
        // the relays go on in channel order, then off in the same order.
        var (result, owl) = RunStep("HiokiMeasureResistance", ["99", "100", "101"], ResistanceParameters("95", "105", "2"));

        Assert.True(result.Passed, result.Message);
        Assert.Equal("100", VariableManager.Variables["R1"]);
        Assert.Equal([(1, 3, true), (2, 5, true), (1, 3, false), (2, 5, false)], owl.Switchings);
    }

    [Fact]
    public void Resistance_TalksToTheMeterInItsOwnNumberFormatUnderACommaCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE uses a decimal comma, yet the limits and the reply 0.15 use dots; the step must
        // still find 0.15 between 0.1 and 0.2.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var (result, _) = RunStep("HiokiMeasureResistance", ["0.15"], [.. ResistanceParameters("0.1", "0.2", "2"), Value("Scale", "0.3")]);

            Assert.True(result.Passed, result.Message);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// Rows: min above max, both channels on Owl 1, no Pause, and a meter reply of "over".
    /// </summary>
    [Theory]
    [InlineData("110", "90", "2", "100", "", "Min value '110' cannot be greater than max value '90'")]
    [InlineData("95", "105", "1", "100", "", "Cannot operate two channels within the same Owl. Address: 1")]
    [InlineData("95", "105", "2", "100", "Pause", "Pause")]
    [InlineData("95", "105", "2", "over", "", "Measure is over range.")]
    public void Resistance_FailsOnCheckedMistakes(string min, string max, string owl2, string reading, string missing, string message)
    {
        // An empty missing matches no parameter name, so every parameter is kept.
        var parameters = ResistanceParameters(min, max, owl2).Where(p => p.Name != missing);
        var (result, owl) = RunStep("HiokiMeasureResistance", [reading], parameters);

        Assert.False(result.Passed);
        Assert.Contains(message, result.Message);
        // Whatever the failure, each relay switched on must also have been switched off.
        Assert.Equal(owl.Switchings.Count(s => s.State), owl.Switchings.Count(s => !s.State));
    }

    [Theory]
    [InlineData("0.05", "true")]
    [InlineData("open", "false")]
    [InlineData("over", "false")]
    public void Continuity_PassesOnTheExpectedContinuity(string reading, string expected)
    {
        // "0.05" should count as continuity, and "open" or "over" as none; four switchings mean
        // two relays, each switched on and off.
        StepParameter[] parameters =
            [Channel("Channel 1", "1", "4"), Channel("Channel 2", "2", "6"), Value("Pause", "0"), Value("Expected Value", expected)];
        var (result, owl) = RunStep("HiokiMeasureContinuity", [reading], parameters);

        Assert.True(result.Passed, result.Message);
        Assert.Equal(4, owl.Switchings.Count);
    }
}
