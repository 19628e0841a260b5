/*
 * Connects to a card terminal over a serial port and hands command traffic to a
 * SerialCommandRunner. The constructor checks that the port name exists on the machine and throws
 * otherwise; if it exists, it only configures the port at 115200 baud, 8 data bits, no parity, one
 * stop bit, no handshake and 500 ms read and write timeouts. Start builds a new runner, opens the
 * port and starts the runner; Stop stops the runner before closing the port. The interface methods
 * forward to the runner created in Start.
 */
using System;
using System.Linq;
using System.IO.Ports;
using DeviceService.Helpers;
using NLog;

namespace DeviceService.Devices
{
    public class UPT1000 : DeviceAbstract, iCastlesTerminal
    {
		private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		#region iCastlesTerminal Interface
		public string SerialNumber { get; set; }
		public string Version { get; set; }
		public bool Offline { get; set; }
		public int PendingTransactions { get; set; }
		public int CellularReception { get; set; }
		public string IpAddress { get; set; }

		public void SubmitCommand(iSerialCommand command)
		{
			serialCommandRunner.SubmitCommand(command);
		}

		public void AddRunnerCommand(string name, RunnerCommand command)
		{
			serialCommandRunner.AddRunnerCommand(name, command);
		}

		public void setCommandDelay(int commandDelayMs)
		{
			serialCommandRunner.setCommandDelay(commandDelayMs);
		}
		#endregion

		private SerialPort _serialPort = null;
		private string _portName;

		private const int DefaultBaudRate = 115200;
		private const int WriteTimeout = 500;
		private const int ReadTimeout = 500;
		private const int DefaultDataBits = 8;
		private const Handshake DefaultHandshake = Handshake.None;
		private const Parity DefaultParity = Parity.None;
		private const StopBits DefaultStopBits = StopBits.One;

		private const string deviceName = "Castlestech UPT1000";

		private SerialCommandRunner serialCommandRunner = null;

		public override event EventHandler<DeviceAlertArgs> DeviceAlert;

		public UPT1000(string portName)
		{
			// The name is upper-cased only for this check, so "com3" matches an existing COM3,
			// while the port is given the original spelling.
			if (SerialPort.GetPortNames().Contains(portName.ToUpper()))
			{
				_portName = portName;
				logger.Info($"Castlestech UPT1000 configured on existing COM port {portName} - attempting to open");

				_serialPort = new SerialPort();
				_serialPort.PortName = portName;
				_serialPort.BaudRate = DefaultBaudRate;
				_serialPort.Parity = DefaultParity;
				_serialPort.DataBits = DefaultDataBits;
				_serialPort.StopBits = DefaultStopBits;
				_serialPort.Handshake = DefaultHandshake;
				_serialPort.ReadTimeout = ReadTimeout;
				_serialPort.WriteTimeout = WriteTimeout;
			}
			else
			{
				throw new Exception("No available Castlestech UPT1000s detected, please connect scanner");
			}
		}

		public override void Start()
		{
			if (!_serialPort.IsOpen)
			{
				try
				{
					// Created before Open on the same SerialPort instance; if Open throws, the
					// runner exists but is never started.
					serialCommandRunner = new SerialCommandRunner(_serialPort);
					_serialPort.Open();
					serialCommandRunner.Start();
				}
				catch (UnauthorizedAccessException uex)
				{
					logger.Error(uex, $"An error has occurred attempting to open the Castlestech UPT1000 on port: {_portName}");
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"An unhandled exception has occurred while attemting to Start the Castlestech UPT1000");
				}
			}
		}

		public override void Stop()
		{
			// The runner is stopped before the port closes; the null check covers Stop before any
			// Start.
			serialCommandRunner?.Stop();
			if (_serialPort.IsOpen)
			{
				try
				{
					_serialPort.Close();
					logger.Info($"The Castlestech UPT1000 was successfully stopped");
				}
				catch (UnauthorizedAccessException uex)
				{
					logger.Error(uex, $"An error has occurred attempting to close the Castlestech UPT1000 on port: {_portName}");
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"An unhandled exception has occurred while attempting to Stop the Castlestech UPT1000");
				}
			}
		}

		public override bool Status()
		{
			// False without a port name; otherwise follows the port's IsOpen.
			if (string.IsNullOrEmpty(_portName))
			{
				return false;
			}

			return (_serialPort != null) ? _serialPort.IsOpen : false;
		}
	}
}
