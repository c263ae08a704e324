/*
 * Serial-port descriptor for the meter that adds a Delimiter setting to the inherited RS-232
 * connection data. UpdateSerializableData stores Delimiter under the 'delimiter' key, and
 * UpdateEditableData reads it back, using a carriage return when no value is stored. The service
 * passes Delimiter to the controller's SetConnectionProperties.
 */
using IDEA.CommonModels;
using IDEA.CommonModels.Connection;
using IDEA.CommonModels.Interfaces;
using IDEA.Hardware.Descriptors;
using IDEA.MVVM;

namespace HiokiManager.Descriptor
{
    public class HiokiDescriptor : Rs232DeviceDescriptor
    {
        private const string _delimiterKey = "delimiter";
        private const string _delimiterDefaultValue = "\r";

        private string _delimiter;

        public string Delimiter { get => _delimiter; set => SetProperty(ref _delimiter, value); }

        public HiokiDescriptor(IHardwareSerializableDescriptor devDesc) : base(devDesc)
        {
        }

        public HiokiDescriptor(Rs232ConnectionDescriptor connection, string delimiter) : base(connection, HardwareDeviceType.Hioki)
        {
            Delimiter = delimiter;
        }

        public override void UpdateEditableData()
        {
            base.UpdateEditableData();
            // Runs after the base update, so the inherited connection fields are refreshed before
            // the delimiter.
            Delimiter = GetDataValueOrDefault(_delimiterKey, _delimiterDefaultValue);
        }

        public override void UpdateSerializableData()
        {
            base.UpdateSerializableData();
            SetDataValue(_delimiterKey, Delimiter);
        }
    }
}
