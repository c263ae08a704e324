/*
 * Meter operations the service works through. SetConnectionProperties must come before Connect,
 * and the controller sends expectedValue as a range only when it is positive.
 */
using IDEA.CommonModels.Interfaces;

namespace HiokiManager.Interfaces;

public interface IHioki : IDevice
{
    Enum.SampleRate3544 SampleRate { get; set; }
    int Baudrate { get; }
    string COMPort { get; }

    void SetConnectionProperties(string COM, int baudrate, string delimiter);

    void Connect();

    void Close();

    string Identify();

    double MeasureResistance(int averages = 1, double expectedValue = 0.0d);
}
