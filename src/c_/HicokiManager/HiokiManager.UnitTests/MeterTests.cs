/*
 * Checks HiokiService, HiokiController and HiokiDescriptor against a SimulatedMeter, a separate
 * process that answers on a serial port with the readings it was started with. Each test starts
 * its own meter, talks to it through the service or through a controller from Connect, and closes
 * the device at its end.
 */
using HiokiManager.Descriptor;
using HiokiManager.Devices;
using HiokiManager.Enum;
using HiokiManager.Services;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;

namespace HiokiManager.UnitTests;

public class MeterTests
{
    private static HiokiController Connect(SimulatedMeter meter)
    {
        var hioki = new HiokiController();
        // The carriage-return delimiter matches the descriptor's default, which the last test
        // checks.
        hioki.SetConnectionProperties(meter.Port, 9600, "\r");
        hioki.Connect();
        return hioki;
    }

    [Fact]
    public void Service_ConnectsAnEnabledDeviceAndMeasures()
    {
        using var meter = new SimulatedMeter("100");
        var service = new HiokiService();
        service.OpenDevices([SimulatedMeter.Descriptor(meter.Port, true)]);

        Assert.True(service.DevCollection[0].IsConnected);
        Assert.Equal(100, service.MeasureResistance(0));
        service.CloseDevices();
    }

    [Fact]
    public void Service_LeavesDisabledAndUnopenableDevicesUnconnected_AndRefusesThem()
    {
        using var meter = new SimulatedMeter("100");
        var service = new HiokiService();
        var errors = new List<string>();
        service.OnDeviceOpenError += (_, e) => errors.Add(((DeviceErrorEventArgs)e).Message);
        // Device 0 is disabled and device 1 names a port that does not exist; exactly one open
        // error is expected, yet both devices stay in DevCollection unconnected, so index 2 is the
        // first out of range.
        service.OpenDevices([SimulatedMeter.Descriptor(meter.Port, false), SimulatedMeter.Descriptor("/dev/no-such-port", true)]);

        Assert.All(service.DevCollection, device => Assert.False(device.IsConnected));
        Assert.StartsWith("Hioki Device open error", Assert.Single(errors));
        Assert.Throws<InvalidOperationException>(() => service.MeasureResistance(0));
        Assert.Throws<InvalidOperationException>(() => service.MeasureResistance(1));
        Assert.Throws<IndexOutOfRangeException>(() => service.MeasureResistance(2));
        service.CloseDevices();
    }

    [Fact]
    public void Controller_SetsTheSampleRateAndReadsItBack()
    {
        using var meter = new SimulatedMeter();
        var hioki = Connect(meter);

        hioki.SampleRate = SampleRate3544.Medium;

        Assert.Equal(SampleRate3544.Medium, hioki.SampleRate);
        hioki.Close();
    }

    [Fact]
    public void Controller_GivesUpWithATimeoutAfterItsRetries()
    {
        // The meter is started with no readings, which this test relies on for the measurement to
        // time out.
        using var meter = new SimulatedMeter();
        var hioki = Connect(meter);

        Assert.Throws<TimeoutException>(() => hioki.MeasureResistance());
        hioki.Close();
    }

    [Fact]
    public void Controller_ReleasesThePortWhenTheMeterDoesNotIdentify()
    {
        using var meter = new SimulatedMeter();
        var hioki = new HiokiController();
        // With ";" as delimiter the meter's reply is never seen as complete, so Connect times out;
        // the second Connect on the same port can only succeed if the failed one let the port go.
        hioki.SetConnectionProperties(meter.Port, 9600, ";");
        Assert.Throws<TimeoutException>(hioki.Connect);

        hioki.SetConnectionProperties(meter.Port, 9600, "\r");
        hioki.Connect();

        Assert.True(hioki.IsConnected);
        hioki.Close();
    }

    [Fact]
    public void Descriptor_DefaultsTheDelimiterAndWritesItBack()
    {
        var settings = new HardwareSerializableDescriptor();
        var descriptor = new HiokiDescriptor(settings);
        Assert.Equal("\r", descriptor.Delimiter);

        descriptor.Delimiter = "\n";
        descriptor.UpdateSerializableData();

        Assert.Equal("\n", settings.Data["delimiter"]);
    }
}
