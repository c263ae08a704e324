// Stand-in for the IDEA framework's serial port: hands on to System.IO.Ports.SerialPort.
using System.IO.Ports;

namespace IDEA.Comm.Uart
{
    public class Uart
    {
        private readonly SerialPort _port = new();

        public bool IsOpen => _port.IsOpen;
        public string COMPort => _port.PortName;
        public int Baudrate => _port.BaudRate;
        public int ReadTimeout { get => _port.ReadTimeout; set => _port.ReadTimeout = value; }
        public int WriteTimeout { get => _port.WriteTimeout; set => _port.WriteTimeout = value; }

        public void SetProperties(string port, int baudrate, string delimiter)
        {
            _port.PortName = port;
            _port.BaudRate = baudrate;
            _port.NewLine = delimiter;
        }

        public void Open(bool flag) => _port.Open();

        public void Close() => _port.Close();

        public void FlushBuffers()
        {
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        public void SendString(string text) => _port.Write(text);

        /// <summary>Writes the text and returns the reply read up to the delimiter, trimmed.</summary>
        public string SendReceiveStringEx(string text)
        {
            _port.Write(text);
            return _port.ReadLine().Trim();
        }
    }
}
