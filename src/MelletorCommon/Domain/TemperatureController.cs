using System;
using System.Globalization;
using System.IO.Ports;
using log4net;

namespace Melletor.Common.Domain
{
    public class TemperatureController : IDisposable
    {
        /// <summary>
        /// Baud rate and the carriage-return NewLine have to match the controller's serial
        /// settings.
        /// </summary>
        private const int _baudRate = 19200; 
        private readonly SerialPort _serialPort;
        private double _currentTemperature;

        private double _currentSetpoint;

        private bool _running;

        public TemperatureController(string comPort)
        {
            _serialPort = new SerialPort
                          {
                              PortName = comPort, 
                              BaudRate = _baudRate, 
                              WriteTimeout = 1000, 
                              ReadTimeout = 1000, 
                              NewLine = "\r"
                          };
        }

        /// <summary>
        /// Gets current temperature value
        /// </summary>
        /// <returns>Current temperature value</returns>
        public double GetTemperature()
        {
            // Every call opens and closes the port itself, so the port is not held between calls;
            // a second instance calling while the port is open will fail in Open.
            _serialPort.Open();
            try
            {
                _serialPort.WriteLine("*G110");

                // An unparseable reply keeps the last good value, so the caller gets a stale reading
                // with no error; a timeout instead throws, after the port is closed.
                if (double.TryParse(_serialPort.ReadLine(), NumberStyles.Float, CultureInfo.InvariantCulture, out var temperature))
                    _currentTemperature = temperature;
            }
            finally
            {
                _serialPort.Close();
            }

            return _currentTemperature;
        }

        /// <summary>
        /// Sets current temperature setpoint value
        /// </summary>
        /// <param name="temp">Setpoint value</param>
        public void SetTemperatureSetpoint(double temp)
        {
            _serialPort.Open();
            try
            {
                // The setpoint is sent with at most one decimal, e.g. 37.25 becomes "37.3" and 37.0
                // becomes "37"; the decimal separator is always a point, whatever the culture.
                _serialPort.WriteLine(string.Format(CultureInfo.InvariantCulture, "*W400 {0:0.#}", temp));
            }
            finally
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Gets current temperature setpoint
        /// </summary>
        /// <returns>Current setpoint</returns>
        public double GetTemperatureSetpoint()
        {
            _serialPort.Open();
            try
            {
                _serialPort.WriteLine("*R400");
                if (double.TryParse(_serialPort.ReadLine(), NumberStyles.Float, CultureInfo.InvariantCulture, out var setpoint))
                    _currentSetpoint = setpoint;
            }
            finally
            {
                _serialPort.Close();
            }

            return _currentSetpoint;
        }

        /// <summary>
        /// Sets temperature control status
        /// </summary>
        /// <param name="enable">Temperature control enable</param>
        public void SetEnable(bool enable)
        {
            _serialPort.Open();
            try
            {
                if (enable)
                {
                    // 6 is the status code that GetEnable reads back as running; any other value
                    // counts as stopped.
                    _serialPort.WriteLine("*WF23 6");
                }
                else
                {
                    _serialPort.WriteLine("*WF23 1");
                
                }
            }
            finally
            {
                _serialPort.Close();
            }
        }

        /// <summary>
        /// Gets temperature control status
        /// </summary>
        public bool GetEnable()
        {
            _serialPort.Open();
            try
            {
                _serialPort.WriteLine("*RF23");
                {
                    if (int.TryParse(_serialPort.ReadLine(), out var result))
                        _running = result == 6;
                }
            }
            finally
            {
                _serialPort.Close();
            }

            return _running;
        }

        public void Dispose()
        {
            _serialPort.Dispose();
        }
    }
}
