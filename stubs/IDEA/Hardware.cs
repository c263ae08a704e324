// Stand-in for the IDEA framework: devices, device descriptors, device services and the relay fixture.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Devices;
using IDEA.MVVM;

namespace IDEA.MVVM
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}

namespace IDEA.Hardware.Devices
{
    public abstract class Device : IDevice
    {
        public abstract HardwareDeviceType DeviceType { get; }
        public string Name { get; set; } = string.Empty;
        public bool IsConnected { get; protected set; }
    }

    public class DeviceOpenedEventArgs(IDevice device) : EventArgs
    {
        public IDevice Device { get; } = device;
    }

    public class DeviceErrorEventArgs(string message, Exception exception) : EventArgs
    {
        public string Message { get; } = message;
        public Exception Exception { get; } = exception;
    }

    /// <summary>The relay boards: switches a relay by Owl ID and channel and records each switching in order.</summary>
    public class Owl : Device
    {
        public override HardwareDeviceType DeviceType => HardwareDeviceType.Owl;
        public List<(int OwlId, int Channel, bool State)> Switchings { get; } = new();

        public void SetRelay(int owlId, int channel, bool state) => Switchings.Add((owlId, channel, state));
    }

    /// <summary>The test fixture, with its Owl relay boards.</summary>
    public class Aquarius : Device
    {
        public override HardwareDeviceType DeviceType => HardwareDeviceType.Aquarius;
        public Owl Owl { get; } = new();
    }
}

namespace IDEA.Hardware.Descriptors
{
    public class Rs232DeviceDescriptor : ObservableObject
    {
        private readonly IHardwareSerializableDescriptor _stored;

        public string? Name { get; set; }
        public bool Enabled { get; set; }
        public Rs232ConnectionDescriptor Connection { get; set; } = new();

        public Rs232DeviceDescriptor(IHardwareSerializableDescriptor devDesc)
        {
            _stored = devDesc;
            UpdateEditableData();
        }

        public Rs232DeviceDescriptor(Rs232ConnectionDescriptor connection, HardwareDeviceType deviceType)
        {
            _stored = new HardwareSerializableDescriptor();
            Connection = connection;
            Enabled = true;
        }

        public virtual void UpdateEditableData()
        {
            Name = _stored.Name;
            Enabled = _stored.Enabled;
            Connection = new Rs232ConnectionDescriptor
            {
                COMPort = GetDataValueOrDefault("port", string.Empty),
                Baudrate = int.Parse(GetDataValueOrDefault("baudrate", "9600"))
            };
        }

        public virtual void UpdateSerializableData()
        {
            _stored.Name = Name;
            _stored.Enabled = Enabled;
            SetDataValue("port", Connection.COMPort);
            SetDataValue("baudrate", Connection.Baudrate.ToString());
        }

        protected string GetDataValueOrDefault(string key, string defaultValue) =>
            _stored.Data.TryGetValue(key, out var value) ? value : defaultValue;

        protected void SetDataValue(string key, string value) => _stored.Data[key] = value;
    }
}

namespace IDEA.Hardware.Services
{
    public abstract class DeviceService<TDevice, TDescriptor> where TDevice : IDevice
    {
        public abstract HardwareDeviceType DeviceType { get; }
        public abstract event EventHandler? OnDeviceConnected;
        public abstract event EventHandler? OnDeviceDisconnected;
        public abstract event EventHandler? OnDeviceOpenError;
        public abstract event EventHandler? OnDeviceCloseError;

        public List<TDevice> DevCollection { get; } = new();

        /// <summary>Index of the device being opened.</summary>
        public int LastIndex { get; private set; }

        protected abstract TDevice OpenDevice(TDescriptor devDesc);

        protected abstract void KillDevice(TDevice device);

        /// <summary>Opens one device per descriptor and adds it to the collection.</summary>
        public void OpenDevices(IEnumerable<TDescriptor> descriptors)
        {
            foreach (var descriptor in descriptors)
            {
                LastIndex = DevCollection.Count;
                DevCollection.Add(OpenDevice(descriptor));
            }
        }

        /// <summary>Closes every device of the collection and empties it.</summary>
        public void CloseDevices()
        {
            DevCollection.ForEach(KillDevice);
            DevCollection.Clear();
        }
    }
}
