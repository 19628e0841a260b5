/*
 * Exercises SerialCommandRunner over a serial port whose other end the tests hold through
 * SerialPair, reading what the runner writes and sending back the device's answers. Commands are
 * SerialCommand subclasses that carry bytes, an acknowledgement and a timeout, and they record
 * each CommandComplete result. The tests show the runner sending one command at a time and waiting
 * for an answer or the timeout, then writing the acknowledgement after an answer. They also show
 * it skipping null submissions, repeating interval commands and surviving a stop and restart. The
 * last two tests cover CalculateLRC and the UPT1000 factory choosing the mock terminal.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ConfigurationService;
using DeviceService.Devices;
using DeviceService.Helpers;
using Xunit;

namespace DeviceService.Tests
{
    public class SerialCommandRunnerTests : IDisposable
    {
        /// <summary>A caller's command: its bytes, its acknowledgement and its timeout.</summary>
        private class Command : SerialCommand
        {
            /// <summary>
            /// Holds each CommandComplete success flag in order, so a test can check that a command
            /// finished exactly once and with which outcome.
            /// </summary>
            public readonly List<bool> Results = new List<bool>();

            /// <summary>
            /// Fills the base class's protected fields. The default acknowledgement is the single
            /// ASCII ACK byte.
            /// </summary>
            public Command(string text, int timeout, string ack = "\u0006")
            {
                command = Encoding.ASCII.GetBytes(text);
                acknowledgment = Encoding.ASCII.GetBytes(ack);
                this.timeout = timeout;
                CommandComplete += (s, success) => Results.Add(success);
            }
        }

        /// <summary>
        /// The tests' end of the link, opened on the same port name; Dispose releases it last.
        /// </summary>
        private readonly SerialPair pair = new SerialPair("COM26");
        private readonly SerialPort port;
        private readonly SerialCommandRunner runner;

        public SerialCommandRunnerTests()
        {
            Hardware.Log();
            port = new SerialPort("COM26", 115200, Parity.None, 8, StopBits.One);
            runner = new SerialCommandRunner(port);
            // The port is opened before the runner starts. Dispose reverses this order: the runner
            // is stopped, the port closed, then the pair disposed.
            port.Open();
            runner.Start();
        }

        public void Dispose()
        {
            runner.Stop();
            port.Close();
            pair.Dispose();
        }

        /// <summary>
        /// Reads count bytes written by the runner and decodes them as ASCII.
        /// </summary>
        private string Read(int count)
        {
            return Encoding.ASCII.GetString(pair.Read(count));
        }

        [Fact]
        public void CommandGetsTheDevicesAnswerAndTheDeviceReadsTheAcknowledgement()
        {
            var command = new Command("STATUS", 2000);
            runner.SubmitCommand(command);

            Assert.Equal("STATUS", Read(6));
            pair.Send("READY");

            Assert.Equal("READY", Encoding.ASCII.GetString(command.GetResponse()));
            // The acknowledgement reaches the device only after the answer, and the command then
            // completes once with success.
            Assert.Equal("\u0006", Read(1));
            Assert.Equal(new[] { true }, command.Results);
        }

        [Fact]
        public void UnansweredCommandFailsAfterItsTimeoutAndTheNextOneRuns()
        {
            var unanswered = new Command("PING", 300);
            var next = new Command("INFO", 2000);
            runner.SubmitCommand(unanswered);
            runner.SubmitCommand(next);

            // INFO reaches the device only after PING's 300 ms timeout, so "V1.0" answers INFO.
            // PING ends with no response and a single false result.
            Assert.Equal("PING", Read(4));
            Assert.Equal("INFO", Read(4));
            pair.Send("V1.0");

            Assert.Equal("V1.0", Encoding.ASCII.GetString(next.GetResponse()));
            Assert.Null(unanswered.GetResponse());
            Assert.Equal(new[] { false }, unanswered.Results);
        }

        [Fact]
        public void NullCommandDoesNotStopTheRunner()
        {
            // A null submission is skipped, and the command after it is still written.
            runner.SubmitCommand(null);
            runner.SubmitCommand(new Command("INFO", 2000));

            Assert.Equal("INFO", Read(4));
        }

        [Fact]
        public void CommandsSubmittedFromSeveralThreadsAllRun()
        {
            // 400 empty commands with a 1 ms timeout are submitted from up to four threads. Each
            // must report exactly one completion within 15 seconds, so none is lost or run twice.
            runner.setCommandDelay(1);
            var commands = Enumerable.Range(0, 400).Select(i => new Command("", 1)).ToList();

            Parallel.ForEach(commands, new ParallelOptions { MaxDegreeOfParallelism = 4 }, runner.SubmitCommand);

            Assert.True(Hardware.WaitFor(() => commands.All(c => c.Results.Count == 1), 15000));
        }

        [Fact]
        public void RunnerStoppedDuringACommandRunsTheNextOneOnceStartedAgain()
        {
            runner.SubmitCommand(new Command("LONG", 5000));
            Assert.Equal("LONG", Read(4));
            // Stopping while LONG waits out its 5000 ms timeout and then starting again must leave
            // the runner able to send INFO and take its answer.
            runner.Stop();
            runner.Start();

            var next = new Command("INFO", 2000);
            runner.SubmitCommand(next);
            Assert.Equal("INFO", Read(4));
            pair.Send("V1.0");
            Assert.Equal("V1.0", Encoding.ASCII.GetString(next.GetResponse()));
        }

        [Fact]
        public void RunnerCommandRunsAgainOnceItsIntervalHasPassed()
        {
            var poll = new Command("POLL", 2000, "");
            // Registered under the key "poll". After its answer it is written again once its 500
            // ms interval has passed, and the check allows 400 ms to cover timing slack.
            runner.AddRunnerCommand("poll", new RunnerCommand { Interval = TimeSpan.FromMilliseconds(500), SerialCommand = poll });

            Assert.Equal("POLL", Read(4));
            var first = DateTime.Now;
            pair.Send("1");
            Assert.Equal("POLL", Read(4));
            Assert.True(DateTime.Now - first > TimeSpan.FromMilliseconds(400));
            pair.Send("2");

            Assert.True(Hardware.WaitFor(() => poll.Results.Count == 2));
            Assert.Equal("2", Encoding.ASCII.GetString(poll.GetResponse()));
        }

        [Fact]
        public void LrcIsTheXorOfTheBytes()
        {
            // Worked example: 0x02 ^ 0x31 = 0x33, then ^ 0x32 = 0x01, then ^ 0x03 = 0x02. An empty
            // array gives 0.
            Assert.Equal(0x02, SerialCommand.CalculateLRC(new byte[] { 0x02, 0x31, 0x32, 0x03 }));
            Assert.Equal(0x00, SerialCommand.CalculateLRC(new byte[0]));
        }

        [Fact]
        public void Upt1000OnAPortTheHostDoesNotListFallsBackToTheMock()
        {
            var service = new DeviceService();
            var alerts = new List<string>();
            service.DeviceServiceAlert += (s, a) => alerts.Add(a.Body);

            // Configured for UPT1000 on COM26, the factory returns the mock terminal and raises
            // exactly one failure alert.
            var terminal = CastlesTerminal.Factory(Hardware.Settings("DEVICES_CASTLESTERMINAL=UPT1000", "DEVICES_UPT1000PORT=COM26"), service);

            Assert.IsType<MockCastlesTerminal>(terminal);
            Assert.Equal(new[] { "CastlesTerminal Failure - Failed to initialize  UPT1000" }, alerts);
        }
    }
}
