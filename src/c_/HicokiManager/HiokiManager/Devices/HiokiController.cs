/*
 * Drives a resistance meter over a serial port with text commands and parses its replies into
 * numbers. SetConnectionProperties must run while the port is closed and before Connect, which
 * opens the port and confirms that the device answers an identify query. Every exchange goes
 * through SendReceive or SendString, which share one mutex and flush the buffers first, so
 * concurrent callers do not interleave commands. MeasureResistance sends one measure query per
 * sample, extracts the number from each reply, checks it against reserved bands and returns the
 * mean.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using HiokiManager.Exceptions;
using HiokiManager.Interfaces;
using IDEA.CommonModels;
using IDEA.Comm.Uart;
using IDEA.Hardware.Devices;
using Serilog;

namespace HiokiManager.Devices
{
    public class HiokiController : Device, IHioki
    {
        private bool _propsInitialized;
        /// <summary>
        /// Last timeout written to the port. The starting value of -1 forces the first SendReceive
        /// to set it, and later calls write it only when the requested value differs.
        /// </summary>
        private int _timeout;

        private readonly Mutex _mutex;
        private readonly Regex _scientificNotationRegex;

        /// <summary>
        /// Terminator appended to every outgoing command, separate from the delimiter handed to the
        /// port in SetConnectionProperties.
        /// </summary>
        private const string _delimiter = "\r\n";

        private readonly Uart _uart;

        public HiokiController()
        {
            _uart = new Uart();
            _mutex = new Mutex();
            _timeout = -1;
            IsConnected = false;
            _propsInitialized = false;
            // Matches a decimal number with an optional exponent and needs at least two digits.
            // For example, it matches all of '1.2345E+03', which converts to 1234.5.
            _scientificNotationRegex = new Regex(@"(\.?\d+\.?\d+(E(\+|\-)\d+)?)");
        }

        public override HardwareDeviceType DeviceType
        {
            get => HardwareDeviceType.Hioki;
        }

        public Enum.SampleRate3544 SampleRate { get => GetSampleRate(); set => SetSampleRate(value); }

        public int Baudrate => _uart.Baudrate;

        public string COMPort => _uart.COMPort;

        /// <summary>
        /// Throws when a value falls inside an open band. Values between 1e19 and 1e21 mean over
        /// range, and values between 1e29 and 1e31 mean a measurement fault; anything else,
        /// including 0 and negatives, passes.
        /// </summary>
        private static void ValidateMeasure(double measure)
        {
            if (measure is > 1e+19 and < 1e+21)
            {
                throw new HiokiMeasureOverRangeException("Measure is over range.");
            }

            if (measure is > 1e+29 and < 1e+31)
            {
                throw new HiokiMeasurementFaultException("Measurement fault, check the measurement leads are not open.");
            }
        }

        /// <summary>
        /// Throws while the port is open, so settings cannot change under a live connection;
        /// Connect refuses to run until this has succeeded once.
        /// </summary>
        public void SetConnectionProperties(string COM, int baudrate, string delimiter)
        {
            if (_uart.IsOpen)
            {
                throw new InvalidOperationException($"Uart at '{COM}' is currently open, close uart and then try again.");
            }

            _uart.SetProperties(COM, baudrate, delimiter);
            _propsInitialized = true;
        }

        /// <summary>
        /// Returns at once if the port is already open. Otherwise it opens the port, flushes stale
        /// bytes and requires the identify query to succeed. On any failure the port is closed
        /// again and the exception is rethrown, so IsConnected becomes true only after a good
        /// reply.
        /// </summary>
        public void Connect()
        {
            if (!_propsInitialized)
            {
                throw new InvalidOperationException($"Uart properties has not been initialized.");
            }

            if (_uart.IsOpen)
            {
                return;
            }

            _uart.Open(true);
            try
            {
                _uart.FlushBuffers();
                var info = Identify();
                Log.Information("Hioki Controller: {Info}", info);
            }
            catch
            {
                _uart.Close();
                throw;
            }

            IsConnected = true;
        }

        /// <summary>
        /// Does nothing when the port is already closed, leaving IsConnected unchanged.
        /// </summary>
        public void Close()
        {
            if (!_uart.IsOpen)
            {
                return;
            }

            _uart.Close();
            IsConnected = false;
        }

        /// <summary>
        /// Sends the command and receives a response from the Hioki.
        /// </summary>
        /// <param name="timeout">Number of milliseconds until reaching a timeout.</param>
        /// <param name="retries">An amount of times to retry the sending of the command in case of a timeout.</param>
        /// <returns>Response given by the Hioki controller</returns>
        private string SendReceive(string command, int timeout = 600, uint retries = 3)
        {
            try
            {
                // Held for the whole exchange, retries included, so a retried command is never
                // interleaved with another caller's.
                _mutex.WaitOne();
                var remaining = retries;
                // Buffers are flushed once before the first attempt, not between retries.
                _uart.FlushBuffers();

                if (_timeout != timeout)
                {
                    _uart.WriteTimeout = timeout;
                    _uart.ReadTimeout = timeout;
                    _timeout = timeout;
                }

                while (true)
                {
                    try
                    {
                        return _uart.SendReceiveStringEx(command + _delimiter);
                    }
                    catch (TimeoutException te)
                    {
                        // With retries = 3 the command is sent up to four times. Each timeout
                        // decrements remaining (logged as 2, 1, 0) and waits 50 ms, and the
                        // timeout after the fourth send is logged and rethrown.
                        if (remaining-- > 0)
                        {
                            Log.Warning("Timeout occurred with command {Cmd}. Retry applied, remaining: {Count}", command, remaining);
                            Thread.Sleep(50);
                        }
                        else
                        {
                            Log.Error(te, "Port {Port} timed out with command {Cmd} after {Retries} times", _uart.COMPort, command, retries);
                            throw;
                        }
                    }
                }
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Writes a setting command without reading any reply, under the same mutex as SendReceive.
        /// </summary>
        private void SendString(string command)
        {
            try
            {
                _mutex.WaitOne();
                _uart.FlushBuffers();
                _uart.SendString(command + _delimiter);
            }
            catch (TimeoutException te)
            {
                Log.Error(te, "Port {Port} timed out with command {Cmd}", _uart.COMPort, command);
                throw;
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }

        private Enum.SampleRate3544 GetSampleRate()
        {
            var response = SendReceive(Commands3544.SampleRate + "?");
            // The reply is compared in upper case, and both 'MED' and 'MEDIUM' map to Medium; any
            // other reply throws.
            return response.ToUpper() switch
            {
                "FAST" => Enum.SampleRate3544.Fast,
                "MED" or "MEDIUM" => Enum.SampleRate3544.Medium,
                "SLOW" => Enum.SampleRate3544.Slow,
                _ => throw new InvalidOperationException($"Sample rate received is not valid: {response}")
            };
        }

        private void SetSampleRate(Enum.SampleRate3544 sampleRate)
        {
            // Builds, for example, ':SAMPLE:RATE MED' for Medium; the query form is the same
            // header with '?' appended.
            string srRate = sampleRate switch
            {
                Enum.SampleRate3544.Fast => "FAST",
                Enum.SampleRate3544.Medium => "MED",
                Enum.SampleRate3544.Slow => "SLOW",
                _ => throw new InvalidOperationException($"Invalid sample rate: {sampleRate}")
            };

            SendString(Commands3544.SampleRate + " " + srRate);
        }

        public string Identify()
        {
            return SendReceive(StandardCommands.DeviceID);
        }

        private double GetMeasurementFromScientificNotation(string value)
        {
            if (!_scientificNotationRegex.IsMatch(value))
            {
                throw new InvalidOperationException("Value is not a valid parameter: " + value);
            }

            // Only the first match is used, so any text around the number is ignored.
            var extractedNumber = _scientificNotationRegex.Match(value).Value;
            // Parsed with the invariant culture, so '.' is the decimal separator regardless of
            // machine locale.
            if (TypeDescriptor.GetConverter(typeof(double)).ConvertFromInvariantString(extractedNumber) is not double result)
            {
                throw new InvalidOperationException("Could not convert value '" + extractedNumber + "' to double");
            }

            return result;
        }

        /// <summary>
        /// Configures and reads the resistance measurement.
        /// </summary>
        /// <param name="averages">Amount of averages to use for the measurement.</param>
        /// <param name="expectedValue">Auto range = 0</param>
        public double MeasureResistance(int averages = 1, double expectedValue = 0)
        {
            // A positive expected value is appended as a range argument, so 1.0 gives ':MEAS:RES?
            // 1'. Zero or a negative value sends the bare query, which the parameter doc describes
            // as auto range.
            var expectedCmd = expectedValue > 0 ? FormattableString.Invariant($" {expectedValue}") : string.Empty;

            double result = 0;
            int count = 0;
            do
            {
                var response = SendReceive(Commands3544.MeasureResistance + expectedCmd);
                if (string.IsNullOrEmpty(response))
                {
                    throw new InvalidOperationException("Could not retrieve measured value from DMM response. Response is empty");
                }

                result += GetMeasurementFromScientificNotation(response);
                // Checks the running sum rather than the single reading, so the bands apply to the
                // accumulated total after each sample.
                ValidateMeasure(result);
                count++;
            } while (--averages > 0);

            // With averages of 1, 0 or a negative number there is one reading, because the
            // do-while runs once before testing. For example, averages = 3 with readings 10, 11
            // and 12 returns 33 / 3 = 11.
            return result / count;
        }
    }
}
