/*
 * A terminal device with settable status properties (serial, version, offline flag, pending
 * transaction count, reception, IP address), plus command submission, named RunnerCommand
 * registration and a command delay in milliseconds.
 */
using DeviceService.Helpers;

namespace DeviceService.Devices
{
    public interface iCastlesTerminal : iDevice
    {
        string SerialNumber { get; set; }
        string Version { get; set; }
        bool Offline { get; set; }
        int PendingTransactions { get; set; }
        int CellularReception { get; set; }
        string IpAddress { get; set; }

        void SubmitCommand(iSerialCommand command);

        void AddRunnerCommand(string name, RunnerCommand command);

        void setCommandDelay(int commandDelayMs);
    }
}
