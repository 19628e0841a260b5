/*
 * Stands in for a card terminal when none is configured or the real one fails: its properties are
 * plain auto-properties, and every command method does nothing.
 */
using System;
using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public class MockCastlesTerminal : DeviceAbstract, iCastlesTerminal
    {
		#region iCastlesTerminal Interface
		public string SerialNumber { get; set; }
		public string Version { get; set; }
		public bool Offline { get; set; }
		public int PendingTransactions { get; set; }
		public int CellularReception { get; set; }
		public string IpAddress { get; set; }

		public void SubmitCommand(iSerialCommand command)
		{
			//Does nothing
		}

		public void AddRunnerCommand(string name, RunnerCommand command)
		{
			//Does nothing
		}

		public void setCommandDelay(int commandDelayMs)
		{
			//Does nothing
		}

		#endregion
	}
}
