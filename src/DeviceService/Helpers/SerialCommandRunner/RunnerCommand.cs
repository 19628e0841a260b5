/*
 * Holds a command the runner repeats each Interval, counted from LastRun.
 */
using System;

namespace DeviceService.Helpers
{
    public class RunnerCommand
    {
        public DateTime LastRun { get; set; }
        public TimeSpan Interval { get; set; }
        public iSerialCommand SerialCommand { get; set; }
    }
}
