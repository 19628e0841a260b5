// Stand-in for MEI's MPOST SDK and a bill validator on a serial port, which no registry serves here.
// The validator knows its own bill set (BillValues). Device side: Acceptor.OnPort finds the validator
// opened on a port; InsertBill stacks a bill only while acceptance is on and that bill is enabled,
// and otherwise rejects or returns it; Jam, Cheat, RemoveCashBox and AttachCashBox report those.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MPOST
{
    public enum DocumentType
    {
        None,
        Bill
    }

    public class Bill
    {
        public double Value { get; set; }
    }

    public class CashBoxCleanlinessEventArgs : EventArgs
    {
    }

    public class Acceptor
    {
        private static readonly Dictionary<string, Acceptor> opened = new Dictionary<string, Acceptor>();

        private string port;
        private bool[] billEnables;

        public event EventHandler OnConnected;
        public event EventHandler OnDisconnected;
        public event EventHandler OnCashBoxRemoved;
        public event EventHandler OnCashBoxAttached;
        public event EventHandler<CashBoxCleanlinessEventArgs> OnCashBoxCleanlinessDetected;
        public event EventHandler OnFailureDetected;
        public event EventHandler OnFailureCleared;
        public event EventHandler OnCheated;
        public event EventHandler OnJamDetected;
        public event EventHandler OnJamCleared;
        public event EventHandler OnStackerFull;
        public event EventHandler OnStackerFullCleared;
        public event EventHandler OnRejected;
        public event EventHandler OnReturned;
        public event EventHandler OnStackedWithDocInfo;

        /// <summary>
        /// The bill set is fixed at seven values, whereas the MPOST acceptor reads its bill set
        /// from the connected device.
        /// </summary>
        public Bill[] BillValues { get; } = new[] { 1, 2, 5, 10, 20, 50, 100 }.Select(v => new Bill { Value = v }).ToArray();

        public bool Connected { get; private set; }
        public bool AutoStack { get; set; }
        public bool EnableAcceptance { get; set; }
        public string DeviceSerialNumber { get; set; } = string.Empty;
        public DocumentType DocType { get; private set; }
        public Bill Bill { get; private set; }

        public void Open(string portName)
        {
            port = portName;
            billEnables = new bool[BillValues.Length];
            opened[port] = this;
            Connected = true;
            OnConnected?.Invoke(this, EventArgs.Empty);
        }

        public void Close()
        {
            opened.Remove(port);
            Connected = false;
            OnDisconnected?.Invoke(this, EventArgs.Empty);
        }

        public void SetBillValueEnables(ref bool[] enables)
        {
            billEnables = enables.ToArray();
        }

        public static Acceptor OnPort(string portName)
        {
            return opened.TryGetValue(portName, out var acceptor) ? acceptor : null;
        }

        public void InsertBill(double value)
        {
            int index = Array.FindIndex(BillValues, b => b.Value == value);

            if (!EnableAcceptance)
            {
                OnReturned?.Invoke(this, EventArgs.Empty);
            }
            else if (index < 0 || !billEnables[index])
            {
                OnRejected?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // The bill is stacked at once whatever AutoStack holds. With AutoStack off, MPOST
                // raises an escrow event first and waits for the application to stack the bill.
                DocType = DocumentType.Bill;
                Bill = BillValues[index];
                OnStackedWithDocInfo?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Jam() => OnJamDetected?.Invoke(this, EventArgs.Empty);
        public void Cheat() => OnCheated?.Invoke(this, EventArgs.Empty);
        public void RemoveCashBox() => OnCashBoxRemoved?.Invoke(this, EventArgs.Empty);
        public void AttachCashBox() => OnCashBoxAttached?.Invoke(this, EventArgs.Empty);
    }
}
