/*
 * Runs request-and-response exchanges over one serial port with at most one command in flight at a
 * time. A single long-running loop takes queued commands first; when the queue is empty it runs
 * one due periodic runner command per pass, then pauses for commandDelayMs. ExecuteCommand writes
 * the command bytes and blocks the loop until the command's CommandComplete fires, either from a
 * response delivered by DataReceived or from the command's own timeout. On success the
 * acknowledgement is written. Start must precede Stop, which cancels the loop, releases any
 * blocked wait and empties the queue and the runners.
 */
using NLog;
using NLog.Layouts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceService.Helpers
{
    public class SerialCommandRunner
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        private Logger serialLogger = LogManager.GetLogger("serialDebug");

        private SerialPort serialPort;

        private ConcurrentQueue<iSerialCommand> commandQueue;
        private ConcurrentDictionary<string, RunnerCommand> runners;

        private CancellationTokenSource cts;
        private Task commandRunner;

        private iSerialCommand currentCommand;
        private AutoResetEvent commandTimeout;

        private int commandDelayMs;

        public SerialCommandRunner(SerialPort serialPort)
        {
            this.serialPort = serialPort;

            commandQueue = new ConcurrentQueue<iSerialCommand>();
            runners = new ConcurrentDictionary<string, RunnerCommand>();

            commandTimeout = new AutoResetEvent(false);
            commandDelayMs = 100;

            // Sets a variable on the shared NLog configuration, so it holds the port of the most
            // recently constructed runner; a loaded configuration is required.
            LogManager.Configuration.Variables["comPort"] = new SimpleLayout(serialPort.PortName);
        }

        private void CommandRunner()
        {
            while (!cts.IsCancellationRequested)
            {
                // A non-null currentCommand means a command is still awaiting completion, so
                // nothing new is sent.
                if (currentCommand == null)
                {
                    if (commandQueue.TryDequeue(out var command))
                    {
                        serialLogger.Debug($"CommandRunner => {command?.GetType()} Queue {commandQueue.Count}");
                        ExecuteCommand(command);
                    }
                    else
                    {
                        foreach (var runner in runners)
                        {
                            // Runners are checked in dictionary order. The first one whose
                            // Interval has passed since its LastRun is run and the scan stops, so
                            // at most one runner runs per pass. A runner with a default LastRun is
                            // due at once.
                            if (runner.Value.LastRun.Add(runner.Value.Interval) < DateTime.Now)
                            {
                                serialLogger.Debug($"CommandRunner => Runner {runner.Value.SerialCommand.GetType()} {runner.Value.LastRun}");
                                runner.Value.LastRun = DateTime.Now;
                                ExecuteCommand(runner.Value.SerialCommand);
                                break;
                            }
                        }
                    }
                }

                cts.Token.WaitHandle.WaitOne(commandDelayMs);
            }
        }

        public void Start()
        {
            serialPort.DataReceived += SerialPort_DataReceived;

            cts = new CancellationTokenSource();
            // Each Start gets a new token, so a stopped runner can be started again.
            commandRunner = new Task(x => CommandRunner(), cts.Token, TaskCreationOptions.LongRunning);
            commandRunner.Start();
        }

        public void Stop()
        {
            cts.Cancel();

            serialPort.DataReceived -= SerialPort_DataReceived;

            if (currentCommand != null)
            {
                currentCommand.CommandComplete -= CurrentCommand_CommandComplete;
                // Releases the loop if it is blocked in ExecuteCommand waiting on this command.
                commandTimeout.Set();
                currentCommand = null;
            }

            commandQueue.Clear();
            runners.Clear();
        }

        public void setCommandDelay(int commandDelayMs)
        {
            this.commandDelayMs = commandDelayMs;
        }

        public void SubmitCommand(iSerialCommand command)
        {
            // A command with no timeout could otherwise wait indefinitely for a response, so it is
            // completed as failed to let the queued one run. Commands with a timeout are left to
            // finish.
            if (currentCommand != null && currentCommand.GetTimeout() == 0)
            {
                currentCommand.Complete(false);
            }
            this.commandQueue.Enqueue(command);
        }

        public void AddRunnerCommand(string name, RunnerCommand runnerCommand)
        {
            // The interval is only checked and logged; the runner is still added when its interval
            // is shorter than the loop delay.
            if (runnerCommand.Interval < TimeSpan.FromMilliseconds(commandDelayMs))
            {
                logger.Error("Runner Command interval too short - needs to be greater than delay");
            }

            // A duplicate name keeps the existing runner and logs an error.
            if (!runners.TryAdd(name, runnerCommand))
            {
                logger.Error("Error adding runnerCommand " + name);
            }
        }

        public void RemoveRunnerCommand(string name)
        {
            if (!runners.TryRemove(name, out _))
            {
                logger.Error("Error removing runnerCommand " + name);
            }
        }

        public void ExecuteCommand(iSerialCommand serialCommand)
        {
            if (serialCommand != null)
            {
                this.currentCommand = serialCommand;

                // Subscribing and resetting the wait before Initialize starts the timer, and
                // before the bytes are written, ensures a fast response or timeout cannot be
                // missed.
                currentCommand.CommandComplete += CurrentCommand_CommandComplete;
                commandTimeout.Reset();

                var command = currentCommand.GetCommand();
                currentCommand.Initialize();

                if (command != null && command.Length > 0)
                {
                    serialPort.Write(command, 0, command.Length);
                    serialLogger.Debug($"Equipment => Serial: {PrintByteArray(command)} ({command.Length} bytes)");
                }

                // Blocks the calling thread, normally the loop, until
                // CurrentCommand_CommandComplete or Stop sets the event. A command with timeout 0
                // and no response blocks until another command is submitted or Stop runs.
                commandTimeout.WaitOne();
            }
            else
            {
                serialLogger.Debug($"Execute Command Error {currentCommand?.GetType()} is not null");
            }
        }

        /// <summary>
        /// Runs on whichever thread completed the command: the serial event thread for a response,
        /// or the timer thread for a timeout.
        /// </summary>
        private void CurrentCommand_CommandComplete(object sender, bool e)
        {
            if (!e)
            {
                logger.Error("Command Complete - Failed " + currentCommand.GetType().ToString());
                serialLogger.Debug($"Command Complete - Failed {currentCommand.GetType().ToString()} ({currentCommand.GetTimeout()} ms)");
            }
            else
            {
                serialLogger.Debug("Command Complete " + currentCommand.GetType().ToString() + " ");

                var acknowledgement = currentCommand.GetAcknowledgement();

                if (acknowledgement != null && acknowledgement.Length > 0)
                {
                    serialPort.Write(acknowledgement, 0, acknowledgement.Length);
                    serialLogger.Debug($"{currentCommand.GetType().ToString()} Ack: {PrintByteArray(acknowledgement)} ({acknowledgement.Length} bytes)");
                }
            }

            // Unsubscribing and clearing currentCommand let the loop take the next command on its
            // following pass.
            currentCommand.CommandComplete -= CurrentCommand_CommandComplete;
            commandTimeout.Set();
            currentCommand = null;
        }

        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                var comBytesRead = serialPort.BytesToRead;

                if (comBytesRead > 0)
                {
                    var comData = new Byte[comBytesRead];
                    serialPort.Read(comData, 0, comBytesRead);

                    // All bytes read in this event go to the in-flight command as one chunk; bytes
                    // that arrive with no command waiting are logged and discarded.
                    if (currentCommand != null)
                    {
                        serialLogger.Debug($"Serial => Equipment: {currentCommand.GetType().Name} {PrintByteArray(comData)} ({comData.Length} bytes)");

                        currentCommand.SetResponse(comData);
                    }
                    else
                    {
                        logger.Error($"No command currently receving response: {PrintByteArray(comData)} ({Encoding.ASCII.GetString(comData)}) {comData.Length} bytes");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred");
            }
        }

        public static string PrintByteArray(byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            var hexValues = new List<string>();

            foreach (var t in bytes)
            {
                // Two lowercase hex digits per byte, separated by spaces: {0x02, 0x1B} gives "02
                // 1b", and null gives an empty string.
                var hex = t.ToString("x2");
                hexValues.Add(hex);
            }

            sb.Append(string.Join(" ", hexValues));

            return sb.ToString();
        }
    }
}
