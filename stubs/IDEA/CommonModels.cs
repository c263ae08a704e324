// Stand-in for the IDEA framework: device types, the device interface, stored device settings and connections.
using IDEA.CommonModels.Interfaces;

namespace IDEA.CommonModels
{
    public enum HardwareDeviceType
    {
        Hioki,
        Owl,
        Aquarius
    }

    public class HardwareSerializableDescriptor : IHardwareSerializableDescriptor
    {
        public string? Name { get; set; }
        public bool Enabled { get; set; }
        public Dictionary<string, string> Data { get; } = new();
    }
}

namespace IDEA.CommonModels.Interfaces
{
    public interface IDevice
    {
        string Name { get; set; }
        bool IsConnected { get; }
    }

    public interface IHardwareSerializableDescriptor
    {
        string? Name { get; set; }
        bool Enabled { get; set; }
        Dictionary<string, string> Data { get; }
    }
}

namespace IDEA.CommonModels.Connection
{
    public class Rs232ConnectionDescriptor
    {
        public string COMPort { get; set; } = string.Empty;
        public int Baudrate { get; set; }
    }
}
