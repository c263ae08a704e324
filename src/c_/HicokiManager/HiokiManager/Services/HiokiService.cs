/*
 * Creates and tears down meter controllers from descriptors and exposes resistance measurement by
 * device index. OpenDevice never throws: it configures the port, connects only enabled
 * descriptors, reports failures through OnDeviceOpenError and the log, and returns the controller
 * either way. MeasureResistance first runs ValidateDevice, so only an in-range, connected device
 * is measured.
 */
using HiokiManager.Descriptor;
using HiokiManager.Devices;
using HiokiManager.Interfaces;
using IDEA.CommonModels;
using IDEA.Hardware.Devices;
using IDEA.Hardware.Services;
using Serilog;

namespace HiokiManager.Services;

public class HiokiService : DeviceService<IHioki, HiokiDescriptor>
{
    public override HardwareDeviceType DeviceType => HardwareDeviceType.Hioki;
    public override event EventHandler? OnDeviceConnected;
    public override event EventHandler? OnDeviceDisconnected;
    public override event EventHandler? OnDeviceOpenError;
    public override event EventHandler? OnDeviceCloseError;

    protected override IHioki OpenDevice(HiokiDescriptor devDesc)
    {
        IHioki device = new HiokiController();

        try
        {
            device.Name = devDesc.Name ?? string.Empty;

            // Properties are applied before the Enabled check, so disabled devices are configured
            // but left closed.
            device.SetConnectionProperties(devDesc.Connection.COMPort, devDesc.Connection.Baudrate, devDesc.Delimiter);

            if (devDesc.Enabled)
            {
                device.Connect();

                OnDeviceConnected?.Invoke(this, new DeviceOpenedEventArgs(device));

                Log.Information("Hioki device [{LastIndex}] (Port: {Port}, Baudrate: {Baudrate} connected.",
                    LastIndex,
                    device.COMPort,
                    device.Baudrate);
            }
        }
        catch (Exception e)
        {
            OnDeviceOpenError?.Invoke(this,
                new DeviceErrorEventArgs("Hioki Device open error: " + e.Message, e));
            Log.Error(e, "Error opening Hioki controller with '{PortName}'.", devDesc.Connection.COMPort);
        }

        // A controller that failed to connect is still returned, with IsConnected still false.
        return device;
    }

    protected override void KillDevice(IHioki device)
    {
        try
        {
            // Close errors are only logged, so teardown continues.
            device.Close();
        }
        catch (Exception e)
        {
            Log.Error(e, "Could not close hioki device in port {Port}", device.COMPort);
        }
    }

    private void ValidateDevice(int devIdx)
    {
        // Rejects an index at or past DevCollection.Count, then a device whose IsConnected is
        // false, such as one that failed to open.
        if (devIdx >= DevCollection.Count)
        {
            throw new IndexOutOfRangeException($"Hioki index {devIdx} is out of range from the device collection. Col count: {DevCollection.Count}");
        }

        if (!DevCollection[devIdx].IsConnected)
        {
            throw new InvalidOperationException($"Hioki at index {devIdx} is not connected.");
        }
    }

    public double MeasureResistance(int devIdx, int averages = 1, double resistanceScale = 0)
    {
        ValidateDevice(devIdx);
        // resistanceScale becomes the controller's expected value, so 0 sends the measure query
        // without a range argument.
        return DevCollection[devIdx].MeasureResistance(averages, resistanceScale);
    }
}
