/*
 * Test steps that route two relay channels to the meter and measure the resistance between them.
 * Each step reads its parameters and rejects two channels on the same Owl ID. Then, holding the
 * shared lock, it closes both relays, measures through the service's first device and opens the
 * relays again in a finally block. HiokiMeasureResistance passes when the reading lies within
 * MinValue and MaxValue, while HiokiMeasureContinuity compares whether a positive resistance was
 * read against the expected flag. Errors become failed step results instead of exceptions.
 */
using HiokiManager.Exceptions;
using HiokiManager.Services;
using IDEA.Extensions;
using IDEA.Hardware.Devices;
using IDEA.TestExecutive.Core.Helpers;
using IDEA.TestExecutive.Core.Interfaces;
using IDEA.TestExecutive.Core.Models;
using IDEA.TestExecutive.Core.Models.Tests;
using IDEA.TestExecutive.Core.Services;
using IDEA.TestExecutive.DB.Models;
using Serilog;

namespace HiokiManager.Tests;

public class HiokiTestMethods : TestMethodPackageBase
{
    /// <summary>
    /// Both parameters must carry an 'Owl ID'. Equal IDs such as 3 and 3 throw, while 3 and 4 pass.
    /// </summary>
    private static void CheckOwlsAddresses(StepParameter channelParam1, StepParameter channelParam2)
    {
        var owl1 = channelParam1.GetDataValue<int>("Owl ID");
        var owl2 = channelParam2.GetDataValue<int>("Owl ID");

        if (owl1 == owl2)
        {
            throw new InvalidOperationException($"Cannot operate two channels within the same Owl. Address: {owl1}");
        }
    }

    public override ITestPackageDescriptor GetTestMethodPackageDescriptor()
    {
        return new TestPackageDescriptor(typeof(HiokiTestMethods), this);
    }

    public StepExecutionResult HiokiMeasureResistance(StepExecutionInput paramList)
    {
        try
        {
            // STEP PARAMETERS
            var channelParam1 = paramList.GetStepParameter("Channel 1", enforceRequired: true);
            var channelParam2 = paramList.GetStepParameter("Channel 2", enforceRequired: true);
            var minValue = paramList.GetStepParameterValue<double>("MinValue", enforceRequired: true);
            var maxValue = paramList.GetStepParameterValue<double>("MaxValue", enforceRequired: true);
            var pause = paramList.GetStepParameterValue<int>("Pause", enforceRequired: true);
            // Scale is forwarded as the controller's expected value, so the default of 0 sends the
            // measure query without a range argument.
            var resistanceScale = paramList.GetStepParameterValueOrDefault<double>("Scale", 0);
            var averages = paramList.GetStepParameterValueOrDefault<int>("Averages", 1);
            // An empty name means the result is not stored.
            var varToStore = paramList.GetStepParameterValueOrDefault<string>("Save to Variable", string.Empty);

            // SERVICES
            var hiokiService = ServiceManager.GetRegisteredService<HiokiService>();
            var lockService = ServiceManager.GetRegisteredService<LockService>();

            // Checked before any relay is switched, so a bad pair of limits fails without touching
            // hardware.
            if (minValue > maxValue)
            {
                throw new InvalidOperationException($"Min value '{minValue}' cannot be greater than max value '{maxValue}'");
            }

            CheckOwlsAddresses(channelParam1, channelParam2);
            var measurement = 0d;
            // The shared lock keeps relay switching and measurement by concurrent steps from
            // overlapping.
            lock (lockService.LockObject)
            {
                var aquarius = GetNestDevice<Aquarius>();
                try
                {
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam1, aquarius.Owl, pause, true);
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam2, aquarius.Owl, pause, true);

                    // Device index 0 is always used, so only the first registered meter is
                    // measured.
                    measurement = hiokiService.MeasureResistance(0, averages, resistanceScale);
                }
                finally
                {
                    // Runs even when measuring throws, so both relays are opened again before the
                    // lock is released.
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam1, aquarius.Owl, pause, false);
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam2, aquarius.Owl, pause, false);
                }
            }

            if (!string.IsNullOrEmpty(varToStore))
            {
                // Stored with double.ToString(), which formats with the current culture.
                VariableManager.AddVariable(varToStore, measurement.ToString());
            }

            // The message reports all three values in engineering notation with an Ohms unit.
            return StepExecutionResult.CreateAutoResult(
                measurement.IsInRange(minValue, maxValue),
                $"Measured: {measurement.ToEngineering("Ohms")}, " +
                $"Min: {minValue.ToEngineering("Ohms")}, " +
                $"Max: {maxValue.ToEngineering("Ohms")}");
        }
        catch (Exception ex)
        {
            // Any failure, including parameter, limit, connection and timeout errors, yields a
            // failed result that carries the exception message.
            Log.Error(ex, "Error measuring resistance");
            return StepExecutionResult.CreateFailedResult(ex.Message);
        }
    }

    public StepExecutionResult HiokiMeasureContinuity(StepExecutionInput paramList)
    {
        // Declared outside the try so that the range-exception handler below can use it.
        var expectedResult = false;
        try
        {
            // STEP PARAMETERS
            var channelParam1 = paramList.GetStepParameter("Channel 1", enforceRequired: true);
            var channelParam2 = paramList.GetStepParameter("Channel 2", enforceRequired: true);
            var pause = paramList.GetStepParameterValue<int>("Pause", enforceRequired: true);
            expectedResult = paramList.GetStepParameterValue<bool>("Expected Value", enforceRequired: true);
            var useAutoRange = paramList.GetStepParameterValueOrDefault<bool>("Auto Range", false);

            // SERVICES
            var hiokiService = ServiceManager.GetRegisteredService<HiokiService>();
            var lockService = ServiceManager.GetRegisteredService<LockService>();

            var measurement = 0d;
            CheckOwlsAddresses(channelParam1, channelParam2);
            lock (lockService.LockObject)
            {
                var aquarius = GetNestDevice<Aquarius>();
                // Continuity always averages five readings. Without Auto Range, an expected value
                // of 1.0 is sent as the range argument.
                const int averages = 5;
                var expectedValue = useAutoRange ? 0.0 : 1.0;
                try
                {
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam1, aquarius.Owl, pause, true);
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam2, aquarius.Owl, pause, true);

                    measurement = hiokiService.MeasureResistance(0, averages, expectedValue);
                }
                finally
                {
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam1, aquarius.Owl, pause, false);
                    TestMethodsHelper.SetOwlRelayWithStepParameter(channelParam2, aquarius.Owl, pause, false);
                }
            }


            // Any positive mean counts as continuity, and a mean of exactly 0 counts as none.
            var isShortCircuit = measurement > 0;
            return StepExecutionResult.CreateAutoResult(isShortCircuit == expectedResult, $"Continuity: {isShortCircuit}, expected: {expectedResult}");
        }
        catch (Exception ex) when (ex is HiokiMeasurementFaultException or HiokiMeasureOverRangeException)
        {
            // Over-range and fault readings mean no continuity, so the step passes only when
            // continuity was not expected.
            return StepExecutionResult.CreateAutoResult(!expectedResult, $"Continuity: {false}, expected: {expectedResult}");
        }
        catch (Exception ex)
        {
            // Every other exception is logged and becomes a failed result rather than a pass or
            // fail verdict.
            Log.Error(ex, "Error measuring continuity");
            return StepExecutionResult.CreateFailedResult(ex.Message);
        }
    }
}
