/*
 * Base class for one serial exchange. Subclasses fill in command, acknowledgment and timeout.
 * Initialize clears the last response and arms an optional timer. Whichever of SetResponse or the
 * timer comes first calls Complete, which raises CommandComplete once and releases a GetResponse
 * waiter.
 */
using NLog;
using System;
using System.Threading;
using System.Timers;

namespace DeviceService.Helpers
{
    public abstract class SerialCommand : iSerialCommand
    {
        private Logger logger = LogManager.GetCurrentClassLogger();
        private System.Timers.Timer timer = new System.Timers.Timer();

        protected AutoResetEvent completed = new AutoResetEvent(false);
        private bool complete;

        protected byte[] response;
        protected int timeout;

        protected byte[] command;
        protected byte[] acknowledgment;

        public event EventHandler<bool> CommandComplete;

        public virtual void Initialize()
        {
            response = null;

            completed.Reset();
            complete = false;

            // A timeout of 0 or less arms no timer, leaving completion to a response or an outside
            // Complete call.
            if (timeout > 0)
            {
                timer.Interval = timeout;
                timer.Elapsed += Timer_Elapsed;
                timer.Start();
            }
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Complete(false);
        }

        public byte[] GetCommand()
        {
            return command;
        }

        public byte[] GetAcknowledgement()
        {
            return acknowledgment;
        }

        public byte[] GetResponse()
        {
            // Blocks until Complete runs; after a timeout the response is still null.
            completed.WaitOne();
            return response;
        }

        public virtual void SetResponse(byte[] response)
        {
            this.response = response;
            Complete(true);
        }

        public int GetTimeout()
        {
            return timeout;
        }

        public void Complete(bool success)
        {
            // Only the first caller gets past this check, so a response racing the timeout raises
            // CommandComplete only once.
            if (!Interlocked.Exchange(ref complete, true))
            {
                if (timeout > 0)
                {
                    timer.Elapsed -= Timer_Elapsed;
                    timer.Stop();
                }

                CommandComplete?.Invoke(this, success);
                completed.Set();
            }
        }

        public static byte CalculateLRC(byte[] bytes)
        {
            // XOR of all bytes: {0x01, 0x02, 0x03} gives 0x00, and an empty array gives 0.
            Byte LRC = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                LRC ^= bytes[i];
            }

            return LRC;
        }
    }
}
